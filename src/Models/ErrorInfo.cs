/*
 * Error payload with a numeric status, a string code and a message.
 */
namespace EImza.Models;

public class ErrorInfo
{
    public int Status { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

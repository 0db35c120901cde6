/*
 * Response envelope. Success sets Data and leaves Err null; Error fills an ErrorInfo and leaves
 * Data null.
 */
namespace EImza.Models;

public class SocketResponse
{
    public ErrorInfo? Err { get; set; }
    public object? Data { get; set; }

    public static SocketResponse Success(object? data) => new() { Err = null, Data = data };
    public static SocketResponse Error(int status, string code, string message) => new()
    {
        Err = new ErrorInfo { Status = status, Code = code, Message = message },
        Data = null
    };
}

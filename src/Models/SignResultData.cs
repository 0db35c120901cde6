/*
 * Holds a signature as a string, empty until it is set.
 */
namespace EImza.Models;

public class SignResultData
{
    public string Sign { get; set; } = string.Empty;
}

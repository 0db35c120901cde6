namespace EImza;

/// <summary>
/// One line per call, with the time and the level, on standard error: the worker's standard
/// output carries its JSON replies.
/// </summary>
public static class Log
{
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
}

using Xunit.Runner.InProc.SystemConsole;

namespace EImza.Tests;

/// <summary>
/// The test host's start. SignDialog's Pkcs11WorkerClient starts Environment.ProcessPath with
/// --pkcs11-worker, which in the tests is this host, so that flag goes on to E-Imza's own start.
/// </summary>
public static class TestHost
{
    public static int Main(string[] args)
    {
        if (args.Contains("--pkcs11-worker"))
        {
            Program.Main(args);
            return 0;
        }
        return ConsoleRunner.Run(args).GetAwaiter().GetResult();
    }
}

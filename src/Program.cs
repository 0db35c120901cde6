using System.Runtime.InteropServices;
using Avalonia;
using EImza.Pkcs11;
using Net.Pkcs11Interop.Common;

namespace EImza;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Pkcs11Interop imports dlopen from "libdl", which glibc 2.34 and later ship only as
        // libdl.so.2.
        NativeLibrary.SetDllImportResolver(typeof(CKR).Assembly, (name, _, _) =>
            name == "libdl" && OperatingSystem.IsLinux() ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);

        // Pkcs11WorkerClient starts this same executable with --pkcs11-worker.
        if (args.Contains("--pkcs11-worker"))
        {
            WorkerHost.Run();
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

using System;
using System.Threading.Tasks;

namespace BrasaVia.Utilities.Startup;

public static class CrashDiagnostics
{
    private static bool installed;

    /// <summary>
    /// Routes unhandled exceptions of any thread and unobserved task exceptions to the boot log.
    /// </summary>
    public static void Install()
    {
        if (installed)
            return;
        installed = true;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            BootDiagnostics.Error("unhandled exception", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) =>
            BootDiagnostics.Error("unobserved task exception", e.Exception);
    }
}

using System;
using System.IO;
using BrasaVia.Utilities.Startup;

namespace BrasaVia.Models.Common;

public static class Common
{
    /// <summary>
    /// Appends a timestamped line to error.log beside the program; a failure to write is swallowed.
    /// </summary>
    public static void log_error(string message) =>
        BootDiagnostics.AppendLine(Path.Combine(AppContext.BaseDirectory, "error.log"), message);
}

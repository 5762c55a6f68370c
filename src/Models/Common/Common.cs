using System;
using System.IO;

namespace BrasaVia.Models.Common;

public static class Common
{
    /// <summary>
    /// Appends a timestamped line to error.log beside the program. A failure to write is swallowed,
    /// so logging an error never raises another one.
    /// </summary>
    public static void log_error(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

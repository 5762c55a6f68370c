using System;
using System.IO;

namespace BrasaVia.Utilities.Startup;

/// <summary>
/// The start-up trace: timestamped lines appended to boot.log beside the program.
/// </summary>
public static class BootDiagnostics
{
    private static readonly object fileLock = new object();

    public static string LogPath => Path.Combine(AppContext.BaseDirectory, "boot.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (fileLock)
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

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

    private static void Write(string level, string message) => AppendLine(LogPath, $"{level} {message}");

    /// <summary>
    /// Appends a timestamped line to the file. A failure to write is swallowed, so logging never
    /// raises an error of its own.
    /// </summary>
    internal static void AppendLine(string path, string line)
    {
        try
        {
            lock (fileLock)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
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

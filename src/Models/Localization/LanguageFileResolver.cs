using System.IO;

namespace BrasaVia.Models.Localization;

internal static class LanguageFileResolver
{
    /// <summary>
    /// The preferred folder under basePath when it exists, else the fallback folder.
    /// </summary>
    public static string ResolveFolder(string basePath, string preferred, string fallback)
    {
        string preferredPath = Path.Combine(basePath, preferred);
        return Directory.Exists(preferredPath) ? preferredPath : Path.Combine(basePath, fallback);
    }

    /// <summary>
    /// The file under basePath when it exists, else the file of that name directly in basePath.
    /// </summary>
    public static string ResolveFile(string basePath, string relativePath)
    {
        string preferredPath = Path.Combine(basePath, relativePath);
        return File.Exists(preferredPath) ? preferredPath : Path.Combine(basePath, Path.GetFileName(relativePath));
    }
}

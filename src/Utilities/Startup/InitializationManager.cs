using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;
using BrasaVia.Properties;

namespace BrasaVia.Utilities.Startup;

public static class InitializationManager
{
    private static readonly string[] runtimeAssetFolders = { "Settings", "Language" };

    /// <summary>
    /// The per-user folder that holds the runtime copies of the shipped Settings/ and Language/ files.
    /// </summary>
    public static string RuntimeFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BrasaVia");

    public static string GetRuntimeAssetPath(string relative) => Path.Combine(RuntimeFolder, relative);

    /// <summary>
    /// Copies the shipped asset files beside the program into the per-user folder. A file already
    /// there is kept, so the user's edits survive a start.
    /// </summary>
    public static void CopyRuntimeAssets()
    {
        foreach (string folder in runtimeAssetFolders)
        {
            string source = Path.Combine(AppContext.BaseDirectory, folder);
            if (!Directory.Exists(source))
                continue;
            string target = GetRuntimeAssetPath(folder);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                string targetFile = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(targetFile))
                    File.Copy(file, targetFile);
            }
        }
    }

    /// <summary>
    /// Makes sure the per-user folder exists and records where the program runs from.
    /// </summary>
    public static void InitializeApplication()
    {
        Directory.CreateDirectory(RuntimeFolder);
        BootDiagnostics.Info($"program folder={AppContext.BaseDirectory} user folder={RuntimeFolder}");
    }

    /// <summary>
    /// Writes Settings.json with the default settings when it is missing. A failure is logged and
    /// shown in the message dialog over the owner.
    /// </summary>
    public static void EnsureSettingsFile(Window? owner)
    {
        if (File.Exists("Settings.json"))
            return;
        try
        {
            new Settings().SaveSettings();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            BootDiagnostics.Error("Settings.json not written", ex);
            if (owner == null)
                return;
            dialog dlg = new dialog();
            dlg.SetMessage("Ошибка", "Не удалось создать файл настроек Settings.json: " + ex.Message);
            Dispatcher.UIThread.Post(() => dlg.ShowDialog(owner));
        }
    }
}

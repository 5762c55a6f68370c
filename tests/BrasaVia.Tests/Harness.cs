using System.IO;
using System.Linq;
using Avalonia.Controls;
using BrasaVia.Utilities.Startup;

namespace BrasaVia.Tests;

/// <summary>
/// Opens the main window the way App does after the framework has started, with no settings file
/// and no device list from an earlier test.
/// </summary>
internal static class Harness
{
    public static MainWindow OpenWindow(string? port = null)
    {
        File.Delete("Settings.json");
        File.Delete("Devices.json");
        if (port != null)
            new Properties.Settings { lastCom = port }.SaveSettings();
        MainWindow window = new MainWindow();
        InitializationManager.EnsureSettingsFile(window);
        window.Show();
        window.resetControl();
        window.LogicManager.StartupManager_Initializing();
        return window;
    }

    public static string[] LogLines(this MainWindow window) =>
        window.FindControl<StackPanel>("log")!.Children.OfType<SelectableTextBlock>().Select(t => t.Text ?? string.Empty).ToArray();
}

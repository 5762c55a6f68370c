/*
 * Startup tests. The first opens the window and checks the placeholder gas tabs, the start log
 * line, and that Settings.json was written. The second points XDG_CONFIG_HOME at a fresh temporary
 * folder and checks that initialization creates the per-user folder tree and copies theme.json
 * into it.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BrasaVia.Utilities.Startup;
using Xunit;

namespace BrasaVia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Start_OpensWindowWithPlaceholderTabsAndLogsTheStart()
    {
        MainWindow window = Harness.OpenWindow();

        string[] tabs = Enumerable.Range(0, 4).Select(i => window.FindControl<Button>("btn_Sensor" + i)!.Content?.ToString() ?? "").ToArray();
        Assert.Equal(new[] { "CH4", "O2", "H2S", "CO" }, tabs);
        Assert.Contains(window.LogLines(), line => line.EndsWith("Запуск приложения"));
        Assert.True(File.Exists("Settings.json"));
        window.Shut();
    }

    [Fact]
    public void Start_CreatesTheMissingPerUserConfigFolderAndCopiesTheAssets()
    {
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A unique folder that does not exist yet makes initialization create the whole tree.
        string config = Path.Combine(Path.GetTempPath(), "brasavia-config-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            InitializationManager.InitializeApplication();
            InitializationManager.CopyRuntimeAssets();
            Assert.True(File.Exists(Path.Combine(config, "BrasaVia", "Settings", "theme.json")));
        }
        finally
        {
            // Runs even when the assertion fails, so the environment variable and the temporary
            // folder do not leak into later tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(config))
                Directory.Delete(config, true);
        }
    }
}

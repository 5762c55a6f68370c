using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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
}

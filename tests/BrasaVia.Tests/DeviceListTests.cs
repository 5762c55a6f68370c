/*
 * Tests of the device profile list that is kept in Devices.json. The file holds a Profiles array
 * and a SelectedIndex, which Saved reads back as a pair. Press clicks the last button carrying a
 * given style class and then pumps the dispatcher. Restart checks that the list and the selection
 * come back from the file.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVia.Tests;

public class DeviceListTests
{
    [AvaloniaFact]
    public void AddAndRemove_KeepTheListAndSelectionInTheFile_AcrossARestart_AndTheLastStays()
    {
        MainWindow window = Harness.OpenWindow();
        Press(window, "deviceAdd");
        // Adding a profile appends it and selects it, so the file holds two profiles with index 1
        // selected.
        Assert.Equal((2, 1), Saved());
        window.Shut();

        window = Harness.Restart();
        // Restart reads the selection back from the file, not from the earlier window.
        Assert.Equal(1, window.tDev);
        Assert.Equal(2, Buttons(window, "deviceRemove").Length);
        Press(window, "deviceRemove");
        Assert.Equal((1, 0), Saved());
        // With one profile left, removing does nothing, so the list never becomes empty.
        Press(window, "deviceRemove");
        Assert.Equal((1, 0), Saved());
        Assert.Single(window.tTallalin);
        window.Shut();
    }

    [AvaloniaFact]
    public void SelectingADeviceWithAPort_ConnectsToIt_RemovingTheOneBeforeKeepsItsMark_AddingDisconnects()
    {
        using DeviceStandIn device = new DeviceStandIn();
        MainWindow window = Harness.OpenWindow("/tmp/no-such-port");
        Press(window, "deviceAdd");
        window.Control<ComboBox>("cbPort").Text = device.Port;
        Buttons(window, "deviceLink")[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.WaitForLog("Выбрано оборудование 1");

        Buttons(window, "deviceLink")[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.WaitForLog("Все параметры успешно считаны");
        Assert.Equal("Стоп", window.Control<Button>("btnStart").Content);

        Buttons(window, "deviceRemove")[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // After the earlier profile is removed, the connected profile is the only one left and
        // keeps its "connected" class.
        Assert.Contains("connected", window.Control<StackPanel>("DeviceLinksPanel").Children.OfType<Border>().Single().Classes);

        Press(window, "deviceAdd");
        // Adding a profile while connected first disconnects, and then selects the new profile.
        window.WaitForLog("Отключение перед переключением оборудования");
        Assert.Equal((2, 1), Saved());
        window.Shut();
    }

    internal static (int count, int selected) Saved()
    {
        JObject saved = JObject.Parse(File.ReadAllText("Devices.json"));
        return (((JArray)saved["Profiles"]!).Count, (int)saved["SelectedIndex"]!);
    }

    /// <summary>
    /// Buttons are found by style class in the visual order of the panel, so index 0 is the first
    /// profile.
    /// </summary>
    private static Button[] Buttons(MainWindow window, string cls) =>
        window.Control<StackPanel>("DeviceLinksPanel").GetLogicalDescendants().OfType<Button>().Where(b => b.Classes.Contains(cls)).ToArray();

    private static void Press(MainWindow window, string cls)
    {
        // Last() targets the button of the newest profile, or the add button when only one exists.
        Buttons(window, cls).Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Harness.Pump();
    }
}

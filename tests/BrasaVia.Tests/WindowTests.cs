/*
 * Main window tests: the network header switch and timeout saving, saving and opening XML
 * configurations, copying the log to the clipboard, and sidebar menu behaviour. The file handlers
 * are private methods, so FileStep calls them by reflection with a path instead of going through a
 * dialog. Clipboard reads the top level's clipboard synchronously.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVia.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void TimeoutIsSavedOnLeavingItsBox_AndTheHeaderTogglesTheSettings()
    {
        MainWindow window = Harness.OpenWindow();
        // The header switches between the device list and the connection settings.
        window.Click("NetworkHeaderButton");
        Assert.False(window.Control<ScrollViewer>("DeviceLinksScroll").IsVisible);
        Assert.True(window.Control<TextBox>("tbTimeout").IsEffectivelyVisible);

        window.Control<TextBox>("tbTimeout").Text = "1500";
        // Focus does not move in headless runs, so LostFocus is raised by hand; the timeout is
        // only saved on that event.
        window.Control<TextBox>("tbTimeout").RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal(1500, (int)JObject.Parse(File.ReadAllText("Settings.json"))["readTimeOut"]!);
        // The timeout goes to the global settings and also to the first profile in Devices.json.
        Assert.Equal(1500, (int)JObject.Parse(File.ReadAllText("Devices.json"))["Profiles"]![0]!["Timeout"]!);

        window.Click("NetworkHeaderButton");
        Assert.True(window.Control<ScrollViewer>("DeviceLinksScroll").IsVisible);
        Assert.Equal("Подключение", window.Control<Button>("NetworkHeaderButton").Content);
        window.Shut();
    }

    [AvaloniaFact]
    public void ConfigurationSavedToXml_OpensBackIntoTheWindow_AndANonConfigurationIsRefused()
    {
        MainWindow window = Harness.OpenWindow();
        string file = Path.GetTempFileName();
        // Index 2 is set to 17 before saving and then reset to 1, so seeing 17 in
        // ipt_NetworkAddress proves the opened file was applied.
        window.tTallalin[0].lParams[2].strval = "17";
        FileStep(window, "sfd_FileOk", file);
        window.tTallalin[0].lParams[2].strval = "1";

        FileStep(window, "ofd_FileOk", file);
        window.WaitUntil(() => window.Control<TextBox>("ipt_NetworkAddress").Text == "17");
        Assert.Contains(window.LogLines(), line => line.EndsWith("Данные успешно выгружены из файла"));

        // This is valid XML but not a configuration, so opening it must log an error instead of
        // applying it.
        File.WriteAllText(file, "<settings><port>COM1</port></settings>");
        FileStep(window, "ofd_FileOk", file);
        Assert.Contains(window.LogLines(), line => line.Contains("Ошибка открытия файла конфигурации:"));
        File.Delete(file);
        window.Shut();
    }

    [AvaloniaFact]
    public void CopyLog_PutsTheWholeLogOnTheClipboard_AndAnEmptyLogCopiesNothing()
    {
        MainWindow window = Harness.OpenWindow();
        string[] lines = window.LogLines();
        window.ClickText("Копировать лог");
        Harness.Pump();
        // Every log line, the last one included, is followed by a newline in the copied text.
        Assert.Equal(string.Join(Environment.NewLine, lines) + Environment.NewLine, Clipboard(window));
        Assert.EndsWith("Лог скопирован в буфер обмена", window.LogLines().Last());

        window.Control<StackPanel>("log").Children.Clear();
        // The clipboard is cleared first, so a null result proves the empty log copied nothing;
        // the empty log also shows no "copied" line was added.
        TopLevel.GetTopLevel(window)!.Clipboard!.ClearAsync().Wait();
        window.ClickText("Копировать лог");
        Harness.Pump();
        Assert.Null(Clipboard(window));
        Assert.Empty(window.LogLines());
        window.Shut();
    }

    [AvaloniaFact]
    public void SidebarMenus_OpenOneAtATime_AndCloseOnEscAndAnOutsidePress()
    {
        MainWindow window = Harness.OpenWindow();
        Border conf = window.Control<Border>("ConfigurationMenu"), work = window.Control<Border>("WorkModeMenu");
        window.Click("ConfMode");
        Assert.True(conf.IsVisible);
        window.Click("WorkModeSelector");
        Assert.True(work.IsVisible && !conf.IsVisible);

        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(work.IsVisible);

        window.Click("ConfMode");
        // The point 600,400 is treated as a press outside the open menu, which closes it.
        window.MouseDown(new Point(600, 400), MouseButton.Left);
        Assert.False(conf.IsVisible);
        window.Shut();
    }

    private static void FileStep(MainWindow window, string handler, string file) =>
        typeof(MainWindow).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, new object[] { file });

    /// <summary>
    /// Blocks on the async read; it returns null when the clipboard holds no text.
    /// </summary>
    private static string? Clipboard(Window window) => TopLevel.GetTopLevel(window)!.Clipboard!.TryGetTextAsync().Result;
}

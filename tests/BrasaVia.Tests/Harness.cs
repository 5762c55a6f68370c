using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BrasaVia.Utilities.Startup;
using Modbus;

namespace BrasaVia.Tests;

/// <summary>
/// Opens the main window the way App does after the framework has started, with no device list
/// from an earlier test, and drives it as a user does.
/// </summary>
internal static class Harness
{
    public static MainWindow OpenWindow(string? port = null, int address = 1)
    {
        File.Delete("Settings.json");
        File.Delete("Devices.json");
        if (port != null)
            new Properties.Settings { lastCom = port, readTimeOut = 1000, writeTimeOut = 1000, adress = address }.SaveSettings();
        return Restart();
    }

    /// <summary>
    /// Opens the window on the stand-in's port and waits until the start has read the detector.
    /// </summary>
    public static MainWindow Connect(DeviceStandIn device)
    {
        MainWindow window = OpenWindow(device.Port);
        window.WaitForLog("Все параметры успешно считаны");
        return window;
    }

    /// <summary>
    /// Opens the window over the settings and device list as they are: a restart of the program.
    /// </summary>
    public static MainWindow Restart()
    {
        MainWindow window = new MainWindow();
        InitializationManager.EnsureSettingsFile(window);
        window.Show();
        window.resetControl();
        window.LogicManager.StartupManager_Initializing();
        Pump();
        return window;
    }

    /// <summary>
    /// Closes the window and ends what the program's exit would end: its timers and its port.
    /// </summary>
    public static void Shut(this MainWindow window)
    {
        window.Close();
        foreach (string timer in new[] { "timer", "dyn_timer", "led_timer" })
            ((DispatcherTimer)Field(window, timer)).Stop();
        ((modbus)Field(window, "mb")).Close();
    }

    private static object Field(MainWindow window, string name) =>
        typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    public static T Control<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException("no control " + name);

    public static void Click(this Window window, string name) =>
        window.Control<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Clicks the button with this text inside the control.
    /// </summary>
    public static void ClickText(this Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static string[] LogLines(this MainWindow window) =>
        window.Control<StackPanel>("log").Children.OfType<SelectableTextBlock>().Select(t => t.Text ?? string.Empty).ToArray();

    /// <summary>
    /// A Modbus link of the program's own, at 9600 8N1 with 2 s timeouts.
    /// </summary>
    public static modbus OpenModbus(string port)
    {
        modbus mb = new modbus();
        if (!mb.Open(port, 9600, 8, Parity.None, StopBits.One, 2000, 2000))
            throw new InvalidOperationException(mb.modbusStatus);
        return mb;
    }

    /// <summary>
    /// Runs the UI thread's work (worker reports, timers, posted jobs) until the condition holds.
    /// </summary>
    public static void WaitUntil(this Window window, Func<bool> condition, int seconds = 30)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("the window did not get there in time; its log:\n" +
                    string.Join("\n", (window as MainWindow ?? (MainWindow)window.Owner!).LogLines()));
            Pump();
        }
    }

    public static void WaitForLog(this MainWindow window, string text, int seconds = 30) =>
        window.WaitUntil(() => window.LogLines().Any(line => line.Contains(text)), seconds);

    /// <summary>
    /// Runs the dispatcher loop for a moment, timers included.
    /// </summary>
    public static void Pump()
    {
        DispatcherFrame frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(20));
        Dispatcher.UIThread.PushFrame(frame);
    }
}

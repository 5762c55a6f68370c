using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace BrasaVia.Tests;

public class CalibrationTests
{
    /// <summary>
    /// This is a prefix: Confirm matches it with StartsWith, so any text after it on the label is
    /// ignored. 29332, which the expected writes send to 0x000D, is 0x7294, the command this text
    /// names.
    /// </summary>
    private const string Saved = "Корректировка применена: команда 0x7294 подтверждена прибором";

    [AvaloniaFact]
    public void ZeroCalibration_WritesSensorValueTypeSaveExit_ThenWorkMode()
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);

        // Typed as 0.5, the value reaches 0x000E as 5, that is tenths.
        calibrate.Click("Calibrate");
        Confirm(window, calibrate, "0.5", Saved);

        window.WaitForLog("Ноль применён: прибор в рабочем режиме");
        // SkipWhile drops every write before 0x000F=0, such as those made while connecting, so
        // only the calibration sequence is compared.
        AssertWrites(window, device, w => w.SkipWhile(x => x != "0x000F=0"),
            "0x000F=0", "0x000E=5", "0x000D=6237", "0x000D=29332", "0x000D=0", "0x0005=0");
        window.Shut();
    }

    [AvaloniaFact]
    public void RangeCalibration_StartWaitsForGas_ThenConfirmSaves()
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);

        calibrate.Click("btn_Sensor1");
        // "20.9" is written as 209, to 0x000E and also to 0x210E, which differs from the other
        // tests because channel 1 is selected.
        calibrate.Click("CaliRange");
        Confirm(window, calibrate, "20.9", "Подайте калибровочный газ");
        AssertWrites(window, device, w => w.SkipWhile(x => x != "0x000F=1"),
            "0x000F=1", "0x000E=209", "0x210E=209", "0x000D=25796");
        // The range calibration leaves the detector in service mode (0x80) until it is confirmed
        // or cancelled.
        Assert.Equal(0x80, device.Written()[0x0005]);

        // Passing null keeps "20.9" in the box, so the second press only confirms the calibration
        // started by the first.
        Confirm(window, calibrate, null, Saved);
        window.WaitForLog("Диапазон применён");
        // TakeLast(3) checks only how the sequence ends, because the start of the sequence was
        // already checked above.
        AssertWrites(window, device, w => w.TakeLast(3), "0x000D=29332", "0x000D=0", "0x0005=0");
        window.Shut();
    }

    [AvaloniaFact]
    public void RangeCalibration_CancelAfterStart_ExitsToWorkMode()
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);
        calibrate.Click("CaliRange");
        Confirm(window, calibrate, "50", "Подайте калибровочный газ");

        calibrate.Click("CancelCalibrate");
        // The calibration label is awaited first, and then the same text in the main log.
        window.WaitUntil(() => Equals(calibrate.Control<Label>("CalibrateLog").Content, "Калибровка по газу отменена"));
        window.WaitForLog("Калибровка по газу отменена");
        AssertWrites(window, device, w => w.TakeLast(3), "0x000D=25796", "0x000D=0", "0x0005=0");
        window.Shut();
    }

    /// <summary>
    /// The values are kept in hundredths: "4.02" gives 402 and "19.95" gives 1995. Each button
    /// writes its own type word to 0x000D.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Calibrate4", "4.02", 0x5530, 402)]
    [InlineData("Calibrate20", "19.95", 0x559B, 1995)]
    public void CurrentOutputCalibration_WritesItsTypeAndValue(string button, string value, int type, int register)
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);
        calibrate.Click("CalOutput");
        calibrate.Click(button);
        Confirm(window, calibrate, value, Saved);

        AssertWrites(window, device, w => w.SkipWhile(x => x != "0x000F=0"),
            "0x000F=0", $"0x000E={register}", $"0x000D={type}", "0x000D=29332", "0x000D=0", "0x0005=0");
        window.Shut();
    }

    [AvaloniaFact]
    public void CurrentOutputTest_RefusesAValueOutside4To20_RunsInServiceMode_StopReturnsToWork()
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);
        calibrate.Click("CalOutput");
        calibrate.Click("TestCalibrate");
        // The count taken before the attempt proves that the refused value below causes no write.
        int before = Writes(device).Count;

        Confirm(window, calibrate, "21", "Тестовый ток должен быть в диапазоне 4–20 мА");
        Assert.Equal(before, Writes(device).Count);

        Confirm(window, calibrate, "12", "Тест токового выхода запущен");
        AssertWrites(window, device, w => w.SkipWhile(x => x != "0x000F=0"),
            "0x000F=0", "0x000E=1200", "0x000D=13589", "0x000D=29332");
        // The current test runs in service mode, and the caption of the same button turns to
        // "Стоп" so that a second click stops it.
        Assert.Equal(0x80, device.Written()[0x0005]);
        Assert.Equal("Стоп", calibrate.Control<Button>("TestCalibrate").Content);

        calibrate.Click("TestCalibrate");
        window.WaitUntil(() => Equals(calibrate.Control<Label>("CalibrateLog").Content, "Тест токового выхода остановлен"));
        // Stopping writes only the two exit words, with no command write in between.
        AssertWrites(window, device, w => w.TakeLast(2), "0x000D=0", "0x0005=0");
        window.Shut();
    }

    [AvaloniaFact]
    public void CurrentOutputTest_SwitchingChannelStopsItForTheChannelThatRanIt()
    {
        using DeviceStandIn device = new DeviceStandIn();
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);
        calibrate.Click("btn_Sensor0");
        calibrate.Click("CalOutput");
        calibrate.Click("TestCalibrate");
        Confirm(window, calibrate, "12", "Тест токового выхода запущен");

        // Selecting another channel stops the test that was started on channel 0, while the main
        // window stays on tab 0.
        calibrate.Click("btn_Sensor1");
        window.WaitUntil(() => Equals(calibrate.Control<Label>("CalibrateLog").Content, "Тест токового выхода остановлен"));
        Assert.Equal(0, window.tTabs);
        Assert.Equal(1, calibrate.SelectedCalibrateIndex);
        window.Shut();
    }

    [AvaloniaFact]
    public void ANegativeDecimalCountFromTheDetector_ShowsWholeNumbers()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int> { [0x2015] = 0xFF03 }, new Dictionary<int, int> { [0x0122] = 15 });
        (MainWindow window, fCalibrate calibrate) = OpenCalibration(device);
        calibrate.Click("btn_Sensor0");

        Assert.Equal("15", calibrate.Control<TextBlock>("tbConc").Text);
        Assert.Equal("15", window.Control<TextBlock>("tb_mon0").Text);
        window.Shut();
    }

    /// <summary>
    /// Connects through Harness, then waits for a visible fCalibrate. Single() fails if the window
    /// owns more than one.
    /// </summary>
    private static (MainWindow, fCalibrate) OpenCalibration(DeviceStandIn device)
    {
        MainWindow window = Harness.Connect(device);
        window.Click("btn_Calibrate");
        window.WaitUntil(() => window.OwnedWindows.OfType<fCalibrate>().Any(w => w.IsVisible));
        return (window, window.OwnedWindows.OfType<fCalibrate>().Single());
    }

    /// <summary>Types the value (null keeps the field), presses the confirm button and waits for the result text.</summary>
    private static void Confirm(MainWindow window, fCalibrate calibrate, string? value, string result)
    {
        if (value != null)
            calibrate.Control<TextBox>("CalibarateValue").Text = value;
        calibrate.Click("CalibrateConfirm");
        // The wait allows 60, longer than the default, because device replies can be slow. The
        // null-conditionals keep an empty label from throwing while polling.
        window.WaitUntil(() => calibrate.Control<Label>("CalibrateLog").Content?.ToString()?.StartsWith(result) == true, 60);
    }

    /// <summary>
    /// Checks the part that pick takes of the stand-in's single-register writes, in order, once
    /// its log shows it: the log can reach the test seconds after the program has its replies.
    /// </summary>
    private static void AssertWrites(MainWindow window, DeviceStandIn device,
        Func<List<string>, IEnumerable<string>> pick, params string[] expected)
    {
        // The timeout is swallowed so that the following Assert.Equal reports the sequence
        // actually written, instead of a bare timeout.
        try { window.WaitUntil(() => pick(Writes(device)).SequenceEqual(expected)); }
        catch (TimeoutException) { }
        Assert.Equal(expected, pick(Writes(device)));
    }

    /// <summary>
    /// Registers are printed as four uppercase hex digits and values in decimal, so (14, 5) becomes
    /// "0x000E=5".
    /// </summary>
    private static List<string> Writes(DeviceStandIn device) =>
        device.Writes().Select(w => $"0x{w.Register:X4}={w.Value}").ToList();
}

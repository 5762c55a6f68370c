using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Modbus;
using Xunit;

namespace BrasaVia.Tests;

public class ConnectionTests
{
    [AvaloniaFact]
    public void StartReadsGasNamesUnitsAndParameters_StopRestoresPlaceholders()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int> { [0x2008] = 200 }, new Dictionary<int, int> { [0x0107] = 235 });
        MainWindow window = Harness.Connect(device);

        Assert.Equal(new[] { "CH4", "O2", "H2S" }, Enumerable.Range(0, 3).Select(i => window.Control<Button>("btn_Sensor" + i).Content));
        Assert.False(window.Control<Button>("btn_Sensor3").IsVisible);
        Assert.Equal("%НКПР", window.Control<Label>("l_unit0").Content);
        Assert.Equal("20.0", window.Control<TextBox>("ipt_Threshold1").Text);
        Assert.Equal("23.5", window.Control<TextBlock>("tb_Temperatur").Text);
        Assert.Equal("Стоп", window.Control<Button>("btnStart").Content);

        window.Click("btnStart");
        window.WaitForLog("Отключение");
        Assert.Equal("Старт", window.Control<Button>("btnStart").Content);
        Assert.Equal("CO", window.Control<Button>("btn_Sensor3").Content);
        Assert.True(window.Control<Button>("btn_Sensor3").IsVisible);
        window.Shut();
    }

    [AvaloniaFact]
    public void Monitoring_ShowsScaledConcentrations_AndTheFaultMark()
    {
        using DeviceStandIn device = new DeviceStandIn(input: new Dictionary<int, int>
        {
            [0x0121] = 0, [0x0122] = 15,        // CH4 1.5 (one decimal)
            [0x0161] = 0, [0x0162] = 1234,      // H2S 12.34 mg/m3 (two mg/m3 decimals)
            [0x010F] = 0x0001,                  // an error bit
        });
        MainWindow window = Harness.Connect(device);
        window.WaitUntil(() => window.Control<TextBlock>("errImg").IsVisible);

        Assert.Equal("1.5", window.Control<TextBlock>("tb_mon0").Text);
        Assert.Equal("12.34", window.Control<TextBlock>("tb_mon2").Text);
        Assert.Equal("мг/м³", window.Control<Label>("l_unitMon2").Content);
        Assert.Equal("1.5", window.Control<TextBlock>("tbConc").Text);
        Assert.NotEmpty(window.Control<StackPanel>("logState").Children);

        TextBlock errImg = window.Control<TextBlock>("errImg");
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        window.MouseDown(errImg.TranslatePoint(new Point(5, 5), window)!.Value, MouseButton.Left);
        window.WaitUntil(() => window.OwnedWindows.Any(w => w is dialog));
        Assert.Contains("Неисправен кварц", ((dialog)window.OwnedWindows.First(w => w is dialog)).Control<TextBlock>("tContent").Text);
        window.Shut();
    }

    [AvaloniaFact]
    public void StartOnAMissingPort_LogsTheOpenErrorAndKeepsStart()
    {
        MainWindow window = Harness.OpenWindow("/tmp/no-such-port");

        Assert.Contains(window.LogLines(), line => line.Contains("Ошибка открытия /tmp/no-such-port"));
        Assert.Equal("Старт", window.Control<Button>("btnStart").Content);
        Assert.True(window.Control<Button>("btnStart").IsEnabled);
        window.Shut();
    }

    [AvaloniaFact]
    public void StartOnASilentDevice_EndsInConnectionFailed()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int> { [0x0003] = 0x0203 });
        MainWindow window = Harness.OpenWindow(device.Port);
        window.WaitForLog("Подключение не удалось", 60);

        Assert.Contains(window.OwnedWindows, w => w is dialog);
        Assert.Equal("Старт", window.Control<Button>("btnStart").Content);
        window.Shut();
    }

    [Fact]
    public void Modbus_ReportsAnExceptionReply()
    {
        using DeviceStandIn device = new DeviceStandIn();
        modbus mb = Harness.OpenModbus(device.Port);
        short[] values = new short[1];

        Assert.False(mb.SendFc3(1, 0, 1, ref values, 7, "test"));
        Assert.Contains("Прибор вернул ошибку Modbus 1", mb.modbusStatus);
        mb.Close();
    }

    [Fact]
    public void Modbus_RefusesAReplyWithABadCrc()
    {
        using ScriptedPeer peer = new ScriptedPeer(_ => new byte[] { 1, 3, 2, 0x12, 0x34, 0x00, 0x00 });
        modbus mb = Harness.OpenModbus(peer.Port);
        short[] values = new short[1];

        Assert.False(mb.SendFc3(1, 3, 1, ref values, 3, "test"));
        Assert.Contains("CRC", mb.modbusStatus);
        mb.Close();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrasaVia.library;
using Modbus;
using Xunit;

namespace BrasaVia.Tests;

public class ConnectionTests
{
    [AvaloniaFact]
    public void StartReadsGasNamesUnitsAndParameters_StopRestoresPlaceholders()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int> { [0x2008] = 200 }, new Dictionary<int, int> { [0x0107] = 235 });
        // The seeded 200 in 0x2008 shows as "20.0", and 235 in 0x0107 shows as "23.5", both with
        // one decimal place.
        MainWindow window = Harness.Connect(device);

        Assert.Equal(new[] { "CH4", "O2", "H2S" }, Enumerable.Range(0, 3).Select(i => window.Control<Button>("btn_Sensor" + i).Content));
        Assert.False(window.Control<Button>("btn_Sensor3").IsVisible);
        Assert.Equal("%НКПР", window.Control<Label>("l_unit0").Content);
        Assert.Equal("20.0", window.Control<TextBox>("ipt_Threshold1").Text);
        Assert.Equal("23.5", window.Control<TextBlock>("tb_Temperatur").Text);
        Assert.Equal("Стоп", window.Control<Button>("btnStart").Content);

        window.Click("btnStart");
        // Stopping puts back the placeholder tab names, so the fourth tab, hidden while connected
        // to a three-gas device, shows "CO" again.
        window.WaitForLog("Отключение");
        Assert.Equal("Старт", window.Control<Button>("btnStart").Content);
        Assert.Equal("CO", window.Control<Button>("btn_Sensor3").Content);
        Assert.True(window.Control<Button>("btn_Sensor3").IsVisible);
        window.Shut();
    }

    [AvaloniaFact]
    public void Monitoring_ShowsScaledConcentrations_AndTheFaultMark()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int>
        {
            [0x2315] = 0x0101, [0x2320] = 'C' | 'O' << 8,   // a fourth gas, CO, ppm with one decimal
        }, new Dictionary<int, int>
        {
            [0x0121] = 0, [0x0122] = 15,        // CH4 1.5 (one decimal)
            [0x0161] = 0, [0x0162] = 1234,      // H2S 12.34 mg/m3 (two mg/m3 decimals)
            [0x012D] = 0, [0x012E] = 25,        // CO 2.5, the last word of the channel block
            [0x010F] = 0x0001,                  // an error bit
        });
        MainWindow window = Harness.Connect(device);
        // Monitoring values arrive asynchronously, so the test waits for the fault mark before it
        // reads any value.
        window.WaitUntil(() => window.Control<TextBlock>("errImg").IsVisible);

        Assert.Equal("1.5", window.Control<TextBlock>("tb_mon0").Text);
        // The raw 1234 becomes "12.34" because this channel reports in mg/m³ with two decimals.
        Assert.Equal("12.34", window.Control<TextBlock>("tb_mon2").Text);
        Assert.Equal("2.5", window.Control<TextBlock>("tb_mon3").Text);
        Assert.Equal("мг/м³", window.Control<Label>("l_unitMon2").Content);
        Assert.Equal("1.5", window.Control<TextBlock>("tbConc").Text);
        Assert.NotEmpty(window.Control<StackPanel>("logState").Children);

        TextBlock errImg = window.Control<TextBlock>("errImg");
        // Forces a render pass so that errImg has a position before TranslatePoint maps the click
        // point into window coordinates.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The click lands 5,5 inside the fault mark, which opens a dialog listing the active fault
        // bits.
        window.MouseDown(errImg.TranslatePoint(new Point(5, 5), window)!.Value, MouseButton.Left);
        window.WaitUntil(() => window.OwnedWindows.Any(w => w is dialog));
        Assert.Contains("Неисправен кварц", ((dialog)window.OwnedWindows.First(w => w is dialog)).Control<TextBlock>("tContent").Text);
        window.Shut();
    }

    [AvaloniaFact]
    public void StartOnAMissingPort_LogsTheOpenErrorAndKeepsStart()
    {
        // The port does not exist, so opening it fails, the error is logged, and the Start button
        // stays enabled.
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
        // Retries take time before the failure, hence the longer wait of 60.
        window.WaitForLog("Подключение не удалось", 60);

        Assert.Contains(window.OwnedWindows, w => w is dialog);
        Assert.Equal("Старт", window.Control<Button>("btnStart").Content);
        window.Shut();
    }

    /// <summary>
    /// A detector at address 5 answers its settings but not its gas names, so the program tries
    /// address 1 (a detector reset to its defaults); silence there keeps address 5.
    /// </summary>
    [AvaloniaFact]
    public void GasNamesUnread_AndNoAnswerAtAddress1_KeepsTheAddressGiven()
    {
        using ScriptedPeer peer = new ScriptedPeer(frame => frame[0] == 5 && frame[1] == 3 && frame[3] == 0
            ? ScriptedPeer.WithCrc(new byte[] { 5, 3, (byte)(2 * frame[5]) }.Concat(new byte[2 * frame[5]]).ToArray())
            : null);
        // The peer answers only function 3 reads at address 5 whose start register has a low byte
        // of 0, replying with 2 × count zero bytes. The gas name reads, and everything sent to
        // address 1, get no reply.
        MainWindow window = Harness.OpenWindow(peer.Port, 5);
        window.WaitForLog("Ошибка связи с прибором", 60);

        // After the fallback to address 1 gets no answer, both settings files must still hold 5.
        Assert.Equal(5, Properties.Settings.LoadSettings().adress);
        Assert.Contains("\"Address\": 5", File.ReadAllText("Devices.json"));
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
    public void Modbus_TestFramePassesOnTheDevicesEcho()
    {
        using ScriptedPeer peer = new ScriptedPeer(frame => frame, 5);
        // The peer echoes every frame, which is what TestSGM130 accepts as a pass.
        modbus mb = Harness.OpenModbus(peer.Port);

        Assert.True(mb.TestSGM130(1), mb.modbusStatus);
        mb.Close();
    }

    [Fact]
    public void Modbus_ArchiveReadWaitsAsLongAsTheArchiveTakesToArrive()
    {
        // 5000 bytes at about the pace of a 9600 baud line: some 6 s, longer than the cap of a
        // short reply.
        byte[] archive = new byte[5000];
        // A fixed seed keeps the archive contents the same on every run.
        new Random(1).NextBytes(archive);
        using ScriptedPeer peer = new ScriptedPeer(_ => new byte[] { 1, 0x5A, 0x13, 0x88 }.Concat(archive).ToArray(), 6, 120);
        modbus mb = Harness.OpenModbus(peer.Port);
        byte[] result = Array.Empty<byte>();

        Assert.True(mb.read_arhive(1, ref result, 0), mb.modbusStatus);
        Assert.Equal(archive, result);
        mb.Close();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Modbus_UdpWritesAreFunction16_AndFailWhenNoReplyComes(bool group)
    {
        using UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The 10 s receive timeout makes the test fail, rather than hang, if no request arrives.
        peer.Client.ReceiveTimeout = 10000;
        int port = ((IPEndPoint)peer.Client.LocalEndPoint!).Port;
        modbus mb = new modbus();
        bool Write() => group
            ? mb.WriteGroupReg("127.0.0.1", port, 1, 0x2008, 1, new short[] { 250 }, true)
            : mb.WriteReg("127.0.0.1", port, 1, 0x2008, 1, new short[] { 250 }, true);

        // The write blocks while it waits for a reply, so it runs on another thread while this
        // thread acts as the peer.
        Task<bool> write = Task.Run(Write);
        IPEndPoint? from = null;
        byte[] request = peer.Receive(ref from);
        // The first 12 bytes are the header, the function, the start address and the quantity,
        // which is exactly the shape of a function 16 reply.
        peer.Send(request, 12, from);
        Assert.True(await write);
        // Skipping 6 bytes leaves unit 1, function 0x10, register 0x2008, quantity 1, byte count 2
        // and the value 250.
        Assert.Equal(new byte[] { 1, 0x10, 0x20, 0x08, 0, 1, 2, 0, 250 }, request[6..]);

        write = Task.Run(Write);
        // The second write gets no reply; it must end through its own timeout within 10 s and
        // report false.
        Assert.Same(write, await Task.WhenAny(write, Task.Delay(10000)));
        Assert.False(await write);
    }

    [Fact]
    public void ReadGroup_ReadsBothWordsOfA32BitParameterAtTheGroupsEnd()
    {
        using DeviceStandIn device = new DeviceStandIn(input: new Dictionary<int, int> { [0x1001] = 0x0024, [0x1002] = 0xA0F1 });
        Tallalin model = new Tallalin();
        // A 32-bit parameter that starts at 0x1001 occupies 0x1001 and 0x1002, the last two words
        // of the group.
        model.lParamsAdd("serial", "_none", 0x1001, 0x1000, 1, 4, TypesVal.tInt, 0, 0, 0, false, 0, true);
        modbus mb = Harness.OpenModbus(device.Port);

        Assert.True(model.readGroup(0x1000, mb, new int[4, 2]));
        // The high word comes first: 0x0024 and 0xA0F1 combine into 0x0024A0F1.
        Assert.Equal(0x0024A0F1, model.lParams[0].intval);
        mb.Close();
    }

    [Fact]
    public void Modbus_RefusesAReplyWithABadCrc()
    {
        using ScriptedPeer peer = new ScriptedPeer(_ => new byte[] { 1, 3, 2, 0x12, 0x34, 0x00, 0x00 });
        // The reply's last two bytes are zero instead of the CRC of the frame, so the frame is
        // refused and modbusStatus names the CRC.
        modbus mb = Harness.OpenModbus(peer.Port);
        short[] values = new short[1];

        Assert.False(mb.SendFc3(1, 3, 1, ref values, 3, "test"));
        Assert.Contains("CRC", mb.modbusStatus);
        mb.Close();
    }
}

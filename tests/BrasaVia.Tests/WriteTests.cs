using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BrasaVia.library;
using Modbus;
using Xunit;

namespace BrasaVia.Tests;

public class WriteTests
{
    private static (DeviceStandIn, MainWindow) Connect(Dictionary<int, int>? holding = null)
    {
        DeviceStandIn device = new DeviceStandIn(holding);
        MainWindow window = Harness.Connect(device);
        return (device, window);
    }

    [AvaloniaFact]
    public void Apply_WritesTheChannelInServiceMode_AndShowsWhatTheDetectorStored()
    {
        (DeviceStandIn device, MainWindow window) = Connect(new Dictionary<int, int> { [0x2008] = 200, [0x200B] = 0x0A05 });
        using (device)
        {
            // A comma is accepted as the decimal mark; after the read-back, the value shows as
            // "25.0".
            window.Control<TextBox>("ipt_Threshold1").Text = "25,0";
            window.Control<ComboBox>("cbLimit1").SelectedIndex = 1;
            window.Control<TextBox>("ipt_Delay1").Text = "7";
            window.Control<Control>("SensorsForm").ClickText("Применить");
            window.WaitForLog("Запись успешно завершена");

            List<(int Register, int Value)> writes = device.Writes();
            int serviceOn = writes.IndexOf((0x0005, 0x80));
            // Service mode must be on before the threshold is written. That write is 0x80FA: 0xFA
            // is 250, which is 25.0 in tenths, with bit 0x8000 set alongside.
            Assert.True(serviceOn >= 0 && serviceOn < writes.IndexOf((0x2008, 0x80FA)));
            Assert.Equal((0x0005, 0), writes.Last());
            // A delay of 7 replaces only the low byte: 0x0A05 becomes 0x0A07, and the high byte
            // 0x0A is kept.
            Assert.Equal(0x0A07, device.Written()[0x200B]);
            Assert.Equal("25.0", window.Control<TextBox>("ipt_Threshold1").Text);
            Assert.Equal(1, window.Control<ComboBox>("cbLimit1").SelectedIndex);
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void ApplyInMg_ScalesWithTheDecimalCountTypedWithTheValues()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            window.Click("btn_Sensor2");
            // A decimal count of 1 scales 5.5 by 10 to 55, which is written to 0x2208, the
            // threshold register of channel 2.
            window.Control<TextBox>("ipt_Discret").Text = "1";
            window.Control<TextBox>("ipt_Threshold1").Text = "5.5";
            window.Control<Control>("SensorsForm").ClickText("Применить");
            window.WaitForLog("Запись успешно завершена");

            Assert.Equal(55, device.Written()[0x2208]);
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void Apply_WhenTheDetectorDoesNotEnterServiceMode_SaysSoAndDropsTheWrite()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            // An address no detector answers at, typed while connected, is used at once.
            window.Control<TextBox>("tbAdress").Text = "9";
            window.Control<TextBox>("tbAdress").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Input.InputElement.LostFocusEvent));
            window.Control<Control>("SensorsForm").ClickText("Применить");
            // The failure needs the detector's retries to run out, hence the wait of 60. The wait
            // page must also close before the assertion.
            window.WaitForLog("Прибор не подтвердил автоматический переход в сервисный режим", 60);
            window.WaitUntil(() => !window.Control<Grid>("wait_page").IsVisible);

            // Without a confirmed service mode, not even the 0x0005 switch is recorded, so nothing
            // at all was written.
            Assert.Empty(device.Writes());
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void ApplyWithNoEdit_LeavesEveryStoredValue()
    {
        Dictionary<int, int> stored = new Dictionary<int, int>
        {
            [0x2001] = 0, [0x2002] = 1000, [0x2008] = 0x80C3, [0x2009] = 235, [0x200A] = 0x0A14, [0x200B] = 0x0A05,
            [0x200C] = 30, [0x200D] = 2, [0x200F] = 500,
        };
        (DeviceStandIn device, MainWindow window) = Connect(stored);
        using (device)
        {
            window.Control<Control>("SensorsForm").ClickText("Применить");
            window.WaitForLog("Запись успешно завершена");

            // Only parameter registers from 0x2000 up are checked, which leaves out the 0x0005
            // switches. Unseeded registers must come back as 0, through GetValueOrDefault.
            foreach ((int register, int value) in device.Written().Where(w => w.Key >= 0x2000))
                Assert.Equal(stored.GetValueOrDefault(register), value);
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void ApplyRefusesABadNumber_AndResetReadsTheStoredValuesBack()
    {
        (DeviceStandIn device, MainWindow window) = Connect(new Dictionary<int, int> { [0x2008] = 200 });
        using (device)
        {
            window.Control<TextBox>("ipt_Threshold1").Text = "1,2,3";
            window.Control<Control>("SensorsForm").ClickText("Применить");
            // The log quotes the rejected text, and the whole write is dropped before anything is
            // sent.
            Assert.Contains(window.LogLines(), line => line.Contains("«1,2,3»"));
            Assert.Empty(device.Writes());

            window.Control<Control>("SensorsForm").ClickText("Сбросить");
            // Reset reads back 200 and shows "20.0", replacing the bad text.
            window.WaitUntil(() => window.Control<TextBox>("ipt_Threshold1").Text == "20.0");
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void UnitSwitch_WritesTheMgFlag_AndTheLabelsFollow()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            // Checking this radio button writes at once, with no Apply; the flag is bit 0x0100 of
            // 0x2028.
            window.Control<RadioButton>("rbUnitMas1").IsChecked = true;
            window.WaitForLog("Единица измерения успешно настроена");
            window.WaitUntil(() => window.Control<Label>("l_unit0").Content as string == "мг/м³");

            Assert.Equal(0x0100, device.Written()[0x2028] & 0x0100);
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void DeviceSettings_AreWritten_AndANewAddressIsConfirmedAndSaved()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            window.Control<TextBox>("ipt_Hart").Text = "3";
            window.Control<TextBox>("ipt_NetworkAddress").Text = "5";
            window.Control<CheckBox>("cbBLE").IsChecked = false;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // Waits 2.5 s on the clock while the UI keeps pumping, before Apply is pressed.
            window.WaitUntil(() => clock.ElapsedMilliseconds > 2500);
            window.Control<Control>("SettingsForm").ClickText("Применить");
            window.WaitForLog("Адрес 5 и скорость 9600 бод подтверждены", 60);

            Assert.Equal(3, device.Written()[0x0004]);
            // Address 5 goes into the high byte and speed code 3 into the low byte, giving 0x0503,
            // which the log reports as 9600 baud.
            Assert.Equal(0x0503, device.Written()[0x0003]);
            // Unchecking BLE is expected to leave bit 0x8000 of register 6 set.
            Assert.Equal(0x8000, device.Written()[0x0006] & 0x8000);
            // Once the new address is confirmed, it is saved in both Settings.json and the profile
            // in Devices.json.
            Assert.Equal(5, Properties.Settings.LoadSettings().adress);
            Assert.Contains("\"Address\": 5", File.ReadAllText("Devices.json"));
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void DeviceSettings_RefuseAnAddressOutsideTheRange()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            // 248 is above 247, the highest unicast Modbus address, so a dialog is shown and
            // nothing is written.
            window.Control<TextBox>("ipt_NetworkAddress").Text = "248";
            window.Control<Control>("SettingsForm").ClickText("Применить");
            window.WaitUntil(() => window.OwnedWindows.Any(w => w is dialog));

            Assert.Empty(device.Writes());
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void WorkModeMenu_SwitchesToServiceAndBack()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            bool ServiceShown() => window.Control<StackPanel>("logState").Children.OfType<SelectableTextBlock>()
                .Any(t => t.Text == "Состояние датчика: сервисный режим");
            window.ClickText("Сервисный");
            window.WaitUntil(ServiceShown);
            window.ClickText("Рабочий");
            window.WaitUntil(() => !ServiceShown());

            // Switching modes writes only 0x80 and then 0, and never touches the parameters.
            Assert.Equal(new[] { 0x80, 0 }, device.Writes().Select(w => w.Value));
            window.Shut();
        }
    }

    [AvaloniaFact]
    public void Refresh_WaitsForARunningWrite_ThenRereadsEverything()
    {
        (DeviceStandIn device, MainWindow window) = Connect();
        using (device)
        {
            window.Control<Control>("SensorsForm").ClickText("Применить");
            // Refresh is pressed while the write is still running, so it is queued rather than run
            // at once.
            window.ClickText("Обновить");
            Assert.Contains(window.LogLines(), line => line.Contains("Обновление поставлено в очередь"));
            window.WaitForLog("Обновление параметров");

            string[] log = window.LogLines();
            Assert.True(System.Array.FindIndex(log, l => l.Contains("Запись успешно завершена"))
                < System.Array.FindIndex(log, l => l.Contains("Обновление параметров")));
            // Two "all read" lines are expected: the one from connecting and the one from the
            // queued refresh.
            window.WaitUntil(() => window.LogLines().Count(l => l.Contains("Все параметры успешно считаны")) == 2);
            window.Shut();
        }
    }

    [Fact]
    public void WriteGroup_MergesBitFields_KeepingTheOtherFieldAndTheBitsOutsideTheTable()
    {
        using DeviceStandIn device = new DeviceStandIn(new Dictionary<int, int> { [0x2100] = 0xAB21 });
        Tallalin model = new Tallalin();
        // Two 4-bit fields share 0x2100: "low" covers bits 0–3 and "high" covers bits 4–7.
        model.lParamsAdd("low", "_none", 0x2100, 0x2100, 0, 3, TypesVal.tTwin, 0, 4, 0, false, 1, false);
        model.lParamsAdd("high", "_none", 0x2100, 0x2100, 0, 3, TypesVal.tTwin, 4, 4, 0, false, 1, true);
        model.lParams[0].intval = 5;
        model.lParams[1].intval = 2;
        modbus mb = Harness.OpenModbus(device.Port);

        Assert.True(model.writeGroup(0x2100, mb));
        // The stored value 0xAB21 has low byte 0x21. Writing 5 into bits 0–3 and 2 into bits 4–7
        // gives 0x25, while 0xAB is kept, so the result is 0xAB25.
        Assert.Equal(0xAB25, device.Written()[0x2100]);
        mb.Close();
    }

    [Fact]
    public void WriteGroup_WritesTheNetworkRegisterLast()
    {
        using DeviceStandIn device = new DeviceStandIn();
        Tallalin model = new Tallalin();
        // Address in bits 8–15 and speed in bits 0–7 share register 3, and hart is in register 4.
        model.lParamsAdd("address", "_none", 3, 0, 3, 3, TypesVal.tTwin, 8, 8, 0, false, 4, false);
        model.lParamsAdd("speed", "_none", 3, 0, 3, 3, TypesVal.tTwin, 0, 8, 0, false, 4, true);
        model.lParamsAdd("hart", "_none", 4, 0, 4, 3, TypesVal.tShort, 0, 0, 0, false, 4, false);
        model.lParams[0].intval = 7;
        model.lParams[1].intval = 3;
        model.lParams[2].intval = 2;
        modbus mb = Harness.OpenModbus(device.Port);

        Assert.True(model.writeGroup(0, mb));
        // Register 4 is written first even though it is listed last. Register 3 follows as 0x0703,
        // which is address 7 and speed 3, and the write of register 3 sets NetworkRegisterChanged.
        Assert.Equal(new[] { (4, 2), (3, 0x0703) }, device.Writes());
        Assert.True(model.NetworkRegisterChanged);
        mb.Close();
    }

    [Fact]
    public void WriteGroup_StopsAtTheFirstRefusedWrite()
    {
        List<int> requested = new List<int>();
        using ScriptedPeer peer = new ScriptedPeer(frame =>
        {
            // The peer records the start register of each request. 0x2002 gets an exception reply
            // (0x86, code 2), and every other request is echoed as accepted.
            requested.Add(frame[2] << 8 | frame[3]);
            return frame[3] == 0x02 ? ScriptedPeer.WithCrc(1, 0x86, 2) : frame;
        });
        Tallalin model = new Tallalin();
        for (int register = 1; register <= 3; register++)
            model.lParamsAdd("p" + register, "_none", 0x2000 + register, 0x2000, register, 3, TypesVal.tShort, 0, 0, 0, false, 0, false);
        modbus mb = Harness.OpenModbus(peer.Port);

        Assert.False(model.writeGroup(0x2000, mb));
        // 0x2003 is never requested, so the group write stops at the first refused register.
        Assert.Equal(new[] { 0x2001, 0x2002 }, requested);
        mb.Close();
    }

    [Fact]
    public void SetUnit_RollsBackWhenTheDetectorDoesNotConfirm()
    {
        using ScriptedPeer peer = new ScriptedPeer(frame => frame[1] == 3 ? ScriptedPeer.WithCrc(1, 3, 2, 0, 0) : frame);
        Tallalin model = new Tallalin();
        model.unit_mg[0] = 1;
        modbus mb = Harness.OpenModbus(peer.Port);

        Assert.False(model.setUnit(0, mb, new int[4, 2]));
        // On failure, the flag set to 1 before the call is rolled back to 0.
        Assert.Equal(0, model.unit_mg[0]);
        Assert.Equal("Прибор не подтвердил переход на мг/м3", mb.modbusStatus);
        mb.Close();
    }
}

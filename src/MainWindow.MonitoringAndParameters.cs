/*
 * Drives the main window's monitoring cycle and the editing of parameters for the selected device
 * tTallalin[tDev]. Background reads and writes run on worker and signal the UI through flags
 * (needRefreshMain, needRefreshChannelStatus, needRefreshDyn, needReadFinish). timer_Tick consumes
 * and clears these flags, dyn_timer_Tick queues periodic dynamic reads, and led_timer_Tick blinks
 * the status LED. btn_Start opens the port and starts all three timers; on disconnect it clears
 * every pending request flag and waits for worker before closing the port. In the other direction,
 * setIntVal and UploadControl turn text boxes into scaled integers in lParams before btn_Apply
 * queues a group write, and configurations can also be loaded from or saved to XML with
 * XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using BrasaVia.library;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each block clears its flag before it refreshes, so a flag the worker sets again during
        /// the refresh survives until the next tick. Every block is skipped while
        /// initialConnectionReadPending is true, so flags accumulate until the first connection
        /// read has finished. The timer stops itself at the end of any tick where bConn is false.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (needRefreshMain && !initialConnectionReadPending)
            {
                needRefreshMain = false;
                cbBLE.IsChecked = tTallalin[tDev].BLEMode;
                try
                {
                    // These are lParams indices shown in editable boxes and in read-only blocks.
                    // UpdateControl checks the actual control type, so an index whose control is
                    // of the other kind is left untouched.
                    int[] textBoxParams = { 2, 4, 5, 6, 7 };
                    int[] textBlockParams = { 1, 8, 9, 10, 11, 12 };
                    foreach (int index in textBoxParams)
                    {
                        UpdateControl(index, typeof(TextBox));
                    }
                    foreach (int index in textBlockParams)
                    {
                        UpdateControl(index, typeof(TextBlock));
                    }
                    // This runs after the generic updates, so fields bound to the active channel
                    // end up with its values, including "0" defaults while unconnected.
                    RefreshActiveSensorControls();
                }
                catch (Exception ex)
                {
                    // An exception from any update, such as a control name that is not found, is
                    // logged here. The steps after the try block still run.
                    printLog(ex.Message, Brushes.Orange);
                }
                RefreshSensorAvailability();
                // The same unit text goes to all six labels l_unit0..l_unit5 of the active tab.
                string unit = GetChannelUnit(tTabs);
                for (int i = 0; i < 6; i++)
                {
                    this.FindControl<Label>("l_unit" + i).Content = unit;
                }
                tbGazFormula.Text = tTallalin[tDev].gazes[tTabs];
                tbUnit.Text = unit;
                UpdateUnitSelector();
                // While unconnected, and while no parameter of this channel has a value, the
                // decimal-count field shows 1 instead of diskret[tTabs,1].
                ipt_Discret.Text = UseUnconnectedSensorDefaults(tTabs) ? "1" : diskret[tTabs, 1].ToString();
                refreshLimitVector();
                // The intval of lParams[3] is used directly as the combo index.
                cbBaudCon.SelectedIndex = tTallalin[tDev].lParams[3].intval;
                int calibrateIndex = Calibrate.SelectedCalibrateIndex;
                // The Calibrate unit is updated only for a channel selection of 0..3, with a fixed
                // fallback text when the channel unit is blank.
                if (calibrateIndex >= 0 && calibrateIndex < 4)
                {
                    string calibrateUnit = tTallalin[tDev].units[calibrateIndex];
                    Calibrate.tbUnit.Text = string.IsNullOrWhiteSpace(calibrateUnit) ? "%НКПР" : calibrateUnit;
                }
            }
            if (needRefreshChannelStatus && !initialConnectionReadPending)
            {
                needRefreshChannelStatus = false;
                RefreshSensorAvailability();
            }
            if (needRefreshDyn && !initialConnectionReadPending)
            {
                needRefreshDyn = false;
                // The loop stops at the first null gas name, so later channels are not updated. An
                // empty name only skips its own channel.
                for (int i = 0; i < 4; i++)
                {
                    if (tTallalin[tDev].gazes[i] == null)
                    {
                        break;
                    }
                    if (tTallalin[tDev].gazes[i].Length > 0)
                    {
                        // The decimal count comes from diskret[channel, unit_mg[channel]]. For
                        // example, with unit_mg 1 and diskret[i,1] = 2, a concentration of 5.5 is
                        // shown as "5.50".
                        this.FindControl<TextBlock>("tb_mon" + i).Text =
                            tTallalin[tDev].concs[i].ToString("F" + diskret[i, tTallalin[tDev].unit_mg[i]]);
                    }
                }
                int calibrateIndex = Calibrate.SelectedCalibrateIndex;
                // With no valid Calibrate selection, the active tab's channel is shown instead.
                // The sensor concentration always uses diskret column 0, whatever unit_mg is.
                if (calibrateIndex < 0 || calibrateIndex > 3)
                {
                    calibrateIndex = tTabs;
                }
                Calibrate.tbConc.Text = tTallalin[tDev].concs_sens[calibrateIndex].ToString("F" + diskret[calibrateIndex, 0]);
                tbConc.Text = tTallalin[tDev].concs[tTabs].ToString("F" + diskret[tTabs, tTallalin[tDev].unit_mg[tTabs]]);
            }
            if (needReadFinish && !initialConnectionReadPending)
            {
                needReadFinish = false;
                printLog("Все параметры успешно считаны", Brushes.LightGreen);
            }
            if (!bConn)
            {
                // btn_Start and ofd_FileOk start the timer again. When unconnected, it therefore
                // runs one tick after a file load and then stops.
                timer.Stop();
            }
        }

        /// <summary>
        /// Looks up the control named by lParams[index].editname and writes strval only when the
        /// control's runtime type matches controlType. A lookup that finds nothing, or a type
        /// mismatch, changes nothing.
        /// </summary>
        private void UpdateControl(int index, Type controlType)
        {
            Control control = this.FindControl<Control>(tTallalin[tDev].lParams[index].editname);
            if (controlType == typeof(TextBox) && control is TextBox textBox)
            {
                textBox.Text = tTallalin[tDev].lParams[index].strval;
                return;
            }
            if (controlType == typeof(TextBlock) && control is TextBlock textBlock)
            {
                textBlock.Text = tTallalin[tDev].lParams[index].strval;
            }
        }

        /// <summary>
        /// A channel button, on the main window and in Calibrate, is shown when the channel has a
        /// gas name or when its state reports one of two sensor-fault texts. A faulted channel
        /// without a gas name therefore gets a button captioned "НД" with an empty Tag. The
        /// monitoring grid g_monN depends only on the gas name.
        /// </summary>
        private void RefreshSensorAvailability()
        {
            for (int i = 0; i < 4; i++)
            {
                string unit = GetChannelUnit(i);
                this.FindControl<Label>("l_unitMon" + i).Content = unit;
                bool hasGas = !string.IsNullOrWhiteSpace(tTallalin[tDev].gazes[i]);
                string state = tTallalin[tDev].states[i] ?? string.Empty;
                bool sensorFault = state.Contains("нет связи с сенсором", StringComparison.OrdinalIgnoreCase)
                                   || state.Contains("отсутствует сенсор либо он повреждён", StringComparison.OrdinalIgnoreCase);
                bool visible = hasGas | sensorFault;
                string caption = hasGas ? tTallalin[tDev].gazes[i] : "НД";
                Button mainButton = this.FindControl<Button>("btn_Sensor" + i);
                Button calibrateButton = Calibrate.FindControl<Button>("btn_Sensor" + i);
                mainButton.IsVisible = visible;
                mainButton.IsEnabled = visible;
                calibrateButton.IsVisible = visible;
                calibrateButton.IsEnabled = visible;
                if (visible)
                {
                    mainButton.Content = caption;
                    calibrateButton.Content = caption;
                    mainButton.Tag = hasGas ? unit : string.Empty;
                    calibrateButton.Tag = hasGas ? unit : string.Empty;
                }
                this.FindControl<Grid>("g_mon" + i).IsVisible = hasGas;
                if (hasGas)
                {
                    this.FindControl<Label>("l_g_mon" + i).Content = tTallalin[tDev].gazes[i];
                }
            }
        }

        /// <summary>
        /// Updates indices startIndex up to, but not including, endIndex. When startIndex &gt;=
        /// endIndex it does nothing.
        /// </summary>
        private void UpdateControls(int startIndex, int endIndex, Type controlType)
        {
            for (int i = startIndex; i < endIndex; i++)
            {
                UpdateControl(i, controlType);
            }
        }

        /// <summary>
        /// Returns true only when disconnected and no parameter bound to this channel has a
        /// non-blank strval. While connected, it always returns false.
        /// </summary>
        private bool UseUnconnectedSensorDefaults(int channel)
        {
            if (bConn)
            {
                return false;
            }
            for (int i = 0; i < tTallalin[tDev].tParam; i++)
            {
                Params param = tTallalin[tDev].lParams[i];
                if (param != null && param.nSens == channel && !string.IsNullOrWhiteSpace(param.strval))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills every control bound to the active channel, skipping parameters with no editname or
        /// with "_none". In default mode, text boxes and text blocks show "0". tb_SensorType is the
        /// exception: when its strval is non-blank it is decoded from intval through getTypeSens,
        /// and otherwise it shows the raw strval.
        /// </summary>
        private void RefreshActiveSensorControls()
        {
            if (tTabs < 0 || tTabs > 3)
            {
                return;
            }
            bool useDefaults = UseUnconnectedSensorDefaults(tTabs);
            for (int i = 0; i < tTallalin[tDev].tParam; i++)
            {
                Params param = tTallalin[tDev].lParams[i];
                if (param == null || param.nSens != tTabs || string.IsNullOrWhiteSpace(param.editname) || param.editname == "_none")
                {
                    continue;
                }
                Control control = this.FindControl<Control>(param.editname);
                if (control is TextBox textBox)
                {
                    textBox.Text = useDefaults ? "0" : param.strval;
                }
                else if (control is TextBlock textBlock)
                {
                    if (param.editname == "tb_SensorType" && !string.IsNullOrWhiteSpace(param.strval))
                    {
                        textBlock.Text = tTallalin[tDev].getTypeSens(param.intval);
                    }
                    else
                    {
                        textBlock.Text = useDefaults && param.editname != "tb_SensorType" ? "0" : param.strval;
                    }
                }
            }
        }

        /// <summary>
        /// The modes are checked in priority order: service or init gives white, then alert gives
        /// orange, then alarm gives orange-red, and anything else gives green. A device in both
        /// alert and alarm shows orange.
        /// </summary>
        private void led_timer_Tick(object sender, EventArgs e)
        {
            if (tTallalin[tDev].ServiceMode || tTallalin[tDev].InitMode)
            {
                tColorLed = Brushes.White;
            }
            else if (tTallalin[tDev].AlertMode)
            {
                tColorLed = Brushes.Orange;
            }
            else if (tTallalin[tDev].AlarmMode)
            {
                tColorLed = Brushes.OrangeRed;
            }
            else
            {
                tColorLed = Brushes.LightGreen;
            }
            // The fill alternates between gray and the mode colour on each tick, so the LED blinks
            // at half the timer rate.
            rLedState.Fill = tColorPos ? Brushes.Gray : tColorLed;
            tColorPos = !tColorPos;
        }

        private void dyn_timer_Tick(object sender, EventArgs e)
        {
            // A dynamic read starts only when the worker is idle and no network-settings write is
            // pending. A busy tick skips the read but still redraws the state from the last values
            // read.
            if (!networkSettingsWritePending && !worker.IsBusy)
            {
                readDyn = true;
                worker.RunWorkerAsync();
            }
            StateHandler();
            if (tTallalin[tDev].errState != null)
            {
                // The error icon is shown when errState is longer than 5 characters. A null
                // errState leaves the icon's visibility unchanged.
                errImg.IsVisible = tTallalin[tDev].errState.Length > 5;
            }
        }

        /// <summary>
        /// Rebuilds the state panel from scratch. The main state is shown green for OK, azure for
        /// service mode and gold for anything else. Channel lines stop at the first null gas name,
        /// because the return ends the method, and names shorter than 2 characters are skipped.
        /// </summary>
        private void StateHandler()
        {
            logState.Children.Clear();
            if (tTallalin[tDev].mainState == "OK")
            {
                printState("Состояние датчика: OK", Brushes.LightGreen);
            }
            else if (tTallalin[tDev].mainState == "сервисный режим")
            {
                printState("Состояние датчика: сервисный режим", Brushes.Azure);
            }
            else
            {
                printState("Состояние датчика: " + tTallalin[tDev].mainState, Brushes.Gold);
            }
            for (int i = 0; i < 4; i++)
            {
                if (tTallalin[tDev].gazes[i] == null)
                {
                    return;
                }
                if (tTallalin[tDev].gazes[i].Length > 1)
                {
                    string line;
                    // With unit_mg 0 the line uses the channel's own unit text; otherwise it is
                    // labelled mg/m3. A null state drops the line, and a state containing "порог"
                    // is drawn in red.
                    if (tTallalin[tDev].unit_mg[i] == 0)
                    {
                        line = tTallalin[tDev].gazes[i] + ", " + tTallalin[tDev].units[i] + ": " + tTallalin[tDev].states[i];
                    }
                    else
                    {
                        line = tTallalin[tDev].gazes[i] + ",  мг/м3: " + tTallalin[tDev].states[i];
                    }
                    if (tTallalin[tDev].states[i] != null)
                    {
                        printState(line, tTallalin[tDev].states[i].Contains("порог") ? Brushes.IndianRed : Brushes.LightCyan);
                    }
                }
            }
        }

        private async void btn_Start(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a device switch or a disconnect is running, so connect and
            // disconnect cannot overlap.
            if (deviceSwitchInProgress || disconnectInProgress)
            {
                return;
            }
            Button thisButton = (Button)sender;
            if (!bConn)
            {
                disconnectRequested = false;
                btn_SensorForm(btn_Sensor0, e);
                HideSensorChannels();
                // The profile entered in the UI is cloned into deviceProfiles, saved and applied
                // before the port is opened.
                ConnectionProfile profile = ReadConnectionProfile();
                deviceProfiles[tDev] = profile.Clone();
                SaveConnectionProfile(profile);
                SaveDeviceProfiles();
                ApplyConnectionProfile(profile);
                // The address is clamped to 1..247, the Modbus unit address range: 0 becomes 1 and
                // 300 becomes 247. The timeout is at least 100.
                tTallalin[tDev].Adress = (byte)Math.Clamp(profile.Address, 1, 247);
                int timeout = Math.Max(100, profile.Timeout);
                triedDefaultAddress = false;
                // While this flag is set, timer_Tick holds back all of its refreshes.
                initialConnectionReadPending = true;
                initialChannelStatusRead = false;
                initialChannelStatusReadAttempts = 0;
                tTallalin[tDev].errConnect = false;
                thisButton.Content = "Подключение…";
                thisButton.IsEnabled = false;
                ShowWriteWait($"Подключение к прибору по адресу {tTallalin[tDev].Adress}. Считывание параметров…");
                printLog("Подключение к прибору " + tTallalin[tDev].Adress + ". Ожидание ответа и чтение параметров", Brushes.LightYellow);
                // Yields so the wait overlay and the button text can render before mb.Open is
                // called.
                await Task.Yield();
                if (!mb.Open(profile.Port, profile.Baud, profile.DataBits, profile.Parity, profile.StopBits, timeout, timeout))
                {
                    // On failure, the flag is cleared, the Start button and the unconnected tabs
                    // are restored, and mb.modbusStatus is logged.
                    initialConnectionReadPending = false;
                    HideWriteWait();
                    thisButton.Content = "Старт";
                    thisButton.IsEnabled = true;
                    ShowUnconnectedChannelTabs();
                    printLog(mb.modbusStatus, Brushes.IndianRed);
                    return;
                }
                thisButton.Content = "Стоп";
                thisButton.IsEnabled = true;
                bConn = true;
                connectedDeviceIndex = tDev;
                readGazName = true;
                // The first read fetches group 0 with readGazName set. The timers started next
                // then poll the device and refresh the UI.
                ReadGroup(0, false);
                timer.Start();
                dyn_timer.Start();
                led_timer.Start();
                RefreshDeviceTabs();
            }
            else
            {
                // disconnectRequested is set before RequestClose, the timers are stopped, and
                // every pending read and write request flag is cleared, so nothing left over is
                // queued for the next connection.
                disconnectInProgress = true;
                disconnectRequested = true;
                mb.RequestClose();
                timer.Stop();
                dyn_timer.Stop();
                led_timer.Stop();
                bConn = false;
                connectedDeviceIndex = null;
                thisButton.Content = "Отключение…";
                thisButton.IsEnabled = false;
                RefreshDeviceTabs();
                fullRefreshPending = false;
                readGroup = false;
                reportGroupReadCompletion = false;
                readGazName = false;
                readDyn = false;
                readAll = false;
                readSensInp = false;
                writeGroup = false;
                setWMode = false;
                setUnit = false;
                setCalib = false;
                networkSettingsWritePending = false;
                initialConnectionReadPending = false;
                initialChannelStatusRead = false;
                initialChannelStatusReadAttempts = 0;
                try
                {
                    // Polls every 25 ms until the current worker job ends, then closes the port.
                    // If Close fails, the error is logged and the return skips the "disconnected"
                    // message, but the finally block still resets the flags and the button.
                    while (worker.IsBusy)
                    {
                        await Task.Delay(25);
                    }
                    if (mb.sp.IsOpen && !mb.Close())
                    {
                        printLog(mb.modbusStatus, Brushes.DarkRed);
                        return;
                    }
                    printLog("Отключение", Brushes.Gold);
                    ShowUnconnectedChannelTabs();
                }
                finally
                {
                    disconnectRequested = false;
                    disconnectInProgress = false;
                    HideWriteWait();
                    Calibrate.CompletePendingOperation();
                    thisButton.Content = "Старт";
                    thisButton.IsEnabled = true;
                    RefreshDeviceTabs();
                }
            }
        }

        /// <summary>
        /// Requests a background read of one register group. It does nothing if the port is closed,
        /// and it only logs a message if the worker is busy. Callers that must not lose the read
        /// therefore wait for the worker first, as btn_ClearParams does. reportCompletion is stored
        /// for the worker.
        /// </summary>
        private void ReadGroup(ushort group, bool reportCompletion = false)
        {
            if (!mb.sp.IsOpen)
            {
                return;
            }
            if (worker.IsBusy)
            {
                printLog("Обработчик занят", Brushes.IndianRed);
                return;
            }
            group_read = group;
            reportGroupReadCompletion = reportCompletion;
            readGroup = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Discards unapplied edits by reading the active channel's group back from the device.
        /// </summary>
        private async void btn_ClearParams(object sender, RoutedEventArgs e)
        {
            if (!bConn || !mb.sp.IsOpen)
            {
                printLog("Невозможно сбросить изменения: прибор не подключён", Brushes.IndianRed);
                return;
            }
            // Each channel's group is its sensor register block, so channel 2 reads group
            // 0x2200. btn_Apply writes to the same numbering.
            ushort activeGroup = arSensorRegs[tTabs];
            printLog("Чтение фактических параметров из прибора", Brushes.Azure);
            while (worker.IsBusy)
            {
                await Task.Delay(50);
            }
            // The connection is checked again because a disconnect can complete while waiting for
            // the worker.
            if (!bConn || !mb.sp.IsOpen)
            {
                printLog("Соединение потеряно до чтения параметров", Brushes.IndianRed);
                return;
            }
            ReadGroup(activeGroup, true);
        }

        /// <summary>
        /// Parses the active channel's text boxes into lParams, merges the limit selectors and
        /// queues a group write to arSensorRegs[tTabs]. If a field fails to parse, writeGroup is
        /// not set and the error, or a generic message, is logged. Fields parsed before the bad one
        /// keep their new intval.
        /// </summary>
        private void btn_Apply(object sender, RoutedEventArgs e)
        {
            if (!bConn || !mb.sp.IsOpen)
            {
                printLog("Невозможно применить параметры: прибор не подключён", Brushes.IndianRed);
                return;
            }
            printLog("Запись параметров", Brushes.Azure);
            group_write = arSensorRegs[tTabs];
            if (setIntVal(tTabs))
            {
                writeLimitVector();
                writeGroup = true;
                if (tTallalin[tDev].unit_mg[tTabs] == 1 || needSetDiscretMg)
                {
                    needSetDiscretMg = false;
                }
                TryStartPendingWriteOperation();
                return;
            }
            printLog(string.IsNullOrWhiteSpace(DebugStr) ? "Ошибка ввода данных" : DebugStr, Brushes.IndianRed);
        }

        /// <summary>
        /// Finds the threshold 1 and threshold 2 parameters of the active channel by title, where
        /// the channel number is 1-based (tab 0 gives "С1"). Each keeps its low 15 bits and
        /// receives the combo index in bit 15. For example, intval 500 with cbLimit1 index 1 gives
        /// 500 | 32768 = 33268.
        /// </summary>
        private void writeLimitVector()
        {
            int limit1 = tTallalin[tDev].findName("Порог 1. С" + (tTabs + 1));
            int limit2 = tTallalin[tDev].findName("Порог 2. С" + (tTabs + 1));
            tTallalin[tDev].lParams[limit1].intval = (tTallalin[tDev].lParams[limit1].intval & 32767) | (cbLimit1.SelectedIndex << 15);
            tTallalin[tDev].lParams[limit2].intval = (tTallalin[tDev].lParams[limit2].intval & 32767) | (cbLimit2.SelectedIndex << 15);
        }

        private bool setIntVal(int pos)
        {
            // The decimal count is stored before the fields are scaled, since mg/m3 fields take
            // their scale from it. Only pos < 4 is checked: a negative pos would still index
            // diskret here when the text parses.
            if (pos < 4 && int.TryParse(ipt_Discret.Text, out int discret))
            {
                diskret[pos, 1] = discret;
            }
            // Only text-box controls bound to this channel are parsed; text blocks are skipped.
            // The first failure stops the loop, and its message goes to DebugStr. A pos above 3
            // skips both steps and returns true.
            if (pos >= 0 && pos <= 3)
            {
                for (int i = 0; i < tTallalin[tDev].tParam; i++)
                {
                    Params param = tTallalin[tDev].lParams[i];
                    if (param != null && param.nSens == pos && !string.IsNullOrWhiteSpace(param.editname) && param.editname != "_none"
                        && this.FindControl<Control>(param.editname) is TextBox
                        && !UploadControl(i, pos, out string error))
                    {
                        DebugStr = error;
                        return false;
                    }
                }
            }
            DebugStr = string.Empty;
            return true;
        }

        /// <summary>
        /// Tries the current culture first. If that fails, commas are replaced with dots and the
        /// invariant culture is tried, so "12,5" and "12.5" both give 12.5 whether the culture's
        /// separator is a comma or a dot. NumberStyles.Float allows no thousands separators, so
        /// "1,234.5" fails both attempts. Infinity and NaN are rejected.
        /// </summary>
        private static bool TryParseInputNumber(string text, out double value)
        {
            string trimmed = text.Trim();
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
            {
                return true;
            }
            trimmed = trimmed.Replace(',', '.');
            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        }

        private void NumericInputLostFocus(object sender, RoutedEventArgs e)
        {
            // Uses the routed event's source, so the handler reformats whichever text box raised
            // LostFocus.
            if (e.Source is TextBox textBox)
            {
                FormatNumericInput(textBox);
            }
        }

        /// <summary>
        /// Rounds the typed value to the parameter's decimal count and writes it back in the
        /// current culture. For example, "3.14159" with 2 decimals gives round(314.159) = 314,
        /// shown as "3,14" under a comma culture. The first parameter with this editname on the
        /// active channel or on channel 4 supplies the decimals.
        /// </summary>
        private void FormatNumericInput(TextBox textBox)
        {
            if (textBox.IsReadOnly || string.IsNullOrWhiteSpace(textBox.Text) || !TryParseInputNumber(textBox.Text, out double value))
            {
                return;
            }
            Params found = null;
            for (int i = 0; i < tTallalin[tDev].tParam; i++)
            {
                Params param = tTallalin[tDev].lParams[i];
                if (param != null && param.editname == textBox.Name && (param.nSens == tTabs || param.nSens == 4))
                {
                    found = param;
                    break;
                }
            }
            if (found == null)
            {
                return;
            }
            int decimals = found.total_diskret ? diskret[found.nSens, tTallalin[tDev].unit_mg[found.nSens]] : found.discret;
            // The text is left as typed when the decimal count is outside 0..9, when 0 decimals
            // meets a fractional value, or when the scaled value does not fit in an int, the same
            // limit UploadControl uses.
            if (decimals < 0 || decimals > 9 || (decimals == 0 && value != Math.Truncate(value)))
            {
                return;
            }
            double scale = Math.Pow(10d, decimals);
            double scaled = Math.Round(value * scale);
            if (!double.IsFinite(scaled) || scaled < int.MinValue || scaled > int.MaxValue)
            {
                return;
            }
            textBox.Text = (scaled / scale).ToString("F" + decimals, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Stores round(value × 10^decimals) as intval; for example, "12,5" with 2 decimals gives
        /// 1250. Math.Round sends ties to even, so 0.125 with 2 decimals gives 12. A control that
        /// is not a text box returns true without changing anything.
        /// </summary>
        private bool UploadControl(int index, int pos, out string error)
        {
            error = string.Empty;
            if (this.FindControl<Control>(tTallalin[tDev].lParams[index].editname) is TextBox textBox)
            {
                string text = textBox.Text ?? string.Empty;
                if (!TryParseInputNumber(text, out double value))
                {
                    error = $"Поле «{tTallalin[tDev].lParams[index].title}» содержит некорректное число: «{text}». " +
                            "Используйте один десятичный разделитель, например 12,00 или 12.00.";
                    return false;
                }
                // total_diskret parameters share the channel's decimal count for its current unit;
                // other parameters use their own discret.
                double scale = tTallalin[tDev].lParams[index].total_diskret
                    ? Math.Pow(10d, diskret[pos, tTallalin[tDev].unit_mg[pos]])
                    : Math.Pow(10d, tTallalin[tDev].lParams[index].discret);
                double scaled = Math.Round(value * scale);
                if (!double.IsFinite(scaled) || scaled < int.MinValue || scaled > int.MaxValue)
                {
                    error = "Значение в поле «" + tTallalin[tDev].lParams[index].title + "» выходит за допустимый диапазон.";
                    return false;
                }
                tTallalin[tDev].lParams[index].intval = (int)scaled;
                // Reformats after storing, so the box shows the value as it was rounded.
                FormatNumericInput(textBox);
            }
            return true;
        }

        /// <summary>
        /// Uploads indices from startIndex up to endIndex - 1 in order and stops at the first
        /// failure, returning its message. Parameters uploaded before the failure keep their new
        /// values.
        /// </summary>
        private bool UploadControls(int startIndex, int endIndex, int pos, out string error)
        {
            error = string.Empty;
            for (int i = startIndex; i < endIndex; i++)
            {
                if (!UploadControl(i, pos, out error))
                {
                    return false;
                }
            }
            return true;
        }

        private async void errImgPP(object sender, PointerPressedEventArgs e)
        {
            // Shows the full errState text in a dialog when the error icon is clicked.
            await showMessage("Внимание", "Неисправность в приборе: " + tTallalin[tDev].errState);
        }

        private void btn_WorkModeOn(object sender, RoutedEventArgs e)
        {
            printLog("Переход в рабочий режим", Brushes.Aquamarine);
            // Only the target mode and the flag are set here; TryStartPendingWriteOperation
            // decides when the worker sends the change.
            tMode = WorkMode.WORK_MODE;
            setWMode = true;
            TryStartPendingWriteOperation();
            CloseSidebarMenus();
        }

        private void btn_WorkService(object sender, RoutedEventArgs e)
        {
            printLog("Переход в сервисный режим", Brushes.Aquamarine);
            // Same path as btn_WorkModeOn, but with SERVICE_MODE.
            tMode = WorkMode.SERVICE_MODE;
            setWMode = true;
            TryStartPendingWriteOperation();
            CloseSidebarMenus();
        }

        private async void btn_ConfModeOpen(object sender, RoutedEventArgs e)
        {
            CloseSidebarMenus();
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filters = new List<FileDialogFilter>
                {
                    new FileDialogFilter { Name = "XML Files", Extensions = { "xml" } }
                }
            };
            // A cancelled dialog returns null, which becomes an empty array so nothing is loaded.
            // Only the first selected file is used.
            string[] files = await dialog.ShowAsync(GetParentWindow()) ?? Array.Empty<string>();
            if (files.Length != 0)
            {
                ofd_FileOk(files[0]);
            }
        }

        private Window GetParentWindow()
        {
            return this;
        }

        private void ofd_FileOk(string fileName)
        {
            // Any error, such as a missing file or invalid XML, is logged with its innermost
            // message, and the current configuration is kept because the assignment never happens.
            try
            {
                using (Stream stream = new FileStream(fileName, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Tallalin));
                    // A file that deserializes to something other than Tallalin raises an error, so
                    // the loaded configuration is never replaced by null.
                    tTallalin[tDev] = serializer.Deserialize(stream) as Tallalin
                                    ?? throw new InvalidDataException("Файл не содержит конфигурацию Tallalin");
                }
            }
            catch (Exception ex)
            {
                printLog("Ошибка открытия файла конфигурации: " + ex.GetBaseException().Message, Brushes.IndianRed);
                return;
            }
            // Flags full refreshes and starts the timer, so the loaded values appear even when
            // unconnected.
            needRefreshMain = true;
            needRefreshBase = true;
            timer.Start();
            printLog("Данные успешно выгружены из файла", Brushes.LightGreen);
        }

        private async void btn_ConfModeSave(object sender, RoutedEventArgs e)
        {
            CloseSidebarMenus();
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filters = new List<FileDialogFilter>
                {
                    new FileDialogFilter { Name = "XML Files", Extensions = { "xml" } }
                }
            };
            string fileName = await dialog.ShowAsync(GetParentWindow());
            // A null or empty name means the dialog was cancelled.
            if (!string.IsNullOrEmpty(fileName))
            {
                sfd_FileOk(fileName);
            }
        }

        private void sfd_FileOk(string fileName)
        {
            // A name shorter than 4 characters is replaced by a timestamped .xml name, which is a
            // relative path resolved against the working directory.
            if (fileName.Length < 4)
            {
                fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Tallalin));
                // Serializing into memory first means a serialization error aborts before the
                // target file is created or truncated.
                using (MemoryStream buffer = new MemoryStream())
                {
                    serializer.Serialize(buffer, tTallalin[tDev]);
                    buffer.Position = 0L;
                    using (Stream file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        buffer.CopyTo(file);
                        printLog("Параметры конфигурации успешно записаны в файл " + fileName, Brushes.LightGreen);
                    }
                }
            }
            catch (Exception ex)
            {
                printLog("Ошибка сохранения конфигурации: " + ex.GetBaseException().Message, Brushes.IndianRed);
            }
        }
    }
}

/*
 * Handles the settings side and the per-channel side of the main window. It covers applying a new
 * network address and baud index, switching a channel's display unit, queuing a full parameter
 * refresh, switching between the settings form and the four sensor tabs, and opening the
 * calibration dialog. None of these actions talks to the device directly: each sets flags and
 * pending fields on the window, such as networkSettingsWritePending, writeGroup, setUnit,
 * readGroup, readAll and fullRefreshPending, then starts the shared worker after waiting for or
 * checking worker.IsBusy. tTabs is the selected channel, written by the sensor-tab handler and
 * read by the unit, calibration and refresh code.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Avalonia.Media;
using System.Threading.Tasks;
using System.Globalization;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts a write of network address and baud index to the device. The current port
        /// settings are snapshotted first so the worker can reconnect at the old or new speed, and
        /// every failure path restores the previous address and index in tTallalin and the UI.
        /// </summary>
        private async void btn_ApplySettings(object sender, RoutedEventArgs e)
        {
            // The same guard is repeated after waiting for the worker, because the connection can
            // drop during that wait.
            if (!bConn || !mb.sp.IsOpen)
            {
                printLog("Невозможно применить настройки: прибор не подключён", Brushes.IndianRed);
                return;
            }

            // Only one network write may be in flight, since the pending fields below are shared
            // with the worker and a second request would overwrite them.
            if (networkSettingsWritePending)
            {
                await showMessage("Запись настроек", "Предыдущая операция ещё выполняется. Дождитесь сообщения о результате.");
                return;
            }

            // The selected index is used both as an index into DeviceBaudRates and as the stored
            // baud index, so it must lie inside that array; -1 (nothing selected) is rejected.
            int targetIndex = cbBaudCon.SelectedIndex;
            if (targetIndex < 0 || targetIndex >= DeviceBaudRates.Length)
            {
                await showMessage("Ошибка ввода", "Выберите допустимую скорость подключения.");
                return;
            }

            // Parsing trims the text and uses the invariant culture, and null Text becomes empty
            // and fails; the range is 1 to 247 inclusive, so " 12 " passes while "0" or "248" is
            // rejected.
            if (!int.TryParse(ipt_NetworkAddress.Text?.Trim() ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out int networkAddress) ||
                networkAddress < 1 || networkAddress > 247)
            {
                await showMessage("Ошибка ввода", "Сетевой адрес должен быть целым числом от 1 до 247.");
                return;
            }

            // The target values and the live parameters of mb.sp are snapshotted together so the
            // worker can reopen with the same port name, framing and timeouts at either the old or
            // the new speed.
            pendingTargetBaudIndex = targetIndex;
            pendingTargetBaud = DeviceBaudRates[targetIndex];
            pendingTargetAddress = networkAddress;
            pendingPreviousAddress = tTallalin[tDev].Adress;
            pendingPreviousBaud = mb.sp.IsOpen ? mb.sp.BaudRate : _viewModel.SelectedBaudRate;
            pendingPortName = mb.sp.PortName;
            pendingDataBits = mb.sp.DataBits;
            pendingParity = mb.sp.Parity;
            pendingStopBits = mb.sp.StopBits;
            pendingReadTimeout = mb.sp.ReadTimeout;
            pendingWriteTimeout = mb.sp.WriteTimeout;
            // The previous index comes from looking up the current speed in DeviceBaudRates; when
            // that speed is not in the table, the index stored in lParams[3] is used instead.
            pendingPreviousBaudIndex = Array.IndexOf(DeviceBaudRates, pendingPreviousBaud);

            if (pendingPreviousBaudIndex < 0)
            {
                pendingPreviousBaudIndex = tTallalin[tDev].lParams[3].intval;
            }

            // A change counts if either the live value or the stored parameter differs from the
            // target; for example, a port already at the target speed still counts as a speed
            // change while lParams[3] holds another index.
            pendingSpeedChange = pendingTargetBaud != pendingPreviousBaud || tTallalin[tDev].lParams[3].intval != targetIndex;
            pendingAddressChange = pendingTargetAddress != pendingPreviousAddress || tTallalin[tDev].lParams[2].intval != networkAddress;
            // Verification, connection-lost and confirmed-UI values are cleared so nothing left
            // from an earlier write is read as this write's result.
            pendingNetworkVerified = false;
            pendingConnectionLost = false;
            confirmedBaudIndexForUi = null;
            confirmedAddressForUi = null;
            networkSettingsWritePending = true;
            networkWriteWorkerStarted = false;

            // When neither address nor speed changes, only a plain parameter-write message and
            // wait text are shown.
            printLog(pendingSpeedChange || pendingAddressChange
                ? $"Запрос смены подключения: адрес {pendingPreviousAddress} → {pendingTargetAddress}, скорость {pendingPreviousBaud} → {pendingTargetBaud} бод"
                : "Запись параметров", Brushes.Azure);
            ShowWriteWait(pendingSpeedChange || pendingAddressChange
                ? $"Подготовка сетевых параметров: адрес {pendingTargetAddress}, " +
                  $"скорость {pendingTargetBaud} бод. Не отключайте прибор. Операция может занять до 6 минут…"
                : "Запись настроек. Подождите…");

            // Запись запускается только после завершения текущего обмена.
            // Иначе фоновый опрос может одновременно читать/писать порт.
            while (worker.IsBusy)
            {
                wait_content.Text = "Ожидание завершения текущего обмена с прибором…";
                // networkSettingsWritePending is already true during this polling, so a refresh
                // requested meanwhile is queued by TryStartFullRefresh instead of starting.
                await Task.Delay(100);
            }

            // Nothing in tTallalin has been changed yet at this point, so a lost connection only
            // needs the pending flag cleared and the wait page hidden.
            if (!bConn || !mb.sp.IsOpen)
            {
                networkSettingsWritePending = false;
                wait_page.IsVisible = false;
                await showMessage("Ошибка связи", "Соединение с прибором было потеряно до начала записи.");
                return;
            }

            try
            {
                // group_write is set back to 0 before the write-group flag is raised.
                group_write = 0;

                // The target values go into the model before UploadControls runs, and intval and
                // strval are kept in step with the same invariant-culture text.
                tTallalin[tDev].lParams[2].intval = pendingTargetAddress;
                tTallalin[tDev].lParams[2].strval = pendingTargetAddress.ToString(CultureInfo.InvariantCulture);

                tTallalin[tDev].lParams[3].intval = targetIndex;
                tTallalin[tDev].lParams[3].strval = targetIndex.ToString(CultureInfo.InvariantCulture);

                // On false, the error text comes back through the out parameter, and every value
                // written above is reverted in the model and in both controls before the error is
                // shown.
                if (!UploadControls(4, 8, tTabs, out string formatError))
                {
                    networkSettingsWritePending = false;

                    tTallalin[tDev].lParams[2].intval = pendingPreviousAddress;
                    tTallalin[tDev].lParams[2].strval = pendingPreviousAddress.ToString(CultureInfo.InvariantCulture);
                    tTallalin[tDev].lParams[3].intval = pendingPreviousBaudIndex;
                    tTallalin[tDev].lParams[3].strval = pendingPreviousBaudIndex.ToString(CultureInfo.InvariantCulture);
                    ipt_NetworkAddress.Text = pendingPreviousAddress.ToString(CultureInfo.InvariantCulture);
                    cbBaudCon.SelectedIndex = pendingPreviousBaudIndex;

                    wait_page.IsVisible = false;
                    printLog(formatError, Brushes.IndianRed);
                    await showMessage("Ошибка ввода", formatError);
                    return;
                }

                // The flags are set before RunWorkerAsync so the worker sees them when it starts;
                // the catch block clears them again if starting throws.
                writeGroup = true;
                networkWriteWorkerStarted = true;
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Any exception while preparing or starting the worker clears all three flags and
                // applies the same rollback as the format-error branch.
                writeGroup = false;
                networkWriteWorkerStarted = false;
                networkSettingsWritePending = false;
                tTallalin[tDev].lParams[2].intval = pendingPreviousAddress;
                tTallalin[tDev].lParams[2].strval = pendingPreviousAddress.ToString(CultureInfo.InvariantCulture);
                tTallalin[tDev].lParams[3].intval = pendingPreviousBaudIndex;
                tTallalin[tDev].lParams[3].strval = pendingPreviousBaudIndex.ToString(CultureInfo.InvariantCulture);
                ipt_NetworkAddress.Text = pendingPreviousAddress.ToString(CultureInfo.InvariantCulture);
                cbBaudCon.SelectedIndex = pendingPreviousBaudIndex;
                wait_page.IsVisible = false;
                string message = "Не удалось подготовить параметры к записи: " + ex.Message;
                printLog(message, Brushes.IndianRed);
                await showMessage("Ошибка ввода", message);
            }
        }

        private void cbBaudCon_SC(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Both unit radio buttons share this handler; it reacts only to the button that became
        /// checked, and only while connected.
        /// </summary>
        private void btn_rbUnit(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton radioButton) || !radioButton.IsChecked.GetValueOrDefault() || !bConn)
            {
                return;
            }

            // Only rbUnitMas1 maps to 1 (mg/m³); any other radio button maps to 0, the channel's
            // native unit.
            int unitType = ReferenceEquals(radioButton, rbUnitMas1) ? 1 : 0;

            // When the channel already has this unit, only the selector is resynced and no write
            // is queued.
            if (tTallalin[tDev].unit_mg[tTabs] == unitType)
            {
                UpdateUnitSelector();
                return;
            }

            string unitLabel = unitType == 1 ? "мг/м³" : GetNativeChannelUnit(tTabs);
            printLog("Смена единицы измерения канала на " + unitLabel, Brushes.Azure);
            // The model is updated first, then setUnit requests the unit write through
            // TryStartPendingWriteOperation.
            tTallalin[tDev].unit_mg[tTabs] = unitType;
            setUnit = true;
            TryStartPendingWriteOperation();
        }

        /// <summary>
        /// Reads all parameters on the worker, or queues the read: fullRefreshPending means queued
        /// and fullRefreshRunning means in progress, so a call made while a refresh runs is
        /// ignored.
        /// </summary>
        private void TryStartFullRefresh()
        {
            // Being disconnected clears both flags, so a stale queued refresh cannot start later.
            if (!bConn || !mb.sp.IsOpen)
            {
                fullRefreshPending = false;
                fullRefreshRunning = false;
                printLog("Невозможно обновить параметры: прибор не подключён", Brushes.IndianRed);
                return;
            }

            // During a gas calibration session the refresh is refused outright and not queued.
            if (gasCalibrationSessionActive)
            {
                printLog("Обновление параметров недоступно: ожидается стабилизация газа при калибровке", Brushes.Gold);
                return;
            }

            if (fullRefreshRunning)
            {
                return;
            }

            // While a network write, another pending write or a worker run is active, the refresh
            // is only queued; the log line and wait page appear on the first queued request only.
            if (networkSettingsWritePending || HasPendingWriteOperation() || worker.IsBusy)
            {
                if (!fullRefreshPending)
                {
                    printLog("Обновление поставлено в очередь", Brushes.Gold);
                    ShowWriteWait("Обновление настроек. Ожидание текущего обмена с прибором…");
                }

                fullRefreshPending = true;
                return;
            }

            // The read flags are set before RunWorkerAsync so the worker starts a full group read
            // from group_read 0.
            fullRefreshPending = false;
            fullRefreshRunning = true;
            group_read = 0;
            readGroup = true;
            readAll = true;
            ShowWriteWait("Обновление настроек. Подождите…");
            printLog("Обновление параметров", Brushes.Azure);
            worker.RunWorkerAsync();
        }

        /*Чтение из модуля конфигурации карточек по всем каналам*/
        private void btn_Refresh(object sender, RoutedEventArgs e)
        {
            TryStartFullRefresh();
        }


        /*Смена дискретности при калибровке*/
        private void change_Discret(object sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            // This only marks that the discreteness changed; the text itself is not read here.
            needSetDiscretMg = true;
        }

        private void btn_SensorForm(object sender, RoutedEventArgs e)
        {
            SettingsForm.IsVisible = false;
            SensorsForm.IsVisible = true;

            // sender must be one of the four sensor buttons: the cast throws for any other type,
            // and tTabs becomes -1 for a button not in allBtns.
            Button b = (Button)sender;
            Button[] allBtns = { btn_Sensor0, btn_Sensor1, btn_Sensor2, btn_Sensor3 };

            foreach (Button c in allBtns)
            {
                c.Classes.Remove("active");
            }
            btn_Settings.Classes.Remove("active");

            b.Classes.Add("active");

            tTabs = Array.IndexOf(allBtns, b);

            RefreshActiveSensorControls();

            string unitText = GetChannelUnit(tTabs);
            // The six labels l_unit0 to l_unit5 all receive the channel's display unit.
            for (int i = 0; i < 6; i++)
            {
                Label lbl = this.FindControl<Label>("l_unit" + i);
                lbl.Content = unitText;
            }

            tbGazFormula.Text = b.Content?.ToString() ?? string.Empty;
            tbUnit.Text = unitText;
            string sensorUnit = tTallalin[tDev].units[tTabs];
            // The calibration dialog shows the stored native unit, or %НКПР when it is empty, with
            // its scale taken from diskret[tTabs, 0].
            Calibrate.tbUnit.Text = string.IsNullOrWhiteSpace(sensorUnit) ? "%НКПР" : sensorUnit;
            Calibrate.SetCalibrationScale(diskret[tTabs, 0]);

            UpdateUnitSelector();

            // Channels that use unconnected-sensor defaults show a discreteness of "1"; the others
            // show diskret[tTabs, 1].
            ipt_Discret.Text = UseUnconnectedSensorDefaults(tTabs) ? "1" : diskret[tTabs, 1].ToString();

            refreshLimitVector();
        }

        /// <summary>
        /// Returns units[channel] with "м3" replaced by "м³" (ignoring case), or an empty string
        /// for an out-of-range channel or a null unit.
        /// </summary>
        private string GetNativeChannelUnit(int channel)
        {
            if (channel < 0 || channel >= tTallalin[tDev].units.Length)
                return string.Empty;

            return (tTallalin[tDev].units[channel] ?? string.Empty).Replace("м3", "м³", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives mg/m³ when unit_mg[channel] is 1 and the native unit otherwise; for example,
        /// unit_mg 0 with units "мг/м3" yields "мг/м³".
        /// </summary>
        private string GetChannelUnit(int channel)
        {
            if (channel < 0 || channel >= tTallalin[tDev].units.Length)
                return string.Empty;

            if (tTallalin[tDev].unit_mg[channel] != 1)
                return GetNativeChannelUnit(channel);

            return "мг/м³";
        }

        private void UpdateUnitSelector()
        {
            // Does nothing when tTabs is outside unit_mg; otherwise it labels the volume button
            // with the native unit (defaulting to %НКПР) and checks exactly one of the two
            // buttons.
            if (tTabs < 0 || tTabs >= tTallalin[tDev].unit_mg.Length)
                return;

            string nativeUnit = GetNativeChannelUnit(tTabs);
            rbUnitVol1.Content = string.IsNullOrWhiteSpace(nativeUnit) ? "%НКПР" : nativeUnit;
            rbUnitMas1.Content = "мг/м³";

            bool isMass = tTallalin[tDev].unit_mg[tTabs] == 1;
            rbUnitVol1.IsChecked = !isMass;
            rbUnitMas1.IsChecked = isMass;
        }

        private void btn_SettingsForm(object sender, RoutedEventArgs e)
        {
            SettingsForm.IsVisible = true;
            SensorsForm.IsVisible = false;

            btn_Settings.Classes.Add("active");
            foreach (var item in new[] { btn_Sensor0, btn_Sensor1, btn_Sensor2, btn_Sensor3 })
                item.Classes.Remove("active");
        }

        /// <summary>
        /// Opens the calibration dialog modally for the selected channel, and refuses when
        /// disconnected or when that channel has no gas name.
        /// </summary>
        private async void btn_CalibrateOpen(object sender, RoutedEventArgs e)
        {
            if (!bConn || !mb.sp.IsOpen)
            {
                printLog("Невозможно открыть калибровку: прибор не подключён", Brushes.IndianRed);
                return;
            }

            if (tTabs < 0 || tTabs >= tTallalin[tDev].gazes.Length || string.IsNullOrWhiteSpace(tTallalin[tDev].gazes[tTabs]))
            {
                printLog("Невозможно открыть калибровку: в выбранном канале нет сенсора", Brushes.IndianRed);
                return;
            }

            Button[] allBtns = { Calibrate.btn_Sensor0, Calibrate.btn_Sensor1, Calibrate.btn_Sensor2, Calibrate.btn_Sensor3 };

            foreach (var item in allBtns) item.Classes.Remove("active");

            // The dialog's channel is taken from whichever main sensor button carries "active"; if
            // none does, tTabs clamped to 0 to 3 is used.
            if (btn_Sensor0.Classes.Contains("active"))
            {
                Calibrate.btn_Sensor0.Classes.Add("active");
                Calibrate.SelectedCalibrate = btn_Sensor0.Content?.ToString() ?? string.Empty;
                Calibrate.SelectedCalibrateIndex = 0;
            }
            else if (btn_Sensor1.Classes.Contains("active"))
            {
                Calibrate.btn_Sensor1.Classes.Add("active");
                Calibrate.SelectedCalibrate = btn_Sensor1.Content?.ToString() ?? string.Empty;
                Calibrate.SelectedCalibrateIndex = 1;
            }
            else if (btn_Sensor2.Classes.Contains("active"))
            {
                Calibrate.btn_Sensor2.Classes.Add("active");
                Calibrate.SelectedCalibrate = btn_Sensor2.Content?.ToString() ?? string.Empty;
                Calibrate.SelectedCalibrateIndex = 2;
            }
            else if (btn_Sensor3.Classes.Contains("active"))
            {
                Calibrate.btn_Sensor3.Classes.Add("active");
                Calibrate.SelectedCalibrate = btn_Sensor3.Content?.ToString() ?? string.Empty;
                Calibrate.SelectedCalibrateIndex = 3;
            }
            else
            {
                int fallbackIndex = Math.Clamp(tTabs, 0, allBtns.Length - 1);
                Button fallback = allBtns[fallbackIndex];
                fallback.Classes.Add("active");
                Calibrate.SelectedCalibrate = fallback.Content?.ToString() ?? string.Empty;
                Calibrate.SelectedCalibrateIndex = fallbackIndex;
            }

            // This hands the dialog a reference to this window before it is shown.
            Calibrate.mf = this;

            int calIndex = Calibrate.SelectedCalibrateIndex;
            if (calIndex >= 0 && calIndex < 4)
            {
                string units = tTallalin[tDev].units[calIndex];
                Calibrate.tbUnit.Text = string.IsNullOrWhiteSpace(units) ? "%НКПР" : units;
                // The concentration uses diskret[calIndex, 0] as its decimal count; for example, 2
                // gives format "F2", so 12.3456 shows as "12.35".
                Calibrate.tbConc.Text = tTallalin[tDev].concs_sens[calIndex].ToString("F" + diskret[calIndex, 0].ToString());
                Calibrate.SetCalibrationScale(diskret[calIndex, 0]);
            }

            await Calibrate.ShowDialog(this);
        }

        /// <summary>
        /// Shows a modal dialog and returns its bool result; the callers in this file await it only
        /// so they resume after the dialog closes.
        /// </summary>
        public async Task<bool> showMessage(string title, string content)
        {
            dialog _dialog = new dialog();
            _dialog.SetMessage(title, content);
            return await _dialog.ShowDialog<bool>(this);
        }



    }
}

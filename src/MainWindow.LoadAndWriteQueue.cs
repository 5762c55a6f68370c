/*
 * Loads saved settings and per-device connection profiles at startup, handles the device-list
 * buttons, and runs the queue that feeds write and calibration jobs to the single
 * BackgroundWorker. MainForm_Loaded registers each device's parameter list through ParamsAdd, then
 * creates the worker and three DispatcherTimers. Queue methods only set flags (writeGroup,
 * setWMode, setUnit, setCalib, gasCalibrationStage) and call TryStartPendingWriteOperation, which
 * starts the worker only when the link is open, the worker is idle and no network-settings write
 * is pending. worker_RunWorkerCompleted drives the read sequence after connecting, clears finished
 * write state, and reports calibration outcomes to Calibrate. It then queues the next write, full
 * refresh or status read through Dispatcher.UIThread.Post. Switching and removing devices stop the
 * timers and close the port before changing tDev, and keep deviceProfiles keyed by the same
 * indices as tTallalin.
 */
using System;
using BrasaVia.library;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BrasaVia
{
    public partial class MainWindow
    {
        // ========== Обработчики кнопок ==========
        private void btn_RemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            // The device index comes from the button's Tag. When only one device is left the click
            // does nothing, so tTallalin is never emptied here.
            Button button = sender as Button;
            if (button == null
                || !int.TryParse(button.Tag?.ToString(), out int target)
                || tTallalin.Count <= 1)
            {
                return;
            }

            if (target < 0 || target >= tTallalin.Count)
                return;

            // Captured before tDev is shifted below, because after the shift the index comparison
            // no longer identifies the removed device.
            bool removedCurrentDevice = target == tDev;
            // Only a connected selected device is disconnected. Removing any other device leaves
            // the current link and its timers running.
            if (bConn && target == tDev)
            {
                mb.Close();
                timer.Stop();
                dyn_timer.Stop();
                led_timer.Stop();
                bConn = false;
                connectedDeviceIndex = null;
                HideSensorChannels();
            }

            tTallalin.RemoveAt(target);

            // Profiles are keyed by device index, so keys above the removed one drop by one to
            // stay aligned with tTallalin. For example, keys {0,1,2} with 1 removed become {0,1},
            // where the new 1 holds the old profile 2. A separate dictionary is used because a
            // dictionary cannot be modified while it is being enumerated.
            Dictionary<int, ConnectionProfile> shiftedProfiles = new Dictionary<int, ConnectionProfile>();
            foreach (KeyValuePair<int, ConnectionProfile> pair in deviceProfiles)
            {
                if (pair.Key == target)
                    continue;
                int newKey = pair.Key > target ? pair.Key - 1 : pair.Key;
                shiftedProfiles[newKey] = pair.Value;
            }

            // The existing dictionary instance is cleared and refilled instead of being replaced
            // by shiftedProfiles.
            deviceProfiles.Clear();
            foreach (KeyValuePair<int, ConnectionProfile> pair in shiftedProfiles)
                deviceProfiles[pair.Key] = pair.Value;

            // If a device before the selection was removed, tDev drops by one and stays on the
            // same device. If the selected device itself was removed, the index stays put (now the
            // next device) or is clamped to the new last index. Example: three devices with tDev
            // 2, remove 2, and Min(2, 1) gives 1.
            if (tDev > target)
                tDev--;
            else if (tDev == target)
                tDev = Math.Min(tDev, tTallalin.Count - 1);
            // connectedDeviceIndex is nullable. When it is null, the lifted comparison is false
            // and nothing changes; it was already set to null above if the removed device was the
            // connected one.
            if (connectedDeviceIndex > target)
                connectedDeviceIndex--;

            // Loads the surviving selection's port settings into the form, persists the re-keyed
            // profiles and rebuilds the tabs.
            ApplyConnectionProfile(deviceProfiles[tDev]);
            SaveDeviceProfiles();
            RefreshDeviceTabs();
            if (removedCurrentDevice)
                ShowUnconnectedChannelTabs();
        }

        private async void btn_Device_Click(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;
            if (clickedButton == null || !int.TryParse(clickedButton.Tag?.ToString(), out int target))
                return;
            // Clicks are ignored while a switch or disconnect is in progress, so two switches
            // cannot interleave across the await below.
            if (target < 0 || target >= tTallalin.Count || deviceSwitchInProgress || disconnectInProgress)
                return;
            if (target == tDev)
            {
                // Если выбранное устройство уже активно, повторное нажатие
                // восстанавливает связь; при уже текущей связи ничего не делает.
                if (!bConn)
                {
                    // The current form values become this device's profile before reconnecting, so
                    // edits made while it was disconnected are kept and saved.
                    deviceProfiles[tDev] = ReadConnectionProfile();
                    SaveDeviceProfiles();
                    ConnectSelectedDevice();
                }
                return;
            }

            // Cleared in finally, so an exception during the switch does not leave later device
            // clicks blocked.
            deviceSwitchInProgress = true;
            bool shouldConnectNewDevice = false;
            try
            {
                // Сохраняем свойства порта ушедшего устройства до остановки связи.
                deviceProfiles[tDev] = ReadConnectionProfile();

                if (bConn)
                {
                    // The timers stop first so no new poll is queued. The loop then yields to the
                    // UI thread every 50 ms until the running worker job ends, and only then is
                    // the port closed beneath it.
                    timer.Stop();
                    dyn_timer.Stop();
                    led_timer.Stop();
                    while (worker.IsBusy)
                        await Task.Delay(50);
                    mb.Close();
                    bConn = false;
                    connectedDeviceIndex = null;
                    HideSensorChannels();
                    btnStart.Content = "Старт";
                    printLog("Отключение перед переключением оборудования", Brushes.Gold);
                }

                tDev = target;
                // Also runs when there was no connection, so channels shown for the previous
                // device are hidden in every case.
                HideSensorChannels();

                ConnectionProfile profile;
                // A device without a saved profile starts from a clone of device 0's profile.
                // Later edits to it therefore do not change device 0.
                if (!deviceProfiles.TryGetValue(tDev, out profile))
                {
                    profile = deviceProfiles[0].Clone();
                    deviceProfiles[tDev] = profile;
                }

                ApplyConnectionProfile(profile);
                SaveDeviceProfiles();
                RefreshDeviceTabs();
                printLog($"Выбрано оборудование {tDev + 1}", Brushes.LightYellow);
                // A connection is attempted only when the profile names a port. A blank port
                // leaves the new device selected but unconnected, with the unconnected tabs shown.
                shouldConnectNewDevice = !string.IsNullOrWhiteSpace(profile.Port);
                if (!shouldConnectNewDevice)
                    ShowUnconnectedChannelTabs();
            }
            finally
            {
                deviceSwitchInProgress = false;
            }

            // Connecting happens after the finally block, so deviceSwitchInProgress is already
            // false by then.
            if (shouldConnectNewDevice)
                ConnectSelectedDevice();
        }

        // Окно настроек сети
        private void btn_NetworkSelector(object sender, RoutedEventArgs e)
        {
            // While the first read after connecting is still pending, the channel buttons are
            // hidden whenever this view is toggled.
            if (initialConnectionReadPending)
                HideSensorChannels();

            // Switches between two views. Controls with class con_menu or H_ln in
            // DeviceLinksScroll's parent show the connection settings; otherwise DeviceLinksScroll
            // with the device tabs is shown.
            connectionSettingsVisible = !connectionSettingsVisible;
            Panel parent = DeviceLinksScroll.Parent as Panel;
            if (parent != null)
            {
                foreach (Control control in parent.Children)
                {
                    if (control != null
                        && (control.Classes.Contains("con_menu") || control.Classes.Contains("H_ln")))
                    {
                        control.IsVisible = connectionSettingsVisible;
                    }
                }
            }
            DeviceLinksScroll.IsVisible = !connectionSettingsVisible;
            // The tabs are rebuilt on returning to the device list, so they reflect settings
            // changed in the other view.
            if (!connectionSettingsVisible)
                RefreshDeviceTabs();
            NetworkHeaderButton.Content = connectionSettingsVisible ? "Сеть устройств" : "Подключение";
        }

        //Возникает при загрузке формы
        private void MainForm_Loaded(object sender, RoutedEventArgs e)
        {
            // ParamsAdd must run before a profile's address is written into tTallalin[i].Adress,
            // because it registers that device's parameter list.
            BrasaVia.Properties.Settings settings = BrasaVia.Properties.Settings.LoadSettings("Settings.json");
            // Runs with null arguments before the saved port is assigned to the view model.
            cbPort_PP(null, null);
            _viewModel.SelectedPort = settings.lastCom;

            // Назначаем значения в ViewModel
            _viewModel.SelectedBaudRate = settings.baudRate;

            // Обработка четности
            switch (settings.parity)
            {
                // Parity values other than None, Odd and Even match no case and leave
                // SelectedParity unchanged.
                case Parity.None: _viewModel.SelectedParity = "None"; break;
                case Parity.Odd: _viewModel.SelectedParity = "Odd"; break;
                case Parity.Even: _viewModel.SelectedParity = "Even"; break;
            }

            // Обработка стоп-битов
            switch (settings.stopBits)
            {
                // Only One, OnePointFive and Two are mapped; any other StopBits value leaves
                // SelectedStopBits unchanged.
                case StopBits.One: _viewModel.SelectedStopBits = "1"; break;
                case StopBits.OnePointFive: _viewModel.SelectedStopBits = "1.5"; break;
                case StopBits.Two: _viewModel.SelectedStopBits = "2"; break;
            }
            _viewModel.SelectedDataBits = (byte)settings.dataBits;
            _viewModel.Timeout = settings.writeTimeOut;
            _viewModel.ModbusAddress = settings.adress;

            SavedDeviceProfiles savedProfiles = LoadDeviceProfiles();
            if (savedProfiles != null)
            {
                // The device list grows to the saved profile count but is never shrunk here, so
                // entries already beyond that count are kept.
                while (tTallalin.Count < savedProfiles.Profiles.Count)
                    tTallalin.Add(new Tallalin());
                for (int i = 0; i < savedProfiles.Profiles.Count; i++)
                {
                    // Runs for every restored index, including entries that already existed in
                    // tTallalin before this loop.
                    ParamsAdd(i);
                    deviceProfiles[i] = savedProfiles.Profiles[i];
                    // The explicit byte cast keeps only the low 8 bits of the stored address in
                    // the default unchecked context.
                    tTallalin[i].Adress = (byte)savedProfiles.Profiles[i].Address;
                }
                // Clamp keeps a saved selection valid for the restored list. For example,
                // SelectedIndex 5 with two profiles gives 1.
                tDev = Math.Clamp(savedProfiles.SelectedIndex, 0, tTallalin.Count - 1);
                ApplyConnectionProfile(deviceProfiles[tDev]);
            }
            else
            {
                // Without saved profiles only device 0 is set up. Its profile comes from the form
                // values just filled from Settings.json and is stored as a clone, so it is a
                // separate object from profile.
                ParamsAdd(0);
                ConnectionProfile profile = ReadConnectionProfile();
                deviceProfiles[0] = profile.Clone();
                tTallalin[0].Adress = (byte)profile.Address;
            }
            RefreshDeviceTabs();
            ShowUnconnectedChannelTabs();

            //Инициализация потоков работы с прибором
            worker = new BackgroundWorker();
            // Needed so worker_Report receives the worker's ProgressChanged events.
            worker.WorkerReportsProgress = true;

            worker.DoWork += new DoWorkEventHandler(this.worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(this.worker_Report);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);

            timer = new DispatcherTimer();                                  //Таймер запроса состояния реле и тока I и подсветки прибора
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);

            led_timer = new DispatcherTimer();                              //Таймер для включения мигания платой
            led_timer.Tick += new EventHandler(led_timer_Tick);
            led_timer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            dyn_timer = new DispatcherTimer();                              //Таймер для частого обновления концентраций и тока I прибора
            dyn_timer.Tick += new EventHandler(dyn_timer_Tick);
            dyn_timer.Interval = new TimeSpan(0, 0, 2);

            printLog("Запуск приложения", Brushes.Azure);
        }

        // Параметрические потоковые операции (запись группы, установка W режима, установка единиц)
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (fullRefreshRunning)
                fullRefreshRunning = false;
            // Copied at entry because both flags are reset later in this method, while the
            // decisions further down still depend on their original values.
            bool networkWriteCompleted = networkWriteWorkerStarted;
            bool calibrationWriteCompleted = calibrationWriteWorkerStarted;
            bool testStatusRefreshRequested = false;
            // On failure every write flag is cleared, so the follow-up check near the end does not
            // restart the failed job. The user is only shown a message when the failed job was a
            // network-settings write.
            if (e.Error != null)
            {
                Console.WriteLine("Ошибка: " + e.Error.Message);
                writeGroup = false;
                setWMode = false;
                setUnit = false;
                setCalib = false;
                if (networkWriteCompleted)
                {
                    string message = "Запись настроек прервана: " + e.Error.Message;
                    printLog(message, Brushes.IndianRed);
                    showMessage("Ошибка записи настроек", message);
                }
            }
            else if (e.Cancelled)
            {
                Console.WriteLine("Работа была отменена");
            }

            if (initialConnectionReadPending)
            {
                // While any configuration read flag is still set and the link is healthy, the
                // worker is run again. Post defers the restart to the UI thread, and the lambda
                // rechecks IsBusy and the pending flag because state can change before it runs.
                bool hasConfigurationRead = readGroup || readGazName || readAll || readSensInp || readDyn;
                if (e.Error == null
                    && !disconnectRequested
                    && bConn
                    && mb.sp.IsOpen
                    && !tTallalin[tDev].errConnect
                    && hasConfigurationRead)
                {
                    ShowWriteWait("Подключение установлено. Считывание параметров прибора…");
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!worker.IsBusy && initialConnectionReadPending)
                            worker.RunWorkerAsync();
                    });
                    return;
                }

                // An exception or a device error ends the connection attempt. When no exception
                // text exists, a fixed message stating that the device did not answer is used
                // instead.
                if (e.Error != null || tTallalin[tDev].errConnect)
                {
                    string reason = e.Error?.GetBaseException().Message;
                    if (string.IsNullOrWhiteSpace(reason))
                        reason = "Прибор не ответил на запрос чтения параметров.";
                    CompleteFailedInitialConnection(reason);
                    return;
                }

                // After configuration reads, the channel state must also be read. readDyn is
                // retried while initialChannelStatusReadAttempts is below 3 and the port is open;
                // after that the connection is abandoned with the Modbus status as the reason.
                if (!initialChannelStatusRead)
                {
                    const int maximumStatusReadAttempts = 3;
                    if (initialChannelStatusReadAttempts < maximumStatusReadAttempts
                        && bConn
                        && mb.sp.IsOpen)
                    {
                        readDyn = true;
                        ShowWriteWait("Считывание состояния каналов прибора…");
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (!worker.IsBusy && initialConnectionReadPending)
                                worker.RunWorkerAsync();
                        });
                        return;
                    }

                    CompleteFailedInitialConnection(
                        "Не удалось прочитать состояние каналов: " + mb.modbusStatus);
                    return;
                }

                // Success path: the pending flag is cleared and timer_Tick runs once immediately
                // instead of waiting for the first 1-second tick.
                initialConnectionReadPending = false;
                timer_Tick(null, EventArgs.Empty);
                Button firstConfiguredSensor = null;
                // Chooses the first visible sensor button whose channel has a gas formula. Failing
                // that, it takes the first visible button, and if none is visible the settings
                // form opens. Example: buttons 0 and 2 visible and only channel 2 configured
                // selects button 2.
                for (int sensor = 0; sensor < 4; sensor++)
                {
                    Button candidate = this.FindControl<Button>("btn_Sensor" + sensor);
                    if (candidate.IsVisible && !string.IsNullOrWhiteSpace(tTallalin[tDev].gazes[sensor]))
                    {
                        firstConfiguredSensor = candidate;
                        break;
                    }
                    if (candidate.IsVisible && firstConfiguredSensor == null)
                        firstConfiguredSensor = candidate;
                }
                if (firstConfiguredSensor != null)
                    btn_SensorForm(firstConfiguredSensor, new RoutedEventArgs());
                else
                    btn_SettingsForm(btn_Settings, new RoutedEventArgs());
            }

            // A finished network write clears every pending network flag together, so none carries
            // over to the next write.
            if (networkWriteCompleted)
            {
                networkWriteWorkerStarted = false;
                networkSettingsWritePending = false;
                pendingSpeedChange = false;
                pendingAddressChange = false;
                pendingNetworkVerified = false;
                pendingConnectionLost = false;
            }
            bool calibrationFollowUpPending;
            if (calibrationWriteCompleted)
            {
                calibrationWriteWorkerStarted = false;
                // Outcomes are reported only once setCalib has been cleared. If it is still set,
                // nothing is reported here and the follow-up check below queues the command again.
                if (!setCalib)
                {
                    stopCurrentOutputTest = false;
                    // A successful gas-start command while the stage is AwaitingGas moves to
                    // stabilization. A cancel reports its own result. Every other command goes
                    // through CompleteCalibrationCommand.
                    if (calibrationCommandWasGasStart
                        && gasCalibrationStage == GasCalibrationStage.AwaitingGas
                        && calibrationCommandSucceeded)
                    {
                        Calibrate.EnterGasStabilizationStage();
                    }
                    else if (calibrationCommandWasGasCancel)
                    {
                        Calibrate.CompleteGasCalibrationCancellation(calibrationCommandSucceeded);
                    }
                    else
                    {
                        // A status re-read is requested only after a successful command that was
                        // neither a current-output test start nor a test stop.
                        testStatusRefreshRequested = calibrationCommandSucceeded
                            && !calibrationCommandWasTestStart
                            && !calibrationCommandWasTestStop;
                        Calibrate.CompleteCalibrationCommand(
                            calibrationCommandSucceeded,
                            calibrationCommandWasTestStart,
                            calibrationCommandWasTestStop,
                            calibrationSaveWasAcknowledged);
                    }
                    calibrationCommandWasGasStart = false;
                    calibrationCommandWasGasCancel = false;
                }
            }
            // Queued writes are held back while a network-settings write is pending. The wait
            // overlay is hidden only when no write, network write or full refresh remains.
            calibrationFollowUpPending = !networkSettingsWritePending && HasPendingWriteOperation();
            if (calibrationFollowUpPending)
                Dispatcher.UIThread.Post(TryStartPendingWriteOperation);
            else if (!networkSettingsWritePending && !fullRefreshPending && !fullRefreshRunning)
                HideWriteWait();
            // A full refresh waits until queued writes are finished. The return skips the status
            // read below while the refresh is queued.
            if (fullRefreshPending && !calibrationFollowUpPending)
            {
                Dispatcher.UIThread.Post(TryStartFullRefresh);
                return;
            }

            // The extra readDyn pass runs only when nothing else was queued and the link is still
            // open. The lambda rechecks these conditions because they may change before it runs.
            if (testStatusRefreshRequested && !calibrationFollowUpPending && bConn && mb.sp.IsOpen)
            {
                readDyn = true;
                Dispatcher.UIThread.Post(() =>
                {
                    if (!worker.IsBusy && readDyn && bConn && mb.sp.IsOpen)
                        worker.RunWorkerAsync();
                });
            }
        }

        public void ShowWriteWait(string text = "Запись настроек. Подождите…")
        {
            wait_content.Text = text;
            wait_page.IsVisible = true;
        }

        private void CompleteFailedInitialConnection(string details)
        {
            // Every read, refresh and attempt flag is reset, so the next connection attempt starts
            // the initial read sequence from the beginning.
            readGroup = false;
            reportGroupReadCompletion = false;
            readGazName = false;
            readDyn = false;
            readAll = false;
            readSensInp = false;
            fullRefreshPending = false;
            fullRefreshRunning = false;
            initialConnectionReadPending = false;
            initialChannelStatusRead = false;
            initialChannelStatusReadAttempts = 0;
            timer.Stop();
            dyn_timer.Stop();
            led_timer.Stop();
            bConn = false;
            connectedDeviceIndex = null;

            // RequestClose is called first. Close runs only while the port is still open, and its
            // status is logged if it reports failure.
            mb.RequestClose();
            if (mb.sp.IsOpen && !mb.Close())
                printLog(mb.modbusStatus, Brushes.DarkRed);

            btnStart.Content = "Старт";
            btnStart.IsEnabled = true;
            ShowUnconnectedChannelTabs();
            tbGazFormula.Text = "Нет подключения";
            tbUnit.Text = string.Empty;
            RefreshDeviceTabs();
            HideWriteWait();

            string message =
                "Подключение не удалось. " + details + " Проверьте порт, скорость и сетевой адрес прибора.";
            printLog(message, Brushes.IndianRed);
            showMessage("Подключение не удалось", message);
        }

        // Двойная проверка концентрации - помогает обновиться концентрации если в промежутке ее меняла программа или другой клиент
        private void LogConcentrationAfterDelay(int channel)
        {
            // Only channels 0 to 3 are accepted, matching the four sensor blocks registered by
            // ParamsAdd.
            if (channel < 0 || channel > 3)
                return;
            // The device index is captured, so a device switch during the 500 ms delay suppresses
            // the log line.
            int devIndex = tDev; // фиксируем текущее устройство
            Task.Run(async () =>
            {
                await Task.Delay(500);
                if (bConn && mb.sp.IsOpen && tDev == devIndex)
                {
                    string gasFormula = tTallalin[devIndex].gazes[channel];
                    if (string.IsNullOrWhiteSpace(gasFormula))
                        return;
                    // Nothing is logged when the channel's gas-formula parameter has no string
                    // value.
                    if (tTallalin[devIndex].lParams[tTallalin[devIndex].findName("С" + (channel + 1) + ".  Формула газа")].strval == null) return;

                    // Берём значение концентрации из параметра .intval (точность, например, "F2")
                    int conc = tTallalin[devIndex].lParams[tTallalin[devIndex].findName("С" + (channel + 1) + ".  Измеренная концентрация")].intval;
                    // The raw integer is scaled by 10 to the channel's digit count. For example,
                    // 1234 with 2 digits becomes 12.34 and is printed with format F2.
                    double df = conc / Math.Pow(10, diskret[channel, 0]);

                    string message = $"Измеренная концентрация: {gasFormula} = {df.ToString("F" + diskret[channel, 0])}";
                    printLog(message, Brushes.White);
                }
            });
        }

        private void HideWriteWait()
        {
            wait_page.IsVisible = false;
        }

        private bool HasPendingWriteOperation()
        {
            // These four flags make up the write queue that TryStartPendingWriteOperation and the
            // completion handler act on.
            return writeGroup || setWMode || setUnit || setCalib;
        }

        public bool IsGasCalibrationAwaitingGas => gasCalibrationStage == GasCalibrationStage.AwaitingGas;

        public bool QueueGasCalibrationStart(ushort calibrationValue, int sensor, bool applyImmediately = false)
        {
            // Only one gas calibration runs at a time, so the call returns false unless the stage
            // is None. applyImmediately selects ApplyRequested instead of StartRequested; both
            // count as a gas start when the job starts.
            if (gasCalibrationStage != GasCalibrationStage.None)
                return false;

            tCode = Code.CALIB_GAS_CONC;
            tCalibVal = calibrationValue;
            tTabs = sensor;
            gasCalibrationStage = applyImmediately
                ? GasCalibrationStage.ApplyRequested
                : GasCalibrationStage.StartRequested;
            setCalib = true;
            TryStartPendingWriteOperation();
            return true;
        }

        public bool QueueGasCalibrationConfirmation()
        {
            // Confirmation is accepted only while the device is waiting for gas to be applied.
            if (gasCalibrationStage != GasCalibrationStage.AwaitingGas)
                return false;

            gasCalibrationStage = GasCalibrationStage.ConfirmRequested;
            setCalib = true;
            TryStartPendingWriteOperation();
            return true;
        }

        public bool QueueGasCalibrationCancellation()
        {
            if (gasCalibrationStage != GasCalibrationStage.AwaitingGas)
                return false;

            // Cancellation is also limited to AwaitingGas, and it sends the CALIB_EXIT command.
            gasCalibrationStage = GasCalibrationStage.CancelRequested;
            tCode = Code.CALIB_EXIT;
            setCalib = true;
            TryStartPendingWriteOperation();
            return true;
        }

        public void TryStartPendingWriteOperation()
        {
            if (!HasPendingWriteOperation())
                return;

            // The overlay is shown even when the start is deferred because the worker is busy or a
            // network write is pending. The completion handler starts the job later.
            ShowWriteWait("Запись настроек. Подождите…");
            if (networkSettingsWritePending || worker.IsBusy)
                return;

            if (!bConn || !mb.sp.IsOpen)
            {
                // Without an open link the whole queue is dropped. The kind of calibration command
                // is captured first, so Calibrate can be told which command failed.
                bool calibrationPending = setCalib;
                bool gasCalibrationPending = gasCalibrationStage != GasCalibrationStage.None;
                bool testStartPending = tCode == Code.CALIB_Iout_Test && !stopCurrentOutputTest;
                bool testStopPending = stopCurrentOutputTest;

                writeGroup = false;
                setWMode = false;
                setUnit = false;
                setCalib = false;
                stopCurrentOutputTest = false;
                gasCalibrationStage = GasCalibrationStage.None;
                gasCalibrationSessionActive = false;
                HideWriteWait();

                if (calibrationPending)
                {
                    if (gasCalibrationPending)
                        Calibrate.CompleteGasCalibrationCancellation(false);
                    else
                        Calibrate.CompleteCalibrationCommand(false, testStartPending, testStopPending, true);
                }
                printLog("Запись отменена: прибор не подключён", Brushes.IndianRed);
                return;
            }

            // Records whether this run is a calibration job; the completion handler uses this to
            // decide whether to report an outcome.
            calibrationWriteWorkerStarted = setCalib;
            if (setCalib)
            {
                // The success and acknowledge flags start false for each run. The command kind is
                // fixed here from tCode and the stage as they stand when the job starts.
                calibrationCommandSucceeded = false;
                calibrationSaveWasAcknowledged = false;
                calibrationCommandWasTestStart = tCode == Code.CALIB_Iout_Test && !stopCurrentOutputTest;
                calibrationCommandWasTestStop = stopCurrentOutputTest;
                calibrationCommandWasGasStart = gasCalibrationStage == GasCalibrationStage.StartRequested
                    || gasCalibrationStage == GasCalibrationStage.ApplyRequested;
                calibrationCommandWasGasCancel = gasCalibrationStage == GasCalibrationStage.CancelRequested;

                if (tCode == Code.CALIB_GAS_ZERO)
                {
                    printLog(
                        $"Калибровка нуля: канал {tTabs + 1}, исходное значение {tCalibVal} отсчётов",
                        Brushes.LightYellow);
                }
                else if (calibrationCommandWasGasStart)
                {
                    // Converts the raw calibration value into concentration for the log. For
                    // example, tCalibVal 2500 with 2 digits gives 25.00. The logged register adds
                    // tTabs shifted by 8, so channel index 1 gives 0x210E.
                    int digits = diskret[tTabs, 0];
                    double concentration = tCalibVal / Math.Pow(10, digits);
                    printLog(
                        $"Калибровка диапазона: канал {tTabs + 1}, ПГС {concentration.ToString("F" + digits)} {tTallalin[tDev].units[tTabs]} "
                        + $"→ {tCalibVal} целых отсчётов; HOLD Base 0x000E, затем "
                        + $"HOLD Сенсор {tTabs + 1} 0x{0x200E + (tTabs << 8):X4}",
                        Brushes.LightYellow);
                }
                else if (gasCalibrationStage == GasCalibrationStage.ConfirmRequested)
                {
                    printLog(
                        $"Калибровка диапазона: применяю результат после подачи газа, канал {tTabs + 1}",
                        Brushes.LightYellow);
                }
            }
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Registers device Dev's parameters: one general block, then three blocks for each of the
        /// four sensors, with addresses moved by 0x0100 per sensor. Other methods find entries
        /// through findName using these exact names, such as "Порог 1. С" plus the channel number.
        /// </summary>
        private void ParamsAdd(int Dev)
        {
            // лист тестовый параметров
            
            tTallalin[Dev].lParamsAdd("Cостояние", "_none", 0x05, 0x00, 5, 3, TypesVal.tShort, 0, 0, 0, false, 4, true);
            tTallalin[Dev].lParamsAdd("Заводской номер", "tb_SN", 0x01, 0x00, 1, 3, TypesVal.tInt, 0, 0, 0, false, 4, USER_VERS);
            tTallalin[Dev].lParamsAdd("Сетевой адрес", "ipt_NetworkAddress", 0x03, 0x00, 3, 3, TypesVal.tTwin, 8, 8, 0, false, 4, false);

            /*
            Скорость 0 - 110    6 - 38,4k
                     1 - 300    7 - 57,6k
                     2 - 600    8 - 115,2k
                     3 - 1200   9 - 128k
                     4 - 1920   10 - 256k
                     5 - 9600   
            */
            tTallalin[Dev].lParamsAdd("Сетевая скорость", "_none", 0x03, 0x00, 3, 3, TypesVal.tTwin, 0, 8, 0, false, 4, true);
            tTallalin[Dev].lParamsAdd("HART адрес", "ipt_Hart", 0x04, 0x00, 4, 3, TypesVal.tShort, 0, 0, 0, false, 4, false);
            tTallalin[Dev].lParamsAdd("I инит", "ipt_Initialize", 0x07, 0x00, 7, 3, TypesVal.tShort, 0, 0, 2, false, 0x04, false);
            tTallalin[Dev].lParamsAdd("I серв", "ipt_ServiceMode", 0x08, 0x00, 8, 3, TypesVal.tShort, 0, 0, 2, false, 0x04, false);
            tTallalin[Dev].lParamsAdd("I авар", "ipt_Accident", 0x09, 0x00, 9, 3, TypesVal.tShort, 0, 0, 2, false, 0x04, false);
            tTallalin[Dev].lParamsAdd("Код версии ПО", "tb_Version", 0x0103, 0x0103, 0x00, 4, TypesVal.tVers, 0, 0, 2, false, 0x04, true);
            tTallalin[Dev].lParamsAdd("Температура", "tb_Temperatur", 0x0107, 0x0103, 4, 4, TypesVal.tShort, 0x00, 0x00, 1, false, 0x04, true);
            tTallalin[Dev].lParamsAdd("Внеш. питание датчика", "tb_OutsidePower", 0x0108, 0x0103, 5, 4, TypesVal.tShort, 0x00, 0x00, 1, false, 4, true);
            tTallalin[Dev].lParamsAdd("Вн. питание датчика 3,3", "tb_InsidePower1", 0x0109, 0x0103, 6, 4, TypesVal.tShort, 0x00, 0x00, 1, false, 0x04, true);
            tTallalin[Dev].lParamsAdd("Вн. питание датчика 5", "tb_InsidePower2", 0x010A, 0x0103, 7, 4, TypesVal.tShort, 0x00, 0x00, 1, false, 0x04, true);
            tTallalin[Dev].lParamsAdd("Напряжение сенсора", "fPowerSens", 0x010B, 0x0103, 8, 4, TypesVal.tShort, 0, 0, 1, false, 0x04, true);
            for (int i = 0; i < 4; i++)
            {
                // For example, at i = 1 the offset is 0x0100, so "Нижнее значение. С2" is
                // registered at 0x2100.
                int offset = i * 0x0100; // Сдвиг для каждого датчика

                // Первый блок параметров датчиков
                tTallalin[Dev].lParamsAdd($"Заводской номер. С{i + 1}", "ipt_SNSensor", 0x1001 + offset, arSensorInput[i], 1, 0x04, TypesVal.tInt, 0x00, 0x00, 0x00, false, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"Состояние. С{i + 1}", "_none", 0x1003 + offset, arSensorInput[i], 3, 0x4, TypesVal.tShort, 0x00, 0x00, 0, false, (byte)i, true);

                // Второй блок параметров датчиков
                tTallalin[Dev].lParamsAdd($"Нижнее значение. С{i + 1}", "ipt_DownValue", 0x2000 + offset, arSensorRegs[i], 0x00, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, true, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"Верхнее значение. С{i + 1}", "ipt_UpValue1", 0x2001 + offset, arSensorRegs[i], 0x01, 0x03, TypesVal.tInt, 0x00, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Верхнее значение мг. С{i + 1}", "ipt_UpValue2", 0x2003 + offset, arSensorRegs[i], 0x03, 0x03, TypesVal.tInt, 0x00, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Верхнее значение для ток. выхода. С{i + 1}", "ipt_UpValue3", 0x2005 + offset, arSensorRegs[i], 0x05, 0x03, TypesVal.tInt, 0x00, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Порог 1. С{i + 1}", "ipt_Threshold1", 0x2008 + offset, arSensorRegs[i], 0x08, 0x03, TypesVal.tLim, 0x00, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Порог 2. С{i + 1}", "ipt_Threshold2", 0x2009 + offset, arSensorRegs[i], 0x09, 0x03, TypesVal.tLim, 0x00, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Гистерезис 1. С{i + 1}", "ipt_Hysteresis1", 0x200A + offset, arSensorRegs[i], 0x0A, 0x03, TypesVal.tTwin, 0, 0x08, 0x00, true, (byte)i, false);
                // Hysteresis 1 and 2 share register 0x200A, and the two delays share 0x200B. Each
                // pair differs only in the two numeric arguments after tTwin: 0 and 8 for the
                // first entry, 8 and 8 for the second.
                tTallalin[Dev].lParamsAdd($"Гистерезис 2. С{i + 1}", "ipt_Hysteresis2", 0x200A + offset, arSensorRegs[i], 0x0A, 0x03, TypesVal.tTwin, 0x08, 0x08, 0x00, true, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"Задержка 1. С{i + 1}", "ipt_Delay1", 0x200B + offset, arSensorRegs[i], 0x0B, 0x03, TypesVal.tTwin, 0, 0x08, 0x00, false, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Задержка 2. С{i + 1}", "ipt_Delay2", 0x200B + offset, arSensorRegs[i], 0x0B, 0x03, TypesVal.tTwin, 0x08, 0x08, 0x00, false, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"Время сброса аварии. С{i + 1}", "ipt_TimeReset", 0x200C + offset, arSensorRegs[i], 0x0C, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, false, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Мертвая зона. С{i + 1}", "ipt_DeadZone", 0x200D + offset, arSensorRegs[i], 0x0D, 0x03, TypesVal.tShort, 0, 0x00, 0x00, true, (byte)i, false);
                tTallalin[Dev].lParamsAdd($"Магнитная калибровка. С{i + 1}", "ipt_MagnetCalibrate", 0x200F + offset, arSensorRegs[i], 0x0F, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, true, (byte)i, false);

                // Третий блок параметров датчиков
                tTallalin[Dev].lParamsAdd($"С. Нижнее значение. С{i + 1}", "tb_DownValue", 0x2012 + offset, arSensorRegs[i], 0x12, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, true, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"С. Верхнее значение. С{i + 1}", "tb_UpValue", 0x2007 + offset, arSensorRegs[i], 0x07, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, true, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"С. Масштабный к. С{i + 1}", "tb_ScaleRatio", 0x2018 + offset, arSensorRegs[i], 0x18, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, false, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"С. Нижнее АЦП. С{i + 1}", "tb_DownACP", 0x2019 + offset, arSensorRegs[i], 0x19, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, false, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"С. Верхнее АЦП. С{i + 1}", "tb_UpACp", 0x201A + offset, arSensorRegs[i], 0x1A, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, false, (byte)i, true);
                tTallalin[Dev].lParamsAdd($"С. Тип сенсора С{i + 1}", "tb_SensorType", 0x201B + offset, arSensorRegs[i], 0x1B, 0x03, TypesVal.tShort, 0x00, 0x00, 0x00, false, (byte)i, true);
            }
        }

        //Устанавливает выбор порогов по старшему биту их значения
        private void refreshLimitVector()
        {
            // Bit 15 of each threshold's intval selects the combo item: 0x8000 set gives index 1,
            // clear gives 0. tTabs chooses the channel.
            cbLimit1.SelectedIndex = (tTallalin[tDev].lParams[tTallalin[tDev].findName("Порог 1. С" + (tTabs + 1))].intval & 0x8000) >> 15;
            cbLimit2.SelectedIndex = (tTallalin[tDev].lParams[tTallalin[tDev].findName("Порог 2. С" + (tTabs + 1))].intval & 0x8000) >> 15;
        }

        // ========== Вспомогательные ==========

        private bool WaitForOperationDelay(TimeSpan delay)
        {
            // Negative delays clamp to zero. The wait sleeps in slices of at most 100 ms and
            // checks disconnectRequested between them, so a cancel is noticed within about 100 ms;
            // for example, 250 ms runs as 100, 100 and 50. It blocks the calling thread.
            int remaining = Math.Max(0, (int)delay.TotalMilliseconds);
            while (remaining > 0)
            {
                if (disconnectRequested)
                {
                    mb.modbusStatus = "Операция отменена пользователем";
                    return false;
                }
                int step = Math.Min(100, remaining);
                Thread.Sleep(step);
                remaining -= step;
            }
            // A disconnect requested during the final slice still makes the wait return false.
            return !disconnectRequested;
        }

        /// <summary>
        /// True only while a calibration worker job runs a zero or span gas calibration, so
        /// LogCalibrationStep stays silent for all other commands.
        /// </summary>
        private bool LogGasCalibrationSteps =>
            calibrationWriteWorkerStarted
            && (tCode == Code.CALIB_GAS_ZERO || tCode == Code.CALIB_GAS_CONC);

        private void LogCalibrationStep(string message, bool failed = false)
        {
            if (LogGasCalibrationSteps)
            {
                printLog(
                    "Калибровка: " + message,
                    failed ? Brushes.IndianRed : Brushes.LightYellow);
            }
        }
    }
}

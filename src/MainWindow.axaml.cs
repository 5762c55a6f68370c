/*
 * Drives a Modbus serial session with one selected device from an Avalonia window. UI handlers
 * raise request flags, and the BackgroundWorker's DoWork handler consumes them in a fixed order on
 * a worker thread. It hands results back through err_string and a progress code, which
 * worker_Report turns into log lines, dialogs and saved settings on the UI thread. Writes that
 * need service mode set REG_STATE to 128 and later back to 0, and each switch is confirmed by
 * reading the state back. A network write that changes address or baud reopens the port, checks
 * register 3 with the new parameters, and falls back to combinations of the old ones if that
 * fails.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using Avalonia.Media;

using System.ComponentModel;

using BrasaVia.library;
using BrasaVia.Properties;
using Avalonia.Threading;
using System.IO.Ports;
using Modbus;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        // The device list file: every device's connection profile and the selected index.
        private const string FILE_DEV = "Devices.json";
        // Read-only flag of the factory number parameter.
        private const bool USER_VERS = true;

        // Group base addresses: a parameter's address is its group plus its position in ParamsAdd.
        private readonly ushort[] arSensorInput = { 0x1000, 0x1100, 0x1200, 0x1300 };
        /// <summary>
        /// The full read walks these four groups in order with a 200 ms pause between them.
        /// arSensorInput is read only for channels whose gazes entry has a Length above 1.
        /// </summary>
        private readonly ushort[] arSensorRegs = { 0x2000, 0x2100, 0x2200, 0x2300 };

        /// <summary>
        /// Set as the DataContext in the constructor. Its SelectedPort, PortList, SelectedBaudRate
        /// and ModbusAddress are the values the port list, the address fallback and worker_Report
        /// keep in step with the device.
        /// </summary>
        private readonly ConnectCFGViewModel _viewModel = new ConnectCFGViewModel();
        /// <summary>
        /// Created once in the constructor and shared by the UI handlers and the worker thread.
        /// Every register access in this file goes through it, and its modbusStatus text is what
        /// most error messages copy.
        /// </summary>
        private readonly modbus mb;
        /// <summary>
        /// Keyed by device index (tDev). An entry is replaced or updated only after the device has
        /// answered at the stored address and baud, and it is then written out through
        /// SaveDeviceProfiles.
        /// </summary>
        private readonly Dictionary<int, ConnectionProfile> deviceProfiles = new Dictionary<int, ConnectionProfile>();
        private readonly object deviceProfilesFileSync = new object();
        /// <summary>
        /// Its CalibrateLog label is updated by worker_Report for progress codes 2 (success) and 3
        /// (calibration error).
        /// </summary>
        private readonly fCalibrate Calibrate;
        /// <summary>
        /// Declared with null! and assigned outside the constructor. ReportProgress on it is the
        /// only way the worker thread hands results to worker_Report.
        /// </summary>
        private BackgroundWorker worker = null!;
        /// <summary>
        /// timer, dyn_timer and led_timer are all stopped together in worker_Report when the
        /// connection is reported lost.
        /// </summary>
        private DispatcherTimer timer = null!;
        private DispatcherTimer dyn_timer = null!;
        private DispatcherTimer led_timer = null!;
        private IBrush tColorLed = Brushes.Gray;

        /// <summary>
        /// Index of the active device into tTallalin and key into deviceProfiles. The constructor
        /// adds one Tallalin, so index 0 is valid from the start.
        /// </summary>
        public int tDev;
        public List<Tallalin> tTallalin = new List<Tallalin>();
        /// <summary>
        /// Channel index passed to setUnit and to every calibration call.
        /// </summary>
        public int tTabs;
        // Decimals per channel: column 0 in the sensor's unit, column 1 in mg/m3.
        public int[,] diskret;
        /// <summary>
        /// Calibration code. CALIB_Iout_Test starts the current-output test, and CALIB_GAS_CONC
        /// selects the range message after a successful apply; any other code is reported as a zero
        /// calibration.
        /// </summary>
        public Code tCode;
        public ushort tCalibVal;
        /// <summary>
        /// Acted on only while calibrationWriteWorkerStarted is also true, and cleared before the
        /// device call so a failed attempt is not repeated by the next worker run.
        /// </summary>
        public bool setCalib;
        /// <summary>
        /// When true, the calibration block only leaves calibration through exitCalib and then
        /// returns to work mode.
        /// </summary>
        public bool stopCurrentOutputTest;

        /// <summary>
        /// Group 0 is the group holding the network and BLE settings. Writing it also saves and
        /// restores the control word, writes the password and BLE setting, and may reconnect with
        /// new parameters. Any nonzero group is simply read back after a successful write.
        /// </summary>
        private ushort group_read, group_write;
        private WorkMode tMode;
        /// <summary>
        /// Stages of gas calibration. StartRequested moves to AwaitingGas on success, and
        /// ApplyRequested, ConfirmRequested and CancelRequested each end in None.
        /// </summary>
        private GasCalibrationStage gasCalibrationStage;
        /// <summary>
        /// err_string carries the message from the worker to worker_Report. pendingPortName is the
        /// port every reopen during a network change uses.
        /// </summary>
        private string err_string = string.Empty, DebugStr = string.Empty, pendingPortName = string.Empty;
        /// <summary>
        /// confirmedAddressForUi and confirmedBaudIndexForUi are set on the worker thread and
        /// consumed, then cleared, by worker_Report. A null value means the UI keeps what it shows.
        /// </summary>
        private int? connectedDeviceIndex, confirmedAddressForUi, confirmedBaudIndexForUi;
        /// <summary>
        /// The pending* values are a snapshot of the port settings plus the old (previous) and
        /// requested (target) address and baud, all used by the reconnect logic.
        /// </summary>
        private int initialChannelStatusReadAttempts, pendingDataBits, pendingReadTimeout, pendingWriteTimeout,
            pendingPreviousAddress, pendingPreviousBaud, pendingPreviousBaudIndex, pendingTargetAddress,
            pendingTargetBaud, pendingTargetBaudIndex;
        private Parity pendingParity;
        private StopBits pendingStopBits;
        /// <summary>
        /// Most of these are one-shot requests: DoWork clears each one as it acts on it, so the
        /// next run does not repeat it.
        /// </summary>
        private bool bConn, deviceSwitchInProgress, disconnectInProgress, disconnectRequested,
            connectionSettingsVisible, needRefreshMain, needRefreshDyn, needRefreshChannelStatus, needReadFinish,
            needRefreshAdv, needRefreshBase, needSetDiscretMg, readGroup, readGazName, readAll, readDyn,
            readSensInp, writeGroup, setWMode, setUnit, reportGroupReadCompletion, fullRefreshPending,
            fullRefreshRunning, initialConnectionReadPending, initialChannelStatusRead, triedDefaultAddress,
            switchingDevice, gasCalibrationSessionActive, calibrationCommandSucceeded,
            calibrationCommandWasGasCancel, calibrationCommandWasGasStart, calibrationCommandWasTestStart,
            calibrationCommandWasTestStop, calibrationSaveWasAcknowledged, calibrationWriteWorkerStarted,
            networkSettingsWritePending, networkWriteWorkerStarted, pendingAddressChange, pendingSpeedChange,
            pendingConnectionLost, pendingNetworkVerified, cbBLEValue, tColorPos;

        public MainWindow()
        {
            // Tunnel routing lets the window see a pointer press before the control under it
            // handles the press.
            InitializeComponent();
            // Tunnelling, so a press on any button still closes an open sidebar menu.
            AddHandler(PointerPressedEvent, SidebarMenuOutsidePressed, RoutingStrategies.Tunnel);
            // Bound before any handler runs, so the port list and connection fields resolve
            // against _viewModel.
            DataContext = _viewModel;
            mb = new modbus();
            // Seeds the list with one device so tTallalin[tDev] is valid for tDev = 0 before any
            // profile loads.
            tTallalin.Add(new Tallalin());
            // Four channels by two decimal columns, matching the four entries of arSensorInput and
            // arSensorRegs.
            diskret = new int[4, 2];
            Calibrate = new fCalibrate();
        }

        /// <summary>
        /// The load path, run by App once the window has opened.
        /// </summary>
        public void resetControl()
        {
            // Reuses the Loaded handler with this window as sender and empty event args.
            MainForm_Loaded(this, new RoutedEventArgs());
        }

        /// <summary>
        /// The startup manager of the serial bring-up is the window itself.
        /// </summary>
        public MainWindow LogicManager => this;

        /// <summary>
        /// Connects the selected device at start when its profile names a port.
        /// </summary>
        public void StartupManager_Initializing()
        {
            // Nothing happens when no profile exists for tDev or its Port is blank, so a first
            // start waits for the user to pick a port.
            if (deviceProfiles.TryGetValue(tDev, out ConnectionProfile? profile) && !string.IsNullOrWhiteSpace(profile.Port))
                ConnectSelectedDevice();
        }

        /// <summary>
        /// Refreshes the port list; the typed or selected port is kept.
        /// </summary>
        private void cbPort_PP(object? sender, EventArgs? e)
        {
            // Kept before Clear and reassigned afterwards, so a port that is typed or no longer
            // present stays selected.
            string selected = _viewModel.SelectedPort;
            _viewModel.PortList.Clear();
            // GetPortNames lists the serial ports present at this moment, so the list reflects
            // plugged or unplugged adapters.
            foreach (string port in SerialPort.GetPortNames())
                _viewModel.PortList.Add(port);
            _viewModel.SelectedPort = selected;
        }

        /// <summary>
        /// Returns true only when the device confirms service mode by reading its state back. There
        /// are two attempts, each made of 300 ms, write 128, 500 ms, then a state read. A failed
        /// write ends at once, an unconfirmed state retries, and a false from WaitForOperationDelay
        /// aborts the whole method.
        /// </summary>
        private bool EnsureServiceModeForWrite()
        {
            // A gas calibration session leaves the device in service mode between worker runs, so
            // the write is skipped and only tMode is synced.
            if (gasCalibrationSessionActive)
            {
                LogCalibrationStep("сервисный режим уже включён; HOLD 0x0005 повторно не записываю");
                tMode = WorkMode.SERVICE_MODE;
                return true;
            }

            const int attempts = 2;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                if (!WaitForOperationDelay(TimeSpan.FromMilliseconds(300))) return false;

                // 0x0000 = запись запрещена (рабочий режим), 0x0080 = разрешена запись.
                LogCalibrationStep("запись HOLD 0x0005 = 128 (0x0080) — разрешить запись");
                // A failed write returns false straight away with the device status in
                // modbusStatus; only an unconfirmed state read leads to a second attempt.
                if (!mb.write1reg(tTallalin[tDev].Adress, Tallalin.REG_STATE, 128, "Автоматический переход в сервисный режим", true))
                {
                    LogCalibrationStep($"HOLD 0x0005 = 128: ошибка — {mb.modbusStatus}", true);
                    return false;
                }
                if (!WaitForOperationDelay(TimeSpan.FromMilliseconds(500))) return false;
                // Both the read itself and ServiceMode must succeed; a read that fails counts the
                // same as a wrong mode.
                if (tTallalin[tDev].readState(mb) && tTallalin[tDev].ServiceMode)
                {
                    LogCalibrationStep("HOLD 0x0005 = 128: сервисный режим подтверждён чтением состояния");
                    // Даём прибору стабилизироваться после записи.
                    if (!WaitForOperationDelay(TimeSpan.FromSeconds(2))) return false;
                    // Set only after the 2 s settling pause, so tMode never claims service mode
                    // before the device has had time to stabilise.
                    tMode = WorkMode.SERVICE_MODE;
                    needRefreshDyn = true;
                    return true;
                }

                LogCalibrationStep($"HOLD 0x0005 = 128: режим пока не подтверждён — {mb.modbusStatus}", true);
            }

            // Overwritten so that callers copying modbusStatus into err_string show this summary
            // instead of the last raw read status.
            mb.modbusStatus = "Прибор не подтвердил автоматический переход в сервисный режим";
            return false;
        }

        /// <summary>
        /// Mirror of EnsureServiceModeForWrite: it writes 0 to REG_STATE and confirms that
        /// ServiceMode reads false. Unlike the enable path, a failed write moves on to the next
        /// attempt rather than returning.
        /// </summary>
        private bool RestoreWorkModeAfterAutomaticWrite()
        {
            // Checked first because every later step needs the port. A closed mb.sp fails with its
            // own message and makes no attempt.
            if (!mb.sp.IsOpen)
            {
                mb.modbusStatus = "Невозможно выключить сервисный режим: COM-порт закрыт";
                return false;
            }

            const int attempts = 2;
            // Holds the latest write or read status, so the final message can say why the second
            // attempt failed too.
            string lastError = string.Empty;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                if (!WaitForOperationDelay(TimeSpan.FromMilliseconds(300))) return false;

                LogCalibrationStep("запись HOLD 0x0005 = 0 (0x0000) — запретить запись, рабочий режим");
                if (!mb.write1reg(tTallalin[tDev].Adress, Tallalin.REG_STATE, 0, "Автоматический возврат в рабочий режим", true))
                {
                    lastError = mb.modbusStatus;
                    LogCalibrationStep($"HOLD 0x0005 = 0: ошибка — {lastError}", true);
                    continue;
                }
                if (!WaitForOperationDelay(TimeSpan.FromMilliseconds(500))) return false;
                // Success needs a good state read and ServiceMode false. The method then marks
                // work mode and asks for a dynamic refresh, since readings change after leaving
                // service mode.
                if (tTallalin[tDev].readState(mb) && !tTallalin[tDev].ServiceMode)
                {
                    LogCalibrationStep("HOLD 0x0005 = 0: рабочий режим подтверждён чтением состояния");
                    tMode = WorkMode.WORK_MODE;
                    needRefreshDyn = true;
                    return true;
                }

                lastError = mb.modbusStatus;
                LogCalibrationStep($"HOLD 0x0005 = 0: режим пока не подтверждён — {lastError}", true);
            }

            // Example: if both attempts end with a status "timeout", the result is the fixed text
            // followed by ": timeout". With an empty status, only the fixed text is used.
            mb.modbusStatus = "Прибор не подтвердил возврат в рабочий режим" +
                (string.IsNullOrWhiteSpace(lastError) ? string.Empty : $": {lastError}");
            return false;
        }

        /// <summary>
        /// Handles the request flags in a fixed order: mode switch, group read, gas names, full
        /// read, dynamic read, sensor inputs, group write, unit, calibration. A flag raised by an
        /// earlier block is picked up later in the same run. For example, a good gas-name read sets
        /// readAll, and readAll sets readDyn and readSensInp, so all of them run in one call.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // True from the moment this run turned service mode on until it turns it off again.
            // The finally block restores work mode whenever it is still true.
            bool serviceModePrepared = false;
            // Service mode is switched on only through this helper inside DoWork, so
            // serviceModePrepared always tracks what this run did.
            bool EnsurePreparedServiceMode()
            {
                if (!EnsureServiceModeForWrite()) return false;
                serviceModePrepared = true;
                return true;
            }
            // The flag is cleared only after the device confirms work mode. If that fails, the
            // finally block makes one more attempt.
            bool FinishServiceOperation()
            {
                if (RestoreWorkModeAfterAutomaticWrite())
                {
                    serviceModePrepared = false;
                    return true;
                }
                return false;
            }

            try
            {
                // The manual mode switch writes REG_STATE directly without the service-mode
                // helpers, so the finally block never undoes it.
                if (setWMode)
                {
                    setWMode = false;
                    short wModeVal = 0;
                    // 0x80 is the same value 128 that EnsureServiceModeForWrite writes; work mode
                    // writes 0.
                    if (tMode == WorkMode.SERVICE_MODE) wModeVal = 0x80;
                    if (!mb.write1reg(tTallalin[tDev].Adress, Tallalin.REG_STATE, wModeVal, "Переход в режим", true))
                    {
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(0);
                        return;
                    }
                    // Без паузы устройство может ещё отрабатывать HOLD 0x0005,
                    // и чтение состояния вернёт режим до его стабилизации.
                    Thread.Sleep(300);
                    bool wantServiceMode = tMode == WorkMode.SERVICE_MODE;
                    // The switch fails if the state cannot be read or the mode read back differs
                    // from the one requested.
                    if (!tTallalin[tDev].readState(mb) || tTallalin[tDev].ServiceMode != wantServiceMode)
                    {
                        err_string = wantServiceMode
                            ? "Прибор не перешёл в сервисный режим"
                            : "Прибор не перешёл в рабочий режим";
                        worker.ReportProgress(0);
                        return;
                    }
                }

                if (readGroup)
                {
                    readGroup = false;
                    // Captured and cleared before the read, so the success line is logged for this
                    // one request only, even if the read fails.
                    bool reportCompletion = reportGroupReadCompletion;
                    reportGroupReadCompletion = false;
                    if (!tTallalin[tDev].readGroup(group_read, mb, diskret))
                    {
                        // errConnect set here makes the gas-name block below skip its read in this
                        // run and any later run until a group read succeeds.
                        tTallalin[tDev].errConnect = true;
                        err_string = "Ошибка чтения информации";
                        worker.ReportProgress(0);
                    }
                    else
                    {
                        needRefreshMain = true;
                        tTallalin[tDev].errConnect = false;
                        if (reportCompletion)
                            printLog("Чтение параметров успешно завершено. Несохранённые изменения сброшены", Brushes.LightGreen);
                    }
                }

                if (readGazName && !tTallalin[tDev].errConnect)
                {
                    readGazName = false;
                    if (tTallalin[tDev].readGazes(mb, ref diskret))
                    {
                        needRefreshMain = true;
                        readAll = true;
                    }
                    else if (!triedDefaultAddress && tTallalin[tDev].Adress != 1 && TryReconnectAtAddress(1))
                    {
                        triedDefaultAddress = true;
                        readGazName = true;
                        err_string = "Проверка адреса 1 после сброса настроек";
                        // Progress code 1 logs the text in green, as a notice rather than an
                        // error.
                        worker.ReportProgress(1);
                    }
                    else
                    {
                        err_string = "Ошибка связи с прибором. Проверьте параметры подключения";
                        worker.ReportProgress(0);
                    }
                }

                // A full read covers Bluetooth, the device information, the sensor groups and a live
                // reading, and it schedules the sensor-input read as well.
                if (readAll)
                {
                    // Cleared first, so a read error cannot make the full read repeat on every
                    // run.
                    readAll = false;
                    // The results of these reads are not checked; the refresh flags below are set
                    // either way.
                    tTallalin[tDev].readBle(mb);
                    tTallalin[tDev].readGroup(0x0103, mb, diskret);
                    for (int i = 0; i < arSensorRegs.Length; i++)
                    {
                        // The 200 ms pause separates the four group reads.
                        tTallalin[tDev].readGroup(arSensorRegs[i], mb, diskret);
                        Thread.Sleep(200);
                    }
                    readSensInp = true;
                    readDyn = true;
                    needRefreshMain = true;
                    needReadFinish = true;
                    needRefreshAdv = true;
                }

                if (readDyn)
                {
                    readDyn = false;
                    // Attempts are counted only during the first connection read, so the caller
                    // can tell how many tries the initial channel status took.
                    if (initialConnectionReadPending) initialChannelStatusReadAttempts++;
                    bool concStateRead = tTallalin[tDev].readConcState(mb, diskret);
                    if (initialConnectionReadPending && concStateRead) initialChannelStatusRead = true;
                    Thread.Sleep(100);
                    tTallalin[tDev].readState(mb);
                    // Measured values are redrawn only when the concentration read worked, while
                    // the channel status view is refreshed every time.
                    if (concStateRead) needRefreshDyn = true;
                    needRefreshChannelStatus = true;
                }

                if (readSensInp)
                {
                    readSensInp = false;
                    // The 4 matches the four entries of arSensorInput.
                    for (int i = 0; i < 4; i++)
                        if (tTallalin[tDev].gazes[i].Length > 1)
                            tTallalin[tDev].readGroup(arSensorInput[i], mb, diskret);
                }

                if (writeGroup)
                {
                    // Every write path begins in service mode. When it cannot be entered, the
                    // request is dropped and nothing is written.
                    if (!EnsurePreparedServiceMode())
                    {
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(0);
                        writeGroup = false;
                        return;
                    }

                    ushort? savedControlMask = null;
                    // Only group 0 shares its register with the control word, so only that group
                    // needs the word saved first.
                    if (group_write == 0)
                    {
                        // Параметры Modbus/BLE находятся в этой же группе. Сервисный режим
                        // убирает биты 15/7, поэтому сохраняем их отдельно и восстанавливаем
                        // только нужные биты, не возвращая выполненные команды менять адрес.
                        short[] controlWord = new short[1];
                        // Reads one register at address 6 into controlWord. If the read fails,
                        // nothing is written, because the flags could not be restored afterwards.
                        if (!mb.SendFc3(tTallalin[tDev].Adress, 6, 1, ref controlWord, 3,
                            "Сохранение флагов реле и СЗО"))
                        {
                            err_string = mb.modbusStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }
                        savedControlMask = (ushort)controlWord[0];
                    }

                    // A failed group write skips password, BLE and reconnect. serviceModePrepared
                    // stays true, so the finally block still restores work mode.
                    if (!tTallalin[tDev].writeGroup(group_write, mb))
                    {
                        if (group_write == 0)
                        {
                            // Если прибор не сообщил об изменении сетевого регистра,
                            // в интерфейсе остаются прежние адрес и скорость.
                            bool networkCommandPossiblyAccepted = pendingSpeedChange || pendingAddressChange;
                            // If the device never reported a change of the network register, the
                            // old address and baud index are written back into lParams[2] and [3]
                            // and handed to the UI. The screen then keeps showing the parameters
                            // that still work.
                            if (networkCommandPossiblyAccepted && !tTallalin[tDev].NetworkRegisterChanged)
                            {
                                tTallalin[tDev].lParams[2].intval = pendingPreviousAddress;
                                tTallalin[tDev].lParams[2].strval = pendingPreviousAddress.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                tTallalin[tDev].lParams[3].intval = pendingPreviousBaudIndex;
                                tTallalin[tDev].lParams[3].strval = pendingPreviousBaudIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                confirmedAddressForUi = pendingPreviousAddress;
                                confirmedBaudIndexForUi = pendingPreviousBaudIndex;
                            }
                            // The wording depends on whether an address or speed change was
                            // requested, not on which parameter failed.
                            err_string = (pendingSpeedChange || pendingAddressChange)
                                ? "Команда смены параметров подключения не была записана: " + mb.modbusStatus
                                : "Не все параметры записаны. Проверьте сетевые настройки: " + mb.modbusStatus;
                            worker.ReportProgress(0);
                        }
                        else
                        {
                            err_string = mb.modbusStatus;
                            worker.ReportProgress(0);
                        }
                    }
                    else
                    {
                        // A pending address or speed change alone counts as accepted, even when
                        // NetworkRegisterChanged is false. The device may already be listening
                        // with the new parameters.
                        bool networkChangeAccepted = group_write == 0 &&
                            (tTallalin[tDev].NetworkRegisterChanged || pendingSpeedChange || pendingAddressChange);
                        // For nonzero groups, password and BLE count as done without any write;
                        // only group 0 writes them.
                        bool passwordWritten = group_write != 0 ||
                            tTallalin[tDev].writePassword(mb);
                        string passwordStatus = mb.modbusStatus;
                        bool bleWritten = group_write != 0;
                        string bleStatus = string.Empty;
                        if (group_write == 0 && passwordWritten)
                        {
                            // После записи scan-времени Tallalin-1 перезапускает Bluetooth и пропускает
                            // приём всех последующих HOLD-запросов. Ждём завершения этого циклического
                            // ресета, иначе BLE можно ошибочно записать в устаревшем состоянии.
                            Thread.Sleep(800);
                            bleWritten = tTallalin[tDev].writeBle(mb, cbBLEValue);
                            bleStatus = mb.modbusStatus;
                        }
                        // Without a network change, a password or BLE failure ends the write. With
                        // a network change, both are retried after the reconnect below.
                        if (!networkChangeAccepted && !passwordWritten)
                        {
                            err_string = passwordStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }
                        if (!networkChangeAccepted && !bleWritten)
                        {
                            err_string = bleStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }

                        // On failure the reconnect leaves its own message in modbusStatus, whether
                        // it restored the old parameters or lost the device.
                        if (networkChangeAccepted && !ReconnectAfterNetworkChange())
                        {
                            err_string = mb.modbusStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }

                        // Смена скорости/адреса выводит прибор из сервисного режима; если пароль
                        // или BLE ещё не записаны, сервисный режим включается повторно.
                        if (networkChangeAccepted && (!passwordWritten || !bleWritten))
                        {
                            if (!EnsureServiceModeForWrite())
                            {
                                err_string = "Параметры подключения подтверждены, но не удалось повторно включить сервисный режим: " + mb.modbusStatus;
                                worker.ReportProgress(0);
                                writeGroup = false;
                                return;
                            }
                        }

                        // Запись пароля выполняется только в сервисном режиме;
                        // после подтверждения смены адреса/скорости пробуем её ещё раз.
                        if (networkChangeAccepted && !passwordWritten && !tTallalin[tDev].writePassword(mb))
                        {
                            err_string = "Параметры подключения подтверждены, но не удалось завершить применение настроек: " + mb.modbusStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }
                        // После подтверждения смены адреса/скорости дописываем настройку BLE,
                        // если она ещё не записана.
                        if (networkChangeAccepted && !bleWritten && !tTallalin[tDev].writeBle(mb, cbBLEValue))
                        {
                            err_string = "Параметры подключения подтверждены, но не удалось записать настройку BLE: " + mb.modbusStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }

                        // Restores the saved control word after writing group 0, keeping bits 15
                        // and 7 as the device now has them.
                        if (savedControlMask.HasValue)
                        {
                            short[] controlWord = new short[1];
                            if (!mb.SendFc3(tTallalin[tDev].Adress, 6, 1, ref controlWord, 3,
                                "Проверка флагов реле и СЗО"))
                            {
                                err_string = mb.modbusStatus;
                                worker.ReportProgress(0);
                                writeGroup = false;
                                return;
                            }

                            ushort currentControlWord = (ushort)controlWord[0];
                            // & binds tighter than |, so bits 15 and 7 come from the current word
                            // and all other bits from the saved one. Example: current 0x0081 and
                            // saved 0x8F0F give 0x0080 | 0x0F0F = 0x0F8F.
                            ushort restoredControlWord = (ushort)(currentControlWord & 0x8080 | savedControlMask.Value & ~0x8080);
                            // The word is written only when it differs, and then read back. A
                            // readback that does not match exactly counts as a failure.
                            if (currentControlWord != restoredControlWord)
                            {
                                if (!mb.write1reg(tTallalin[tDev].Adress, 6, (short)restoredControlWord,
                                    "Восстановление флагов реле и СЗО", false))
                                {
                                    err_string = mb.modbusStatus;
                                    worker.ReportProgress(0);
                                    writeGroup = false;
                                    return;
                                }

                                short[] restoredControlWordRead = new short[1];
                                if (!mb.SendFc3(tTallalin[tDev].Adress, 6, 1, ref restoredControlWordRead, 3,
                                        "Контроль флагов реле и СЗО") ||
                                    (ushort)restoredControlWordRead[0] != restoredControlWord)
                                {
                                    err_string = "Не удалось подтвердить сохранение флагов реле и СЗО";
                                    worker.ReportProgress(0);
                                    writeGroup = false;
                                    return;
                                }
                            }
                        }

                        // Возвращаем прибор в рабочий режим только после того, как все операции
                        // записи группы успешно завершены. Ошибка этого шага показывается явно.
                        if (!FinishServiceOperation())
                        {
                            err_string = "Параметры записаны, но не удалось выключить сервисный режим: " + mb.modbusStatus;
                            worker.ReportProgress(0);
                            writeGroup = false;
                            return;
                        }
                        // Group 0 is not read back here; its address and baud come from the
                        // reconnect.
                        if (group_write != 0)
                        {
                            if (!tTallalin[tDev].readGroup(group_write, mb, diskret))
                            {
                                err_string = "Параметры отправлены, но не удалось прочитать результат записи: " +
                                    mb.modbusStatus + ". Нажмите «Обновить» для проверки значений.";
                                worker.ReportProgress(0);
                                writeGroup = false;
                                return;
                            }
                            needRefreshMain = true;
                        }
                        // The confirmed address and baud appear in the message only when the
                        // reconnect verified them. Otherwise the generic success text is used.
                        err_string = (pendingSpeedChange || pendingAddressChange) && pendingNetworkVerified
                            ? $"Адрес {pendingTargetAddress} и скорость {pendingTargetBaud} бод подтверждены. " +
                              "Запись настроек успешно завершена"
                            : "Запись успешно завершена";
                        worker.ReportProgress(1);
                    }
                    // Reached after success and after a failed writeGroup call. Every other
                    // failure clears the flag before it returns.
                    writeGroup = false;
                }

                if (setUnit)
                {
                    if (!EnsurePreparedServiceMode())
                    {
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(0);
                        setUnit = false;
                        return;
                    }
                    // 400 ms after entering service mode before the unit write.
                    Thread.Sleep(400);
                    setUnit = false;
                    // On failure serviceModePrepared stays true, so the finally block returns the
                    // device to work mode.
                    if (!tTallalin[tDev].setUnit(tTabs, mb, diskret))
                    {
                        needRefreshMain = true;
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(0);
                    }
                    else
                    {
                        if (!FinishServiceOperation())
                        {
                            err_string = "Единица измерения записана, но не удалось выключить сервисный режим: " + mb.modbusStatus;
                            worker.ReportProgress(0);
                        }
                        else
                        {
                            needRefreshMain = true;
                            err_string = "Единица измерения успешно настроена";
                            worker.ReportProgress(1);
                        }
                    }
                }

                // Calibration results use their own progress codes: 2 for success, 3 for an error
                // with a dialog, 4 while waiting for gas, 5 for a cancel.
                if (setCalib && calibrationWriteWorkerStarted)
                {
                    if (!EnsurePreparedServiceMode())
                    {
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(3);
                        setCalib = false;
                        gasCalibrationStage = GasCalibrationStage.None;
                        return;
                    }

                    // The current-output test opens only when the code is CALIB_Iout_Test and no
                    // stop was requested at the same time.
                    bool openConcentration = tCode == Code.CALIB_Iout_Test && !stopCurrentOutputTest;
                    bool stopOnly = stopCurrentOutputTest;
                    // startGain is also true for ApplyRequested; applyGain is what tells the two
                    // apart.
                    bool startGain = gasCalibrationStage == GasCalibrationStage.StartRequested ||
                                     gasCalibrationStage == GasCalibrationStage.ApplyRequested;
                    bool applyGain = gasCalibrationStage == GasCalibrationStage.ApplyRequested;
                    bool confirmGain = gasCalibrationStage == GasCalibrationStage.ConfirmRequested;
                    bool cancelGasCalibration = gasCalibrationStage == GasCalibrationStage.CancelRequested;
                    setCalib = false;
                    stopCurrentOutputTest = false;
                    // A step logger is passed to the device calls only while
                    // LogGasCalibrationSteps is on; otherwise they receive null.
                    Action<string>? calibrationStepLogger = LogGasCalibrationSteps
                        ? step => LogCalibrationStep(step)
                        : null;

                    // Picks one call, checked in this order: stop or cancel, then apply, start,
                    // confirm, and finally setCalib. Example: ApplyRequested makes both applyGain
                    // and startGain true, and applyGasCalibration runs because apply is checked
                    // before start.
                    bool calibrationOk = stopOnly || cancelGasCalibration
                        ? tTallalin[tDev].exitCalib(mb)
                        : applyGain
                            ? tTallalin[tDev].applyGasCalibration((ushort)Code.CALIB_GAS_CONC, tCalibVal, tTabs, mb, calibrationStepLogger)
                            : startGain
                                ? tTallalin[tDev].startGasCalibration((ushort)Code.CALIB_GAS_CONC, tCalibVal, tTabs, mb, calibrationStepLogger)
                                : confirmGain
                                    ? tTallalin[tDev].confirmGasCalibration(mb, calibrationStepLogger)
                                    : tTallalin[tDev].setCalib((ushort)tCode, tCalibVal, tTabs, mb,
                                        openConcentration, calibrationStepLogger);
                    // A stop does not take the save acknowledgement, so the value from the
                    // previous calibration command is kept.
                    if (!stopOnly)
                        calibrationSaveWasAcknowledged = tTallalin[tDev].CalibrationSaveAcknowledged;
                    if (!calibrationOk)
                    {
                        // Because startGain is also true for ApplyRequested, a failed apply ends
                        // the gas session here as well. serviceModePrepared stays true, so the
                        // finally block leaves service mode.
                        if (startGain || confirmGain || cancelGasCalibration)
                        {
                            gasCalibrationStage = GasCalibrationStage.None;
                            gasCalibrationSessionActive = false;
                        }
                        err_string = mb.modbusStatus;
                        worker.ReportProgress(3);
                        return;
                    }
                    // After a start the device waits for gas in service mode. serviceModePrepared
                    // is cleared so the finally block does not switch service mode off.
                    if (startGain && !applyGain)
                    {
                        gasCalibrationStage = GasCalibrationStage.AwaitingGas;
                        gasCalibrationSessionActive = true;
                        serviceModePrepared = false;
                        calibrationCommandSucceeded = true;
                        tMode = WorkMode.SERVICE_MODE;
                        err_string = "Калибровка подготовлена. Подайте газ и дождитесь стабилизации";
                        worker.ReportProgress(4);
                        return;
                    }
                    // The test runs on in service mode until a stop request, which goes through
                    // exitCalib and then FinishServiceOperation.
                    if (openConcentration)
                    {
                        // Тест токового выхода продолжается в сервисном режиме;
                        // выход из режима выполняется отдельной командой остановки.
                        serviceModePrepared = false;
                        calibrationCommandSucceeded = true;
                        tMode = WorkMode.SERVICE_MODE;
                        err_string = "Тест токового выхода запущен";
                        worker.ReportProgress(2);
                        return;
                    }
                    // The stage and session are reset before work mode is restored, so even a
                    // failed restore does not leave a session open.
                    if (cancelGasCalibration)
                    {
                        gasCalibrationStage = GasCalibrationStage.None;
                        gasCalibrationSessionActive = false;
                        if (!FinishServiceOperation())
                        {
                            err_string = "Калибровка отменена, но не удалось выключить сервисный режим: " + mb.modbusStatus;
                            worker.ReportProgress(3);
                            return;
                        }
                        calibrationCommandSucceeded = true;
                        err_string = "Калибровка по газу отменена";
                        worker.ReportProgress(5);
                        return;
                    }
                    if (stopOnly)
                    {
                        if (!FinishServiceOperation())
                        {
                            err_string = "Тест остановлен, но не удалось выключить сервисный режим: " + mb.modbusStatus;
                            worker.ReportProgress(3);
                            return;
                        }
                        calibrationCommandSucceeded = true;
                        err_string = "Тест токового выхода остановлен";
                        worker.ReportProgress(2);
                        return;
                    }

                    // Apply and confirm both end the gas session before the return to work mode.
                    if (confirmGain || applyGain)
                    {
                        gasCalibrationStage = GasCalibrationStage.None;
                        gasCalibrationSessionActive = false;
                    }
                    if (!FinishServiceOperation())
                    {
                        err_string = "Применено, но не удалось вернуться в рабочий режим: " + mb.modbusStatus;
                        worker.ReportProgress(3);
                        return;
                    }
                    // После выхода из сервисного режима динамические данные прибора перечитываются.
                    calibrationCommandSucceeded = true;
                    needRefreshDyn = true;
                    // Only CALIB_GAS_CONC gets the range message; every other code reaches this
                    // point as a zero calibration.
                    err_string = tCode == Code.CALIB_GAS_CONC
                        ? "Диапазон применён: внесены изменения, прибор в рабочем режиме"
                        : "Ноль применён: прибор в рабочем режиме";
                    worker.ReportProgress(2);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and exceptions. Service
                // mode stays on only while serviceModePrepared is true, and the paths that keep
                // the device in service mode clear that flag first.
                // The text goes with the report, since err_string may still hold an earlier
                // report's text that the UI thread has not shown yet.
                if (serviceModePrepared && !FinishServiceOperation())
                    worker.ReportProgress(0, "После операции не удалось выключить сервисный режим: " + mb.modbusStatus);
            }
        }
        /// <summary>
        /// Posted to the UI thread. The text is shown only if networkSettingsWritePending is still
        /// true when the posted action runs.
        /// </summary>
        private void UpdateSpeedWaitMessage(string text)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (networkSettingsWritePending)
                {
                    wait_page.IsVisible = true;
                    wait_content.Text = text;
                }
            });
        }

        /// <summary>
        /// Reopens the port with the pending settings at the given baud and reads register 3 at the
        /// given address. The low byte is the speed index and the high byte is the address: 0x0503
        /// gives speedIndex 3 and registerAddress 5. After a successful read the port stays open;
        /// the out values are -1 on failure.
        /// </summary>
        private bool TryOpenAndReadNetworkRegister(int baud, int address,
            out int speedIndex, out int registerAddress)
        {
            speedIndex = -1;
            registerAddress = -1;
            if (disconnectRequested)
            {
                mb.modbusStatus = "Операция отменена пользователем";
                return false;
            }
            mb.Close();
            // The 250 ms gap lies between closing the port and reopening it.
            if (!WaitForOperationDelay(TimeSpan.FromMilliseconds(250))) return false;
            if (!mb.Open(pendingPortName, baud, pendingDataBits, pendingParity,
                    pendingStopBits, pendingReadTimeout, pendingWriteTimeout))
                return false;

            short[] register = new short[1];
            if (!mb.SendFc3((byte)address, 3, 1, ref register, 3, "Проверка сетевого адреса и скорости"))
            {
                // Closed on a failed read so the next candidate starts from a closed port.
                mb.Close();
                return false;
            }

            ushort value = (ushort)register[0];
            speedIndex = value & 0xFF;
            // >> binds tighter than &, so the value is shifted first and then masked to one byte.
            registerAddress = value >> 8 & 0xFF;
            return true;
        }

        /// <summary>
        /// A baud missing from DeviceBaudRates falls back to the previous index. The address and
        /// index go into the device, into lParams[2] and [3], and into the UI hand-off fields
        /// together.
        /// </summary>
        private void ConfirmNetworkEndpoint(int baud, int address)
        {
            int baudIndex = Array.IndexOf(DeviceBaudRates, baud);
            if (baudIndex < 0) baudIndex = pendingPreviousBaudIndex;
            confirmedBaudIndexForUi = baudIndex;
            confirmedAddressForUi = address;
            tTallalin[tDev].Adress = (byte)address;
            tTallalin[tDev].lParams[2].intval = address;
            tTallalin[tDev].lParams[2].strval = address.ToString(System.Globalization.CultureInfo.InvariantCulture);
            tTallalin[tDev].lParams[3].intval = baudIndex;
            tTallalin[tDev].lParams[3].strval = baudIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Waits 3 s, then makes up to 20 attempts with the target parameters, 15 s apart, which is
        /// at least 288 s of waiting when none answers. Only an exact match of address and speed
        /// code counts. Otherwise it tries old combinations, and it returns true only when the new
        /// parameters are confirmed.
        /// </summary>
        private bool ReconnectAfterNetworkChange()
        {
            if (disconnectRequested)
            {
                mb.modbusStatus = "Смена параметров подключения отменена пользователем";
                return false;
            }
            UpdateSpeedWaitMessage(
                $"Ожидание применения сетевых параметров: адрес {pendingTargetAddress}, " +
                $"скорость {pendingTargetBaud} бод…");
            mb.Close();
            string lastError = string.Empty;
            if (!WaitForOperationDelay(TimeSpan.FromSeconds(3))) return false;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Each wait also checks for cancellation, because WaitForOperationDelay returning
                // false aborts the method.
                if (attempt > 0 && !WaitForOperationDelay(TimeSpan.FromSeconds(15))) return false;

                if (TryOpenAndReadNetworkRegister(pendingTargetBaud, pendingTargetAddress,
                        out int confirmedBaudIndex, out int confirmedAddress))
                {
                    // The device answering is not enough: register 3 must also contain the target
                    // address and speed code.
                    if (confirmedBaudIndex == pendingTargetBaudIndex &&
                        confirmedAddress == pendingTargetAddress)
                    {
                        pendingNetworkVerified = true;
                        ConfirmNetworkEndpoint(pendingTargetBaud, pendingTargetAddress);
                        mb.modbusStatus =
                            $"Прибор подтвердил адрес {pendingTargetAddress} и " +
                            $"скорость {pendingTargetBaud} бод";
                        return true;
                    }

                    lastError = $"Прибор ответил по адресу {pendingTargetAddress} на " +
                        $"{pendingTargetBaud} бод, но регистр 3 содержит адрес {confirmedAddress} и " +
                        $"код скорости {confirmedBaudIndex}";
                    // Closed because the device answered with other values, so the next attempt
                    // reopens it cleanly.
                    mb.Close();
                }
                else
                {
                    lastError = mb.modbusStatus;
                }
            }

            if (disconnectRequested) return false;
            UpdateSpeedWaitMessage("Новые параметры не подтверждены. Восстанавливаю рабочее подключение…");

            // Example: old 9600 baud at address 1 and target 9600 at address 5 give (9600,1),
            // (9600,1) and (9600,5). The third equals the target and is skipped, and the second is
            // a duplicate caught by the set, so only one probe is made.
            var previousCandidates = new[]
            {
                (baud: pendingPreviousBaud, address: pendingPreviousAddress),
                (baud: pendingTargetBaud, address: pendingPreviousAddress),
                (baud: pendingPreviousBaud, address: pendingTargetAddress)
            };
            var checkedCandidates = new HashSet<string>();
            foreach (var candidate in previousCandidates)
            {
                int baud = candidate.baud;
                int address = candidate.address;
                string key = baud.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                    address.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (baud == pendingTargetBaud && address == pendingTargetAddress) continue;
                if (!checkedCandidates.Add(key)) continue;

                if (TryOpenAndReadNetworkRegister(baud, address,
                        out int currentBaudIndex, out int currentAddr))
                {
                    // The working parameters are confirmed for the UI, but the result is still
                    // false because the requested change did not take.
                    ConfirmNetworkEndpoint(baud, address);
                    mb.modbusStatus =
                        $"Прибор не применил полностью адрес {pendingTargetAddress} и скорость " +
                        $"{pendingTargetBaud} бод. Рабочее подключение восстановлено: адрес {address}, " +
                        $"{baud} бод (регистр 3: адрес {currentAddr}, код скорости {currentBaudIndex})";
                    return false;
                }
            }

            // Tells worker_Report to close the port, stop the timers and mark the device
            // disconnected.
            pendingConnectionLost = true;
            mb.modbusStatus =
                "Прибор не отвечает ни с новыми параметрами " +
                $"(адрес {pendingTargetAddress}, {pendingTargetBaud} бод), ни с доступными " +
                "комбинациями прежних параметров";
            if (!string.IsNullOrWhiteSpace(lastError))
                mb.modbusStatus += ". Последняя ошибка: " + lastError;
            return false;
        }

        /// <summary>
        /// Keeps the current port settings and changes only the address. If the port fails to open
        /// or the device does not answer at the new address, the previous address is restored.
        /// </summary>
        private bool TryReconnectAtAddress(byte address)
        {
            // Snapshot of every port setting, so the port reopens exactly as before with only the
            // address changed.
            string port = mb.sp.PortName;
            int baud = mb.sp.BaudRate;
            int dataBits = mb.sp.DataBits;
            System.IO.Ports.Parity parity = mb.sp.Parity;
            System.IO.Ports.StopBits stopBits = mb.sp.StopBits;
            int readTimeout = mb.sp.ReadTimeout;
            int writeTimeout = mb.sp.WriteTimeout;
            byte prevAddress = tTallalin[tDev].Adress;

            mb.Close();
            Thread.Sleep(250);
            // Set before the probe so the view model shows the address being tried. Both values go
            // back to the old address on failure.
            tTallalin[tDev].Adress = address;
            _viewModel.ModbusAddress = address;
            short[] register = new short[1];
            if (!mb.Open(port, baud, dataBits, parity, stopBits, readTimeout, writeTimeout) ||
                !mb.SendFc3(address, 3, 1, ref register, 3, "Проверка адреса " + address))
            {
                tTallalin[tDev].Adress = prevAddress;
                _viewModel.ModbusAddress = prevAddress;
                return false;
            }

            // Timeout takes the larger of the read and write timeouts.
            ConnectionProfile profile = new()
            {
                Port = port, Baud = baud, DataBits = dataBits, Parity = parity,
                StopBits = stopBits, Timeout = Math.Max(readTimeout, writeTimeout), Address = address
            };
            // Only an address the device has answered at is saved into the device profile and
            // the connection settings.
            deviceProfiles[tDev] = profile;
            SaveConnectionProfile(profile);
            SaveDeviceProfiles();
            return true;
        }

        /// <summary>
        /// ProgressChanged handler. When a disconnect has been requested it drops the report
        /// entirely, including any hand-off values it would have applied.
        /// </summary>
        private void worker_Report(object? sender, ProgressChangedEventArgs e)
        {
            if (disconnectRequested) return;
            // Подтверждённые параметры обновляем до показа диагностического окна,
            // чтобы экраны за ним не показывали устаревшее значение.
            // Используем отдельное поле для UI-потока, а не tTallalin[tDev].Adress,
            // которое в момент сетевой записи намеренно может содержать новый адрес.
            if (confirmedBaudIndexForUi.HasValue || confirmedAddressForUi.HasValue)
            {
                // If only one of the two values was handed over, the other falls back to its
                // previous value.
                int confirmedBaudIndex = confirmedBaudIndexForUi ?? pendingPreviousBaudIndex;
                int confirmedAddress = confirmedAddressForUi ?? pendingPreviousAddress;
                confirmedBaudIndexForUi = null;
                confirmedAddressForUi = null;
                // The hand-off fields are already cleared, so an index outside DeviceBaudRates
                // drops the update for good.
                if (confirmedBaudIndex >= 0 && confirmedBaudIndex < DeviceBaudRates.Length)
                {
                    int confirmedBaud = DeviceBaudRates[confirmedBaudIndex];
                    // switchingDevice is held true only while the four controls are set.
                    switchingDevice = true;
                    // Выбранный профиль, настройка подключения и сохранённые
                    // профили должны описывать один и тот же канал Modbus.
                    _viewModel.SelectedBaudRate = confirmedBaud;
                    _viewModel.ModbusAddress = confirmedAddress;
                    cbBaudCon.SelectedIndex = confirmedBaudIndex;
                    ipt_NetworkAddress.Text = confirmedAddress.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    switchingDevice = false;
                    // The confirmed port, baud and address are also written to Settings.json, so
                    // the next start uses the parameters that worked.
                    Settings settings = Settings.LoadSettings("Settings.json");
                    settings.lastCom = pendingPortName;
                    settings.baudRate = confirmedBaud;
                    settings.adress = confirmedAddress;
                    settings.SaveSettings("Settings.json");
                    // The profile is updated only if one exists for tDev; no new entry is created
                    // here.
                    if (deviceProfiles.TryGetValue(tDev, out var profile))
                    {
                        profile.Port = pendingPortName;
                        profile.Baud = confirmedBaud;
                        profile.Address = confirmedAddress;
                        SaveDeviceProfiles();
                    }
                    RefreshDeviceTabs();
                }
            }
            // Runs after the hand-off above, so the last confirmed parameters are saved before the
            // device is marked disconnected.
            if (pendingConnectionLost)
            {
                mb.Close();
                timer.Stop();
                dyn_timer.Stop();
                led_timer.Stop();
                bConn = false;
                connectedDeviceIndex = null;
                btnStart.Content = "Старт";
                RefreshDeviceTabs();
            }
            // A dialog appears only for a worker run that carried an address or speed change. The
            // text depends on whether the new parameters were verified and whether the run
            // reported success (code 1).
            if (networkWriteWorkerStarted && (pendingSpeedChange || pendingAddressChange))
            {
                if (pendingNetworkVerified && e.ProgressPercentage == 1)
                    showMessage("Параметры подключения изменены",
                        $"Прибор подтвердил адрес {pendingTargetAddress} и " +
                        $"скорость {pendingTargetBaud} бод.");
                else if (pendingNetworkVerified)
                    showMessage("Параметры подключения изменены",
                        $"Адрес {pendingTargetAddress} и скорость {pendingTargetBaud} бод подтверждены, " +
                        "но последующая запись настроек завершилась ошибкой:\n" + err_string);
                else
                    showMessage("Параметры подключения не изменены", err_string);
            }
            // 0 is an error in red, 1 a success in green, 2 a calibration success, 3 a calibration
            // error with a dialog, 4 waiting for gas in gold, 5 a cancelled gas calibration.
            switch (e.ProgressPercentage)
            {
                case 0:
                    // UserState comes first because the finally block passes its text with the
                    // report instead of through err_string.
                    printLog(e.UserState as string ?? err_string, Brushes.IndianRed);
                    break;
                case 1:
                    printLog(err_string, Brushes.LightGreen);
                    break;
                case 2:
                    printLog(err_string, Brushes.LightGreen);
                    Calibrate.CalibrateLog.Content = "Действие успешно завершено";
                    break;
                case 3:
                    printLog(err_string, Brushes.IndianRed);
                    showMessage("Ошибка калибровки", err_string);
                    Calibrate.CalibrateLog.Content = "Ошибка калибровки. Подрбонее в логе главной формы";
                    break;
                case 4:
                    printLog(err_string, Brushes.Gold);
                    break;
                case 5:
                    printLog(err_string, Brushes.LightGreen);
                    break;
            }
        }
    }
}

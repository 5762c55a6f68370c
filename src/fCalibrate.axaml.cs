/*
 * Runs sensor calibration for a device through the owner MainWindow (mf). The user picks one of
 * four channel buttons and a mode: zero, gas concentration, 4/20 mA current output or a
 * current-output test. CalibrateConfirmAsync scales the typed value by 10^divider into a ushort
 * and passes it, with the channel and mf.tCode, to the owner. It then either queues a two-stage
 * gas calibration or sets setCalib and calls TryStartPendingWriteOperation. A blurred wait page
 * stays up, animated by WaitScreen, until one of the public completion methods hides it and
 * rebuilds the controls from three shared flags: gasCalibrationAwaitingConfirmation,
 * gasCalibrationPreparationInProgress and CurrentOutputTestActive.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Globalization;
using Avalonia.Media;
using static BrasaVia.MainWindow;
using System.Threading.Tasks;
using System;

namespace BrasaVia
{
    public partial class fCalibrate : Window
    {
        /// <summary>
        /// One flag per channel, indexed by SelectedCalibrateIndex, so that index must be 0–3
        /// before any write here. It is set when test mode is entered, and cleared when a command
        /// is sent and when a finished test is cancelled.
        /// </summary>
        bool[] testRun = new bool[4];

        /// <summary>
        /// Set when a current-output test command is sent from confirm. The next plain cancel then
        /// clears testRun and sets mf.tCode to CALIB_EXIT.
        /// </summary>
        private bool needCancelTest = false;
        /// <summary>
        /// True between the first gas-concentration stage and its confirmation or cancellation.
        /// While it is set, closing, cancelling and switching channel all start a cancellation, and
        /// confirm queues the confirmation step instead of sending a new value.
        /// </summary>
        private bool gasCalibrationAwaitingConfirmation = false;
        /// <summary>
        /// True while a gas-calibration start is queued but not yet finished. While it is set,
        /// close, cancel and channel switch are refused with a message rather than interrupting the
        /// device.
        /// </summary>
        private bool gasCalibrationPreparationInProgress = false;

        /// <summary>
        /// Channel 0–3, matching btn_Sensor0..3. It indexes mf.diskret, the device unit and
        /// concentration arrays, and testRun.
        /// </summary>
        public int SelectedCalibrateIndex;
        public string SelectedCalibrate = string.Empty;

        /// <summary>
        /// Example: with 2, an entry of 12.34 is sent as 1234.
        /// </summary>
        public double divider = 0; // кол-во знаков после запятой для значения сенсора
        /// <summary>
        /// Owner window that every command, device value and pending-write flag goes through.
        /// </summary>
        public MainWindow? mf;

        public fCalibrate()
        {
            InitializeComponent();
            CanResize = false;

            // Re-formats the typed value to divider decimals when the box loses focus, using the
            // same limits as confirm.
            this.CalibarateValue.LostFocus += (_, _) => FormatCalibrationInput();
        }

        /// <summary>
        /// Set only by CompleteCalibrationCommand: true after a test start succeeds, false after a
        /// test stop succeeds. While true, cancel and the test button both stop the test rather
        /// than change the view.
        /// </summary>
        public bool CurrentOutputTestActive { get; private set; }

        /// <summary>
        /// Any current-output operation forces two decimals and the mA label, whatever
        /// decimalPlaces says. Otherwise a negative count is clamped to 0 (e.g. -1 gives 0) and the
        /// label takes its gas unit from tbUnit.
        /// </summary>
        public void SetCalibrationScale(int decimalPlaces)
        {
            if (IsCurrentOutputOperation())
            {
                divider = 2;
                SetCurrentUnitLabel();
                return;
            }

            divider = Math.Max(0, decimalPlaces);
            l_CalibrationUnit.Content = "Значение ПГС, " + tbUnit.Text;
        }

        private void SetCurrentUnitLabel()
        {
            l_CalibrationUnit.Content = "Ток, мА";
        }

        /// <summary>
        /// True if a test is running, if any of the four current-output buttons carries the
        /// "active" class, or if mf.tCode is one of the three current-output codes. With mf null it
        /// returns false, even when a button is highlighted.
        /// </summary>
        private bool IsCurrentOutputOperation()
        {
            if (mf == null)
                return false;

            return CurrentOutputTestActive ||
                   TestCalibrate.Classes.Contains("active") ||
                   CalOutput.Classes.Contains("active") ||
                   Calibrate4.Classes.Contains("active") ||
                   Calibrate20.Classes.Contains("active") ||
                   mf.tCode == Code.CALIB_Iout_Test ||
                   mf.tCode == Code.CALIB_Iout_4mA ||
                   mf.tCode == Code.CALIB_Iout_20mA;
        }

        /// <summary>
        /// Re-derives the label and scale for the selected channel. Nothing changes when mf is null
        /// and no current-output operation is detected.
        /// </summary>
        private void RefreshValueUnitLabel()
        {
            if (IsCurrentOutputOperation())
            {
                SetCurrentUnitLabel();
                return;
            }

            if (mf != null)
            {
                SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);
            }
        }

        /// <summary>
        /// Unlocks the value box, its container and the confirm button, and restores the amber text
        /// that red error colouring or a read-only grey may have replaced. With selectValue the
        /// text is focused and fully selected, so typing replaces a pre-filled value such as "0".
        /// </summary>
        private void EnableValueInput(bool selectValue = false)
        {
            ipt_CalibarateValue.IsEnabled = true;
            ipt_CalibarateValue.IsHitTestVisible = true;
            CalibarateValue.IsEnabled = true;
            CalibarateValue.Focusable = true;
            CalibarateValue.IsHitTestVisible = true;
            CalibarateValue.IsReadOnly = false;
            CalibrateConfirm.IsEnabled = true;
            CalibarateValue.Foreground = new SolidColorBrush(Color.FromArgb(255, 249, 168, 37));

            if (selectValue)
            {
                CalibarateValue.Focus();
                CalibarateValue.SelectAll();
            }
        }

        /// <summary>
        /// Ends a wait. Hiding wait_page makes the WaitScreen loop return within about 100 ms. The
        /// order of checks sets the view. Gas stage two wins first. A running test then leaves only
        /// the Stop button and a read-only box. Otherwise the confirm caption follows the mode:
        /// test mode or CALIB_Iout_Test gives "Запустить тест", CALIB_GAS_CONC gives "Калибровать",
        /// anything else gives "Применить".
        /// </summary>
        public void CompletePendingOperation()
        {
            wait_page.IsVisible = false;
            for_blur.Effect = null;
            CancelCalibrate.IsEnabled = true;

            if (gasCalibrationAwaitingConfirmation)
            {
                EnterGasStabilizationStage();
                return;
            }

            RefreshValueUnitLabel();

            if (CurrentOutputTestActive)
            {
                TestCalibrate.Content = "Стоп";
                TestCalibrate.IsEnabled = true;
                TestCalibrate.IsVisible = true;
                TestCalibrate4.IsVisible = false;
                TestCalibrate20.IsVisible = false;
                CalibrateConfirm.IsVisible = false;
                CalibarateValue.IsReadOnly = true;
                CalibarateValue.Foreground = Brushes.LightGray;
                CalibrateLog.Content = "Тест токового выхода активен. Для завершения нажмите «Стоп»";
                return;
            }

            TestCalibrate.Content = "Тестирование";
            TestCalibrate.IsEnabled = true;
            // The test button's "active" class marks the test submenu. It is re-shown here because
            // earlier steps may have hidden these controls.
            bool testMode = TestCalibrate.Classes.Contains("active");
            if (testMode)
            {
                TestCalibrate4.IsVisible = true;
                TestCalibrate20.IsVisible = true;
                ipt_CalibarateValue.IsVisible = true;
                CalibrateConfirm.IsVisible = true;
            }
            CalibrateConfirm.Content = (testMode || mf?.tCode == Code.CALIB_Iout_Test)
                ? "Запустить тест"
                : (mf?.tCode == Code.CALIB_GAS_CONC
                    ? "Калибровать"
                    : "Применить");
            EnableValueInput();
        }

        /// <summary>
        /// Second gas stage. The value is locked because it was already sent in stage one. The
        /// confirm caption changes, and the next click takes the awaiting branch of
        /// CalibrateConfirmAsync, which queues the confirmation instead of a new start.
        /// </summary>
        public void EnterGasStabilizationStage()
        {
            gasCalibrationPreparationInProgress = false;
            gasCalibrationAwaitingConfirmation = true;
            wait_page.IsVisible = false;
            for_blur.Effect = null;
            CalibarateValue.IsReadOnly = true;
            CalibarateValue.IsHitTestVisible = false;
            CalibarateValue.Foreground = Brushes.LightGray;
            CalibrateConfirm.IsEnabled = true;
            CancelCalibrate.IsEnabled = true;
            CalibrateConfirm.Content = "Применить корректировку";
            CalibrateLog.Content = "Подайте калибровочный газ и дождитесь стабилизации показаний. " +
                "Затем нажмите «Применить корректировку»";
        }

        /// <summary>
        /// Both flags are cleared before btn_CancelCalibrate is called, because a still-set
        /// awaiting flag would route that call straight back into BeginGasCalibrationCancellation.
        /// The log is written last because the reset writes its own "select channel" text.
        /// </summary>
        public void CompleteGasCalibrationCancellation(bool succeeded)
        {
            wait_page.IsVisible = false;
            for_blur.Effect = null;
            gasCalibrationPreparationInProgress = false;
            if (!succeeded)
            {
                gasCalibrationAwaitingConfirmation = false;
                btn_CancelCalibrate(this, new RoutedEventArgs());
                CalibrateLog.Content = "Не удалось полностью отменить калибровку. Проверьте режим прибора и соединение";
                return;
            }

            gasCalibrationAwaitingConfirmation = false;
            CancelCalibrate.IsEnabled = true;
            btn_CancelCalibrate(this, new RoutedEventArgs());
            CalibrateLog.Content = "Калибровка по газу отменена";
        }

        /// <summary>
        /// Finishes a write queued through setCalib. Gas flags are cleared only for non-test
        /// commands. The new CurrentOutputTestActive is set before CompletePendingOperation,
        /// because that method shapes the buttons from it. The specific log text then overwrites
        /// whatever that method wrote.
        /// </summary>
        public void CompleteCalibrationCommand(bool succeeded, bool wasTestStart, bool wasTestStop, bool saveWasAcknowledged = true)
        {
            if (!wasTestStart && !wasTestStop)
            {
                gasCalibrationAwaitingConfirmation = false;
                gasCalibrationPreparationInProgress = false;
            }

            if (wasTestStart)
            {
                // A failed start leaves no test running.
                CurrentOutputTestActive = succeeded;
            }
            else if (wasTestStop)
            {
                // A failed stop keeps the test marked active, so the Stop button stays available.
                // After a successful stop, tCode returns to CALIB_Iout_Test so the test submenu
                // can start another run.
                CurrentOutputTestActive = !succeeded;
                if (succeeded && mf != null)
                    mf.tCode = Code.CALIB_Iout_Test;
            }

            CompletePendingOperation();

            if (succeeded)
            {
                // saveWasAcknowledged only affects the text for a successful non-test command.
                CalibrateLog.Content = wasTestStart
                    ? "Тест токового выхода запущен"
                    : (wasTestStop
                        ? "Тест токового выхода остановлен"
                        : (saveWasAcknowledged
                            ? "Корректировка применена: команда 0x7294 подтверждена прибором"
                            : "Команда 0x7294 отправлена без ответа; проверьте результат по показаниям"));
            }
            else
            {
                CalibrateLog.Content = wasTestStop
                    ? "Не удалось остановить тест токового выхода"
                    : "Калибровка не подтверждена. Подробности — в логе главного окна";
            }
        }
        /// <summary>
        /// Starts a window drag from the pressed pointer.
        /// </summary>
        private void MoveWindow(object sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

        /// <summary>
        /// During gas stage two, closing turns into a cancellation and the window stays open.
        /// During preparation it is refused. Otherwise the view is reset through the cancel
        /// handler, and the window is hidden rather than closed, so this instance and its fields
        /// survive to be shown again.
        /// </summary>
        private void btn_CloseCalibrate(object sender, RoutedEventArgs e)
        {
            if (gasCalibrationAwaitingConfirmation)
            {
                BeginGasCalibrationCancellation();
                return;
            }

            if (gasCalibrationPreparationInProgress)
            {
                CalibrateLog.Content = "Подготовка калибровки выполняется. Дождитесь завершения этапа";
                return;
            }

            btn_CancelCalibrate(sender, e);
            wait_page.IsVisible = false;
            for_blur.Effect = null;
            Hide();
            mf.Activate();
        }
        private void btn_MinimizeCalibrate(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Returns the first sensor button carrying the "active" class, or -1 if none does.
        /// </summary>
        private int GetActiveSensorButtonIndex()
        {
            Button[] sensorButtons = { btn_Sensor0, btn_Sensor1, btn_Sensor2, btn_Sensor3 };
            for (int i = 0; i < sensorButtons.Length; i++)
            {
                if (sensorButtons[i].Classes.Contains("active"))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Re-reads the channel from the highlighted button before a command is sent, so tTabs
        /// matches what the user sees. With no highlighted button the stored index is kept. The
        /// scale is refreshed only when the index actually changes.
        /// </summary>
        private void SyncChannelFromButtons()
        {
            int i = GetActiveSensorButtonIndex();
            if (i >= 0 && i != SelectedCalibrateIndex)
            {
                SelectedCalibrateIndex = i;
                // The trailing ?? covers a button whose Content is null.
                SelectedCalibrate = i switch
                {
                    0 => btn_Sensor0.Content?.ToString(),
                    1 => btn_Sensor1.Content?.ToString(),
                    2 => btn_Sensor2.Content?.ToString(),
                    3 => btn_Sensor3.Content?.ToString(),
                    _ => string.Empty
                } ?? string.Empty;

                if (mf != null)
                    SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);
            }
        }

        /// <summary>
        /// Same gas guards as closing. After the reset, the clicked button becomes the only
        /// highlighted one, and its index, name, unit and current concentration are loaded from the
        /// owner's current device.
        /// </summary>
        private void btn_SensorForm(object sender, RoutedEventArgs e)
        {
            if (gasCalibrationAwaitingConfirmation)
            {
                BeginGasCalibrationCancellation();
                return;
            }

            if (gasCalibrationPreparationInProgress)
            {
                CalibrateLog.Content = "Подготовка калибровки выполняется. Дождитесь завершения этапа";
                return;
            }

            Button sensorButton = (Button)sender;
            Button[] btns = { btn_Sensor0, btn_Sensor1, btn_Sensor2, btn_Sensor3 };
            // Removing the test class first makes the cancel below take its full-reset branch
            // instead of stepping back into the current-output submenu.
            TestCalibrate.Classes.Remove("active");

            // The view is reset before the new channel is highlighted and stored, so a running
            // current test is stopped for the channel that started it.
            btn_CancelCalibrate(sender, e);
            foreach (var btn in btns) { btn.Classes.Remove("active"); }
            sensorButton.Classes.Add("active");

            SelectedCalibrate = sensorButton.Content?.ToString() ?? string.Empty;
            // IndexOf gives -1 for a sender that is not one of the four buttons, and the guard
            // below then skips the device lookup.
            SelectedCalibrateIndex = Array.IndexOf(btns, sensorButton);
            if (mf != null && SelectedCalibrateIndex >= 0)
            {
                var device = mf.tTallalin[mf.tDev];

                // единица измерения + текущая концентрация
                tbUnit.Text = string.IsNullOrWhiteSpace(device.units[SelectedCalibrateIndex]) ? "%НКПР" : device.units[SelectedCalibrateIndex];
                // The concentration is shown with the channel's decimal count. For example,
                // diskret 1 formats 20.47 as "20.5".
                tbConc.Text = device.concs_sens[SelectedCalibrateIndex].ToString("F" + mf.diskret[SelectedCalibrateIndex, 0]);

                SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);
            }
        }
        /// <summary>
        /// Returns the menu one level or all the way back. The guards are checked in order: gas
        /// stage two starts a cancellation, preparation is refused, and a running test is stopped.
        /// Only then is the view changed. If the test submenu was open, the current-output submenu
        /// (4/20 mA) is shown again. Otherwise every mode button is un-highlighted and the
        /// channel-level menu returns.
        /// </summary>
        private void btn_CancelCalibrate(object sender, RoutedEventArgs e)
        {
            if (gasCalibrationAwaitingConfirmation)
            {
                BeginGasCalibrationCancellation();
                return;
            }

            if (gasCalibrationPreparationInProgress)
            {
                CalibrateLog.Content = "Подготовка калибровки выполняется. Дождитесь завершения этапа";
                return;
            }

            if (CurrentOutputTestActive)
            {
                BeginStopCurrentOutputTest();
                return;
            }

            CancelCalibrate.IsEnabled = true;
            CalibrateConfirm.Content = "Применить";
            CalOutput.IsVisible = true;
            ipt_CalibarateValue.IsVisible = false;
            CalibrateConfirm.IsVisible = false;
            TestCalibrate4.IsVisible = false;
            TestCalibrate20.IsVisible = false;
            Grid.SetRow(TestCalibrate, 7);
            Calibrate4.Classes.Remove("active");
            Calibrate20.Classes.Remove("active");
            // Clears any read-only or error state left in the value box by an earlier attempt.
            EnableValueInput();
            if (TestCalibrate.Classes.Contains("active"))
            {
                TestCalibrate.Classes.Remove("active");
                Calibrate4.IsVisible = true;
                Calibrate20.IsVisible = true;
            }
            else
            {
                CancelCalibrate.IsVisible = false;
                Calibrate.IsVisible = true;
                Grid.SetRow(Calibrate, 3);
                Calibrate.Classes.Remove("active");
                CaliRange.IsVisible = true;
                CaliRange.Classes.Remove("active");
                Grid.SetRow(CalOutput, 7);
                CalOutput.Classes.Remove("active");
                Grid.SetRow(ipt_CalibarateValue, 7);
                Grid.SetRow(CalibrateConfirm, 7);
                TestCalibrate.IsVisible = false;
                Calibrate4.IsVisible = false;
                Calibrate20.IsVisible = false;
                CalibrateLog.Content = "Выберите канал и тип калибровки";
            }
            // Only a test that was actually sent, flagged in CalibrateConfirmAsync, resets the
            // test flags and sets the exit code.
            if (needCancelTest)
            {
                needCancelTest = false;
                for (int i = 0; i < 4; i++)
                {
                    testRun[i] = false;
                }

                mf.tCode = Code.CALIB_EXIT;
                divider = 1;
            }

            // Restores the gas scale and unit label, since current-output modes forced two
            // decimals.
            if (mf != null)
                SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);

        }

        /// <summary>
        /// Zero calibration. The box is pre-filled with "0" and selected, and tCode is set to
        /// CALIB_GAS_ZERO so confirm sends a normal write.
        /// </summary>
        private void btn_Calibrate(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;


            CaliRange.IsVisible = false;
            CalOutput.IsVisible = false;
            CancelCalibrate.IsVisible = true;
            CancelCalibrate.IsEnabled = true;
            Grid.SetRow(control, 5);
            ipt_CalibarateValue.IsVisible = true;
            CalibrateConfirm.IsVisible = true;
            control.Classes.Add("active");
            mf.tCode = Code.CALIB_GAS_ZERO;
            CalibrateConfirm.Content = "Применить";
            CalibarateValue.Text = "0";
            SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);
            EnableValueInput(true);
            CalibrateLog.Content = "Старт калибровки 0 канала " + SelectedCalibrate;
        }
        /// <summary>
        /// Gas-concentration mode. The user enters the test-gas value in tbUnit's unit. Any stale
        /// awaiting flag is cleared so the first confirm starts stage one.
        /// </summary>
        private void btn_CaliRange(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;
            control.Classes.Add("active");
            Calibrate.IsVisible = false;
            CalOutput.IsVisible = false;
            CancelCalibrate.IsVisible = true;
            CancelCalibrate.IsEnabled = true;
            ipt_CalibarateValue.IsVisible = true;
            CalibrateConfirm.IsVisible = true;
            mf.tCode = Code.CALIB_GAS_CONC;
            gasCalibrationAwaitingConfirmation = false;
            CalibrateConfirm.Content = "Калибровать";
            SetCalibrationScale(mf.diskret[SelectedCalibrateIndex, 0]);
            EnableValueInput(true);
            CalibrateLog.Content = "Введите ПГС и нажмите «Калибровать».\n" +
                "Затем подайте газ, дождитесь стабилизации\n" +
                "и нажмите «Применить корректировку».";
        }
        /// <summary>
        /// Opens the current-output submenu without setting tCode. The mA label relies on
        /// CalOutput's "active" class, which IsCurrentOutputOperation checks.
        /// </summary>
        private void btn_CalOutput(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;
            control.Classes.Add("active");
            Calibrate.IsVisible = false;
            CaliRange.IsVisible = false;
            CancelCalibrate.IsVisible = true;
            CancelCalibrate.IsEnabled = true;
            Grid.SetRow(control, 5);
            SetCurrentUnitLabel();
            TestCalibrate.IsVisible = true;
            Calibrate4.IsVisible = true;
            Calibrate20.IsVisible = true;
        }

        /// <summary>
        /// While a test runs, this button reads "Стоп" and stops it, then waits for the completion.
        /// Otherwise it enters test mode, with tCode CALIB_Iout_Test and two decimals, so 12.5 mA
        /// is sent as 1250.
        /// </summary>
        private async void btn_TestCalibrate(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;

            if (CurrentOutputTestActive)
            {
                BeginStopCurrentOutputTest();
                await WaitScreen();
                return;
            }

            Calibrate4.IsVisible = false;
            Calibrate20.IsVisible = false;
            CalOutput.IsVisible = false;
            Grid.SetRow(control, 5);
            TestCalibrate4.IsVisible = true;
            TestCalibrate20.IsVisible = true;
            control.Classes.Add("active");
            Grid.SetRow(ipt_CalibarateValue, 9);
            Grid.SetRow(CalibrateConfirm, 9);
            ipt_CalibarateValue.IsVisible = true;
            CalibrateConfirm.IsVisible = true;
            mf.tCode = Code.CALIB_Iout_Test;
            CalibrateConfirm.Content = "Запустить тест";
            divider = 2;
            testRun[SelectedCalibrateIndex] = true;
            SetCurrentUnitLabel();
            EnableValueInput(true);
            CalibrateLog.Content = "Старт тестирования токового выхода " + SelectedCalibrate;
        }

        /// <summary>
        /// Sends the stop as an ordinary pending write: CALIB_EXIT with value 0 for the channel.
        /// The channel is synced first so the stop reaches the highlighted channel. The wait page
        /// stays until a completion method hides it. While stopCurrentOutputTest is set, WaitScreen
        /// leaves its text static.
        /// </summary>
        private void BeginStopCurrentOutputTest()
        {
            SyncChannelFromButtons();
            TestCalibrate.IsEnabled = false;
            CalibarateValue.IsReadOnly = true;
            mf.stopCurrentOutputTest = true;

            mf.tCode = Code.CALIB_EXIT;
            mf.tCalibVal = 0;
            mf.tTabs = SelectedCalibrateIndex;
            mf.setCalib = true;
            wait_page.IsVisible = true;
            for_blur.Effect = new BlurEffect() { Radius = 25 };
            wait_content.Content = "Остановка теста токового выхода…";
            CalibrateLog.Content = "Остановка теста токового выхода…";
            mf.TryStartPendingWriteOperation();
        }
        /// <summary>
        /// 4 mA calibration point. The 20 mA highlight is removed so only one point is active. The
        /// value is in mA with two decimals, so 4.00 is sent as 400.
        /// </summary>
        private void btn_Calibrate4(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;
            Calibrate20.Classes.Remove("active");
            control.Classes.Add("active");
            Grid.SetRow(ipt_CalibarateValue, 9);
            Grid.SetRow(CalibrateConfirm, 9);
            ipt_CalibarateValue.IsVisible = true;
            CalibrateConfirm.IsVisible = true;

            mf.tCode = Code.CALIB_Iout_4mA;
            CalibrateConfirm.Content = "Применить";
            divider = 2;
            SetCurrentUnitLabel();
            EnableValueInput(true);
            CalibrateLog.Content = "Старт калибровки 4мА канала " + SelectedCalibrate;
        }
        /// <summary>
        /// 20 mA calibration point. It mirrors the 4 mA handler, so 20.00 is sent as 2000.
        /// </summary>
        private void btn_Calibrate20(object sender, RoutedEventArgs e)
        {
            var control = (Button)sender;
            Calibrate4.Classes.Remove("active");
            control.Classes.Add("active");
            Grid.SetRow(ipt_CalibarateValue, 9);
            Grid.SetRow(CalibrateConfirm, 9);
            ipt_CalibarateValue.IsVisible = true;
            CalibrateConfirm.IsVisible = true;
            mf.tCode = Code.CALIB_Iout_20mA;
            CalibrateConfirm.Content = "Применить";
            divider = 2;
            SetCurrentUnitLabel();
            EnableValueInput(true);
            CalibrateLog.Content = "Старт калибровки 20мА канала " + SelectedCalibrate;
        }
        /// <summary>
        /// Shortcut: presets 4 mA and confirms at once, through the same validation and send path
        /// as a typed value.
        /// </summary>
        private void btn_TestCalibrate4(object sender, RoutedEventArgs e)
        {
            mf.tCode = Code.CALIB_Iout_Test;
            divider = 2;
            SetCurrentUnitLabel();
            CalibarateValue.Text = "4";
            btn_CalibrateConfirm(sender, e);
        }
        /// <summary>
        /// Same shortcut for 20 mA.
        /// </summary>
        private void btn_TestCalibrate20(object sender, RoutedEventArgs e)
        {
            mf.tCode = Code.CALIB_Iout_Test;
            divider = 2;
            SetCurrentUnitLabel();
            CalibarateValue.Text = "20";
            btn_CalibrateConfirm(sender, e);
        }
        /// <summary>
        /// Wrapper that catches any exception from the confirm flow, including the awaited
        /// WaitScreen. It restores the controls through CompletePendingOperation, then shows the
        /// base exception's message with the value in red.
        /// </summary>
        private async void btn_CalibrateConfirm(object sender, RoutedEventArgs e)
        {
            try
            {
                await CalibrateConfirmAsync();
            }
            catch (Exception ex)
            {
                CompletePendingOperation();
                CalibrateLog.Content = "Ошибка калибровки: " + ex.GetBaseException().Message;
                CalibarateValue.Foreground = Brushes.IndianRed;
            }
        }

        /// <summary>
        /// The order matters. The channel is synced and checked. The gas stage-two confirmation is
        /// handled before any parsing, because the box is read-only then. Otherwise the value is
        /// parsed, range-checked, scaled and handed to the owner. Each path that sends something
        /// awaits WaitScreen, which returns once a completion method hides the wait page.
        /// </summary>
        private async Task CalibrateConfirmAsync()
        {
            SyncChannelFromButtons();

            // The check comes before anything indexes testRun or the per-channel arrays.
            if (SelectedCalibrateIndex < 0 || SelectedCalibrateIndex > 3)
            {
                CalibrateLog.Content = "Сначала выберите канал (сенсор) для калибровки";
                return;
            }

            if (gasCalibrationAwaitingConfirmation)
            {
                CalibrateConfirm.IsEnabled = false;
                CancelCalibrate.IsEnabled = false;
                wait_page.IsVisible = true;
                for_blur.Effect = new BlurEffect() { Radius = 25 };
                wait_content.Content = "Сохранение корректировки…";
                CalibrateLog.Content = "Сохранение корректировки…";

                // Передаем в MainWindow запрос на выполнение
                if (!mf.QueueGasCalibrationConfirmation())
                {
                    wait_page.IsVisible = false;
                    for_blur.Effect = null;
                    CalibrateConfirm.IsEnabled = true;
                    CancelCalibrate.IsEnabled = true;
                    CalibrateLog.Content = "Не удалось подтвердить корректировку. Проверьте соединение";
                    return;
                }

                await WaitScreen();
                return;
            }
            string valueText = (CalibarateValue.Text ?? string.Empty).Trim();
            if (!TryParseCalibrationValue(valueText, out double parsedCalibrationValue))
            {
                CalibrateLog.Content = "Введите корректное числовое значение";
                EnableValueInput(true);
                CalibarateValue.Foreground = Brushes.IndianRed;
                return;
            }

            // A test current must be 4–20 mA, checked on the unscaled value.
            if (mf.tCode == Code.CALIB_Iout_Test && (parsedCalibrationValue < 4 || parsedCalibrationValue > 20))
            {
                CalibrateLog.Content = "Тестовый ток должен быть в диапазоне 4–20 мА";
                EnableValueInput(true);
                CalibarateValue.Foreground = Brushes.IndianRed;
                return;
            }

            // Подготовка значений: умножаем на 10^divider
            double calibrationInternal = Math.Round(parsedCalibrationValue * Math.Pow(10, divider));
            // 65535 is the ushort maximum, so after this check the cast below cannot overflow.
            // Negative, NaN and infinite values are rejected. For example, 700 with divider 2
            // gives 70000, which is rejected.
            if (!double.IsFinite(calibrationInternal) || calibrationInternal < 0 || calibrationInternal > 65535)
            {
                CalibrateLog.Content = "Введённое значение выходит за допустимый диапазон";
                EnableValueInput(true);
                CalibarateValue.Foreground = Brushes.IndianRed;
                return;
            }

            CalibarateValue.Foreground = new SolidColorBrush(Color.FromArgb(255, 85, 85, 85));
            CalibarateValue.IsReadOnly = true;
            ushort calibrationValue = (ushort)calibrationInternal;
            // Echoes the value actually sent. For example, 1235 with divider 2 shows as "12.35" in
            // the current culture.
            CalibarateValue.Text = (calibrationInternal / Math.Pow(10, divider)).ToString("F" + ((int)divider).ToString());
            mf.tCalibVal = calibrationValue;
            mf.tTabs = SelectedCalibrateIndex;
            // Gas concentration is two-staged and goes through its own queue instead of setCalib.
            if (mf.tCode == Code.CALIB_GAS_CONC)
            {
                // Визуальный спиннер, пока выполняется цикл
                CalibrateConfirm.IsEnabled = false;
                CancelCalibrate.IsEnabled = false;
                CalibarateValue.IsReadOnly = true;
                CalibarateValue.Foreground = Brushes.LightGray;
                wait_page.IsVisible = true;
                for_blur.Effect = new BlurEffect() { Radius = 25 };
                wait_content.Content = "Применение корректировки…";
                CalibrateLog.Content = "Применение корректировки…";

                // Set before queuing so close, cancel and channel switch are refused while the
                // start is pending. It is cleared here if the queue refuses, and otherwise by
                // EnterGasStabilizationStage or a completion method.
                gasCalibrationPreparationInProgress = true;
                if (!mf.QueueGasCalibrationStart(calibrationValue, SelectedCalibrateIndex))
                {
                    gasCalibrationPreparationInProgress = false;
                    wait_page.IsVisible = false;
                    for_blur.Effect = null;
                    EnableValueInput(true);
                    CancelCalibrate.IsEnabled = true;
                    CalibrateLog.Content = "Калибровка уже выполняется или не может быть начата";
                    return;
                }

                await WaitScreen();
                return;
            }

            // Обычная команда корректировки
            mf.setCalib = true;

            if (mf.tCode == Code.CALIB_Iout_Test)
            {
                CalibrateLog.Content = "Тестирование";
                // Lets a later plain cancel send CALIB_EXIT for the test that was started here.
                needCancelTest = true;
            }
            else
            {
                CalibrateLog.Content = "Идет калибровка";
                needCancelTest = false;
            }

            testRun[SelectedCalibrateIndex] = false;
            wait_page.IsVisible = true;
            for_blur.Effect = new BlurEffect() { Radius = 25 };
            if (mf.tCode == Code.CALIB_Iout_Test)
            {
                wait_content.Content = "Запуск теста токового выхода…";
                CalibrateLog.Content = "Запуск теста токового выхода…";
            }
            mf.TryStartPendingWriteOperation();
            await WaitScreen();
        }

        /// <summary>
        /// Does nothing unless gas stage two is waiting. Both buttons stay disabled until
        /// CompleteGasCalibrationCancellation runs. The awaiting flag stays set until then, so
        /// repeated close or cancel clicks come back here.
        /// </summary>
        private void BeginGasCalibrationCancellation()
        {
            if (mf == null || !gasCalibrationAwaitingConfirmation)
                return;

            CalibrateConfirm.IsEnabled = false;
            CancelCalibrate.IsEnabled = false;
            wait_page.IsVisible = true;
            for_blur.Effect = new BlurEffect() { Radius = 25 };
            wait_content.Content = "Отмена калибровки…";
            CalibrateLog.Content = "Отмена калибровки…";

            // On refusal, the page and buttons are restored and the flag is left set, so the user
            // can try again.
            if (!mf.QueueGasCalibrationCancellation())
            {
                wait_page.IsVisible = false;
                for_blur.Effect = null;
                CalibrateConfirm.IsEnabled = true;
                CancelCalibrate.IsEnabled = true;
                CalibrateLog.Content = "Не удалось начать отмену калибровки";
                return;
            }

            // Callers are synchronous, so the wait animation runs without being awaited.
            _ = WaitScreen();
        }
        /// <summary>
        /// Applies the same parsing and limits as confirm, but never reports errors. Invalid text
        /// is left as typed for confirm to flag. The 0–9 bound keeps the "F" format valid. For
        /// example, divider 1 turns "3" into "3.0", or "3,0" where the comma is the decimal
        /// separator.
        /// </summary>
        private void FormatCalibrationInput()
        {
            if (CalibarateValue.IsReadOnly || divider < 0 || divider > 9 || string.IsNullOrWhiteSpace(CalibarateValue.Text))
                return;

            if (!TryParseCalibrationValue(CalibarateValue.Text, out double value))
            {
                return;
            }

            double multiplier = Math.Pow(10, divider);
            double internalValue = Math.Round(value * multiplier);
            if (!double.IsFinite(internalValue) || internalValue < 0 || internalValue > 65535)
            {
                return;
            }

            if (mf != null && mf.tCode == Code.CALIB_Iout_Test && (value < 4 || value > 20))
            {
                return;
            }

            CalibarateValue.Text = (internalValue / multiplier).ToString("F" + ((int)divider).ToString(),
                CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with commas turned into
        /// dots. With a comma culture, "0.05" fails the first parse and succeeds the second. With a
        /// dot culture, "1,5" fails the first (Float allows no thousands separators) and becomes
        /// 1.5. NaN and infinities are rejected on both paths.
        /// </summary>
        private static bool TryParseCalibrationValue(string text, out double value)
        {
            if (double.TryParse(text,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value) && double.IsFinite(value))
            {
                return true;
            }

            // Дополнительно принимаем классический ввод 0.05 на системах
            // с запятой в качестве разделителя дробной части.
            return double.TryParse(text.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) && double.IsFinite(value);
        }
        /// <summary>
        /// Does not show wait_page itself. It applies the blur and polls every 100 ms while the
        /// page is visible, cycling six captions, then returns once a completion method hides the
        /// page.
        /// </summary>
        public async Task WaitScreen()
        {
            for_blur.Effect = new BlurEffect() { Radius = 25 };
            string[] animationSteps =
            {
                "⎻ ⎺ ⎻ ⎼ применение ⎼ ⎽ ⎼ ⎻",
                "⎼ ⎻ ⎺ ⎻ применение ⎻ ⎼ ⎽ ⎼",
                "⎽ ⎼ ⎻ ⎺ применение ⎺ ⎻ ⎼ ⎽",
                "⎼ ⎽ ⎼ ⎻ применение ⎻ ⎺ ⎻ ⎼",
                "⎻ ⎼ ⎽ ⎼ применение ⎼ ⎻ ⎺ ⎻",
                "⎺ ⎻ ⎼ ⎽ применение ⎽ ⎼ ⎻ ⎺"
            };
            // The modulo keeps the step within the six captions.
            int index = 0;

            while (wait_page.IsVisible)
            {
                // При тесте токового выхода и его остановке текст ожидания не анимируется.
                if (!(mf != null && (mf.tCode == Code.CALIB_Iout_Test || mf.stopCurrentOutputTest)))
                    wait_content.Content = animationSteps[index++ % animationSteps.Length];

                await Task.Delay(100);
            }
        }

    }
}

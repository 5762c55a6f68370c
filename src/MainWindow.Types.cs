/*
 * Declares the main window's nested types: a serial connection profile that can copy itself, a
 * saved list of profiles with a selected index, work-mode and calibration code enums, and gas
 * calibration stages. It also holds a fire-and-forget check. The check waits 5 s and, if still
 * connected, starts the dynamic-reading worker. It then waits up to about 10 s and logs one
 * channel's sensor and displayed values.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.IO.Ports;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        private sealed class ConnectionProfile
        {
            public string Port = string.Empty;
            public int Baud;
            public int DataBits;
            public Parity Parity;
            public StopBits StopBits;
            public int Timeout;
            public int Address;

            public ConnectionProfile Clone()
            {
                // MemberwiseClone makes a shallow copy, but every field is a value type or a
                // string, so changing the clone leaves the original untouched.
                return (ConnectionProfile)MemberwiseClone();
            }
        }

        private sealed class SavedDeviceProfiles
        {
            /// <summary>
            /// SelectedIndex is not checked against Profiles here.
            /// </summary>
            public int SelectedIndex { get; set; }
            public List<ConnectionProfile> Profiles { get; set; } = new List<ConnectionProfile>();
        }
        public enum WorkMode
        {
            WORK_MODE = 0,
            SERVICE_MODE = 1
        }

        public enum Code
        {
            CALIB_EXIT = 0,
            CALIB_GAS_ZERO = 0x185D,
            CALIB_GAS_CONC = 0x64C4,
            CALIB_Iout_4mA = 0x5530,
            CALIB_Iout_20mA = 0x559B,
            CALIB_Iout_Test = 0x3515,
            CALIB_SAVE = 0x7274
        }

        private enum GasCalibrationStage
        {
            None,
            StartRequested,
            ApplyRequested,
            AwaitingGas,
            ConfirmRequested,
            CancelRequested
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it, so the catch block below is
        /// the only place its failures are handled.
        /// </summary>
        async void InitializeDynamicReadingsAfterDelay(int devIndex, int channel)
        {
            try
            {
                await Task.Delay(5000);

                if (!bConn || !mb.sp.IsOpen)
                {
                    printLog("Контроль через 5с: пропущен, прибор не подключён", Avalonia.Media.Brushes.Gray);
                    return;
                }

                // readDyn is set before the post because the posted lambda requires it to be true.
                readDyn = true;

                Dispatcher.UIThread.Post(() =>
                {
                    // The connection can drop between posting and running, so every condition is
                    // checked again on the UI thread.
                    if (!worker.IsBusy && readDyn && bConn && mb.sp.IsOpen)
                    {
                        worker.RunWorkerAsync();
                    }
                });

                // 100 × 100 мс = 10 с безопасности
                for (int i = 0; i < 100 && (worker.IsBusy || readDyn); i++)
                {
                    // The loop ends early once the worker is idle and readDyn is false.
                    await Task.Delay(100);
                }

                // Only devIndex is bounds-checked; an out-of-range channel throws, and the catch
                // logs it.
                if (devIndex >= 0 && devIndex < tTallalin.Count)
                {
                    var config = tTallalin[devIndex];
                    string unit = config.units[channel];

                    if (string.IsNullOrWhiteSpace(unit))
                        unit = "%НКПР";

                    // The decimals come from diskret: column 0 sets the sensor format and column
                    // unit_mg[channel] sets the reading format, so a value of 2 gives "F2" and
                    // prints 12.35.
                    printLog(
                        $"Контроль через 5с: канал {channel + 1} ({config.gazes[channel]}), " +
                        $"сенсор={config.concs_sens[channel].ToString("F" + diskret[channel, 0].ToString())} {unit}, " +
                        $"показания={config.concs[channel].ToString("F" + diskret[channel, config.unit_mg[channel]].ToString())}, " +
                        $"статус={config.mainState}",
                        Avalonia.Media.Brushes.LightYellow);
                }
            }
            catch (Exception ex)
            {
                printLog($"Контроль через 5с не удался: {ex.GetBaseException().Message}", Avalonia.Media.Brushes.IndianRed);
            }
        }
    }
}

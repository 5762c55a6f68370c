/*
 * Manages the main window's connection fields, the two log panes, the title-bar buttons, two
 * sidebar drop-down menus and a list of devices, each with its own connection settings.
 * ReadConnectionProfile gathers port settings from the combo boxes, text boxes and view model into
 * a ConnectionProfile. Profiles are stored in deviceProfiles under the same index as the device in
 * tTallalin, written to FILE_DEV by SaveDeviceProfiles and read back and normalized by
 * LoadDeviceProfiles. ApplyConnectionProfile pushes a profile back into the view model with
 * switchingDevice set, and tbTimeout_LF and tbAdress_LF return early while that flag is true.
 * RefreshDeviceTabs rebuilds the device buttons from these two index-aligned collections.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.IO.Ports;
using Avalonia.Threading;
using Newtonsoft.Json;
using BrasaVia.library;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the view model timeout into both the read and the write timeout in Settings.json.
        /// The per-device profile is rebuilt only when tDev already has an entry, so no new profile
        /// is created here.
        /// </summary>
        private void tbTimeout_LF(object sender, RoutedEventArgs e)
        {
            // While ApplyConnectionProfile is loading another device's values, writing them back
            // would save a half-applied mix of old and new settings.
            if (switchingDevice)
            {
                return;
            }

            BrasaVia.Properties.Settings s = BrasaVia.Properties.Settings.LoadSettings("Settings.json");
            s.writeTimeOut = _viewModel.Timeout;
            s.readTimeOut = _viewModel.Timeout;
            s.SaveSettings("Settings.json");
            if (deviceProfiles.TryGetValue(tDev, out _))
            {
                // ReadConnectionProfile rereads every field from the controls, so any other
                // unsaved edits on the form are stored along with the timeout.
                deviceProfiles[tDev] = ReadConnectionProfile();
                SaveDeviceProfiles();
            }
        }

        /// <summary>
        /// Stores a Modbus address in the range 1..247 in three places: Settings.json, the current
        /// device object and that device's saved profile.
        /// </summary>
        private void tbAdress_LF(object sender, RoutedEventArgs e)
        {
            if (switchingDevice)
            {
                return;
            }

            BrasaVia.Properties.Settings s = BrasaVia.Properties.Settings.LoadSettings("Settings.json");
            // Addresses outside 1..247 are ignored, but the settings file is still saved
            // afterwards.
            if (_viewModel.ModbusAddress > 0 && _viewModel.ModbusAddress <= 247)
            {
                s.adress = _viewModel.ModbusAddress;
                // The range check above keeps the byte cast lossless.
                tTallalin[tDev].Adress = (byte)_viewModel.ModbusAddress;
                if (deviceProfiles.TryGetValue(tDev, out _))
                {
                    deviceProfiles[tDev] = ReadConnectionProfile();
                    SaveDeviceProfiles();
                }
            }
            s.SaveSettings("Settings.json");
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault turns an indeterminate (null) checkbox state into false.
            cbBLEValue = cbBLE.IsChecked.GetValueOrDefault();
            Console.Out.WriteLine(cbBLEValue);
        }

        public void printLog(string message, IBrush color)
        {
            // The time is read on the calling thread before marshalling, so the stamp reflects
            // when printLog was called, formatted as hours:minutes:seconds between bars.
            DateTime currentTime = DateTime.Now;

            string appStr = $"|{currentTime:HH:mm:ss}| " + message;

            // Invoke blocks the caller until the line has been added on the UI thread.
            Dispatcher.UIThread.Invoke(() =>
            {
                var logtxt = new SelectableTextBlock
                {
                    Text = appStr,  // Устанавливаем текст
                    Foreground = color  // Цвет текста
                };
                log.Children.Add(logtxt);
                logScroll.ScrollToEnd();
                logScroll.ScrollToEnd();
            });
        }

        /// <summary>
        /// Unlike printLog, adds no timestamp, writes to the separate logState pane and does not
        /// wait, because InvokeAsync returns before the line is added.
        /// </summary>
        public void printState(string Message, IBrush color)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                var statetxt = new SelectableTextBlock
                {
                    Text = Message,  // Устанавливаем текст
                    Foreground = color  // Цвет текста
                };
                logState.Children.Add(statetxt);
                logStateScroll.ScrollToEnd();
                logStateScroll.ScrollToEnd();
            });
        }

        private void MoveWindow(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void btn_CloseWindow(object sender, RoutedEventArgs e)
        {
            // The Calibrate window is closed first, and then the whole desktop application is shut
            // down.
            Calibrate.Close();

            MainForm_Closed(sender, e);
        }

        private void MainForm_Closed(object sender, EventArgs e)
        {
            (Avalonia.Application.Current?.ApplicationLifetime 
                as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);

        }

        private void btn_MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Copies the log pane's text to the clipboard, one line per entry.
        /// </summary>
        private async void btn_CopyLog(object sender, RoutedEventArgs e)
        {
            var sb = new System.Text.StringBuilder();

            foreach (var child in log.Children)
            {
                // SelectableTextBlock derives from TextBlock, so it is tested first. The second
                // branch handles plain TextBlocks, and children of any other type are skipped.
                if (child is SelectableTextBlock stb && stb.Text != null)
                    sb.AppendLine(stb.Text);
                else if (child is TextBlock tb && tb.Text != null)
                    sb.AppendLine(tb.Text);
            }

            // An empty log returns silently, with no message in the log.
            if (sb.Length == 0) return;

            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
            {
                // This error and the success message below are themselves appended to the log
                // after the copy.
                printLog("Буфер обмена недоступен", Brushes.IndianRed);
                return;
            }

            await clipboard.SetTextAsync(sb.ToString());
            printLog("Лог скопирован в буфер обмена", Brushes.LightGreen);
        }

        /// <summary>
        /// Opens the given menu beside its trigger button, or closes it if it was already open.
        /// Opening one menu closes the other.
        /// </summary>
        private void ToggleSidebarMenu(Border menu, Button trigger)
        {
            // Visibility is read before CloseSidebarMenus runs. Otherwise an open menu would
            // always look closed, and a second click on its trigger would reopen it instead of
            // closing it.
            bool shouldOpen = !menu.IsVisible;
            CloseSidebarMenus();

            if (!shouldOpen)
            {
                return;
            }

            // Takes the top-right corner of the trigger in SidebarMenuLayer coordinates. If the
            // translation fails, the origin (0,0) is used instead.
            Point triggerPoint = trigger.TranslatePoint(new Point(trigger.Bounds.Width, 0), SidebarMenuLayer) ?? new Point();
            // The menu's left edge lines up with ipt_SNSensor when SensorsForm is shown and with
            // ipt_NetworkAddress otherwise. If that control cannot be translated, the trigger
            // point is used.
            Point anchorPoint = (SensorsForm.IsVisible ? ipt_SNSensor : ipt_NetworkAddress).TranslatePoint(new Point(), SidebarMenuLayer) ?? triggerPoint;

            // Padding and border are subtracted so the menu's content, not its outer edge, lines
            // up with the anchor.
            Canvas.SetLeft(menu, anchorPoint.X - menu.Padding.Left - menu.BorderThickness.Left);
            Canvas.SetTop(menu, triggerPoint.Y - menu.Padding.Top - menu.BorderThickness.Top);
            // Example: a trigger 100 wide with padding 6+6 and border 1+1 gives a menu width of
            // 114.
            menu.Width = trigger.Bounds.Width
                + menu.Padding.Left + menu.Padding.Right
                + menu.BorderThickness.Left + menu.BorderThickness.Right;
            menu.IsVisible = true;
            // Each trigger's menuOpen class follows its menu's visibility, so only the open menu's
            // trigger is styled.
            ConfMode.Classes.Set("menuOpen", ConfigurationMenu.IsVisible);
            WorkModeSelector.Classes.Set("menuOpen", WorkModeMenu.IsVisible);
        }

        private void CloseSidebarMenus()
        {
            ConfigurationMenu.IsVisible = false;
            WorkModeMenu.IsVisible = false;
            ConfMode.Classes.Remove("menuOpen");
            WorkModeSelector.Classes.Remove("menuOpen");
        }

        /// <summary>
        /// Closes the menus when a press lands outside both the triggers and the open menu. A
        /// source that is not a Visual also closes them.
        /// </summary>
        private void SidebarMenuOutsidePressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.Source is not Visual source)
            {
                CloseSidebarMenus();
                return;
            }

            // Presses on the triggers are left alone. If they closed the menu here, the trigger's
            // click would then find it closed and open it again.
            bool insideTopMenu = ConfMode.IsVisualAncestorOf(source)
                || WorkModeSelector.IsVisualAncestorOf(source)
                || source == ConfMode || source == WorkModeSelector;

            bool insideOpenMenu = (ConfigurationMenu.IsVisible
                    && (source == ConfigurationMenu || ConfigurationMenu.IsVisualAncestorOf(source)))
                || (WorkModeMenu.IsVisible
                    && (source == WorkModeMenu || WorkModeMenu.IsVisualAncestorOf(source)));

            if (!insideTopMenu && !insideOpenMenu)
            {
                CloseSidebarMenus();
            }
        }

        private void SidebarMenuKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape is marked handled only when a menu was actually open; otherwise the key
            // passes on.
            if (e.Key == Key.Escape && (ConfigurationMenu.IsVisible || WorkModeMenu.IsVisible))
            {
                CloseSidebarMenus();
                e.Handled = true;
            }
        }

        private void btn_WorkMode(object sender, RoutedEventArgs e)
        {
            ToggleSidebarMenu(WorkModeMenu, WorkModeSelector);
        }

        private void btn_ConfMode(object sender, RoutedEventArgs e)
        {
            ToggleSidebarMenu(ConfigurationMenu, ConfMode);
        }

        /// <summary>
        /// Builds a profile from the current controls. Each field falls back from the combo box or
        /// text box, to the view model, then to a default. Only the port can fall back to
        /// Settings.json (lastCom).
        /// </summary>
        private ConnectionProfile ReadConnectionProfile()
        {
            BrasaVia.Properties.Settings settings = BrasaVia.Properties.Settings.LoadSettings("Settings.json");
            string port = cbPort?.SelectedItem?.ToString()
                ?? _viewModel.SelectedPort
                ?? settings.lastCom;
            // The selection counts only if it is a boxed int. Any other type falls through to the
            // view model value.
            int baud = cbBaud?.SelectedItem is int selectedBaud
                ? selectedBaud
                : _viewModel.SelectedBaudRate;
            byte dataBits = cbDataBits?.SelectedItem is byte selectedDataBits
                ? selectedDataBits
                : _viewModel.SelectedDataBits;
            // Only the strings "Odd" and "Even" are recognized. Null, "None" or any other text
            // gives Parity.None.
            Parity parity = cbParity?.SelectedItem?.ToString() switch
            {
                "Odd" => Parity.Odd,
                "Even" => Parity.Even,
                _ => Parity.None
            };
            // "1.5" and "2" map directly. Everything else, including null, becomes StopBits.One.
            StopBits stopBits = cbStop?.SelectedItem?.ToString() switch
            {
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => StopBits.One
            };
            // Parsing uses the invariant culture. Text that is not an integer uses the view model
            // value, which may still be replaced by the range checks below.
            int timeout = int.TryParse(tbTimeout?.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int parsedTimeout)
                ? parsedTimeout
                : _viewModel.Timeout;
            int address = int.TryParse(tbAdress?.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int parsedAddress)
                ? parsedAddress
                : _viewModel.ModbusAddress;

            // Example: an address text of "300" parses but is out of range, so the profile gets
            // address 1.
            if (address < 1 || address > 247)
            {
                address = 1;
            }

            if (baud <= 0)
            {
                baud = 9600;
            }

            // dataBits is a byte, so this only catches 0.
            if (dataBits <= 0)
            {
                dataBits = 8;
            }

            // Example: a timeout of 50 is below 100 and becomes 4000. A timeout of 100 is kept.
            if (timeout < 100)
            {
                timeout = 4000;
            }

            return new ConnectionProfile
            {
                Port = port,
                Baud = baud,
                DataBits = dataBits,
                Parity = parity,
                StopBits = stopBits,
                Timeout = timeout,
                Address = address
            };
        }

        /// <summary>
        /// Writes a profile into the application-wide Settings.json. The single Timeout value goes
        /// into both readTimeOut and writeTimeOut.
        /// </summary>
        private void SaveConnectionProfile(ConnectionProfile profile)
        {
            BrasaVia.Properties.Settings settings = BrasaVia.Properties.Settings.LoadSettings("Settings.json");
            settings.lastCom = profile.Port;
            settings.baudRate = profile.Baud;
            settings.dataBits = profile.DataBits;
            settings.parity = profile.Parity;
            settings.stopBits = profile.StopBits;
            settings.readTimeOut = profile.Timeout;
            settings.writeTimeOut = profile.Timeout;
            settings.adress = profile.Address;
            settings.SaveSettings("Settings.json");
        }

        /// <summary>
        /// Returns null when the file is missing, has no profiles, contains a null entry, or cannot
        /// be read or parsed. Only the last case is logged.
        /// </summary>
        private SavedDeviceProfiles? LoadDeviceProfiles()
        {
            if (!File.Exists(FILE_DEV))
            {
                return null;
            }

            try
            {
                SavedDeviceProfiles? saved = JsonConvert.DeserializeObject<SavedDeviceProfiles>(File.ReadAllText(FILE_DEV));

                if (saved?.Profiles == null || saved.Profiles.Count == 0)
                {
                    return null;
                }

                // Entries are normalized in place, and the same object is returned. A single null
                // entry rejects the whole list, even after earlier entries were already adjusted.
                foreach (ConnectionProfile profile in saved.Profiles)
                {
                    if (profile == null)
                    {
                        return null;
                    }

                    profile.Port ??= string.Empty;

                    // A baud rate counts as valid only if it appears in DeviceBaudRates. Anything
                    // else becomes 9600.
                    if (Array.IndexOf(DeviceBaudRates, profile.Baud) < 0)
                    {
                        profile.Baud = 9600;
                    }
                    if (profile.DataBits < 5 || profile.DataBits > 8)
                    {
                        profile.DataBits = 8;
                    }
                    if (!Enum.IsDefined(profile.Parity))
                    {
                        profile.Parity = Parity.None;
                    }
                    // StopBits.None is a defined enum value but is replaced with One, like
                    // undefined numbers.
                    if (!Enum.IsDefined(profile.StopBits) || profile.StopBits == StopBits.None)
                    {
                        profile.StopBits = StopBits.One;
                    }
                    if (profile.Timeout < 100)
                    {
                        profile.Timeout = 4000;
                    }
                    if (profile.Address < 1 || profile.Address > 247)
                    {
                        profile.Address = 1;
                    }
                }

                return saved;
            }
            catch (Exception ex)
            {
                printLog("Не удалось прочитать список приборов: " + ex.Message, Brushes.IndianRed);
                return null;
            }
        }

        /// <summary>
        /// Writes one profile per entry of tTallalin in index order, so deviceProfiles must hold
        /// every index from 0 to tTallalin.Count - 1 or the lookup throws and the save is logged as
        /// failed.
        /// </summary>
        private void SaveDeviceProfiles()
        {
            // Any exception, including a missing deviceProfiles key, is caught and logged, and the
            // file is left as it was.
            try
            {
                SavedDeviceProfiles saved = new SavedDeviceProfiles
                {
                    SelectedIndex = tDev
                };

                for (int index = 0; index < tTallalin.Count; index++)
                {
                    saved.Profiles.Add(deviceProfiles[index].Clone());
                }

                // The write is serialized with any other code holding deviceProfilesFileSync.
                lock (deviceProfilesFileSync)
                {
                    File.WriteAllText(FILE_DEV, JsonConvert.SerializeObject(saved, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                printLog("Не удалось сохранить список приборов: " + ex.Message, Brushes.IndianRed);
            }
        }

        /// <summary>
        /// Pushes a profile into the view model and the current device object. The profile's fields
        /// are turned back into the strings that ReadConnectionProfile parses.
        /// </summary>
        private void ApplyConnectionProfile(ConnectionProfile profile)
        {
            switchingDevice = true;
            _viewModel.SelectedPort = profile.Port;
            _viewModel.SelectedBaudRate = profile.Baud;
            // Parity.ToString yields names such as "Odd" or "Even", which match the strings
            // ReadConnectionProfile recognizes.
            _viewModel.SelectedParity = profile.Parity.ToString();
            // Any value other than the three listed, including None, is shown as "1".
            _viewModel.SelectedStopBits = profile.StopBits switch
            {
                StopBits.One => "1",
                StopBits.OnePointFive => "1.5",
                StopBits.Two => "2",
                _ => "1"
            };
            _viewModel.SelectedDataBits = (byte)profile.DataBits;
            _viewModel.Timeout = profile.Timeout;
            _viewModel.ModbusAddress = profile.Address;
            // The view model gets the raw address, but the device object gets it clamped so the
            // byte cast stays in range. Example: an address of 300 is stored on the device as 247.
            tTallalin[tDev].Adress = (byte)Math.Clamp(profile.Address, 1, 247);
            
            switchingDevice = false;
            
        }

        /// <summary>
        /// Does nothing while connected or while a device switch or disconnect is in progress.
        /// Otherwise it runs the start button's handler with btnStart as the sender.
        /// </summary>
        private void ConnectSelectedDevice()
        {
            if (bConn || deviceSwitchInProgress || disconnectInProgress)
            {
                return;
            }

            btn_Start(btnStart, new RoutedEventArgs());
        }

        /// <summary>
        /// Each of the four channels (0..3) has named controls in both this window and Calibrate.
        /// Their FindControl results are used without null checks, so every name must exist.
        /// </summary>
        private void HideSensorChannels()
        {
            for (int ch = 0; ch < 4; ch++)
            {
                this.FindControl<Button>($"btn_Sensor{ch}").IsVisible = false;
                Calibrate.FindControl<Button>($"btn_Sensor{ch}").IsVisible = false;
                this.FindControl<Grid>($"g_mon{ch}").IsVisible = false;
                this.FindControl<TextBlock>($"tb_mon{ch}").Text = "--";
            }

            SensorsForm.IsVisible = false;
            SettingsForm.IsVisible = true;
        }

        /// <summary>
        /// Shows four placeholder channel tabs with zeroed values for a device that is not
        /// connected.
        /// </summary>
        private void ShowUnconnectedChannelTabs()
        {
            // HideSensorChannels switches the view to SettingsForm, and the lines below switch it
            // back to SensorsForm after the tabs are set.
            HideSensorChannels();
            // The label is chosen by channel index, so channel 0 is labelled CH4 and channel 3 is
            // labelled CO.
            string[] fallbackFormulaTabs = { "CH4", "O2", "H2S", "CO" };

            for (int ch = 0; ch < 4; ch++)
            {
                Button mainTab = this.FindControl<Button>($"btn_Sensor{ch}");
                mainTab.Content = fallbackFormulaTabs[ch];
                // Only the main tabs have their Tag cleared. The Calibrate tabs keep theirs.
                mainTab.Tag = string.Empty;
                mainTab.IsVisible = true;
                mainTab.IsEnabled = true;
                mainTab.Classes.Remove("active");

                Button calibrateTab = Calibrate.FindControl<Button>($"btn_Sensor{ch}");
                calibrateTab.Content = fallbackFormulaTabs[ch];
                calibrateTab.IsVisible = true;
                calibrateTab.IsEnabled = true;
            }

            // Channel 0 becomes the selected tab and is styled active, and the settings button
            // loses its active style.
            tTabs = 0;
            btn_Sensor0.Classes.Add("active");
            btn_Settings.Classes.Remove("active");
            SensorsForm.IsVisible = true;
            SettingsForm.IsVisible = false;

            foreach (Visual visual in SensorsForm.GetVisualDescendants())
            {
                if (visual is TextBox textBox)
                {
                    // Every text box under SensorsForm is reset to "0", except ipt_Discret, which
                    // gets "1".
                    textBox.Text = textBox.Name == "ipt_Discret" ? "1" : "0";
                }
            }

            // Runs after the text boxes are reset, so it sees the placeholder values.
            RefreshActiveSensorControls();

            tbGazFormula.Text = "CH4";
            tbConc.Text = "0";
            tbUnit.Text = "%НКПР";
            needRefreshMain = false;
            needRefreshDyn = false;
            needRefreshChannelStatus = false;
            needReadFinish = false;
        }

        /// <summary>
        /// Rebuilds the whole device list each time; the Tag of every button carries its index into
        /// tTallalin and deviceProfiles.
        /// </summary>
        private void RefreshDeviceTabs()
        {
            DeviceLinksPanel.Children.Clear();
            DeviceLinksPanel.Children.Add(new TextBlock
            {
                Text = "ПРИБОРЫ",
                Foreground = Brush.Parse("#FF9E9E9E"),
                FontWeight = FontWeight.SemiBold,
                FontSize = 10,
                LetterSpacing = 0.8,
                Margin = new Thickness(12, 12, 10, 6)
            });

            for (int index = 0; index < tTallalin.Count; index++)
            {
                // A device with no profile entry gets a null profile and is shown with "—" as its
                // subtitle.
                deviceProfiles.TryGetValue(index, out ConnectionProfile? profile);
                bool portSelected = profile != null && !string.IsNullOrWhiteSpace(profile.Port);
                // The connected device can differ from the selected tDev, so "connected" and
                // "active" are separate classes.
                bool activeConnection = bConn && connectedDeviceIndex == index;

                StackPanel headerPanel = new StackPanel { Spacing = 1 };
                headerPanel.Children.Add(new TextBlock
                {
                    Text = $"Прибор {index + 1}",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 11.5,
                    Foreground = Brushes.White
                });
                headerPanel.Children.Add(new TextBlock
                {
                    Text = !portSelected
                        ? "—"
                        : $"{(activeConnection ? "●" : "○")}  {profile!.Port} · {profile.Baud} · A{profile.Address}",
                    FontSize = 9.5,
                    Foreground = activeConnection ? Brush.Parse("#FF7ED58A") : Brush.Parse("#FF9E9E9E"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    MaxWidth = 94
                });

                Button headerButton = new Button { Content = headerPanel, Tag = index };
                headerButton.Classes.Add("deviceLink");
                headerButton.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                headerButton.Click += btn_Device_Click;
                ToolTip.SetTip(headerButton, activeConnection ? "Прибор подключён" : "Выбрать прибор");

                Button removeButton = new Button
                {
                    Content = new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M3,4 L13,4 M5,4 L6,14 L10,14 L11,4 M6,2 L10,2"),
                        Stroke = Brush.Parse("#FFB0B0B0"),
                        StrokeThickness = 1.2,
                        Width = 12,
                        Height = 12,
                        Stretch = Avalonia.Media.Stretch.Uniform
                    },
                    Tag = index,
                    IsEnabled = tTallalin.Count > 1
                };
                removeButton.Classes.Add("deviceRemove");
                ToolTip.SetTip(removeButton, "Удалить прибор");
                removeButton.Click += btn_RemoveDevice_Click;

                // The header button takes the remaining width, and the remove button sits in a
                // fixed 22-wide column.
                Grid deviceItem = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,22")
                };
                deviceItem.Children.Add(headerButton);
                Grid.SetColumn(removeButton, 1);
                deviceItem.Children.Add(removeButton);

                Border deviceBorder = new Border { Child = deviceItem };
                deviceBorder.Classes.Add("deviceItem");
                if (index == tDev)
                {
                    deviceBorder.Classes.Add("active");
                }
                if (activeConnection)
                {
                    deviceBorder.Classes.Add("connected");
                }

                DeviceLinksPanel.Children.Add(deviceBorder);
            }

            // The add button is always placed last, after all device entries.
            StackPanel addContent = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7 };
            addContent.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M1,6 L11,6 M6,1 L6,11"),
                Stroke = Brush.Parse("#FFF9A825"),
                StrokeThickness = 1.4,
                Width = 11,
                Height = 11,
                Stretch = Avalonia.Media.Stretch.Uniform,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            addContent.Children.Add(new TextBlock { Text = "Добавить прибор", FontSize = 10.5 });
            Button addButton = new Button
            {
                Content = addContent,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            addButton.Classes.Add("deviceAdd");
            addButton.Click += bAddDev_Click;
            DeviceLinksPanel.Children.Add(addButton);
        }

        /// <summary>
        /// The new index equals the old count, so tTallalin and deviceProfiles stay in step before
        /// SaveDeviceProfiles walks them.
        /// </summary>
        private void bAddDev_Click(object sender, RoutedEventArgs e)
        {
            int newIndex = tTallalin.Count;
            tTallalin.Add(new Tallalin());
            // The device is added to tTallalin before its profile is stored, so both collections
            // gain index newIndex.
            ParamsAdd(newIndex);
            // These defaults match the fallbacks used in ReadConnectionProfile and
            // LoadDeviceProfiles.
            deviceProfiles[newIndex] = new ConnectionProfile
            {
                Port = string.Empty,
                Baud = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Timeout = 4000,
                Address = 1
            };
            // At this point SelectedIndex is saved with the tDev value current before the new
            // device is selected below.
            SaveDeviceProfiles();
            RefreshDeviceTabs();
            // A temporary Button carries the index in its Tag, so btn_Device_Click reads it the
            // same way as for buttons in the list.
            btn_Device_Click(new Button { Tag = newIndex }, e);
        }
    }
}

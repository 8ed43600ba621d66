/*
 * A WPF main-window view model that drives a device over a serial port, with parameter read and
 * write, adjustment, channel configuration, service commands, firmware download, a pump test and
 * event reading. Each command lambda built in the constructor follows one pattern: it checks the
 * shared AllButtonEnable flag, clears it while it awaits a ParametersModel, EventsModel or
 * downloader call, shows the error text in a Messagebox, and sets the flag again. Clearing the
 * flag also saves the chosen port and address to a JSON settings file. A 100 ms DispatcherTimer
 * refreshes the port list and parameter check marks and polls the running download and pump test
 * into bound properties.
 */
using Telrovik.Models;
using Telrovik.Models.Parameters;
using Telrovik.Models.Downloader;
using Telrovik.Resources.Controls;
using static Telrovik.Models.Pump.AztAsync;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;

namespace Telrovik.ViewModels
{
    /// <summary>
    /// Bound properties that the view changes raise PropertyChanged by name; computed properties
    /// are raised by hand from the setters they depend on.
    /// </summary>
    class MainMenuViewModel : BindableBase
    {
        public ObservableCollection<string> ComList { get; set; }
        /// <summary>
        /// The address is passed to most per-device calls, is saved to settings.json whenever
        /// AllButtonEnable is cleared, and defaults to 1 when no settings are read.
        /// </summary>
        public int SelectedDeviceAddress
        {
            get => _selectedDeviceAddress;
            set
            {
                _selectedDeviceAddress = value;
                RaisePropertyChanged(nameof(SelectedDeviceAddress));
            }
        }
        /// <summary>
        /// This is a plain auto-property that raises no change notification, so the view only sees
        /// values set during construction or written by its own binding.
        /// </summary>
        public string SelectedPort { get; set; }

        public WindowState CurWindowState
        {
            get => _curWindowState;
            set
            {
                _curWindowState = value;
                RaisePropertyChanged(nameof(CurWindowState));
            }
        }

        /// <summary>
        /// The field starts at the default enum value Visible, so after construction only the
        /// maximize button shows; the maximize and minimize commands swap the two visibilities.
        /// </summary>
        public Visibility MaximizeButtonVisibility
        {
            get => _maximizeButtonVisibility;
            set
            {
                _maximizeButtonVisibility = value;
                RaisePropertyChanged(nameof(MaximizeButtonVisibility));
            }
        }

        public Visibility MinimizeButtonVisibility
        {
            get => _minimizeButtonVisibility;
            set
            {
                _minimizeButtonVisibility = value;
                RaisePropertyChanged(nameof(MinimizeButtonVisibility));
            }
        }
        /// <summary>
        /// The label is visible exactly while AllButtonEnable is false, that is while a command,
        /// download or pump test is running, so it has to be raised from the AllButtonEnable
        /// setter.
        /// </summary>
        public Visibility ReadAllLabelVisibility { get => _AllButtonEnable ? Visibility.Hidden : Visibility.Visible; }
        /// <summary>
        /// Acts as the busy lock shared by every command: each handler returns at once when it is
        /// false. Setting it to false also writes the current SelectedPort and
        /// SelectedDeviceAddress to settings.json, so starting any command saves the settings.
        /// Setting it to true writes nothing.
        /// </summary>
        public bool AllButtonEnable
        {
            get => _AllButtonEnable;
            set
            {
                _AllButtonEnable = value;
                RaisePropertyChanged(nameof(AllButtonEnable));
                RaisePropertyChanged(nameof(ReadAllLabelVisibility));
                if (!value) {                   
                    _settings = new CommonSettings { Com = SelectedPort, Address = SelectedDeviceAddress };
                    // A failed write is ignored on purpose; the busy state is still set and the
                    // command goes on.
                    try { File.WriteAllText(_settings_filename, JsonConvert.SerializeObject(_settings));} catch { }
                }
            }
        }
        public bool WriteParamButtonEnable
        {
            get => _WriteParamButtonEnable;
            set
            {
                _WriteParamButtonEnable = value;
                RaisePropertyChanged(nameof(WriteParamButtonEnable));
            }
        }
        public bool WriteAdjustParamButtonEnable
        {
            get => _WriteAdjustParamButtonEnable;
            set
            {
                _WriteAdjustParamButtonEnable = value;
                RaisePropertyChanged(nameof(WriteAdjustParamButtonEnable));
            }
        }
        public DelegateCommand CloseApplicationCommand { get; set; }
        public DelegateCommand MaximizeApplicationCommand { get; set; }
        public DelegateCommand MinimizeApplicationCommand { get; set; }
        public DelegateCommand HideApplicationCommand { get; set; }
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                RaisePropertyChanged(nameof(Password));
            }
        }
        public DelegateCommand SelectionChangedCommand { get; set; }
        public ParametersModel ParameterModel { get; set; }
        public int DeliveredVolume
        {
            get => _deliveredVolume;
            set
            {
                _deliveredVolume = value;
                RaisePropertyChanged(nameof(DeliveredVolume));
            }
        }

        public DelegateCommand ReadAllParamCommand { get; set; } // Читать все параметры
        public DelegateCommand WriteAllParamCommand { get; set; } // Записать все параметры
        public DelegateCommand WriteAllAdjustParamCommand { get; set; } // Записать юстировочные параметры
        public DelegateCommand ApplyNewAdjustRatio { get; set; } // Применить новый калибровочный коэффцициент
        public DelegateCommand ReadAllAdjustParamCommand { get; set; } // Читать юстировочные параметры
        public ObservableCollection<PumpChannel> AdjustPumpChannels { get; set; } // Каналы ТРК

        /// <summary>
        /// ApplyNewAdjustRatio turns the selected text into an index into this list, so the order
        /// of these entries gives the pipe number sent to the device: the first entry is 0 and the
        /// second is 1.
        /// </summary>
        public List<string> PipeSelectionItems { get; set; } = new List<string>() { "Гидроветвь А", "Гидроветвь B"};
        /// <summary>
        /// Three states matter. A null value hides the selector. An empty string shows it and means
        /// no choice has been made yet. A list entry is a real choice. The setter raises
        /// PipeSelectionVisibility because that property is derived from this one.
        /// </summary>
        public string SelectedPipe
        {
            get => _selectedPipe;
            set
            {
                _selectedPipe = value;
                RaisePropertyChanged(nameof(SelectedPipe));
                RaisePropertyChanged(nameof(PipeSelectionVisibility));
            }
        }

        public Visibility PipeSelectionVisibility { get => _selectedPipe == null ? Visibility.Collapsed : Visibility.Visible; }

        public DelegateCommand<object> BroadcastShowID { get; set; } // Включить отображение ID   
        public DelegateCommand<object> BroadcastTestDisplay { get; set; } // Включить тестовый режим отображения
        public DelegateCommand<object> BroadcastShowTotals { get; set; } // Включить отображение счетчиков
        public DelegateCommand<object> BroadcastBacklLight { get; set; } // Включить подсветку
        public DelegateCommand<object> BroadcastEnableBMU { get; set; } // ВКЛЮЧИТЬ ДСПИ
        /// <summary>
        /// GetConfiguration indexes this array with the numeric EuMode value read from the device,
        /// so the entries must stay in the order of the enum values.
        /// </summary>
        public EuModeItemVM[] ChannelMode { get; set; } = new EuModeItemVM[] {
            new EuModeItemVM(){EuMode=EuMode.Off, Name="Откл."},
            new EuModeItemVM(){EuMode=EuMode.Separated, Name="Вкл."},
            new EuModeItemVM(){EuMode=EuMode.CombineA, Name="Комб. А"},
            new EuModeItemVM(){EuMode=EuMode.CombineB, Name="Комб. B"},
        };
        public EuConfigurationVM EuConfig { get; set; } = new EuConfigurationVM();
        public DelegateCommand UnicastReadID { get; set; }
        public DelegateCommand UnicastReadAddressByID { get; set; }
        public DelegateCommand UnicastWriteAddressByID { get; set; }
        public string NewTotalValue { get => _newTotalValue; set { _newTotalValue = value; RaisePropertyChanged(nameof(NewTotalValue)); } }
        public DelegateCommand WriteTotal { get; set; }
        public DelegateCommand CorrectTime { get; set; }
        public DelegateCommand GetChipID { get; set; }
        public DelegateCommand GetConfiguration { get; set; }
        public DelegateCommand SetConfiguration { get; set; }
        public int DeviceID { get => _deviceID; set { _deviceID = value; RaisePropertyChanged(nameof(DeviceID)); } }
        public ObservableCollection<PumpChannel> PumpChannels { get; set; }
        public PumpChannel SelectedPumpChannel { get => _selectedPumpChannel; set { _selectedPumpChannel = value; RaisePropertyChanged(nameof(SelectedPumpChannel)); } }
        public int ChannelAddress { get => _channelAddress; set { _channelAddress = value; RaisePropertyChanged(nameof(ChannelAddress)); } }

        public int DownloadingProgress { get => _downloadingProgress; set { _downloadingProgress = value; RaisePropertyChanged(nameof(DownloadingProgress)); } }
        public Visibility DownloadingProgressVisibility { get => _downloadingProgressVisibility; set { _downloadingProgressVisibility = value; RaisePropertyChanged(nameof(DownloadingProgressVisibility)); } }
        public string DownloadingFileName { get => _downloadingFileName; set { _downloadingFileName = value;RaisePropertyChanged(nameof(DownloadingFileName)); } }
        public string DownloadingStatus { get => _downloadingStatus; set { _downloadingStatus = value; RaisePropertyChanged(nameof(DownloadingStatus)); } }
        public DelegateCommand OpenFileDialogShow { get; set; }
        public DelegateCommand StartDownloading { get; set; }
        public ObservableCollection<PumpProtocol> ProtocolList { get; set; }
        public PumpProtocol SelectedProtocol { get; set; }

        public DelegateCommand<object> SwitchPumpTest { get; set; }
        /// <summary>
        /// Bound to the pump-test toggle. It is cleared in code when the test cannot start or is
        /// stopped by SelectionChangedCommand.
        /// </summary>
        public bool IsPoolChecked { get => _isPollChecked; set { _isPollChecked = value; RaisePropertyChanged(nameof(IsPoolChecked)); } }
        public decimal Volume { get => _volume; set { _volume = value; RaisePropertyChanged(nameof(Volume)); } }

        public decimal Amount { get => _amount; set { _amount = value; RaisePropertyChanged(nameof(Amount)); } }
        public decimal Price { get => _price; set { _price = value; RaisePropertyChanged(nameof(Price)); } }
        public decimal Total { get => _total; set { _total = value; RaisePropertyChanged(nameof(Total)); } }
        public DelegateCommand StopPolling { get; set; }
        public ObservableCollection<int> PresetVolumes { get; set; }
        public int SelectedVolume { get => _selectedVolume; set { _selectedVolume = value; RaisePropertyChanged(nameof(SelectedVolume)); } }
        public string Description { get => _description; set { _description = value; RaisePropertyChanged(nameof(Description)); } }
        public DelegateCommand StartContinueButtonClick { get; set; }
        public DelegateCommand StopResetButtonClick { get; set; }
        public string StartButtonCaption { get => _startButtonCaption; set { _startButtonCaption = value; RaisePropertyChanged(nameof(StartButtonCaption)); } }
        public string StopButtonCaption { get => _stopButtonCaption; set { _stopButtonCaption = value; RaisePropertyChanged(nameof(StopButtonCaption)); } }
        public bool StopButtonEnable { get => _stopButtonEnable; set { _stopButtonEnable = value; RaisePropertyChanged(nameof(StopButtonEnable)); } }
        public bool StartButtonEnable { get => _startButtonEnable; set { _startButtonEnable = value; RaisePropertyChanged(nameof(StartButtonEnable)); } }
        public SolidColorBrush GlockFill { get => _glockFill; set { _glockFill = value; RaisePropertyChanged(nameof(GlockFill)); } }
        public string Error { get => _error; set { _error = value; RaisePropertyChanged(nameof(Error)); } }

        public ObservableCollection<EventVM> EventList { get; set; }
        public DelegateCommand ReadEvents { get; set; }

        /// <summary>
        /// Shown until the first pump-test status arrives; after that UpdateTest sets it from the
        /// nozzle state.
        /// </summary>
        private SolidColorBrush _glockFill = Brushes.DarkRed;
        /// <summary>
        /// Builds all commands and initial state. The window and port list are set up first,
        /// because the saved port is only accepted if it is present in ComList. The last step
        /// subscribes the timer handlers, which read ParameterModel, so the timer must start only
        /// after ParameterModel exists.
        /// </summary>
        public MainMenuViewModel()
        {
            // Устанавливаем переменные для контролов в заголовке
            #region CloseApplicationCommand
            CloseApplicationCommand = new DelegateCommand(() => Application.Current.Shutdown());
            #endregion CloseApplicationCommand
            #region MinAndMaxApplicationCommand
            MaximizeApplicationCommand = new DelegateCommand(() =>
            {
                CurWindowState = WindowState.Maximized;
                MinimizeButtonVisibility = Visibility.Visible;
                MaximizeButtonVisibility = Visibility.Collapsed;
            });

            MinimizeApplicationCommand = new DelegateCommand(() =>
            {
                CurWindowState = WindowState.Normal;
                MinimizeButtonVisibility = Visibility.Collapsed;
                MaximizeButtonVisibility = Visibility.Visible;
            });

            HideApplicationCommand = new DelegateCommand(() =>
            {
                CurWindowState = WindowState.Minimized;
            });

            CurWindowState = WindowState.Normal;
            MinimizeButtonVisibility = Visibility.Collapsed;
            // Setting the flag to true here saves nothing. Only the false branch of the setter
            // writes settings.json, so the file is not overwritten before it is loaded below.
            AllButtonEnable = true;
            #endregion MinAndMaxApplicationCommand
            #region COMPorts
            ComList = new ObservableCollection<string>();
            RenewPortList(ComList);
            #endregion
            #region LoadSettingsFromFile
            // Any failure, such as a missing file or bad JSON, leaves _settings null. In that case
            // the address falls back to 1 and SelectedPort stays null.
            try
            {
                _settings = JsonConvert.DeserializeObject<CommonSettings>(File.ReadAllText(_settings_filename));
            }
            catch
            {
                //Не удалось прочитать файл настроек
            }
            // Example: if the file holds Com "COM3" but only COM1 and COM4 exist, SelectedPort
            // becomes "COM1". With no ports at all, FirstOrDefault gives null.
            SelectedDeviceAddress = _settings?.Address ?? 1;
            if (_settings != null)
                SelectedPort = ComList.Contains(_settings.Com) ? _settings.Com : ComList.FirstOrDefault();
            #endregion
            #region PasswordDummy
            Password = "";
            #endregion
            #region AdjustPumpChannel
            // Adjustment and service commands each get their own list from
            // PumpChannel.Configure(), so a selection made in one list does not affect the other.
            AdjustPumpChannels = new ObservableCollection<PumpChannel>();
            PumpChannel.Configure().ForEach(a => AdjustPumpChannels.Add(a));
            #endregion
            #region SelectionChangedCommand
            // Stops a running pump test when invoked: it unchecks the toggle, clears the busy lock
            // and releases the PumpIssueModel, so that no polling goes on once the selection
            // changes.
            SelectionChangedCommand = new DelegateCommand(() =>
            {
                if (_pumpTest != null)
                {
                    IsPoolChecked = false;
                    AllButtonEnable = true;
                    _pumpTest.StopPoll();
                    _pumpTest = null;
                }
            });
            #endregion SelectionChangedCommand
            // ParametersDescriptions is initialized before ParametersModel is created, which keeps
            // this order for the model's construction.
            ParametersDescriptions.Initialize();
            ParameterModel = new ParametersModel();
            #region ReadAllParamsCommand
            // ReloadParameters runs before each read so that ParamList is refreshed before
            // ReadParameters fills it. A successful read turns on the write button; a failed read
            // leaves it as it was.
            ReadAllParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                ParameterModel.ReloadParameters();
                var result = await ParameterModel.ReadParameters(ParameterModel.ParamList, SelectedPort, SelectedDeviceAddress);
                if (result.Success) WriteParamButtonEnable = true;
                else Messagebox.Show("Чтение параметров", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
            #endregion ReadAllParamsCommand
            #region ReadAllAdjustParamsCommand
            // After the adjustment list is read, it derives the delivered volume and decides
            // whether the pipe selector appears. The second read only runs after the first one
            // succeeds. If the second read fails, SelectedPipe stays null and the selector stays
            // hidden.
            ReadAllAdjustParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                ParameterModel.ReloadAdjustParameters();
                var result = await ParameterModel.ReadParameters(ParameterModel.AdjustParamList, SelectedPort, SelectedDeviceAddress);
                if (result.Success)
                {
                    // The device quantity is multiplied by 10 for the bound field. For example, a
                    // DeliveredQuantity of 150 shows as 1500.
                    DeliveredVolume = result.DeliveredQuantity * 10;
                    WriteAdjustParamButtonEnable = true;
                    SelectedPipe = null; //By default we don't show it. We will show it if parameter exists
                    // Builds a one-item list for device parameter 123 with an IntValue holder.
                    // ReadParameters fills that holder, so the value is read back from param_temp
                    // after the call.
                    ObservableCollection<Telrovik.Models.Parameters.Parameter> param_temp = new ObservableCollection<Telrovik.Models.Parameters.Parameter>();
                    param_temp.Add(new Telrovik.Models.Parameters.Parameter() { DeviceParameterNumber = 123, Value = new IntValue() });
                    var result2= await ParameterModel.ReadParameters(param_temp, SelectedPort, SelectedDeviceAddress);
                    if (result2.Success)
                    {
                        var type = param_temp.First().Value.Get();
                        // A value of 2 or 3 sets SelectedPipe to the empty string. This makes the
                        // selector visible and forces ApplyNewAdjustRatio to ask for a pipe. Any
                        // other value leaves it null and hidden.
                        if (type == 2 || type == 3) SelectedPipe = "";
                    }                    
                }
                else Messagebox.Show("Чтение параметров", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
            #endregion ReadAllAdjustParamsCommand
            #region WriteAllParamsCommand
            // Writing is preceded by one Yes/No prompt for each warning from CheckForWarning.
            // Answering anything other than Yes to any prompt cancels the whole write and releases
            // the lock. With no warnings, the write starts at once.
            WriteAllParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var warnings = ParameterModel.CheckForWarning(ParameterModel.ParamList);
                foreach (var warning in warnings)
                    if (Messagebox.Show("Запись параметров", warning,
                        MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo) != MessageBoxResult.Yes)
                    {
                        AllButtonEnable = true;
                        return;
                    }
                // The Password text is passed as it stands. Any check of its format is left to
                // ParametersModel.
                var result = await ParameterModel.WriteParameters(ParameterModel.ParamList,
                     SelectedPort, SelectedDeviceAddress, Password);
                if (result.Success) WriteParamButtonEnable = true;
                else Messagebox.Show("Запись параметров", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
            #endregion WriteAllParamsCommand
            #region WriteAllAdjustParamsCommand
            WriteAllAdjustParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var warnings = ParameterModel.CheckForWarning(ParameterModel.AdjustParamList);
                foreach (var warning in warnings)
                    if (Messagebox.Show("Запись юстировочных параметров", warning, MessageBoxButton.YesNo,
                        Messagebox.MessageType.ConfirmationWithYesNo) != MessageBoxResult.Yes)
                    {
                        AllButtonEnable = true;
                        return;
                    }
                var result = await ParameterModel.WriteParameters(ParameterModel.AdjustParamList,
                     SelectedPort, SelectedDeviceAddress, Password);
                if (result.Success)
                     WriteAdjustParamButtonEnable = true;
                else Messagebox.Show("Запись юстировочных параметров", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
            #endregion WriteAllAdjustParamsCommand
            #region ApplyNewAdjustRatio
            // Sends the new adjustment ratio computed from DeliveredVolume. The success and
            // failure dialogs both take their text from result.Error and differ only in message
            // type.
            ApplyNewAdjustRatio = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                // An empty string means the selector is shown but no pipe has been chosen, so the
                // command stops here with an error.
                if(SelectedPipe=="")
                {
                    Messagebox.Show("Юстировка", "Выберите гидроветвь", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    AllButtonEnable = true;
                    return;
                }
                // A null pipe is sent when the selector is hidden. Otherwise the list index is
                // sent. Example: "Гидроветвь B" gives 1.
                int? pipe = null;
                if (PipeSelectionItems.IndexOf(SelectedPipe) >= 0)
                    pipe = PipeSelectionItems.IndexOf(SelectedPipe);
                var result = await ParameterModel.ApplyNewAdjustRatio(SelectedPort, SelectedDeviceAddress, Password, DeliveredVolume, pipe);
                if (result.Success)
                    Messagebox.Show("Юстировка", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Information);
                else
                    Messagebox.Show("Юстировка", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
            #endregion ApplyNewAdjustRatio
            #region EU Config  
            // Six channel slots are filled with the first mode, Off, so the configuration grid has
            // a valid mode before any read. EuConfig.Settings must therefore hold at least six
            // items.
            for(int i=0;i<6;++i)
            {
                EuConfig.Settings[i] = new EuConfigurationItemVM() { Mode = ChannelMode.First() };
            }
            // Reads the device configuration from the port alone, with no device address. On
            // success it copies each of the six channel modes and both side addresses into
            // EuConfig and then sets EuConfig.Enable. On failure EuConfig is left unchanged.
            GetConfiguration = new DelegateCommand(async () =>
            {
                AllButtonEnable = false;
                var result = await ParameterModel.ReadConfiguration(SelectedPort);
                if (result.success)
                {
                    for (int i = 0; i < 6; ++i)
                    {
                        // The mode enum is cast to int and used as an index into ChannelMode. A
                        // value outside 0 to 3 would be out of range for the four-item array.
                        EuConfig.Settings[i].Mode = ChannelMode[(int)result.conf.EuModes[i]];
                        EuConfig.Settings[i].AddressSideA = result.conf.AddressA[i];
                        EuConfig.Settings[i].AddressSideB = result.conf.AddressB[i];
                    }
                    EuConfig.Enable = true;
                }
                else
                {
                    Messagebox.Show("Сервисные команды", result.error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            // Builds a DeviceConfiguration from the six grid rows and validates it with the
            // password before any port access. A failed validation shows its error and sends
            // nothing.
            SetConfiguration = new DelegateCommand(async () =>
            {
                AllButtonEnable = false;
                var conf = new DeviceConfiguration();
                for (int i = 0; i < 6; ++i)
                {
                    conf.EuModes[i] = EuConfig.Settings[i].Mode.EuMode;
                    // An empty address cell becomes 0 through GetValueOrDefault, so
                    // ValidateConfiguration receives 0 for it and never null.
                    conf.AddressA[i] = EuConfig.Settings[i].AddressSideA.GetValueOrDefault();
                    conf.AddressB[i] = EuConfig.Settings[i].AddressSideB.GetValueOrDefault();
                }
                var validation=ParameterModel.ValidateConfiguration(conf, Password);
                if(validation.success)
                {
                    var result = await ParameterModel.WriteConfiguration(SelectedPort, conf,Password);
                    if (!result.success)
                    {
                        Messagebox.Show("Сервисные команды", result.error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                    }
                }
                else
                {
                    Messagebox.Show("Сервисные команды", validation.error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            #endregion EU Config
            #region Service Commands
            // This is the initial ID shown in the service panel. UnicastReadID replaces it with
            // the ID reported by the device.
            DeviceID = 100500;
            PumpChannels = new ObservableCollection<PumpChannel>();
            PumpChannel.Configure().ForEach(a => PumpChannels.Add(a));
            // The broadcast commands take only the port, not a device address. Their object
            // parameter comes from the view and is cast to bool to switch the feature on or off. A
            // non-bool argument would throw inside the handler.
            BroadcastShowID = new DelegateCommand<object> (async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.BroadcastShowID(SelectedPort,(bool)a);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            BroadcastTestDisplay = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.BroadcastTestDisplay(SelectedPort, (bool)a);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            BroadcastShowTotals= new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.BroadcastShowTotals(SelectedPort, (bool)a);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            BroadcastBacklLight = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.BroadcastBacklLight(SelectedPort, (bool)a);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            BroadcastEnableBMU= new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.BroadcastEnableBMU(SelectedPort, (bool)a);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            // Validates and parses NewTotalValue first. If validation fails, it reports the error
            // and releases the lock without touching the port.
            WriteTotal = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var validationResult = ParameterModel.ValidateTotal(NewTotalValue);
                if(!validationResult.success)
                {
                    Messagebox.Show("Сервиcные команды", validationResult.error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                    AllButtonEnable = true;
                    return;
                }
                // The parsed total is shown with two decimals. For example, 1234.5 is shown as
                // "1234.50л", together with the target address. Only OK goes on to the write;
                // Cancel just releases the lock.
                if (Messagebox.Show("Сервиcные команды", $"Записать новое значение счётчика \"{validationResult.total:0.00}л\" по адресу {SelectedDeviceAddress}",
                    MessageBoxButton.OKCancel, Messagebox.MessageType.ConfirmationWithYesNo)==MessageBoxResult.OK)
                {
                    var result = await ParameterModel.WriteTotal(SelectedPort, SelectedDeviceAddress, validationResult.total);
                    if (result.Success)
                    {
                        Messagebox.Show("Сервиcные команды", "Значение счётчика успешно установлено", MessageBoxButton.OK, Messagebox.MessageType.Information);
                    }
                    else
                    {
                        Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                    }
                }
                AllButtonEnable = true;
            });
            // The controller clock is read first so that its current time can be shown. The
            // correction is sent only after the user confirms, and a failed read skips the prompt
            // and shows the read error.
            CorrectTime = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var time = await ParameterModel.GetDateTime(SelectedPort, SelectedDeviceAddress);
                if (time.success)
                {
                    if (Messagebox.Show("Коррекция времени", $"Текущее время в контроллере: {time.dt:yyyy-MM-dd HH:mm}.\r\nСкорректировать время?", 
                        MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo) == MessageBoxResult.Yes)
                    {
                        var result = await ParameterModel.CorrectDateTime(SelectedPort, SelectedDeviceAddress, Password);
                        if (result.Success)
                        {
                            Messagebox.Show("Коррекция времени", "Коррекция времени произведена успешно", 
                                MessageBoxButton.OK, Messagebox.MessageType.Information);
                        }
                        else
                        {
                            Messagebox.Show("Коррекция времени", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                        }
                    }
                }
                else
                {
                    Messagebox.Show("Коррекция времени", time.error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });

            GetChipID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.GetChipID(SelectedPort, SelectedDeviceAddress);
                if (result.Success)
                {
                    Messagebox.Show("Сервиcные команды", "Идентификатор процессора: " + result.ChipID, MessageBoxButton.OK, Messagebox.MessageType.Information);
                }
                else
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            // Reads an ID from the port with no address and stores it in DeviceID. The address
            // commands below use that ID.
            UnicastReadID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.UnicastReadID(SelectedPort);
                if(result.Success)
                {
                    DeviceID = result.ID;
                }
                else
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            // Uses the selected service channel's Idx, so a channel must be selected.
            // SelectedPumpChannel is dereferenced without a null check. The read address is placed
            // in ChannelAddress, where it can be edited and written back.
            UnicastReadAddressByID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.UnicastReadAddressByID(SelectedPort, DeviceID, SelectedPumpChannel.Idx);
                if(result.Success)
                {
                    ChannelAddress = result.Value;
                }
                else
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            // The confirmation text names the new address, the channel description and the
            // controller ID. Answering No returns before the busy lock is touched.
            UnicastWriteAddressByID = new DelegateCommand(async () =>
            {
                if (Messagebox.Show("Сервиcные команды", $"Изменить адрес в значение {ChannelAddress} на канале {SelectedPumpChannel.Descr} контролера с ID {DeviceID} ?",
                    MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo) != MessageBoxResult.Yes)
                    return;
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await ParameterModel.UnicastWriteAddressByID(SelectedPort, DeviceID, SelectedPumpChannel.Idx, ChannelAddress, 0);
                if (!result.Success)
                {
                    Messagebox.Show("Сервиcные команды", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            #endregion Service Commands

            #region Downloader
            // Hidden marks that no download is running. StartDownloading shows the progress bar,
            // and UpdateDownloadInfo hides it again once the download reaches ERROR or SUCCESS.
            DownloadingProgressVisibility = Visibility.Hidden;
            // The PROT_TYPE of the selected entry is passed to the Downloader constructor.
            ProtocolList = new ObservableCollection<PumpProtocol>()
            {
                new PumpProtocol() {Descr="AZT", ProtocolType=PROT_TYPE.PROT_AZT },
                new PumpProtocol() {Descr="SANKI", ProtocolType=PROT_TYPE.SANKI_PROT }
            };
            // Stores whatever path the dialog reports in DownloadingFileName. StartDownloading
            // checks later whether that path is empty.
            OpenFileDialogShow = new DelegateCommand(() =>
            {
                DialogService dialog = new DialogService();
                dialog.OpenFileDialog();
                DownloadingFileName = dialog.FilePath;
            });
            // Checks run in a fixed order before anything is locked: a port is selected, the
            // password is valid, the port can be opened, and a file is selected. Only after that
            // does it take the busy lock and create the Downloader. The command returns at once;
            // the download progress is followed by UpdateDownloadInfo on each timer tick.
            StartDownloading = new DelegateCommand(() =>
            {
                if (string.IsNullOrEmpty(SelectedPort))
                {
                    Messagebox.Show("Обновление ПО", "COM порт не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                // The password must be exactly six characters, all of them digits. Example:
                // "12345a" has length 6 but only 5 digits, so it is rejected; "1234567" is
                // rejected for its length.
                if (Password.Length != 6 || Password.Length != Password.Count(c => char.IsDigit(c)))
                {
                    Messagebox.Show("Запись параметров", "Пароль должен состоять из 6 цифр", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                // Opens and closes the port once to show early that it exists and is free. The
                // port is released before the Downloader uses it.
                try
                {
                    using (var port = new SerialPort(SelectedPort))
                    {
                        port.Open();
                        port.Close();
                    }
                }
                catch
                {
                    Messagebox.Show("Обновление ПО", "Ошибка открытия COM порта", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                if (!string.IsNullOrEmpty(DownloadingFileName))
                {
                    try
                    {
                        if (!AllButtonEnable)
                            return;
                        AllButtonEnable = false;
                        // Opening and closing the file only proves that it can be opened. A
                        // missing or locked file throws here, and the catch then shows the file
                        // error and releases the busy lock.
                        var file = new FileStream(DownloadingFileName, FileMode.Open);
                        file.Close();
                        // From here the busy lock stays cleared until UpdateDownloadInfo sees
                        // ERROR or SUCCESS. The password digits are passed as UTF-8 bytes.
                        _downloader = new Models.Downloader.Downloader(SelectedPort, SelectedDeviceAddress,
                            DownloadingFileName, SelectedProtocol.ProtocolType,
                            Encoding.UTF8.GetBytes(Password));
                        DownloadingProgressVisibility = Visibility.Visible;
                    }
                    catch
                    {
                        Messagebox.Show("Обновление ПО", "Ошибка открытия файла", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        AllButtonEnable = true;
                    }
                }
                else
                {
                    Messagebox.Show("Обновление ПО", "Файл не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                }

            });
            #endregion Downloader
            #region Pump Test
            // The default preset matches the first value in PresetVolumes.
            SelectedVolume = 10;
            // The toggle's bool parameter starts or stops the test. Starting needs a selected
            // port: without one, the toggle is unchecked again. Otherwise the busy lock is taken,
            // which also saves the settings, and the model starts polling. UpdateTest reads its
            // status on each tick.
            SwitchPumpTest = new DelegateCommand<object>((a) =>
            {
                if ((bool)a)
                {
                    // Проверить, выбран ли СОМ порт
                    if (string.IsNullOrEmpty(SelectedPort))
                    {
                        Messagebox.Show("Обновление ПО", "COM порт не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        IsPoolChecked = false;
                    }
                    else
                    {
                        // Запретить все кнопки чтения/записи параметров
                        AllButtonEnable = false;
                        _pumpTest = new PumpIssueModel(SelectedPort, SelectedDeviceAddress);
                        _pumpTest.StartPoll();
                    }
                }
                else
                {
                    // This branch also runs when no test is active, which is why _pumpTest is
                    // accessed through ?. here.
                    AllButtonEnable = true;
                    _pumpTest?.StopPoll();
                    _pumpTest = null;
                }
            });
            PresetVolumes = new ObservableCollection<int>() { 10, 20, 50 };
            // Both buttons do nothing when no test is running. The model decides from its own
            // state whether the press means set up or continue, and whether it means stop or
            // reset.
            StartContinueButtonClick = new DelegateCommand(() =>
            {
                _pumpTest?.SetupOrContinue(SelectedVolume);
            });
            StopResetButtonClick = new DelegateCommand(() =>
            {
                _pumpTest?.StopOrReset();
            });
            #endregion Pump Test
            #region Events
            // Replaces EventList with a new collection on each successful read. Because EventList
            // is an auto-property, the change is raised by hand after filling so that the view
            // rebinds to the new list.
            ReadEvents = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await eventsModel.ReadAllEvents(SelectedPort, SelectedDeviceAddress);
                if(result.Success)
                {
                    EventList = new ObservableCollection<EventVM>();
                    foreach(var item in result.Events)
                    {
                        EventList.Add(new EventVM() { Event = item });
                    }                    
                    RaisePropertyChanged(nameof(EventList));
                }
                else
                {
                    Messagebox.Show("Чтение событий", result.Error, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;
            });
            #endregion Events
            // All three handlers run on each 100 ms DispatcherTimer tick, in the order they are
            // added here. The tick comes on the UI thread, so the handlers can set bound
            // properties and show message boxes directly.
            _timer.Tick += TimerTick;
            _timer.Tick += UpdateDownloadInfo;
            _timer.Tick += UpdateTest;
            _timer.Start();
        }        

        /// <summary>
        /// This model is separate from ParameterModel and is only used by ReadEvents.
        /// </summary>
        public Telrovik.Models.Events.EventsModel eventsModel = new Models.Events.EventsModel();
        // Задание периода таймера
        private readonly DispatcherTimer _timer = new DispatcherTimer()
        { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Every parameter that is modified but not yet marked checked is marked checked. A change
        /// notification is raised once per list that had any such item. The port list is then
        /// compared with the system list again.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            // ToArray takes a snapshot before the flags are changed, so the later Any() sees the
            // same items that were just updated.
            var changesToPassCheck = ParameterModel.ParamList.Where(a => a.Value.IsModified && !a.Value.CheckPassed)
                .ToArray();
            foreach (var change in changesToPassCheck)
                change.Value.CheckPassed = true;
            if (changesToPassCheck.Any())
                RaisePropertyChanged("ParamList");
            changesToPassCheck = ParameterModel.AdjustParamList.Where(a => a.Value.IsModified && !a.Value.CheckPassed)
                .ToArray();
            foreach (var change in changesToPassCheck)
                change.Value.CheckPassed = true;
            if (changesToPassCheck.Any())
                RaisePropertyChanged("AdjustParamList");
            RenewPortList(ComList);
        }
        /// <summary>
        /// Функция обновления списка портов
        /// </summary>
        /// <param name="list">Список</param>
        void RenewPortList(ObservableCollection<string> list)
        {
            // Applies only the difference, so entries that are still present keep their place and
            // the bound selection is kept. Example: list {COM1, COM3} and current ports {COM1,
            // COM4}: COM4 is appended and COM3 is removed, which gives {COM1, COM4}.
            List<string> CurrentPorts = SerialPort.GetPortNames().ToList();
            List<string> DiffListOld = list.Except(CurrentPorts).ToList();
            List<string> DiffListNew = CurrentPorts.Except(list).ToList();
            DiffListNew.ForEach(a => list.Add(a));
            DiffListOld.ForEach(a => list.Remove(a));
        }
        /// <summary>
        /// Copies the pump-test status into the bound fields on each tick. It does nothing while no
        /// test exists or while the model returns a null status.
        /// </summary>
        private void UpdateTest(object sender, EventArgs e)
        {
            var state = _pumpTest?.GetStatus();
            if (state != null)
            {
                // Volume and total are divided by 100 for display. For example, a Volume of 1234
                // shows as 12.34; Amount and Price are copied unchanged.
                Volume = state.Volume / 100m;
                Amount = state.Amount;
                Price = state.Price;
                Total = state.Total / 100m;
                // A true nozzle status gives the dark fill and a false one gives white. A new
                // BrushConverter is created on each tick while a test runs.
                GlockFill = state.NozzleStatus ? (SolidColorBrush)new BrushConverter().ConvertFrom("#2d254b") : Brushes.White;
                Error = state.Error;
                // With the link up, each pump status sets the text, the button captions and which
                // buttons are enabled. A status with no case here leaves the previous values. With
                // the link down, both buttons are disabled and the captions stay as they were.
                if (state.LinkStatus)
                {
                    switch (state.Status)
                    {
                        case PumpStatus.IDLE:
                            Description = "СВОБОДНА";
                            StopButtonCaption = "ОТМЕНА";
                            StopButtonEnable = false;
                            StartButtonCaption = "ЗАПУСК";
                            StartButtonEnable = true;
                            break;
                        case PumpStatus.SANCTION:
                            Description = "ЗАПУСК";
                            StopButtonCaption = "ОТМЕНА";
                            StopButtonEnable = true;
                            StartButtonCaption = "СТАРТ";
                            StartButtonEnable = true;
                            break;
                        case PumpStatus.ISSUE:
                            Description = "НАЛИВ";
                            StopButtonCaption = "СТОП";
                            StartButtonCaption = "СТАРТ";
                            StartButtonEnable = false;
                            StopButtonEnable = true;
                            break;
                        case PumpStatus.COMPLITE:
                            Description = "ЗАВЕРШЕНО";
                            StopButtonCaption = "СБРОС";
                            StartButtonCaption = "ПРОДОЛЖИТЬ";
                            StopButtonEnable = true;
                            StartButtonEnable = true;
                            break;
                        case PumpStatus.ALARM:
                            Description = "ПЕРЕЛИВ";
                            StopButtonCaption = "СБРОС";
                            StartButtonCaption = "СТАРТ";
                            StopButtonEnable = true;
                            StartButtonEnable = false;
                            break;
                    }
                }
                else
                {
                    Description = "НЕТ СВЯЗИ!!!";
                    StopButtonEnable = false;
                    StartButtonEnable = false;
                }
            }
        }
        /// <summary>
        /// Does nothing when no download is active, because the switch value is then null and
        /// matches no case.
        /// </summary>
        private void UpdateDownloadInfo(object sender, EventArgs e)
        {
            // The downloader is polled on the timer tick. When it reaches ERROR or SUCCESS it is
            // set to null before the message box, so the ticks that run while the box is open do
            // not show it again, and the buttons are enabled again. While the download is in the
            // WRITE or VERIFY state, only progress is shown.
            switch (_downloader?.GetStatus())
            {
                case DOWNLOADER_STATE.ERROR:
                    DownloadingStatus = null;
                    var error = _downloader.GetError();
                    _downloader = null;
                    Messagebox.Show("Обновление ПО", error,
                        MessageBoxButton.OK, Messagebox.MessageType.Error);
                    AllButtonEnable = true;
                    DownloadingProgressVisibility = Visibility.Hidden;
                    break;
                case DOWNLOADER_STATE.SUCCESS:
                    DownloadingStatus = null;
                    DownloadingProgress = 100;
                    _downloader = null;
                    Messagebox.Show("Обновление ПО", "Обновление успешно завершено",
                        MessageBoxButton.OK, Messagebox.MessageType.Information);
                    DownloadingProgressVisibility = Visibility.Hidden;
                    AllButtonEnable = true;
                    break;
                case DOWNLOADER_STATE.WRITE:
                    // GetProcess is read twice here, once for the text and once for the bar, so
                    // the two can differ by a step.
                    DownloadingStatus = "Запись данных: " + _downloader.GetProcess().ToString() + "%";
                    DownloadingProgress = _downloader.GetProcess();
                    break;
                case DOWNLOADER_STATE.VERIFY:
                    DownloadingStatus = "Проверка данных: " + _downloader.GetProcess().ToString() + "%";
                    DownloadingProgress = _downloader.GetProcess();
                    break;
            }
        }

        #region ViewModel SettingsService

        /// <summary>
        /// Serialized with Json.NET to settings.json. The file name is relative, so it is resolved
        /// against the process's current directory.
        /// </summary>
        private class CommonSettings
        {
            public string Com { get; set; }
            public int Address { get; set; }
        }

        #endregion ViewModel SettingsService
        private WindowState _curWindowState;
        private int _selectedDeviceAddress;
        private const string _settings_filename = "settings.json";
        private CommonSettings _settings;
        private Visibility _maximizeButtonVisibility;
        private Visibility _minimizeButtonVisibility;
        /// <summary>
        /// The busy lock shared by all commands, the download and the pump test. Its setter also
        /// saves the settings when the lock is taken.
        /// </summary>
        private bool _AllButtonEnable;
        private bool _WriteParamButtonEnable;
        private bool _WriteAdjustParamButtonEnable;
        private string _password;
        private int _deliveredVolume;
        private string _selectedPipe;

        string _newTotalValue;

        int _deviceID;
        PumpChannel _selectedPumpChannel;
        int _channelAddress;

        int _downloadingProgress;
        string _downloadingFileName;
        Visibility _downloadingProgressVisibility;
        string _downloadingStatus;
        /// <summary>
        /// Not null only from a successful StartDownloading until UpdateDownloadInfo sees ERROR or
        /// SUCCESS.
        /// </summary>
        Models.Downloader.Downloader _downloader;

        decimal _volume;
        bool _isPollChecked;
        decimal _amount;
        decimal _price;
        decimal _total;
        int _selectedVolume;
        string _description;
        string _startButtonCaption;
        string _stopButtonCaption;
        bool _stopButtonEnable;
        bool _startButtonEnable;
        string _error;
        /// <summary>
        /// Not null only while a pump test is running. It is cleared when the toggle is switched
        /// off or by SelectionChangedCommand.
        /// </summary>
        PumpIssueModel _pumpTest;
    }
}

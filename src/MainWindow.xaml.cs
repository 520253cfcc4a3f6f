/*
 * Code-behind for the main window, which uses itself as its own DataContext. It exposes a shared
 * ControllerState and collections of scanned and connected devices, and turns button, slider and
 * combo box events into calls on a MultiDeviceController. Each controller call goes through
 * RunBusyAsync. That method can hold a busy flag that disables scan, connect, alias and control
 * actions, and it turns exceptions into status text on the state. Sliders write to the state at
 * once but reach the devices only on mouse up, lost capture or key up, using one pending flag per
 * slider. State and collection events are relayed as PropertyChanged for the derived Can* and
 * caption properties. After loading, a Velopack update check runs that can download, apply and
 * close the window.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RgbLedStripController.Core;
using RgbLedStripController.Services;
using Velopack;
using Velopack.Sources;

namespace RgbLedStripController;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Repository address handed to Velopack's GiteaSource as the update feed for every check.
    /// </summary>
    private const string GiteaRepoUrl = "https://git.solvovan.example/solvovan/rgb-led-strip-controller";

    /// <summary>
    /// Built in the constructor with the same State instance the window binds to, so changes the
    /// controller makes to State reach the UI through HandleStateChanged.
    /// </summary>
    private readonly MultiDeviceController _controller;
    private string _updateStatusText = "Güncelleme kontrolü hazır.";
    /// <summary>
    /// Pending flags are set by a slider's Changed handler and consumed by the matching Commit
    /// method. A drag that passes through many values therefore sends only the value current at
    /// release.
    /// </summary>
    private bool _brightnessCommitPending;
    private bool _temperatureCommitPending;
    /// <summary>
    /// Set only by RunBusyAsync when useBusyFlag is true; CanScan, CanConnect, CanSaveAlias,
    /// CanUseControls and CanDisconnectAll all read it.
    /// </summary>
    private bool _isBusy;
    private bool _isCheckingForUpdates;
    /// <summary>
    /// Chooses between the "apply" and "check" wordings of UpdateButtonLabel. It is set when a
    /// downloaded update awaits a restart and cleared on a fresh check or an error.
    /// </summary>
    private bool _updatePendingRestart;
    /// <summary>
    /// Stays true until HandleLoaded's initialization has run, successful or not. While it is true,
    /// the slider and effect handlers ignore the values HandleLoaded copies in from State, so those
    /// values are not written back or sent.
    /// </summary>
    private bool _isInitializing = true;
    private bool _effectSpeedCommitPending;
    private bool _grayscaleCommitPending;
    private string _aliasEditorText = string.Empty;
    private BleScanResult? _selectedDevice;

    public string VersionDisplay { get; } = "v" + GetApplicationVersion();

    /// <summary>
    /// State and the collections are created before the controller and the DataContext assignment,
    /// so the controller and all bindings see the same instances. Device work is deferred to the
    /// Loaded event.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        TrySetWindowIcon();
        State = new ControllerState();
        Effects = ElkBledomProtocol.CreateEffectOptions();
        ColorPresets = CreateColorPresets();
        Devices = new ObservableCollection<BleScanResult>();
        ConnectedDevices = new ObservableCollection<ConnectedDeviceViewModel>();
        // Keeps CanConnect and CanDisconnectAll in step with the connected list; OnClosed removes
        // this subscription.
        ConnectedDevices.CollectionChanged += HandleConnectedDevicesCollectionChanged;
        _controller = new MultiDeviceController(new SettingsStore(), State);
        State.PropertyChanged += HandleStateChanged;
        DataContext = this;
        Loaded += HandleLoaded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ControllerState State { get; }

    public ObservableCollection<BleScanResult> Devices { get; }

    public ObservableCollection<ConnectedDeviceViewModel> ConnectedDevices { get; }

    public IReadOnlyList<EffectOption> Effects { get; }

    public IReadOnlyList<ColorPreset> ColorPresets { get; }

    public string UpdateStatusText
    {
        get => _updateStatusText;
        private set => SetProperty(ref _updateStatusText, value);
    }

    /// <summary>
    /// False while CheckForUpdatesAsync runs, which also blocks a second concurrent check.
    /// </summary>
    public bool CanCheckForUpdates => !_isCheckingForUpdates;

    /// <summary>
    /// The checking label takes priority; otherwise a pending restart switches the label to the
    /// apply wording.
    /// </summary>
    public string UpdateButtonLabel => _isCheckingForUpdates
        ? "Kontrol ediliyor..."
        : _updatePendingRestart
            ? "Güncellemeyi uygula"
            : "Güncellemeleri kontrol et";

    /// <summary>
    /// SetProperty returns false for the same reference, so reselecting the current device leaves
    /// any unsaved alias text in the editor. A new selection copies its alias into the editor, and
    /// null clears it.
    /// </summary>
    public BleScanResult? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!SetProperty(ref _selectedDevice, value))
            {
                return;
            }

            AliasEditorText = value?.Alias ?? string.Empty;
            NotifySelectedDeviceChanged();
        }
    }

    public string AliasEditorText
    {
        get => _aliasEditorText;
        set => SetProperty(ref _aliasEditorText, value);
    }

    public bool CanScan => !_isBusy;

    /// <summary>
    /// Compares Bluetooth addresses without regard to case, so "AA:BB" and "aa:bb" count as the
    /// same device. It is false when the selection is already connected.
    /// </summary>
    public bool CanConnect
        => !_isBusy
           && SelectedDevice is not null
           && ConnectedDevices.All(device => !string.Equals(device.BluetoothAddress, SelectedDevice.BluetoothAddress, StringComparison.OrdinalIgnoreCase));

    public bool CanSaveAlias => !_isBusy && SelectedDevice is not null;

    /// <summary>
    /// ControlTargetCount comes from State; HandleStateChanged re-raises this property whenever
    /// that count changes.
    /// </summary>
    public bool CanUseControls => !_isBusy && State.ControlTargetCount > 0;

    /// <summary>
    /// Brightness is disabled in Grayscale mode, even with connected targets.
    /// </summary>
    public bool CanUseBrightnessControl => CanUseControls && State.CurrentMode != LightingMode.Grayscale;

    public bool CanDisconnectAll => !_isBusy && ConnectedDevices.Count > 0;

    public bool CanShowEffectControls => State.CurrentMode == LightingMode.Effect;

    /// <summary>
    /// True only in Effect mode when the selected effect id matches an option whose SupportsSpeed
    /// is set. An id with no matching option gives false.
    /// </summary>
    public bool CanShowEffectSpeed => CanShowEffectControls && Effects.Any(item => item.PatternId == State.SelectedEffectId && item.SupportsSpeed);

    public bool CanShowGrayscaleControls => State.CurrentMode == LightingMode.Grayscale;

    public bool CanShowTemperatureControls => State.CurrentMode == LightingMode.Temperature;

    /// <summary>
    /// Both captions read _controller.LastKnownDevice, which raises no notification.
    /// NotifyLastKnownDeviceChanged must therefore follow initialization, connecting and saving an
    /// alias.
    /// </summary>
    public string LastKnownDeviceCaption => _controller.LastKnownDevice is null
        ? "Henüz cihaz hafızası yok."
        : $"{_controller.LastKnownDevice.LocalAlias} ({_controller.LastKnownDevice.BluetoothAddress})";

    public string LastKnownDeviceCaptionDisplay => _controller.LastKnownDevice is null
        ? "Henüz kayıtlı cihaz yok."
        : $"Son kayıt: {_controller.LastKnownDevice.LocalAlias} ({_controller.LastKnownDevice.BluetoothAddress})";

    public string SelectedDeviceSummary => SelectedDevice is null
        ? "Seçim yapılmadı."
        : $"{SelectedDevice.DisplayName} - {SelectedDevice.BluetoothAddress}";

    public string SelectedDeviceSummaryDisplay => SelectedDevice is null
        ? "Bir cihaz seç."
        : $"{SelectedDevice.DisplayName} - {SelectedDevice.BluetoothAddress}";

    /// <summary>
    /// Both handlers are detached before the controller is disposed, so state changes made during
    /// disposal no longer raise window notifications.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        State.PropertyChanged -= HandleStateChanged;
        ConnectedDevices.CollectionChanged -= HandleConnectedDevicesCollectionChanged;
        await _controller.DisposeAsync();
        base.OnClosed(e);
    }

    /// <summary>
    /// Initialization takes the busy flag, which defaults to true, and marks the connection faulted
    /// on error. Slider and combo values are copied from the loaded State while _isInitializing is
    /// still true, so their Changed handlers return early. The update check is fire-and-forget, and
    /// CheckForUpdatesAsync catches its own exceptions.
    /// </summary>
    private async void HandleLoaded(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            await _controller.InitializeAsync();
            EffectsComboBox.SelectedValue = State.SelectedEffectId;
            BrightnessSlider.Value = State.Brightness;
            EffectSpeedSlider.Value = State.EffectSpeed;
            GrayscaleSlider.Value = State.GrayscaleLevel;
            TemperatureSlider.Value = State.TemperatureLevel;
            NotifyLastKnownDeviceChanged();
        }, treatErrorAsFault: true);

        _isInitializing = false;
        _ = CheckForUpdatesAsync(isManualCheck: false);
    }

    private async void ScanClicked(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            // The scan runs for ten seconds. The list is replaced only after the scan returns, so
            // a failed scan keeps the previous results.
            var discoveredDevices = await _controller.ScanForDevicesAsync(TimeSpan.FromSeconds(10));
            Devices.Clear();
            foreach (var device in discoveredDevices)
            {
                Devices.Add(device);
            }

            // Prefers the device flagged as last connected, then the first result. An empty scan
            // sets the selection to null, which also clears the alias editor.
            SelectedDevice = Devices.FirstOrDefault(device => device.IsLastConnected) ?? Devices.FirstOrDefault();
        }, useBusyFlag: true);
    }

    private async void ConnectClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var connected = await _controller.ConnectAsync(SelectedDevice);
            // The returned view model is added only if no connected entry has the same address
            // (ignoring case), so reconnecting a device leaves a single row.
            if (ConnectedDevices.All(device => !string.Equals(
                    device.BluetoothAddress,
                    connected.BluetoothAddress,
                    StringComparison.OrdinalIgnoreCase)))
            {
                ConnectedDevices.Add(connected);
            }

            // Sets the flag on the scan result, which ScanClicked uses to preselect this device
            // after the next scan.
            SelectedDevice.IsLastConnected = true;
            NotifyLastKnownDeviceChanged();
        }, treatErrorAsFault: true);
    }

    private async void SaveAliasClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _controller.SetAliasAsync(SelectedDevice, AliasEditorText);
            // The alias change may alter the selected device's DisplayName and the stored
            // last-known caption, so both sets of dependent properties are refreshed.
            NotifySelectedDeviceChanged();
            NotifyLastKnownDeviceChanged();
        });
    }

    private async void DisconnectConnectedClicked(object sender, RoutedEventArgs e)
    {
        // Each disconnect button carries its ConnectedDeviceViewModel in Tag; any other sender or
        // Tag is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: ConnectedDeviceViewModel device })
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _controller.DisconnectAsync(device.BluetoothAddress);
            // The row is removed only after DisconnectAsync returns. If it throws, RunBusyAsync
            // records the message and the row stays.
            ConnectedDevices.Remove(device);
        });
    }

    private async void DisconnectAllClicked(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            await _controller.DisconnectAllAsync();
            ConnectedDevices.Clear();
        });
    }

    private async void PowerClicked(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            // Control commands use useBusyFlag: false, so they neither wait for nor block scan and
            // connect operations. A failure marks the connection Faulted.
            await _controller.ApplyPowerAsync(!State.IsPoweredOn);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void SelectColorClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls)
        {
            return;
        }

        // Only R, G and B cross between the state's and the dialog's colours. Alpha is dropped, and
        // the result is rebuilt opaque with FromArgb(r, g, b).
        using var colorDialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(State.SelectedColor.R, State.SelectedColor.G, State.SelectedColor.B)
        };

        // Cancelling the dialog sends nothing and leaves State untouched.
        if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var color = System.Drawing.Color.FromArgb(colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);

        await RunBusyAsync(async () =>
        {
            await _controller.QueueColorAsync(color);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void PresetColorClicked(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their hex string in Tag; a non-string Tag is ignored.
        if (!CanUseControls || sender is not System.Windows.Controls.Button { Tag: string hex })
        {
            return;
        }

        var color = ParseHexColor(hex);

        await RunBusyAsync(async () =>
        {
            await _controller.QueueColorAsync(color);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private void BrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing)
        {
            return;
        }

        // Rounds before the byte cast, so a slider value of 127.6 becomes 128.
        State.Brightness = (byte)Math.Round(e.NewValue);
        // Marks a commit only when brightness may be sent, so dragging in Grayscale mode updates
        // State without queueing a send.
        _brightnessCommitPending = CanUseBrightnessControl;
    }

    /// <summary>
    /// Mouse up and lost capture can both fire after one drag. The first commit clears the pending
    /// flag, so the value is sent once.
    /// </summary>
    private async void BrightnessCommitMouseUp(object sender, MouseButtonEventArgs e)
    {
        await CommitBrightnessIfPendingAsync();
    }

    private async void BrightnessCommitLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        await CommitBrightnessIfPendingAsync();
    }

    private async void BrightnessCommitKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        await CommitBrightnessIfPendingAsync();
    }

    private async void EffectChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedValue must be a byte pattern id. Any other value, such as null during rebinding,
        // is ignored.
        if (_isInitializing || EffectsComboBox.SelectedValue is not byte patternId)
        {
            return;
        }

        if (!CanUseControls)
        {
            return;
        }

        // State is updated before sending, so the selection is kept even if ApplyEffectAsync
        // fails.
        State.SelectedEffectId = patternId;
        await RunBusyAsync(async () =>
        {
            await _controller.ApplyEffectAsync(patternId);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void SwitchRgbModeClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // RGB mode is entered by re-sending the current colour from State.
            await _controller.QueueColorAsync(State.SelectedColor);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void SwitchEffectModeClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Effect mode is entered by re-applying the effect id already held in State.
            await _controller.ApplyEffectAsync(State.SelectedEffectId);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void SwitchGrayscaleModeClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _controller.ApplyGrayscaleModeAsync();
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void SwitchTemperatureModeClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _controller.ApplyTemperatureModeAsync();
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private void EffectSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing)
        {
            return;
        }

        State.EffectSpeed = (byte)Math.Round(e.NewValue);
        // A pending commit needs both connected targets and a speed-capable effect in Effect mode.
        _effectSpeedCommitPending = CanUseControls && CanShowEffectSpeed;
    }

    private async void EffectSpeedCommitMouseUp(object sender, MouseButtonEventArgs e)
    {
        await CommitEffectSpeedIfPendingAsync();
    }

    private async void EffectSpeedCommitLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        await CommitEffectSpeedIfPendingAsync();
    }

    private async void EffectSpeedCommitKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        await CommitEffectSpeedIfPendingAsync();
    }
    private void GrayscaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing)
        {
            return;
        }

        State.GrayscaleLevel = (byte)Math.Round(e.NewValue);
        // Pending only while in Grayscale mode with targets, matching the check
        // CommitGrayscaleIfPendingAsync repeats.
        _grayscaleCommitPending = CanUseControls && CanShowGrayscaleControls;
    }

    private async void GrayscaleCommitMouseUp(object sender, MouseButtonEventArgs e)
    {
        await CommitGrayscaleIfPendingAsync();
    }

    private async void GrayscaleCommitLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        await CommitGrayscaleIfPendingAsync();
    }

    private async void GrayscaleCommitKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        await CommitGrayscaleIfPendingAsync();
    }

    private void TemperatureChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing)
        {
            return;
        }

        State.TemperatureLevel = (byte)Math.Round(e.NewValue);
        // Pending only while in Temperature mode with targets, matching the check
        // CommitTemperatureIfPendingAsync repeats.
        _temperatureCommitPending = CanUseControls && CanShowTemperatureControls;
    }

    private async void TemperatureCommitMouseUp(object sender, MouseButtonEventArgs e)
    {
        await CommitTemperatureIfPendingAsync();
    }

    private async void TemperatureCommitLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        await CommitTemperatureIfPendingAsync();
    }

    private async void TemperatureCommitKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        await CommitTemperatureIfPendingAsync();
    }

    /// <summary>
    /// Tag must parse as a byte, so "128" gives 128, while "300" or a missing Tag returns without
    /// action. Setting the slider raises TemperatureChanged, which can set the pending flag, and
    /// the next line clears it again. This stops a later slider event from sending the same level a
    /// second time.
    /// </summary>
    private async void TemperaturePresetClicked(object sender, RoutedEventArgs e)
    {
        if (!CanUseControls ||
            sender is not System.Windows.Controls.Button button ||
            !byte.TryParse(button.Tag?.ToString(), out var level))
        {
            return;
        }

        State.TemperatureLevel = level;
        TemperatureSlider.Value = level;
        _temperatureCommitPending = false;

        await RunBusyAsync(async () =>
        {
            await _controller.ApplyTemperatureLevelAsync(level);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    private async void CheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(isManualCheck: true);
    }

    /// <summary>
    /// When useBusyFlag is set and another busy operation is running, the action is dropped, not
    /// queued. Exceptions never reach the caller: the message goes to State.StatusText, and
    /// treatErrorAsFault also sets ConnectionStatus to Faulted. The finally block clears the flag
    /// on success and on failure.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action, bool useBusyFlag = true, bool treatErrorAsFault = false)
    {
        if (useBusyFlag && _isBusy)
        {
            return;
        }

        try
        {
            if (useBusyFlag)
            {
                _isBusy = true;
                NotifyBusyDependentProperties();
            }

            await action();
        }
        catch (Exception ex)
        {
            if (treatErrorAsFault)
            {
                State.ConnectionStatus = DeviceConnectionStatus.Faulted;
            }

            State.StatusText = ex.Message;
        }
        finally
        {
            if (useBusyFlag)
            {
                _isBusy = false;
                NotifyBusyDependentProperties();
            }
        }
    }

    private void HandleStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so each branch treats it as
        // a match.
        if (string.IsNullOrWhiteSpace(e.PropertyName) || string.Equals(e.PropertyName, "ControlTargetCount", StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(CanUseControls));
        }

        if (string.IsNullOrWhiteSpace(e.PropertyName) ||
            string.Equals(e.PropertyName, "SelectedEffectId", StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, "CurrentMode", StringComparison.Ordinal))
        {
            // Pending commits are cancelled when their control is hidden by a mode or effect
            // change, so a later key or mouse event cannot send a value for a mode that is no
            // longer active.
            if (!CanShowEffectSpeed)
            {
                _effectSpeedCommitPending = false;
            }

            if (!CanShowGrayscaleControls)
            {
                _grayscaleCommitPending = false;
            }

            if (!CanShowTemperatureControls)
            {
                _temperatureCommitPending = false;
            }

            OnPropertyChanged(nameof(CanUseBrightnessControl));
            OnPropertyChanged(nameof(CanShowEffectControls));
            OnPropertyChanged(nameof(CanShowEffectSpeed));
            OnPropertyChanged(nameof(CanShowGrayscaleControls));
            OnPropertyChanged(nameof(CanShowTemperatureControls));
        }
    }

    private void HandleConnectedDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnectAll));
    }

    /// <summary>
    /// Lists every property that reads _isBusy, and is raised both when the flag is set and when it
    /// is cleared.
    /// </summary>
    private void NotifyBusyDependentProperties()
    {
        OnPropertyChanged(nameof(CanScan));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanSaveAlias));
        OnPropertyChanged(nameof(CanUseControls));
        OnPropertyChanged(nameof(CanUseBrightnessControl));
        OnPropertyChanged(nameof(CanDisconnectAll));
    }

    private void NotifySelectedDeviceChanged()
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanSaveAlias));
        OnPropertyChanged(nameof(SelectedDeviceSummary));
        OnPropertyChanged(nameof(SelectedDeviceSummaryDisplay));
    }

    private void NotifyLastKnownDeviceChanged()
    {
        OnPropertyChanged(nameof(LastKnownDeviceCaption));
        OnPropertyChanged(nameof(LastKnownDeviceCaptionDisplay));
    }

    /// <summary>
    /// The flag is cleared before awaiting, so triggers that arrive during the send do not repeat
    /// it. The value sent is State.Brightness at commit time, which is the slider's latest value.
    /// </summary>
    private async Task CommitBrightnessIfPendingAsync()
    {
        if (!_brightnessCommitPending || _isInitializing || !CanUseBrightnessControl)
        {
            return;
        }

        _brightnessCommitPending = false;
        await RunBusyAsync(async () =>
        {
            await _controller.QueueBrightnessAsync(State.Brightness);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    /// <summary>
    /// Repeats the Can* checks because the mode or effect may have changed since the slider marked
    /// the value pending.
    /// </summary>
    private async Task CommitEffectSpeedIfPendingAsync()
    {
        if (!_effectSpeedCommitPending || _isInitializing || !CanUseControls || !CanShowEffectSpeed)
        {
            return;
        }

        _effectSpeedCommitPending = false;
        await RunBusyAsync(async () =>
        {
            await _controller.ApplyEffectSpeedAsync(State.EffectSpeed);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    /// <summary>
    /// Same pattern as the brightness commit: clear the flag first, then send State.GrayscaleLevel
    /// as it stands now.
    /// </summary>
    private async Task CommitGrayscaleIfPendingAsync()
    {
        if (!_grayscaleCommitPending || _isInitializing || !CanUseControls || !CanShowGrayscaleControls)
        {
            return;
        }

        _grayscaleCommitPending = false;
        await RunBusyAsync(async () =>
        {
            await _controller.ApplyGrayscaleLevelAsync(State.GrayscaleLevel);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    /// <summary>
    /// Also used after a drag; presets bypass it by calling ApplyTemperatureLevelAsync directly.
    /// </summary>
    private async Task CommitTemperatureIfPendingAsync()
    {
        if (!_temperatureCommitPending || _isInitializing || !CanUseControls || !CanShowTemperatureControls)
        {
            return;
        }

        _temperatureCommitPending = false;
        await RunBusyAsync(async () =>
        {
            await _controller.ApplyTemperatureLevelAsync(State.TemperatureLevel);
        }, useBusyFlag: false, treatErrorAsFault: true);
    }

    /// <summary>
    /// Each hex string is in #RRGGBB form, the form ParseHexColor converts into red, green and blue
    /// bytes.
    /// </summary>
    private static IReadOnlyList<ColorPreset> CreateColorPresets()
    {
        return new List<ColorPreset>
        {
            new("Kırmızı", "#FF0000"),
            new("Turuncu", "#FF9500"),
            new("Amber", "#FFCC00"),
            new("Sarı", "#FFD60A"),
            new("Lime", "#A8E10C"),
            new("Yeşil", "#34C759"),
            new("Turkuaz", "#30D5C8"),
            new("Camgöbeği", "#32ADE6"),
            new("Mavi", "#007AFF"),
            new("Mor", "#5856D6"),
            new("Macenta", "#FF00FF"),
            new("Pembe", "#FF2D55"),
            new("Buz mavisi", "#ADD8E6"),
            new("Sıcak beyaz", "#FDF4E3")
        };
    }

    /// <summary>
    /// Removes leading '#' characters and needs exactly six hex digits, so "#FF9500" gives 255,
    /// 149, 0. Any other length returns a fixed fallback colour, and non-hex characters make
    /// Convert.ToByte throw.
    /// </summary>
    private static System.Drawing.Color ParseHexColor(string hex)
    {
        var normalized = hex.TrimStart('#');
        if (normalized.Length != 6)
        {
            return System.Drawing.Color.FromArgb(0xFF, 0x6A, 0x4E);
        }

        return System.Drawing.Color.FromArgb(
            Convert.ToByte(normalized[..2], 16),
            Convert.ToByte(normalized[2..4], 16),
            Convert.ToByte(normalized[4..], 16));
    }

    /// <summary>
    /// UseShellExecute hands the URI to the shell's default handler. Marking the event handled
    /// stops the hyperlink from navigating inside the window.
    /// </summary>
    private void FooterLinkClicked(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });
        e.Handled = true;
    }

    /// <summary>
    /// The icon is loaded as a pack resource from the application assembly.
    /// </summary>
    private void TrySetWindowIcon()
    {
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/AppIcon.ico", UriKind.Absolute));
        }
        catch
        {
            // Ignore icon loading problems and keep the default window icon.
        }
    }

    /// <summary>
    /// Returns at once if a check is already running. An install not made by Velopack only reports
    /// status. An update already downloaded is offered for applying; otherwise the feed is queried
    /// and the user is asked before downloading. Applying calls WaitExitThenApplyUpdates, which
    /// applies the update after this process exits, then closes the window. Message boxes for "no
    /// update" and errors appear only for manual checks, but found or pending updates prompt the
    /// user in both cases.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool isManualCheck)
    {
        if (_isCheckingForUpdates)
        {
            return;
        }

        try
        {
            _isCheckingForUpdates = true;
            NotifyUpdateProperties();
            // A new UpdateManager is built for each check, so no update state is kept between
            // calls.
            var manager = new UpdateManager(new GiteaSource(GiteaRepoUrl, null, false));

            // IsInstalled is false when the app runs outside a Velopack installation, for example
            // straight from build output.
            if (!manager.IsInstalled)
            {
                _updatePendingRestart = false;
                UpdateStatusText = "Kurulu Velopack sürümü algılanmadı.";
                NotifyUpdateProperties();

                if (isManualCheck)
                {
                    System.Windows.MessageBox.Show(this,
                        "Güncelleme denetimi sadece Setup.exe ile kurulan sürümlerde kullanılabilir.",
                        "Güncelleme",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                return;
            }

            // Non-null when an earlier download is staged and waiting to be applied, in which case
            // the feed is not queried again.
            var pendingVersion = manager.UpdatePendingRestart;
            if (pendingVersion is not null)
            {
                _updatePendingRestart = true;
                UpdateStatusText = "İndirilen güncelleme uygulanmayı bekliyor.";
                NotifyUpdateProperties();

                if (System.Windows.MessageBox.Show(this,
                        "İndirilen bir güncelleme hazır. Uygulayıp uygulamayı yeniden başlatmak ister misin?",
                        "Güncelleme hazır",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    UpdateStatusText = "Güncelleme uygulanıyor...";
                    manager.WaitExitThenApplyUpdates(pendingVersion);
                    Close();
                }

                return;
            }

            _updatePendingRestart = false;
            UpdateStatusText = isManualCheck
                ? "Güncellemeler kontrol ediliyor..."
                : "Başlangıç güncelleme kontrolü yapılıyor...";
            NotifyUpdateProperties();

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                UpdateStatusText = "Güncel sürüm kullanılıyor.";
                if (isManualCheck)
                {
                    System.Windows.MessageBox.Show(this,
                        "Yeni bir sürüm bulunamadı.",
                        "Güncelleme",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                return;
            }

            var targetVersion = update.TargetFullRelease.Version.ToString();
            UpdateStatusText = $"Yeni sürüm hazır: v{targetVersion}";

            var shouldApply = System.Windows.MessageBox.Show(this,
                    $"v{targetVersion} bulundu. Şimdi indirip uygulamak ister misin?",
                    "Güncelleme bulundu",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

            if (!shouldApply)
            {
                return;
            }

            UpdateStatusText = $"v{targetVersion} indiriliyor...";
            // The progress callback updates the status through Dispatcher.Invoke, which runs the
            // change on the window's UI thread.
            await manager.DownloadUpdatesAsync(update, progress =>
            {
                Dispatcher.Invoke(() => UpdateStatusText = $"v{targetVersion} indiriliyor... %{progress}");
            });

            _updatePendingRestart = true;
            UpdateStatusText = "Güncelleme uygulanıyor...";
            NotifyUpdateProperties();
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease);
            Close();
        }
        catch (Exception ex)
        {
            // Errors reset the restart flag, so the button label falls back to the check wording.
            _updatePendingRestart = false;
            UpdateStatusText = $"Güncelleme hatası: {ex.Message}";
            NotifyUpdateProperties();

            if (isManualCheck)
            {
                System.Windows.MessageBox.Show(this,
                    ex.Message,
                    "Güncelleme hatası",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        finally
        {
            // Runs after every path, including the early returns, so the button is always
            // re-enabled.
            _isCheckingForUpdates = false;
            NotifyUpdateProperties();
        }
    }

    private void NotifyUpdateProperties()
    {
        OnPropertyChanged(nameof(CanCheckForUpdates));
        OnPropertyChanged(nameof(UpdateButtonLabel));
    }

    private static string GetApplicationVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Returns false and raises nothing when the value is equal under the default comparer, so
    /// callers such as the SelectedDevice setter can skip their side effects.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

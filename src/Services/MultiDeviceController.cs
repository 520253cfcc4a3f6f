/*
 * Loads saved settings into ControllerState, scans through one reused transport and opens a
 * separate transport per strip, matching strips by address without regard to case. Each lighting
 * job builds a packet with ElkBledomProtocol and writes it to the targets in connect order under
 * one lock. Only after every write succeeds does it update the state and the settings object and
 * rewrite the settings file. InitializeAsync has to run before the other calls, because until then
 * _settings holds fresh defaults that any save would write over the stored file.
 */
using System.Drawing;
using RgbLedStripController.Core;

namespace RgbLedStripController.Services;

/// <summary>
/// Runs every job of the window against all connected strips at once: one transport per strip,
/// plus one kept for scanning.
/// </summary>
public sealed class MultiDeviceController : IAsyncDisposable
{
    private readonly SettingsStore _settingsStore;
    private readonly ControllerState _state;
    /// <summary>
    /// Called once per new connection and once for the scan transport; the two-argument constructor
    /// supplies BleDeviceService.
    /// </summary>
    private readonly Func<IBleTransport> _createTransport;
    /// <summary>
    /// One entry per connected strip in connect order, which is also the write order; ConnectAsync
    /// returns the existing row for a known address, so an address appears once.
    /// </summary>
    private readonly List<ControlTarget> _targets = [];
    // Serialises writes so commands reach the strips one at a time, in the order they were queued.
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Replaced by InitializeAsync; later changes are made in place and saved whole.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Created on the first scan and kept until DisposeAsync; it is only used for scanning and
    /// never appears in _targets.
    /// </summary>
    private IBleTransport? _scanTransport;

    public MultiDeviceController(SettingsStore settingsStore, ControllerState state)
        : this(settingsStore, state, () => new BleDeviceService())
    {
    }

    public MultiDeviceController(SettingsStore settingsStore, ControllerState state, Func<IBleTransport> createTransport)
    {
        _settingsStore = settingsStore;
        _state = state;
        _createTransport = createTransport;
    }

    public KnownDevice? LastKnownDevice => _settings.LastKnownDevice;

    public async Task InitializeAsync()
    {
        _settings = await _settingsStore.LoadAsync();
        _state.Brightness = _settings.Brightness;
        _state.EffectSpeed = _settings.EffectSpeed;
        _state.GrayscaleLevel = _settings.GrayscaleLevel;
        _state.TemperatureLevel = _settings.TemperatureLevel;
        _state.SelectedEffectId = _settings.EffectId;
        // FromHtml parses the saved colour text, e.g. the default "#FF6A4E" gives R=255, G=106,
        // B=78.
        _state.SelectedColor = ColorTranslator.FromHtml(_settings.Color);
        _state.CurrentMode = _settings.Mode;
    }

    public async Task<IReadOnlyList<BleScanResult>> ScanForDevicesAsync(TimeSpan duration)
    {
        // The scan transport is made once and reused for every later scan.
        _scanTransport ??= _createTransport();
        _state.StatusText = "Cihazlar aranıyor...";
        var results = await _scanTransport.ScanAsync(duration);
        foreach (var result in results)
        {
            // Aliases are stored under the upper-cased address, so a result in any letter case
            // finds its alias.
            result.Alias = _settings.Aliases.GetValueOrDefault(AliasKey(result.BluetoothAddress), string.Empty);
            result.IsLastConnected = IsLastKnownDevice(result.BluetoothAddress);
        }

        _state.StatusText = $"{results.Count} cihaz bulundu.";
        return results;
    }

    public async Task<ConnectedDeviceViewModel> ConnectAsync(BleScanResult device)
    {
        // An address already connected, in any letter case, is not opened again: its transport
        // runs DiscoverAsync and the existing row comes back, with no new transport, row or
        // settings save.
        var existing = FindTarget(device.BluetoothAddress);
        if (existing is not null)
        {
            await existing.Transport.DiscoverAsync();
            return existing.Row;
        }

        // Uses the current DisplayName, so an alias set before connecting shows at once.
        var row = new ConnectedDeviceViewModel(device.BluetoothAddress, device.DisplayName);
        // Forwards each status to this row and to the shared state; keeping the delegate lets the
        // failure path and ReleaseAsync unsubscribe it.
        EventHandler<DeviceConnectionStatus> statusHandler = (_, status) =>
        {
            row.ConnectionStatus = status;
            _state.ConnectionStatus = status;
        };
        var transport = _createTransport();
        // Subscribed before ConnectAsync so the statuses raised during the connect reach the row.
        transport.ConnectionStatusChanged += statusHandler;
        try
        {
            await transport.ConnectAsync(device);
        }
        catch
        {
            // On a failed connect the transport is unsubscribed and disposed, nothing is added or
            // saved, and the exception still reaches the caller.
            transport.ConnectionStatusChanged -= statusHandler;
            await transport.DisposeAsync();
            throw;
        }

        // Added only after a successful connect, so writes never go to a transport that failed to
        // open.
        _targets.Add(new ControlTarget(transport, row, statusHandler));
        _state.ControlTargetCount = _targets.Count;
        // Every new connection becomes the last-known device, so with several strips the most
        // recent one wins; LocalAlias takes the display name at this moment.
        _settings.LastKnownDevice = new KnownDevice
        {
            BluetoothAddress = device.BluetoothAddress,
            AddressValue = device.AddressValue,
            Name = device.Name,
            LocalAlias = device.DisplayName
        };
        await _settingsStore.SaveAsync(_settings);
        _state.StatusText = $"{row.DisplayName} bağlandı.";
        return row;
    }

    public async Task SetAliasAsync(BleScanResult device, string alias)
    {
        // Surrounding whitespace is dropped, e.g. "  Mutfak  " is stored as "Mutfak"; an empty or
        // all-space alias removes the entry instead.
        var trimmed = alias.Trim();
        var key = AliasKey(device.BluetoothAddress);
        if (trimmed.Length == 0)
        {
            _settings.Aliases.Remove(key);
        }
        else
        {
            _settings.Aliases[key] = trimmed;
        }

        // Set first so DisplayName falls back to the scanned Name when the alias was cleared; the
        // row and last-device copies below take that value.
        device.Alias = trimmed;
        if (FindTarget(device.BluetoothAddress) is { } target)
        {
            target.Row.DisplayName = device.DisplayName;
        }

        if (IsLastKnownDevice(device.BluetoothAddress))
        {
            // The saved last device gets the same display name, so a restart shows it.
            _settings.LastKnownDevice!.LocalAlias = device.DisplayName;
        }

        await _settingsStore.SaveAsync(_settings);
        _state.StatusText = trimmed.Length == 0 ? "Takma ad silindi." : $"Takma ad kaydedildi: {trimmed}";
    }

    public async Task DisconnectAsync(string address)
    {
        // An address with no target returns at once, leaving StatusText unchanged.
        if (FindTarget(address) is not { } target)
        {
            return;
        }

        await ReleaseAsync(target);
        _state.StatusText = $"{target.Row.DisplayName} bağlantısı kesildi.";
    }

    public async Task DisconnectAllAsync()
    {
        // Iterates a copy because ReleaseAsync removes each target from _targets.
        foreach (var target in _targets.ToArray())
        {
            await ReleaseAsync(target);
        }

        _state.StatusText = "Tüm bağlantılar kesildi.";
    }

    public async Task ApplyPowerAsync(bool isOn)
    {
        await SendAsync(ElkBledomProtocol.CreatePowerCommand(isOn), isOn ? "Şeritler açıldı." : "Şeritler kapatıldı.", () =>
        {
            _state.IsPoweredOn = isOn;
        });
    }

    public async Task QueueColorAsync(Color color)
    {
        await SendAsync(ElkBledomProtocol.CreateColorCommand(color), $"Renk: #{color.R:X2}{color.G:X2}{color.B:X2}", () =>
        {
            _state.SelectedColor = color;
            _settings.Color = ColorTranslator.ToHtml(color);
            // A colour switches the mode back to Color even when an effect was running.
            SwitchMode(LightingMode.Color);
        });
    }

    public async Task QueueBrightnessAsync(byte level)
    {
        await SendAsync(ElkBledomProtocol.CreateBrightnessCommand(level), $"Parlaklık: %{level}", () =>
        {
            // Brightness and effect speed leave the current mode as it is.
            _state.Brightness = level;
            _settings.Brightness = level;
        });
    }

    public async Task ApplyEffectAsync(byte patternId)
    {
        await SendAsync(ElkBledomProtocol.CreateEffectCommand(patternId), $"Efekt: 0x{patternId:X2}", () =>
        {
            _state.SelectedEffectId = patternId;
            _settings.EffectId = patternId;
            SwitchMode(LightingMode.Effect);
        });
    }

    public async Task ApplyEffectSpeedAsync(byte speed)
    {
        await SendAsync(ElkBledomProtocol.CreateEffectSpeedCommand(speed), $"Efekt hızı: %{speed}", () =>
        {
            _state.EffectSpeed = speed;
            _settings.EffectSpeed = speed;
        });
    }

    public Task ApplyGrayscaleModeAsync()
    {
        // Resends the level already held, which switches the strips to grayscale without changing
        // the level.
        return ApplyGrayscaleLevelAsync(_state.GrayscaleLevel);
    }

    public async Task ApplyGrayscaleLevelAsync(byte level)
    {
        await SendAsync(ElkBledomProtocol.CreateGrayscaleCommand(level), $"Gri ton: %{level}", () =>
        {
            _state.GrayscaleLevel = level;
            _settings.GrayscaleLevel = level;
            SwitchMode(LightingMode.Grayscale);
        });
    }

    public Task ApplyTemperatureModeAsync()
    {
        // Resends the held temperature level to switch mode without changing the level.
        return ApplyTemperatureLevelAsync(_state.TemperatureLevel);
    }

    public async Task ApplyTemperatureLevelAsync(byte level)
    {
        await SendAsync(ElkBledomProtocol.CreateTemperatureCommand(level), $"Renk sıcaklığı: %{level}", () =>
        {
            _state.TemperatureLevel = level;
            _settings.TemperatureLevel = level;
            SwitchMode(LightingMode.Temperature);
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Releases every strip first, which also overwrites StatusText, then disposes the scan
        // transport.
        await DisconnectAllAsync();
        if (_scanTransport is not null)
        {
            await _scanTransport.DisposeAsync();
            _scanTransport = null;
        }
    }

    /// <summary>
    /// Writes the command to every connected strip, then records what it changed. A failed write
    /// leaves State and the settings as they were.
    /// </summary>
    private async Task SendAsync(byte[] command, string statusText, Action applyChange)
    {
        // With no targets nothing is written, no state or setting changes and nothing is saved;
        // only the status text reports it.
        if (_targets.Count == 0)
        {
            _state.StatusText = "Bağlı şerit yok; komut gönderilmedi.";
            return;
        }

        // The lock makes one command finish on every strip before the next starts, so all strips
        // see commands in the same order.
        await _writeLock.WaitAsync();
        try
        {
            // A write that throws ends the loop: strips earlier in the list already have the
            // command, later ones do not, and the state change below is skipped.
            foreach (var target in _targets.ToArray())
            {
                await target.Transport.WriteAsync(command);
            }
        }
        finally
        {
            _writeLock.Release();
        }

        // Reached only when every write succeeded; state first, then status text, then the file.
        applyChange();
        _state.StatusText = statusText;
        await _settingsStore.SaveAsync(_settings);
    }

    private void SwitchMode(LightingMode mode)
    {
        _state.CurrentMode = mode;
        _settings.Mode = mode;
    }

    private async Task ReleaseAsync(ControlTarget target)
    {
        // Disconnects before unsubscribing so the Disconnected status still reaches this row; the
        // shared status it also sets is recomputed below.
        await target.Transport.DisconnectAsync();
        target.Transport.ConnectionStatusChanged -= target.StatusHandler;
        await target.Transport.DisposeAsync();
        _targets.Remove(target);
        _state.ControlTargetCount = _targets.Count;
        // E.g. dropping one of two live strips leaves Connected, because the other row still
        // reports Connected; with no Connected row left it becomes Disconnected.
        _state.ConnectionStatus = _targets.Any(item => item.Row.ConnectionStatus == DeviceConnectionStatus.Connected)
            ? DeviceConnectionStatus.Connected
            : DeviceConnectionStatus.Disconnected;
    }

    private ControlTarget? FindTarget(string address)
    {
        return _targets.FirstOrDefault(target => string.Equals(target.Row.BluetoothAddress, address, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsLastKnownDevice(string address)
    {
        return string.Equals(_settings.LastKnownDevice?.BluetoothAddress, address, StringComparison.OrdinalIgnoreCase);
    }

    private static string AliasKey(string address)
    {
        // Invariant upper-casing gives "aa:bb" and "AA:BB" the same alias key on any machine
        // culture.
        return address.ToUpperInvariant();
    }

    /// <summary>
    /// Keeps the status handler with its transport so ReleaseAsync can unsubscribe the same
    /// delegate.
    /// </summary>
    private sealed record ControlTarget(
        IBleTransport Transport,
        ConnectedDeviceViewModel Row,
        EventHandler<DeviceConnectionStatus> StatusHandler);
}

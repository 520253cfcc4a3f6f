/*
 * Scans for Bluetooth LE lamps, opens a connection to the chosen one and writes byte payloads to
 * it. ScanAsync runs an active advertisement pass and then a passive one into a shared dictionary
 * keyed by address. It adds matching devices that Windows already knows, keeps only addresses
 * whose formatted text starts with "BE:", and sorts the results. ConnectAsync and WriteAsync both
 * go through EnsureCharacteristicReadyAsync, which opens the device under a semaphore, finds the
 * service and caches its writable characteristics. A disconnect reported by the device, or a
 * failed write, empties that cache so the next call discovers it again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using RgbLedStripController.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace RgbLedStripController.Services;

public sealed class BleDeviceService : IBleTransport, IAsyncDisposable
{
    /// <summary>
    /// Serializes EnsureCharacteristicReadyAsync, so concurrent connect and write calls do not open
    /// the device or query GATT at the same time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Writable characteristics of the current service, with the one matching
    /// ElkBledomProtocol.CharacteristicUuid ordered first; emptied by ClearGatt.
    /// </summary>
    private readonly List<GattCharacteristic> _writeCharacteristics = [];
    private BleScanResult? _targetDevice;
    private BluetoothLEDevice? _device;
    private GattDeviceService? _service;
    /// <summary>
    /// The first entry of _writeCharacteristics, tried before the others by EnumerateWriteTargets.
    /// </summary>
    private GattCharacteristic? _preferredCharacteristic;
    /// <summary>
    /// Set by DisconnectAsync so HandleConnectionStatusChanged does not raise Disconnected a second
    /// time; cleared when connecting or when the device reports a non-disconnected status.
    /// </summary>
    private bool _isManualDisconnect;

    public event EventHandler<DeviceConnectionStatus>? ConnectionStatusChanged;

    public async Task<IReadOnlyList<BleScanResult>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        var captures = new ConcurrentDictionary<ulong, ScanCapture>();
        // Short scans run fully active, longer ones split 65/35: 3 s gives 3 s active and 0
        // passive, while 10 s gives 6.5 s active and 3.5 s passive.
        var activeDuration = duration <= TimeSpan.FromSeconds(4)
            ? duration
            : TimeSpan.FromMilliseconds(duration.TotalMilliseconds * 0.65);
        var passiveDuration = duration - activeDuration;

        // Both passes write into the same dictionary, so a device heard in both passes ends up as
        // one merged entry.
        await RunScanPassAsync(captures, BluetoothLEScanningMode.Active, activeDuration, cancellationToken);
        if (passiveDuration > TimeSpan.Zero)
        {
            await RunScanPassAsync(captures, BluetoothLEScanningMode.Passive, passiveDuration, cancellationToken);
        }

        // Adds known devices that may not be advertising right now; those carry short.MinValue as
        // their signal, so they sort after every advertising device with the same candidate flag.
        await MergeWindowsDeviceInventoryAsync(captures);

        // Known-name candidates come first, then the strongest RSSI; DeviceId and BluetoothAddress
        // both hold the same formatted address text.
        return captures.Values
            .Where(capture => IsSupportedAddress(capture.Address))
            .Select(capture => new BleScanResult
            {
                DeviceId = FormatAddress(capture.Address),
                Name = string.IsNullOrWhiteSpace(capture.Name) ? "İsimsiz BLE cihazı" : capture.Name,
                BluetoothAddress = FormatAddress(capture.Address),
                AddressValue = capture.Address,
                IsKnownCandidate = IsKnownCandidate(capture.Name),
                IsLastConnected = false,
                SignalStrength = capture.SignalStrength,
                Alias = string.Empty
            })
            .OrderByDescending(item => item.IsKnownCandidate)
            .ThenByDescending(item => item.SignalStrength)
            .ToArray();
    }

    public async Task ConnectAsync(BleScanResult device, CancellationToken cancellationToken = default)
    {
        // A different lamp releases the device and characteristics cached for the previous one,
        // so writes go to the lamp selected now.
        if (_targetDevice?.AddressValue != device.AddressValue)
        {
            // The target is kept here because it is overwritten on the next line anyway.
            ClearDevice(clearTarget: false);
        }

        _targetDevice = device;
        _isManualDisconnect = false;
        RaiseConnectionStatus(DeviceConnectionStatus.Connecting);
        // Failures propagate to the caller, and in that case no status after Connecting is raised.
        await EnsureCharacteristicReadyAsync(cancellationToken);
    }

    public async Task<bool> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation, is turned into false.
        try
        {
            await EnsureCharacteristicReadyAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        await EnsureCharacteristicReadyAsync(cancellationToken);
        // allowRetry permits one rediscovery and a second write round when a write fails.
        await WriteCoreAsync(payload, cancellationToken, allowRetry: true);
    }

    public Task DisconnectAsync()
    {
        _isManualDisconnect = true;
        // The target is cleared, so later writes throw until ConnectAsync selects a device again.
        ClearDevice(clearTarget: true);
        RaiseConnectionStatus(DeviceConnectionStatus.Disconnected);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _connectionLock.Dispose();
    }

    private async Task EnsureCharacteristicReadyAsync(CancellationToken cancellationToken)
    {
        // A cancelled wait throws here, before the try, so Release is never called for a lock that
        // was not taken.
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_targetDevice is null)
            {
                throw new InvalidOperationException("Target BLE device is not selected.");
            }

            if (_device is null)
            {
                await CreateDeviceAsync(cancellationToken);
            }

            if (_device is null)
            {
                throw new InvalidOperationException("BluetoothLEDevice could not be opened.");
            }

            // Once any writable characteristic is cached, the connection is treated as ready
            // without re-querying GATT; the cache is emptied by ClearGatt when the device reports
            // a disconnect or a write fails.
            if (_preferredCharacteristic is not null || _writeCharacteristics.Count > 0)
            {
                RaiseConnectionStatus(DeviceConnectionStatus.Connected);
                return;
            }

            // The device object can outlive its link after a disconnect cleared the cache;
            // CreateDeviceAsync disposes it and opens a new one.
            if (_device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                await CreateDeviceAsync(cancellationToken);
            }

            // Uncached makes Windows read the services from the device instead of from its stored
            // copy.
            var servicesResult = await _device.GetGattServicesForUuidAsync(
                ElkBledomProtocol.ServiceUuid,
                BluetoothCacheMode.Uncached);

            if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                throw new InvalidOperationException("fff0 service was not found.");
            }

            // Releases any previously held service before it is replaced.
            ClearGatt();
            _service = servicesResult.Services[0];

            var characteristicsResult = await _service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            if (characteristicsResult.Status != GattCommunicationStatus.Success || characteristicsResult.Characteristics.Count == 0)
            {
                throw new InvalidOperationException("No writable BLE characteristic was found.");
            }

            _writeCharacteristics.Clear();
            // Ordering by a bool puts the matching UUID first; the stable sort keeps the device's
            // order for the rest.
            _writeCharacteristics.AddRange(characteristicsResult.Characteristics
                .Where(IsWritableCharacteristic)
                .OrderByDescending(characteristic => characteristic.Uuid == ElkBledomProtocol.CharacteristicUuid));

            if (_writeCharacteristics.Count == 0)
            {
                throw new InvalidOperationException("No writable BLE characteristic was found.");
            }

            _preferredCharacteristic = _writeCharacteristics[0];

            RaiseConnectionStatus(DeviceConnectionStatus.Connected);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private async Task WriteCoreAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken, bool allowRetry)
    {
        // A disconnect event between the readiness check and this call can null the
        // characteristic, and then the write throws here.
        if (_preferredCharacteristic is null)
        {
            throw new InvalidOperationException("BLE characteristic is not ready.");
        }

        // The payload is copied into one buffer, which is reused for every target.
        var buffer = payload.ToArray().AsBuffer();
        foreach (var characteristic in EnumerateWriteTargets())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await characteristic.WriteValueAsync(buffer);
            if (result == GattCommunicationStatus.Success)
            {
                return;
            }

            // On the first failure the cache is rebuilt and every fresh characteristic is tried
            // once without retry. For example, if the old preferred characteristic fails, the new
            // preferred one fails and the second succeeds, the write returns normally.
            if (allowRetry)
            {
                ClearGatt();
                await EnsureCharacteristicReadyAsync(cancellationToken);
                await WriteCoreAsync(payload, cancellationToken, allowRetry: false);
                return;
            }
        }

        // Reached when every target failed with retry disabled.
        throw new InvalidOperationException("Bluetooth write operation returned an error on every writable characteristic.");
    }

    private async Task CreateDeviceAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_targetDevice is null)
        {
            throw new InvalidOperationException("Target BLE device is not selected.");
        }

        // Drops the previous device, its GATT objects and its event subscription, but keeps the
        // target.
        ClearDevice(clearTarget: false);

        // FromBluetoothAddressAsync yields null when no device can be opened for the address.
        _device = await BluetoothLEDevice.FromBluetoothAddressAsync(
            _targetDevice.AddressValue);

        if (_device is null)
        {
            throw new InvalidOperationException("Bluetooth device could not be opened.");
        }

        // This subscription is removed in ClearDevice before the device is disposed.
        _device.ConnectionStatusChanged += HandleConnectionStatusChanged;
    }

    /// <summary>
    /// Runs on the device's event thread, outside _connectionLock.
    /// </summary>
    private void HandleConnectionStatusChanged(BluetoothLEDevice sender, object? args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            ClearGatt();

            if (!_isManualDisconnect)
            {
                RaiseConnectionStatus(DeviceConnectionStatus.Disconnected);
            }
        }
        else
        {
            // A connect reported by the device itself ends the manual-disconnect state.
            _isManualDisconnect = false;
            RaiseConnectionStatus(DeviceConnectionStatus.Connected);
        }
    }

    private void ClearGatt()
    {
        _preferredCharacteristic = null;
        _writeCharacteristics.Clear();
        _service?.Dispose();
        _service = null;
    }

    private void ClearDevice(bool clearTarget)
    {
        ClearGatt();

        if (_device is not null)
        {
            // Unsubscribing first keeps events from the disposed device away from this instance.
            _device.ConnectionStatusChanged -= HandleConnectionStatusChanged;
            _device.Dispose();
            _device = null;
        }

        if (clearTarget)
        {
            _targetDevice = null;
        }
    }

    private void RaiseConnectionStatus(DeviceConnectionStatus status)
    {
        ConnectionStatusChanged?.Invoke(this, status);
    }

    private static bool IsKnownCandidate(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // A case-insensitive substring match: any name containing one of these markers counts.
        var upperName = name.ToUpperInvariant();
        return upperName.Contains("ELK-BLEDOM")
            || upperName.Contains("ELK-BLEDOB")
            || upperName.Contains("LOTUS")
            || upperName.Contains("DUOCO");
    }

    internal static bool IsSupportedAddress(ulong address)
    {
        return FormatAddress(address).StartsWith("BE:", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task RunScanPassAsync(
        ConcurrentDictionary<ulong, ScanCapture> captures,
        BluetoothLEScanningMode mode,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        // Each pass uses its own watcher, stopped in the finally below.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = mode,
            AllowExtendedAdvertisements = true
        };

        TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> receivedHandler =
            (_, args) =>
            {
                // The first sighting creates the entry; later ones keep the last non-empty name
                // and the newest signal strength.
                captures.AddOrUpdate(
                    args.BluetoothAddress,
                    _ => new ScanCapture(args.BluetoothAddress, args.Advertisement.LocalName, args.RawSignalStrengthInDBm),
                    (_, existing) => existing.Merge(args.Advertisement.LocalName, args.RawSignalStrengthInDBm));
            };

        watcher.Received += receivedHandler;
        watcher.Start();
        try
        {
            // On cancellation Task.Delay throws, and the finally still stops the watcher and
            // detaches the handler.
            await Task.Delay(duration, cancellationToken);
        }
        finally
        {
            watcher.Stop();
            watcher.Received -= receivedHandler;
        }
    }

    private static async Task MergeWindowsDeviceInventoryAsync(
        ConcurrentDictionary<ulong, ScanCapture> captures)
    {
        // Inventory errors are swallowed, so the scan still returns what the advertisement passes
        // found.
        try
        {
            string[] requestedProperties = ["System.Devices.Aep.DeviceAddress"];
            var devices = await DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelector(),
                requestedProperties);

            foreach (var device in devices)
            {
                // Only known-name devices with a parsable address that passes IsSupportedAddress
                // are added.
                if (!IsKnownCandidate(device.Name) ||
                    !device.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var rawAddress) ||
                    rawAddress is not string formattedAddress ||
                    !TryParseBluetoothAddress(formattedAddress, out var address) ||
                    !IsSupportedAddress(address))
                {
                    continue;
                }

                captures.AddOrUpdate(
                    address,
                    _ => new ScanCapture(address, device.Name, short.MinValue),
                    (_, existing) => existing.Merge(device.Name, short.MinValue));
            }
        }
        catch
        {
        }
    }

    private static bool IsWritableCharacteristic(GattCharacteristic characteristic)
    {
        return characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
               characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
    }

    /// <summary>
    /// Yields the preferred characteristic first, then the others, skipping it by reference so it
    /// is not written twice.
    /// </summary>
    private IEnumerable<GattCharacteristic> EnumerateWriteTargets()
    {
        if (_preferredCharacteristic is not null)
        {
            yield return _preferredCharacteristic;
        }

        // A snapshot, because a disconnect reported on the device's event thread clears the list.
        foreach (var characteristic in _writeCharacteristics.ToArray())
        {
            if (!ReferenceEquals(characteristic, _preferredCharacteristic))
            {
                yield return characteristic;
            }
        }
    }

    private static string FormatAddress(ulong address)
    {
        // On little-endian hardware the low six bytes are reversed into display order:
        // 0x0000BE1234567890 becomes "BE:12:34:56:78:90".
        var bytes = BitConverter.GetBytes(address).Take(6).Reverse().ToArray();
        return string.Join(":", bytes.Select(item => item.ToString("X2")));
    }

    private sealed record ScanCapture(ulong Address, string Name, short SignalStrength)
    {
        /// <summary>
        /// An empty name or a short.MinValue strength keeps the existing value instead of
        /// overwriting it.
        /// </summary>
        public ScanCapture Merge(string name, short signalStrength)
        {
            return this with
            {
                Name = string.IsNullOrWhiteSpace(name) ? Name : name,
                SignalStrength = signalStrength == short.MinValue ? SignalStrength : signalStrength
            };
        }
    }

    private static bool TryParseBluetoothAddress(string value, out ulong address)
    {
        address = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Separators are removed and the rest is read as hex: "BE:12:34:56:78:90" becomes
        // 0xBE1234567890; on failure, address stays 0.
        return ulong.TryParse(
            value.Replace(":", string.Empty).Replace("-", string.Empty).Trim(),
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out address);
    }
}

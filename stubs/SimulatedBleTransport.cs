// Stand-in for Windows' Bluetooth LE stack and the ELK-BLEDOM strips it reaches. BleDeviceService's
// WinRT calls only work on Windows, so the tests hand MultiDeviceController this transport instead.
// Every transport made by one SimulatedAirspace sees the same strips in range.
using System.Globalization;
using RgbLedStripController.Core;

namespace RgbLedStripController.Stubs;

public sealed class SimulatedStrip
{
    public SimulatedStrip(string bluetoothAddress, string name, short signalStrength)
    {
        BluetoothAddress = bluetoothAddress;
        AddressValue = ulong.Parse(bluetoothAddress.Replace(":", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        Name = name;
        SignalStrength = signalStrength;
    }

    public string BluetoothAddress { get; }

    public ulong AddressValue { get; }

    public string Name { get; }

    public short SignalStrength { get; }

    /// <summary>
    /// Every payload written to this strip, in arrival order.
    /// </summary>
    public List<byte[]> ReceivedPayloads { get; } = [];
}

public sealed class SimulatedAirspace
{
    private readonly List<SimulatedStrip> _inRange = [];
    private readonly List<SimulatedBleTransport> _transports = [];

    public int TransportsCreated => _transports.Count;

    public SimulatedStrip Add(string bluetoothAddress, string name, short signalStrength = -60)
    {
        var strip = new SimulatedStrip(bluetoothAddress, name, signalStrength);
        _inRange.Add(strip);
        return strip;
    }

    internal bool IsInRange(SimulatedStrip strip) => _inRange.Contains(strip);

    internal SimulatedStrip? Find(ulong addressValue) => _inRange.FirstOrDefault(strip => strip.AddressValue == addressValue);

    internal IReadOnlyList<SimulatedStrip> StripsInRange => _inRange.ToArray();

    /// <summary>
    /// The strip stops answering: every link to it drops, as a real disconnect would report.
    /// </summary>
    public void TakeOutOfRange(SimulatedStrip strip)
    {
        _inRange.Remove(strip);
        foreach (var transport in _transports.ToArray())
        {
            transport.DropIfLinkedTo(strip);
        }
    }

    public SimulatedBleTransport CreateTransport()
    {
        var transport = new SimulatedBleTransport(this);
        _transports.Add(transport);
        return transport;
    }
}

public sealed class SimulatedBleTransport : IBleTransport
{
    private readonly SimulatedAirspace _airspace;
    private SimulatedStrip? _linkedStrip;

    internal SimulatedBleTransport(SimulatedAirspace airspace)
    {
        _airspace = airspace;
    }

    public event EventHandler<DeviceConnectionStatus>? ConnectionStatusChanged;

    public Task<IReadOnlyList<BleScanResult>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<BleScanResult> results = _airspace.StripsInRange
            .Select(strip => new BleScanResult
            {
                DeviceId = strip.BluetoothAddress,
                Name = strip.Name,
                BluetoothAddress = strip.BluetoothAddress,
                AddressValue = strip.AddressValue,
                IsKnownCandidate = true,
                IsLastConnected = false,
                SignalStrength = strip.SignalStrength,
                Alias = string.Empty
            })
            .ToArray();
        return Task.FromResult(results);
    }

    public Task ConnectAsync(BleScanResult device, CancellationToken cancellationToken = default)
    {
        ConnectionStatusChanged?.Invoke(this, DeviceConnectionStatus.Connecting);
        _linkedStrip = _airspace.Find(device.AddressValue)
            ?? throw new InvalidOperationException("Bluetooth device could not be opened.");
        ConnectionStatusChanged?.Invoke(this, DeviceConnectionStatus.Connected);
        return Task.CompletedTask;
    }

    public Task<bool> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_linkedStrip is not null && _airspace.IsInRange(_linkedStrip));
    }

    public Task WriteAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        if (_linkedStrip is null)
        {
            throw new InvalidOperationException("BLE characteristic is not ready.");
        }

        _linkedStrip.ReceivedPayloads.Add(payload.ToArray());
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        _linkedStrip = null;
        ConnectionStatusChanged?.Invoke(this, DeviceConnectionStatus.Disconnected);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(DisconnectAsync());
    }

    internal void DropIfLinkedTo(SimulatedStrip strip)
    {
        if (ReferenceEquals(_linkedStrip, strip))
        {
            _linkedStrip = null;
            ConnectionStatusChanged?.Invoke(this, DeviceConnectionStatus.Disconnected);
        }
    }
}

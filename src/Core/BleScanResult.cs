/*
 * Holds one strip found by a scan. DisplayName shows Alias when it has non-whitespace text and
 * falls back to Name otherwise; MultiDeviceController fills Alias and IsLastConnected after each
 * scan.
 */
namespace RgbLedStripController.Core;

public sealed class BleScanResult
{
    public string DeviceId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string BluetoothAddress { get; init; } = string.Empty;

    public ulong AddressValue { get; init; }

    public bool IsKnownCandidate { get; init; }

    public short SignalStrength { get; init; }

    public bool IsLastConnected { get; set; }

    public string Alias { get; set; } = string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(Alias) ? Name : Alias;
}

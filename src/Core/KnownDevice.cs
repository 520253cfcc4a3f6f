namespace RgbLedStripController.Core;

/// <summary>
/// The saved last device: enough to show it and to open it again by address.
/// </summary>
public sealed class KnownDevice
{
    public string BluetoothAddress { get; set; } = string.Empty;

    public ulong AddressValue { get; set; }

    public string Name { get; set; } = string.Empty;

    public string LocalAlias { get; set; } = string.Empty;
}

namespace RgbLedStripController.Core;

/// <summary>
/// One link to one strip. BleDeviceService is the Windows implementation; MultiDeviceController
/// opens one per connected strip and disposes it when the strip is dropped.
/// </summary>
public interface IBleTransport : IAsyncDisposable
{
    event EventHandler<DeviceConnectionStatus>? ConnectionStatusChanged;

    Task<IReadOnlyList<BleScanResult>> ScanAsync(TimeSpan duration, CancellationToken cancellationToken = default);

    Task ConnectAsync(BleScanResult device, CancellationToken cancellationToken = default);

    Task<bool> DiscoverAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default);

    Task DisconnectAsync();
}

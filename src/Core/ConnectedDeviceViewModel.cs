/*
 * One row per connected strip. The address is fixed at construction, while DisplayName and
 * ConnectionStatus raise change notices when set, and a new row reads Connecting until its
 * transport reports another status.
 */
namespace RgbLedStripController.Core;

public sealed class ConnectedDeviceViewModel : ObservableObject
{
    private string _displayName;
    private DeviceConnectionStatus _connectionStatus = DeviceConnectionStatus.Connecting;

    public ConnectedDeviceViewModel(string bluetoothAddress, string displayName)
    {
        BluetoothAddress = bluetoothAddress;
        _displayName = displayName;
    }

    public string BluetoothAddress { get; }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public DeviceConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set => SetProperty(ref _connectionStatus, value);
    }
}

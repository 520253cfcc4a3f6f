/*
 * The link states that transports report and that rows and ControllerState show.
 */
namespace RgbLedStripController.Core;

public enum DeviceConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Faulted
}

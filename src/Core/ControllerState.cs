/*
 * Holds what the window shows for all strips at once, as properties that notify through
 * SetProperty. MultiDeviceController is the writer: InitializeAsync copies the saved settings in,
 * each send job updates its value only after the write succeeded, and connection events and
 * releases set ConnectionStatus and ControlTargetCount.
 */
using System.Drawing;

namespace RgbLedStripController.Core;

/// <summary>
/// What the window shows of the strips. Colour is System.Drawing.Color so this assembly's logic
/// needs no WPF type.
/// </summary>
public sealed class ControllerState : ObservableObject
{
    /// <summary>
    /// Number of connected strips; MultiDeviceController resets it from its target list after every
    /// add or release.
    /// </summary>
    private int _controlTargetCount;
    private LightingMode _currentMode;
    private byte _selectedEffectId;
    private Color _selectedColor;
    private byte _brightness;
    private byte _effectSpeed;
    private byte _grayscaleLevel;
    private byte _temperatureLevel;
    /// <summary>
    /// Starts false and is set by the power job only after the command reached every strip.
    /// </summary>
    private bool _isPoweredOn;
    /// <summary>
    /// Overall link status: each transport event overwrites it with that strip's status, so the
    /// latest event wins, and a release recomputes it as Connected if any remaining row is
    /// Connected.
    /// </summary>
    private DeviceConnectionStatus _connectionStatus;
    private string _statusText = string.Empty;

    public int ControlTargetCount
    {
        get => _controlTargetCount;
        set => SetProperty(ref _controlTargetCount, value);
    }

    public LightingMode CurrentMode
    {
        get => _currentMode;
        set => SetProperty(ref _currentMode, value);
    }

    public byte SelectedEffectId
    {
        get => _selectedEffectId;
        set => SetProperty(ref _selectedEffectId, value);
    }

    public Color SelectedColor
    {
        get => _selectedColor;
        set => SetProperty(ref _selectedColor, value);
    }

    public byte Brightness
    {
        get => _brightness;
        set => SetProperty(ref _brightness, value);
    }

    public byte EffectSpeed
    {
        get => _effectSpeed;
        set => SetProperty(ref _effectSpeed, value);
    }

    public byte GrayscaleLevel
    {
        get => _grayscaleLevel;
        set => SetProperty(ref _grayscaleLevel, value);
    }

    public byte TemperatureLevel
    {
        get => _temperatureLevel;
        set => SetProperty(ref _temperatureLevel, value);
    }

    public bool IsPoweredOn
    {
        get => _isPoweredOn;
        set => SetProperty(ref _isPoweredOn, value);
    }

    public DeviceConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set => SetProperty(ref _connectionStatus, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }
}

namespace RgbLedStripController.Core;

/// <summary>
/// What SettingsStore keeps between runs; the initial values are the first-run defaults.
/// </summary>
public sealed class AppSettings
{
    public KnownDevice? LastKnownDevice { get; set; }

    /// <summary>
    /// Keyed by the upper-case Bluetooth address.
    /// </summary>
    public Dictionary<string, string> Aliases { get; set; } = [];

    public byte Brightness { get; set; } = 100;

    public byte EffectSpeed { get; set; } = 50;

    public byte GrayscaleLevel { get; set; } = 100;

    public byte TemperatureLevel { get; set; } = 50;

    public byte EffectId { get; set; } = 0x87;

    public string Color { get; set; } = "#FF6A4E";

    public LightingMode Mode { get; set; } = LightingMode.Color;
}

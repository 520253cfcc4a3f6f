/*
 * An immutable record that pairs a preset name with its Hex colour text.
 */
namespace RgbLedStripController.Core;

public sealed record ColorPreset(string Name, string Hex);

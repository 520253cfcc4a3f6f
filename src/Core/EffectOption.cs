/*
 * An immutable record for one effect: pattern id, name and a SupportsSpeed flag.
 */
namespace RgbLedStripController.Core;

public sealed record EffectOption(byte PatternId, string Name, bool SupportsSpeed);

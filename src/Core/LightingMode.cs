namespace RgbLedStripController.Core;

public enum LightingMode
{
    // Plain RGB colour.
    Color,
    Effect,
    Grayscale,
    Temperature
}

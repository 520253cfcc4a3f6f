/*
 * Builds the 9-byte command packets for an ELK-BLEDOM strip. Each Create method picks a command
 * byte and its argument bytes and hands them to Packet, which frames them between 7E and EF. Level
 * arguments pass through Percent first, so nothing above 100 is sent. CreateEffectOptions pairs
 * each pattern name with an id counted up from 0x80.
 */
using System.Drawing;

namespace RgbLedStripController.Core;

/// <summary>
/// The ELK-BLEDOM command set: every command is a 9-byte packet framed by 7E ... EF, written to
/// the fff3 characteristic of the fff0 service.
/// </summary>
public static class ElkBledomProtocol
{
    public static readonly Guid ServiceUuid = Guid.Parse("0000fff0-0000-1000-8000-00805f9b34fb");

    public static readonly Guid CharacteristicUuid = Guid.Parse("0000fff3-0000-1000-8000-00805f9b34fb");

    private const byte FirstSpeedPatternId = 0x87;

    private static readonly string[] PatternNames =
    [
        "Sabit kırmızı",
        "Sabit yeşil",
        "Sabit mavi",
        "Sabit sarı",
        "Sabit camgöbeği",
        "Sabit macenta",
        "Sabit beyaz",
        "Üç renk atlama",
        "Yedi renk atlama",
        "Üç renk geçiş",
        "Yedi renk geçiş",
        "Kırmızı geçiş",
        "Yeşil geçiş",
        "Mavi geçiş",
        "Sarı geçiş",
        "Camgöbeği geçiş",
        "Macenta geçiş",
        "Beyaz geçiş",
        "Kırmızı-yeşil geçiş",
        "Kırmızı-mavi geçiş",
        "Yeşil-mavi geçiş",
        "Yedi renk yanıp sönme",
        "Kırmızı yanıp sönme",
        "Yeşil yanıp sönme",
        "Mavi yanıp sönme",
        "Sarı yanıp sönme",
        "Camgöbeği yanıp sönme",
        "Macenta yanıp sönme",
        "Beyaz yanıp sönme"
    ];

    /// <summary>
    /// The strip's built-in patterns 0x80 to 0x9C. The steady colours before 0x87 ignore the speed
    /// command.
    /// </summary>
    public static IReadOnlyList<EffectOption> CreateEffectOptions()
    {
        // Index 0 maps to 0x80, so the 29 names cover 0x80 to 0x9C. For example, index 7 gives
        // 0x87, the first id whose speed flag is true.
        return PatternNames
            .Select((name, index) => new EffectOption((byte)(0x80 + index), name, 0x80 + index >= FirstSpeedPatternId))
            .ToArray();
    }

    public static byte[] CreatePowerCommand(bool isOn)
    {
        // Only the argument bytes differ between on and off; both use command 0x04 and end their
        // arguments with 0xFF.
        return isOn
            ? Packet(0x04, 0xF0, 0x00, 0x01, 0xFF)
            : Packet(0x04, 0x00, 0x00, 0x00, 0xFF);
    }

    public static byte[] CreateColorCommand(Color color)
    {
        return Packet(0x05, 0x03, color.R, color.G, color.B);
    }

    public static byte[] CreateBrightnessCommand(byte level)
    {
        return Packet(0x01, Percent(level));
    }

    public static byte[] CreateEffectCommand(byte patternId)
    {
        return Packet(0x03, patternId, 0x03);
    }

    public static byte[] CreateEffectSpeedCommand(byte speed)
    {
        return Packet(0x02, Percent(speed));
    }

    public static byte[] CreateGrayscaleCommand(byte level)
    {
        return Packet(0x05, 0x01, Percent(level));
    }

    /// <summary>
    /// Warm and cold always add up to 100: level 0 is all warm, 100 all cold.
    /// </summary>
    public static byte[] CreateTemperatureCommand(byte level)
    {
        var cold = Percent(level);
        // For example, level 60 gives cold 60 and warm 40, and level 150 is clamped to 100, giving
        // warm 0.
        return Packet(0x05, 0x02, (byte)(100 - cold), cold);
    }

    private static byte Percent(byte level)
    {
        // Clamps rather than scales: 200 becomes 100, and 42 stays 42.
        return Math.Min(level, (byte)100);
    }

    private static byte[] Packet(byte command, params byte[] arguments)
    {
        // Byte 1 and any argument slots left unfilled stay zero. Arguments are copied in from byte
        // 3, and every caller passes at most five, so they end before the EF trailer at byte 8.
        var packet = new byte[9];
        packet[0] = 0x7E;
        packet[2] = command;
        arguments.CopyTo(packet, 3);
        packet[8] = 0xEF;
        return packet;
    }
}

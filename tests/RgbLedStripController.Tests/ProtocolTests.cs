/*
 * Checks the exact nine-byte frames that the ElkBledomProtocol builders produce, the effect
 * pattern list and which patterns accept a speed, and the address check in BleDeviceService.
 * Expected frames are written as spaced hex and decoded by Bytes.
 */
using System.Drawing;
using RgbLedStripController.Core;
using RgbLedStripController.Services;

namespace RgbLedStripController.Tests;

public class ProtocolTests
{
    [Fact]
    public void Every_builder_frames_its_command_as_the_strip_expects()
    {
        Assert.Equal(Bytes("7E 00 04 F0 00 01 FF 00 EF"), ElkBledomProtocol.CreatePowerCommand(true));
        Assert.Equal(Bytes("7E 00 04 00 00 00 FF 00 EF"), ElkBledomProtocol.CreatePowerCommand(false));
        Assert.Equal(Bytes("7E 00 05 03 12 34 56 00 EF"), ElkBledomProtocol.CreateColorCommand(Color.FromArgb(0x12, 0x34, 0x56)));
        Assert.Equal(Bytes("7E 00 01 2A 00 00 00 00 EF"), ElkBledomProtocol.CreateBrightnessCommand(42));
        Assert.Equal(Bytes("7E 00 03 95 03 00 00 00 EF"), ElkBledomProtocol.CreateEffectCommand(0x95));
        Assert.Equal(Bytes("7E 00 02 4B 00 00 00 00 EF"), ElkBledomProtocol.CreateEffectSpeedCommand(75));
        Assert.Equal(Bytes("7E 00 05 01 1E 00 00 00 EF"), ElkBledomProtocol.CreateGrayscaleCommand(30));
        // Temperature frames carry 100 minus the value, then the value: 30 becomes 0x46 (70) and
        // 0x1E (30). Both ends, 0 and 100, are checked as well.
        Assert.Equal(Bytes("7E 00 05 02 46 1E 00 00 EF"), ElkBledomProtocol.CreateTemperatureCommand(30));
        Assert.Equal(Bytes("7E 00 05 02 64 00 00 00 EF"), ElkBledomProtocol.CreateTemperatureCommand(0));
        Assert.Equal(Bytes("7E 00 05 02 00 64 00 00 EF"), ElkBledomProtocol.CreateTemperatureCommand(100));
    }

    [Fact]
    public void Only_the_changing_patterns_take_a_speed()
    {
        var effects = ElkBledomProtocol.CreateEffectOptions();

        // Pattern ids must run in order from 0x80 through 0x9C, which is 29 entries.
        Assert.Equal(Enumerable.Range(0x80, 0x9C - 0x80 + 1).Select(id => (byte)id), effects.Select(effect => effect.PatternId));
        // Effects below 0x87 take no speed, and every effect from 0x87 up must take one.
        Assert.All(effects, effect => Assert.Equal(effect.PatternId >= 0x87, effect.SupportsSpeed));
        Assert.All(effects, effect => Assert.False(string.IsNullOrWhiteSpace(effect.Name)));
    }

    [Fact]
    public void Only_BE_addresses_are_supported()
    {
        // BE must sit in the most significant byte of the 48-bit address, since the same byte one
        // position lower is rejected.
        Assert.True(BleDeviceService.IsSupportedAddress(0xBE1122334455));
        Assert.False(BleDeviceService.IsSupportedAddress(0xAB1122334455));
        Assert.False(BleDeviceService.IsSupportedAddress(0x11BE22334455));
    }

    internal static byte[] Bytes(string hex)
    {
        // Spaces are removed first because Convert.FromHexString accepts only unbroken hex digits.
        return Convert.FromHexString(hex.Replace(" ", string.Empty));
    }
}

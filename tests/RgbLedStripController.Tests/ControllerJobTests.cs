/*
 * Drives MultiDeviceController against a SimulatedAirspace with two strips and checks both
 * ControllerState and the payloads each strip recorded. Each test gets a fresh instance of the
 * class, and with it its own settings folder, which Dispose deletes. Scans return strips in the
 * order they were added, so results[0] is the kitchen strip and results[1] the desk strip.
 * Expected packets are hex strings converted by Bytes from ProtocolTests.
 */
using System.Drawing;
using RgbLedStripController.Core;
using RgbLedStripController.Services;
using RgbLedStripController.Stubs;
using static RgbLedStripController.Tests.ProtocolTests;

namespace RgbLedStripController.Tests;

/// <summary>
/// Every job runs through MultiDeviceController as MainWindow joins it: a ControllerState, a
/// SettingsStore (here on a temporary file) and a transport per strip (here the stand-in).
/// </summary>
public sealed class ControllerJobTests : IDisposable
{
    /// <summary>
    /// The simulated scan ignores the duration, so this length costs no time.
    /// </summary>
    private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A unique folder per test instance keeps tests from reading each other's settings file.
    /// </summary>
    private readonly string _settingsFolder = Path.Combine(Path.GetTempPath(), "rgb-led-tests-" + Guid.NewGuid().ToString("N"));
    private readonly SimulatedAirspace _airspace = new();
    /// <summary>
    /// Shared with controllers made by StartAsync; the restart checks pass their own
    /// ControllerState instead.
    /// </summary>
    private readonly ControllerState _state = new();
    private readonly SimulatedStrip _kitchen;
    private readonly SimulatedStrip _desk;

    public ControllerJobTests()
    {
        // Kitchen is added first, so every scan lists it before the desk strip.
        _kitchen = _airspace.Add("BE:11:22:33:44:01", "ELK-BLEDOM01", -50);
        _desk = _airspace.Add("BE:11:22:33:44:02", "ELK-BLEDOM02", -70);
    }

    private string SettingsPath => Path.Combine(_settingsFolder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_settingsFolder))
        {
            Directory.Delete(_settingsFolder, recursive: true);
        }
    }

    [Fact]
    public async Task Start_restores_what_an_earlier_controller_saved_and_connects_nothing()
    {
        // The earlier controller is disposed at the end of this block, so its strips are released
        // before the restart reads the file.
        await using (var earlier = await StartWithBothConnectedAsync())
        {
            await earlier.QueueBrightnessAsync(40);
            await earlier.ApplyEffectSpeedAsync(80);
            await earlier.ApplyGrayscaleLevelAsync(20);
            await earlier.ApplyTemperatureLevelAsync(70);
            await earlier.QueueColorAsync(Color.FromArgb(1, 2, 3));
            // The effect is sent after the colour, so Effect is the saved mode even though the
            // colour was saved too.
            await earlier.ApplyEffectAsync(0x90);
        }

        var transportsBefore = _airspace.TransportsCreated;
        var state = new ControllerState();
        // Same settings path as the earlier controller, so InitializeAsync reads what it saved.
        await using var restarted = new MultiDeviceController(new SettingsStore(SettingsPath), state, _airspace.CreateTransport);
        await restarted.InitializeAsync();

        Assert.Equal((40, 80, 20, 70, 0x90, LightingMode.Effect),
            (state.Brightness, state.EffectSpeed, state.GrayscaleLevel, state.TemperatureLevel, state.SelectedEffectId, state.CurrentMode));
        Assert.Equal((1, 2, 3), (state.SelectedColor.R, state.SelectedColor.G, state.SelectedColor.B));
        // The desk strip was connected second, so it is the saved last device.
        Assert.Equal(_desk.BluetoothAddress, restarted.LastKnownDevice?.BluetoothAddress);
        Assert.Equal(_desk.AddressValue, restarted.LastKnownDevice?.AddressValue);
        Assert.Equal(0, state.ControlTargetCount);
        // An unchanged transport count shows the restart opened no link, not even a scan
        // transport.
        Assert.Equal(transportsBefore, _airspace.TransportsCreated);
    }

    [Fact]
    public async Task Start_without_a_readable_settings_file_gives_the_first_run_defaults()
    {
        // A null entry means no file at all; the second pass writes broken JSON to the same path,
        // and both must give the defaults.
        foreach (var fileText in new string?[] { null, "{ not json" })
        {
            if (fileText is not null)
            {
                Directory.CreateDirectory(_settingsFolder);
                await File.WriteAllTextAsync(SettingsPath, fileText);
            }

            var state = new ControllerState();
            var controller = new MultiDeviceController(new SettingsStore(SettingsPath), state, _airspace.CreateTransport);
            await controller.InitializeAsync();

            // These are the first-run values from AppSettings.
            Assert.Equal((100, 50, 100, 50, 0x87, LightingMode.Color),
                (state.Brightness, state.EffectSpeed, state.GrayscaleLevel, state.TemperatureLevel, state.SelectedEffectId, state.CurrentMode));
            // The channels of the default colour text "#FF6A4E".
            Assert.Equal((0xFF, 0x6A, 0x4E), (state.SelectedColor.R, state.SelectedColor.G, state.SelectedColor.B));
            Assert.Null(controller.LastKnownDevice);
        }
    }

    [Fact]
    public async Task Scan_results_carry_their_saved_alias_and_the_last_connected_flag_whatever_the_address_case()
    {
        await using var controller = await StartAsync();
        // A lower-case address checks the upper-case alias key and the case-insensitive
        // last-device match.
        var lowerCaseDesk = new BleScanResult
        {
            BluetoothAddress = _desk.BluetoothAddress.ToLowerInvariant(),
            AddressValue = _desk.AddressValue,
            Name = _desk.Name
        };
        // The alias is set before connecting, so the new row starts with it.
        await controller.SetAliasAsync(lowerCaseDesk, "Masa");
        // The simulated connect finds the strip by AddressValue, so the lower-case text still
        // opens the desk strip.
        await controller.ConnectAsync(lowerCaseDesk);

        var results = await controller.ScanForDevicesAsync(ScanTime);

        var kitchen = results.Single(result => result.BluetoothAddress == _kitchen.BluetoothAddress);
        // Scan results carry the upper-case address, unlike the lower-case one the alias was saved
        // with.
        var desk = results.Single(result => result.BluetoothAddress == _desk.BluetoothAddress);
        Assert.Equal(("", false), (kitchen.Alias, kitchen.IsLastConnected));
        // DisplayName takes the alias, and the last-connected flag matches despite the differing
        // case.
        Assert.Equal(("Masa", "Masa", true), (desk.Alias, desk.DisplayName, desk.IsLastConnected));
    }

    [Fact]
    public async Task Connect_makes_each_strip_a_target_and_the_same_address_again_returns_its_row()
    {
        await using var controller = await StartAsync();
        var results = await controller.ScanForDevicesAsync(ScanTime);

        // Kitchen is connected first and the desk second, following scan order.
        var kitchenRow = await controller.ConnectAsync(results[0]);
        var deskRow = await controller.ConnectAsync(results[1]);

        Assert.Equal(2, _state.ControlTargetCount);
        Assert.Equal((DeviceConnectionStatus.Connected, DeviceConnectionStatus.Connected), (kitchenRow.ConnectionStatus, deskRow.ConnectionStatus));
        Assert.Equal(DeviceConnectionStatus.Connected, _state.ConnectionStatus);
        // LocalAlias equals the scanned name because no alias was set.
        Assert.Equal((_desk.BluetoothAddress, _desk.Name), (controller.LastKnownDevice?.BluetoothAddress, controller.LastKnownDevice?.LocalAlias));
        // Reading the file again shows the connect was saved, not only held in memory.
        Assert.Equal(_desk.BluetoothAddress, (await new SettingsStore(SettingsPath).LoadAsync()).LastKnownDevice?.BluetoothAddress);

        var transportsBefore = _airspace.TransportsCreated;
        // The kitchen address again, in lower case, must return the existing row and create no
        // transport.
        var again = await controller.ConnectAsync(new BleScanResult
        {
            BluetoothAddress = _kitchen.BluetoothAddress.ToLowerInvariant(),
            AddressValue = _kitchen.AddressValue,
            Name = _kitchen.Name
        });

        Assert.Same(kitchenRow, again);
        Assert.Equal(2, _state.ControlTargetCount);
        Assert.Equal(transportsBefore, _airspace.TransportsCreated);
    }

    [Fact]
    public async Task Connect_to_a_strip_out_of_range_throws_and_keeps_nothing()
    {
        await using var controller = await StartAsync();
        var results = await controller.ScanForDevicesAsync(ScanTime);
        await controller.ConnectAsync(results[1]);
        // The kitchen result from the earlier scan is now stale; connecting to it throws because
        // the simulated strip is no longer in range.
        _airspace.TakeOutOfRange(_kitchen);

        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ConnectAsync(results[0]));

        // The failed connect adds no target and leaves the desk as last device.
        Assert.Equal(1, _state.ControlTargetCount);
        Assert.Equal(_desk.BluetoothAddress, controller.LastKnownDevice?.BluetoothAddress);
        // Power then reaches the desk alone, so no half-open kitchen target is written to.
        await controller.ApplyPowerAsync(true);
        Assert.Single(_desk.ReceivedPayloads);
    }

    [Fact]
    public async Task Alias_is_trimmed_saved_and_shown_everywhere_and_a_blank_one_clears_it()
    {
        await using var controller = await StartAsync();
        var kitchen = (await controller.ScanForDevicesAsync(ScanTime))[0];
        var row = await controller.ConnectAsync(kitchen);

        // Leading and trailing spaces must be trimmed before saving.
        await controller.SetAliasAsync(kitchen, "  Mutfak  ");

        // The scan result, the connected row and the last device all show the trimmed alias.
        Assert.Equal(("Mutfak", "Mutfak", "Mutfak"), (kitchen.DisplayName, row.DisplayName, controller.LastKnownDevice?.LocalAlias));
        // A second controller on the same file sees the alias both in a fresh scan and on the last
        // device.
        await using (var restarted = new MultiDeviceController(new SettingsStore(SettingsPath), new ControllerState(), _airspace.CreateTransport))
        {
            await restarted.InitializeAsync();
            Assert.Equal("Mutfak", (await restarted.ScanForDevicesAsync(ScanTime))[0].Alias);
            Assert.Equal("Mutfak", restarted.LastKnownDevice?.LocalAlias);
        }

        // An all-space alias clears the entry, and every display name falls back to the scanned
        // name.
        await controller.SetAliasAsync(kitchen, "   ");

        Assert.Equal((_kitchen.Name, _kitchen.Name, _kitchen.Name), (kitchen.DisplayName, row.DisplayName, controller.LastKnownDevice?.LocalAlias));
        // The cleared alias is gone from the saved map as well, so a new scan shows none.
        Assert.Equal("", (await controller.ScanForDevicesAsync(ScanTime))[0].Alias);
    }

    [Fact]
    public async Task Disconnect_drops_one_target_and_disconnect_all_drops_the_rest()
    {
        await using var controller = await StartWithBothConnectedAsync();
        var results = await controller.ScanForDevicesAsync(ScanTime);
        // Both strips are already connected, so this connect returns the kitchen's existing row.
        var kitchenRow = await controller.ConnectAsync(results[0]);

        // Releasing the kitchen sends its Disconnected status to the row before the handler is
        // removed.
        await controller.DisconnectAsync(_kitchen.BluetoothAddress);
        await controller.ApplyPowerAsync(true);

        Assert.Equal(1, _state.ControlTargetCount);
        Assert.Equal(DeviceConnectionStatus.Disconnected, kitchenRow.ConnectionStatus);
        // Recomputed from the desk row, which is still Connected.
        Assert.Equal(DeviceConnectionStatus.Connected, _state.ConnectionStatus);
        // The power command went to the desk only.
        Assert.Empty(_kitchen.ReceivedPayloads);
        Assert.Single(_desk.ReceivedPayloads);

        await controller.DisconnectAllAsync();
        // With no targets left, power-off writes nothing, so the desk still holds one payload.
        await controller.ApplyPowerAsync(false);

        Assert.Equal(0, _state.ControlTargetCount);
        Assert.Equal(DeviceConnectionStatus.Disconnected, _state.ConnectionStatus);
        Assert.Single(_desk.ReceivedPayloads);
    }

    [Fact]
    public async Task Power_switches_every_strip_on_and_off()
    {
        await using var controller = await StartWithBothConnectedAsync();

        await controller.ApplyPowerAsync(true);
        Assert.True(_state.IsPoweredOn);
        await controller.ApplyPowerAsync(false);

        Assert.False(_state.IsPoweredOn);
        // Each strip must get the on packet and then the off packet, in that order.
        AssertEveryStripReceived("7E 00 04 F0 00 01 FF 00 EF", "7E 00 04 00 00 00 FF 00 EF");
    }

    [Fact]
    public async Task Colour_and_brightness_reach_every_strip()
    {
        await using var controller = await StartWithBothConnectedAsync();
        // Effect is set first so the colour job's switch back to Color is visible.
        _state.CurrentMode = LightingMode.Effect;

        await controller.QueueColorAsync(Color.FromArgb(0x10, 0x20, 0x30));
        await controller.QueueBrightnessAsync(60);

        AssertEveryStripReceived("7E 00 05 03 10 20 30 00 EF", "7E 00 01 3C 00 00 00 00 EF");
        Assert.Equal((0x10, 0x20, 0x30), (_state.SelectedColor.R, _state.SelectedColor.G, _state.SelectedColor.B));
        // The brightness job leaves the mode that the colour job set.
        Assert.Equal((60, LightingMode.Color), (_state.Brightness, _state.CurrentMode));
    }

    [Fact]
    public async Task Effect_and_its_speed_reach_every_strip()
    {
        await using var controller = await StartWithBothConnectedAsync();

        await controller.ApplyEffectAsync(0x88);
        await controller.ApplyEffectSpeedAsync(90);

        AssertEveryStripReceived("7E 00 03 88 03 00 00 00 EF", "7E 00 02 5A 00 00 00 00 EF");
        // Speed is held while the mode stays Effect.
        Assert.Equal((0x88, 90, LightingMode.Effect), (_state.SelectedEffectId, _state.EffectSpeed, _state.CurrentMode));
    }

    [Fact]
    public async Task Grayscale_mode_sends_the_held_level_and_a_new_level_is_held()
    {
        await using var controller = await StartWithBothConnectedAsync();

        // The mode call sends the held default level 100 before the new level 25 is sent.
        await controller.ApplyGrayscaleModeAsync();
        Assert.Equal(LightingMode.Grayscale, _state.CurrentMode);
        await controller.ApplyGrayscaleLevelAsync(25);

        AssertEveryStripReceived("7E 00 05 01 64 00 00 00 EF", "7E 00 05 01 19 00 00 00 EF");
        Assert.Equal(25, _state.GrayscaleLevel);
    }

    [Fact]
    public async Task Temperature_mode_sends_the_held_level_and_a_new_level_is_held()
    {
        await using var controller = await StartWithBothConnectedAsync();

        // The mode call sends the held default level 50 before the new level 80 is sent.
        await controller.ApplyTemperatureModeAsync();
        Assert.Equal(LightingMode.Temperature, _state.CurrentMode);
        await controller.ApplyTemperatureLevelAsync(80);

        AssertEveryStripReceived("7E 00 05 02 32 32 00 00 EF", "7E 00 05 02 14 50 00 00 EF");
        Assert.Equal(80, _state.TemperatureLevel);
    }

    [Fact]
    public async Task Controls_with_no_strip_connected_write_nothing_and_say_so()
    {
        await using var controller = await StartAsync();

        await controller.ApplyPowerAsync(true);
        // Neither call writes or changes state, and the status text ends as the no-strip message.
        await controller.QueueBrightnessAsync(10);

        Assert.Empty(_kitchen.ReceivedPayloads);
        Assert.Equal((false, 100), (_state.IsPoweredOn, _state.Brightness));
        Assert.Contains("yok", _state.StatusText);
    }

    [Fact]
    public async Task A_strip_that_drops_shows_disconnected_and_a_write_to_it_fails()
    {
        await using var controller = await StartAsync();
        var results = await controller.ScanForDevicesAsync(ScanTime);
        var kitchenRow = await controller.ConnectAsync(results[0]);
        var deskRow = await controller.ConnectAsync(results[1]);

        // The drop comes from the airspace, not the controller, so the kitchen target stays in the
        // list with a dead link.
        _airspace.TakeOutOfRange(_kitchen);

        Assert.Equal((DeviceConnectionStatus.Disconnected, DeviceConnectionStatus.Connected), (kitchenRow.ConnectionStatus, deskRow.ConnectionStatus));
        // The kitchen's Disconnected event was the latest, so the overall status shows it although
        // the desk is still Connected.
        Assert.Equal(DeviceConnectionStatus.Disconnected, _state.ConnectionStatus);
        // Writes go in connect order, so the kitchen's write throws first, the desk gets nothing
        // and the power state is not changed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ApplyPowerAsync(true));
        Assert.False(_state.IsPoweredOn);
    }

    private async Task<MultiDeviceController> StartAsync()
    {
        // Callers dispose the returned controller, usually with await using.
        var controller = new MultiDeviceController(new SettingsStore(SettingsPath), _state, _airspace.CreateTransport);
        await controller.InitializeAsync();
        return controller;
    }

    /// <summary>
    /// Connects the kitchen strip, then the desk strip, which is left as the last device.
    /// </summary>
    private async Task<MultiDeviceController> StartWithBothConnectedAsync()
    {
        var controller = await StartAsync();
        // Connects in scan order, kitchen first and desk second.
        foreach (var result in await controller.ScanForDevicesAsync(ScanTime))
        {
            await controller.ConnectAsync(result);
        }

        return controller;
    }

    private void AssertEveryStripReceived(params string[] packets)
    {
        var expected = packets.Select(Bytes).ToArray();
        // Each strip must hold exactly these packets in this order; any extra or missing payload
        // fails the check.
        Assert.Equal(expected, _kitchen.ReceivedPayloads);
        Assert.Equal(expected, _desk.ReceivedPayloads);
    }
}

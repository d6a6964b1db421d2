/*
 * Tests how a cash device is opened, how its events and snapshot are read, and how it moves
 * through stop, connect, start, disconnect, close and reset, all through the CashDevice HTTP API.
 * Each result is checked in two places: in the HTTP replies and in the unit object's own fields or
 * its link's packet counter and key. Until waits on the unit's state under unit.Sync, Snapshot
 * parses GetCompleteCashDevice, and OpenRequest builds an OpenConnection body for the device's own
 * port. A device has to be closed or disconnected before OpenConnection is sent for it again.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MELMELIN;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 4 to 6: open a device, its events and snapshot, its lifecycle
    public class DeviceTests
    {
        // Waits (bounded) until the stand-in's state, read under its lock, meets the condition
        internal static async Task Until(CashDeviceStandIn.Device unit, Func<bool> condition, string what)
        {
            // Tries 50 times, 100 ms apart, so the wait lasts about five seconds.
            for (int i = 0; i < 50; i++)
            {
                lock (unit.Sync)
                {
                    // The condition runs while unit.Sync is held, so a check of several fields
                    // sees one consistent state. The lock ends before the delay because C# does
                    // not allow await inside a lock.
                    if (condition())
                    {
                        return;
                    }
                }
                await Task.Delay(100);
            }
            // The failure message names what was awaited, so a timeout says which wait failed.
            throw new Xunit.Sdk.XunitException($"the stand-in never saw {what}");
        }

        private static async Task<JsonElement> Snapshot(Device device)
        {
            var (status, body) = await device.Get("GetCompleteCashDevice");
            Assert.Equal(200, status);
            // The reply text starts with a prefix ending in ": ", and only what follows the first
            // ": " is parsed, so "X: {…}" yields "{…}".
            return JsonDocument.Parse(body[(body.IndexOf(": ") + 2)..]).RootElement;
        }

        private static object OpenRequest(Device device, object options)
        {
            // A JSON round trip turns any anonymous options object into a mutable dictionary, so
            // ComPort can be added without a new type for each test.
            var fields = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(JsonSerializer.Serialize(options))!;
            // ComPort is set last, so it replaces any key of the same name taken from the options.
            fields["ComPort"] = device.Port;
            return fields;
        }

        [Fact]
        public async Task OpenConnectionSetsUpTheUnitAsAsked()
        {
            using var device = await Device.Open(6);
            var unit = device.StandIn.Device;

            // Opened again on the same port, with notes held and every option set
            Assert.Equal(200, (await device.Post("CloseDevice")).Status);
            lock (unit.Sync)
            {
                // The stored counts are changed while the device is closed, so the open reply must
                // read them from the unit.
                unit.Channels[1].Stored = 4;
                unit.Channels[3].Stored = 2;
            }
            var (status, body) = await device.Post("OpenConnection", OpenRequest(device, new
            {
                EnableAcceptor = true,
                EnablePayout = true,
                SetInhibits = new[] { new { Denomination = "500 EUR", Inhibit = true } },
                SetRoutes = new[] { new { Denomination = "1000 EUR", Route = 1 } },
                SetCashBoxPayoutLimit = new uint[] { 1, 2, 3, 4 },
            }));
            Assert.Equal(200, status);
            var opened = JsonDocument.Parse(body).RootElement;
            Assert.Equal(device.DeviceID, opened.GetProperty("deviceID").GetString());
            Assert.Equal("SPECTRAL_PAYOUT", opened.GetProperty("deviceModel").GetString());
            Assert.Equal(unit.Firmware, opened.GetProperty("firmware").GetString());
            Assert.Equal(unit.Dataset, opened.GetProperty("dataset").GetString());
            // allLevels follows channel order: channels 1 and 3 hold 4 and 2, and the others hold
            // 0.
            Assert.Equal(new[] { 0, 4, 0, 2 }, opened.GetProperty("allLevels").EnumerateArray().Select(l => l.GetProperty("stored").GetInt32()));
            Assert.Equal("SUCCESS: 500 EUR INHIBITED.", opened.GetProperty("inhibits").GetString());
            Assert.Contains("SUCCESS: Set route for 1000 EUR to RECYCLER.", opened.GetProperty("routes").GetString());

            // After the inhibit, channel 0 is disabled while channel 1 stays enabled.
            await Until(unit, () => !unit.ChannelEnabled(unit.Channels[0]) && unit.ChannelEnabled(unit.Channels[1]), "500 EUR inhibited");
            await Until(unit, () => unit.Channels[1].Route == 1 && unit.Enabled && unit.PayoutEnabled, "the route and the enables");
            lock (unit.Sync)
            {
                // The four payout limits map onto the four channels in order.
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, unit.Channels.Select(c => c.CashboxLimit));
                // The unit clock must lie within five seconds of host time after the open.
                Assert.True(Math.Abs(unit.ClockOffset.TotalSeconds) < 5);
            }

            // On the twin coin system, the coin options reach the unit too
            using var coins = await Device.Open(5, new
            {
                SetCoinMechInhibits = new { ValueCountryCodes = new[] { "5 EUR", "10 EUR" }, Inhibit = true },
                SetHopperOptions = new { Reg0 = 3, Reg1 = 9 },
                SetTwinMode = 1,
                SetFeederRoutes = new[] { new { Denomination = "100 EUR", Route = 1 } },
            });
            Assert.Equal("TWIN_SMART_COIN_SYSTEM", coins.Opened.GetProperty("deviceModel").GetString());
            Assert.Equal("Successfully set coin mech inhibits.", coins.Opened.GetProperty("coinMechInhibits").GetString());
            var hopper = coins.StandIn.Device;
            lock (hopper.Sync)
            {
                // Order() sorts the entries, so the check does not depend on the order in which
                // the inhibits were stored.
                Assert.Equal(new[] { 1, 2 }, hopper.CoinMechInhibits.Order());
                Assert.Equal((3, 9, 1), (hopper.HopperRegister0, hopper.HopperRegister1, hopper.TwinMode));
                Assert.Equal(1, hopper.SorterRoutes[5]);
            }
        }

        [Fact]
        public async Task StatusGivesEachEventOnceAndTheSnapshotShowsTheDevice()
        {
            // Auto-accept escrow lets an inserted note go from escrow to stacked without an
            // AcceptFromEscrow call.
            using var device = await Device.Open(6, new { EnableAcceptor = true, EnableAutoAcceptEscrow = true });
            var unit = device.StandIn.Device;
            // WaitForStatus returns the status text gathered while waiting, which is why CONNECTED
            // can be found in the text that ends with STARTED.
            string seen = await device.WaitForStatus("STARTED");
            Assert.Contains("CONNECTED", seen);

            await Until(unit, () => unit.Enabled, "the acceptor enabled");
            unit.InsertNote(3);
            seen = await device.WaitForStatus("STACKED", "2000");
            Assert.Contains("ESCROW", seen);
            // A later status read no longer contains STACKED, which shows that each event is given
            // only once.
            Assert.DoesNotContain("STACKED", (await device.Get("GetDeviceStatus")).Body);

            var snapshot = await Snapshot(device);
            Assert.Equal(device.Port, snapshot.GetProperty("comPort").GetString());
            Assert.Equal("SPECTRAL_DEVICE", snapshot.GetProperty("deviceModel").GetString());
            Assert.Equal(unit.SerialNumber, snapshot.GetProperty("mainSerialNumber").GetUInt32());
            Assert.Equal(unit.Firmware, snapshot.GetProperty("firmware").GetString());
            var channels = snapshot.GetProperty("currencyAssignment").EnumerateArray().ToList();
            Assert.Equal(unit.Channels.Select(c => c.Value), channels.Select(c => c.GetProperty("Value").GetUInt32()));
            // The list is zero-based, so note 3 shows at index 2, with one note counted in the
            // cashbox.
            Assert.Equal(1, channels[2].GetProperty("StoredInCashbox").GetInt32());
        }

        [Fact]
        public async Task StopConnectStartDisconnectCloseAndReset()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true });
            var unit = device.StandIn.Device;
            var link = device.StandIn.Link;
            await device.WaitForStatus("STARTED");

            // Stopped, nothing is polled
            Assert.Equal(200, (await device.Post("StopDevice")).Status);
            await device.WaitForStatus("STOPPED");
            // If PacketCounter is unchanged 400 ms later, nothing was sent to the unit while the
            // device was stopped.
            uint packets = link.PacketCounter;
            await Task.Delay(400);
            Assert.Equal(packets, link.PacketCounter);

            // Connecting negotiates new keys; started, the polls come again
            ulong key = link.VariableKey;
            Assert.Equal(200, (await device.Post("ConnectDevice")).Status);
            await device.WaitForStatus("CONNECTED");
            // A different VariableKey after ConnectDevice shows that the keys were negotiated
            // again.
            Assert.NotEqual(key, link.VariableKey);
            Assert.Equal(200, (await device.Post("StartDevice")).Status);
            await device.WaitForStatus("STARTED");
            packets = link.PacketCounter;
            // More than two new packets count as polling having resumed.
            await Until(unit, () => link.PacketCounter > packets + 2, "polls");

            // The state checks answer for the state and error the device is in
            var snapshot = await Snapshot(device);
            // Snapshots are read for up to five seconds until the state settles at IDLE.
            for (int i = 0; i < 50 && snapshot.GetProperty("deviceState").GetString() != "IDLE"; i++)
            {
                await Task.Delay(100);
                snapshot = await Snapshot(device);
            }
            var state = Enum.Parse<DeviceState>(snapshot.GetProperty("deviceState").GetString()!);
            var error = Enum.Parse<DeviceError>(snapshot.GetProperty("deviceError").GetString()!);
            Assert.Equal((DeviceState.IDLE, DeviceError.NONE), (state, error));
            // The numeric value of the parsed state is posted back, and IDLE reports startup-ready
            // as True.
            Assert.EndsWith("{ DeviceState_StartupReady = True }", (await device.Post("DeviceState_StartupReady", (int)state)).Body);
            Assert.EndsWith("{ DeviceLimpMode = True }", (await device.Post("DeviceErrorLimpMode", (int)error)).Body);
            // This check passes the state by name in the query string instead of as a number in
            // the body.
            Assert.EndsWith("{ DeviceLimpMode = False }", (await device.Post("DeviceStateLimpMode", null, $"&deviceStateToCheck={state}")).Body);
            Assert.EndsWith("{ ComPortReadError = False }", (await device.Get("comPortReadError")).Body);

            // Disconnected or closed, the port is shut and the polls end; it opens again
            Assert.Equal(200, (await device.Post("DisconnectDevice")).Status);
            snapshot = await Snapshot(device);
            Assert.False(snapshot.GetProperty("isOpen").GetBoolean());
            packets = link.PacketCounter;
            await Task.Delay(400);
            Assert.Equal(packets, link.PacketCounter);
            // Empty options are enough to reopen a device that was disconnected.
            Assert.Equal(200, (await device.Post("OpenConnection", OpenRequest(device, new { }))).Status);
            Assert.True((await Snapshot(device)).GetProperty("isOpen").GetBoolean());
            Assert.Equal(200, (await device.Post("CloseDevice")).Status);
            Assert.False((await Snapshot(device)).GetProperty("isOpen").GetBoolean());

            // A reset reaches the unit, and the host lets go of it
            Assert.Equal(200, (await device.Post("OpenConnection", OpenRequest(device, new { }))).Status);
            // Resets is read before the call, so exactly one more reset can be awaited.
            int resets = unit.Resets;
            Assert.Equal(200, (await device.Post("ResetDevice")).Status);
            await Until(unit, () => unit.Resets == resets + 1, "the reset");
            // After the reset the device reports NOT_CONNECTED and its port is closed.
            await device.WaitForStatus("NOT_CONNECTED");
            Assert.False((await Snapshot(device)).GetProperty("isOpen").GetBoolean());
        }

        // A started device whose client stops polling is let go two minutes after the last poll
        [Fact]
        public async Task AStartedDeviceNoLongerPolledIsRemoved()
        {
            using var device = await Device.Open(6);
            Assert.Equal(200, (await device.Post("StartDevice")).Status);
            // This status read counts as the last poll, and the two-minute timeout runs from here.
            await device.Get("GetDeviceStatus");
            // Checks once a second for up to 150 seconds, which leaves room beyond the two
            // minutes. The GetCompleteCashDevice reads used for checking do not keep the device
            // alive.
            for (int i = 0; i < 150 && (await device.Get("GetCompleteCashDevice")).Status != 404; i++)
            {
                await Task.Delay(1000);
            }
            Assert.Equal(404, (await device.Get("GetCompleteCashDevice")).Status);
        }

        [Fact]
        public async Task AMissingPortOrAnUnknownDeviceIsRefused()
        {
            // A GUID in the path ensures that no such port exists, and the open fails with 400 and
            // status PORT_ERROR.
            var reply = await Server.Client.PostAsync("/api/CashDevice/OpenConnection",
                System.Net.Http.Json.JsonContent.Create(new { ComPort = $"/tmp/ssp-missing-{Guid.NewGuid():N}" }));
            Assert.Equal(400, (int)reply.StatusCode);
            Assert.Equal("PORT_ERROR", JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());

            // Every lifecycle endpoint answers 404 for a device ID that was never opened.
            foreach (string endpoint in new[] { "StopDevice", "StartDevice", "ConnectDevice", "DisconnectDevice", "CloseDevice", "ResetDevice" })
            {
                reply = await Server.Client.PostAsync($"/api/CashDevice/{endpoint}?deviceID=NOTE_VALIDATOR-nowhere", null);
                Assert.Equal(404, (int)reply.StatusCode);
            }
            reply = await Server.Client.GetAsync("/api/CashDevice/GetCompleteCashDevice?deviceID=NOTE_VALIDATOR-nowhere");
            Assert.Equal(404, (int)reply.StatusCode);
        }
    }
}

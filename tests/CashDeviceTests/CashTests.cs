using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 7 to 10: accepting cash, inhibits, levels and currency, routes
    public class CashTests
    {
        /// <summary>
        /// Every bit set means no channel is inhibited, which is the mask the unit holds at
        /// start-up.
        /// </summary>
        private const uint AllEnabled = 0xFFFFFFFF;

        private static Task Until(CashDeviceStandIn.Device unit, Func<bool> condition, string what) => DeviceTests.Until(unit, condition, what);

        private static T Read<T>(CashDeviceStandIn.Device unit, Func<T> read)
        {
            lock (unit.Sync)
            {
                return read();
            }
        }


        private static async Task<int[]> Stored(Device device)
        {
            var (status, body) = await device.Get("GetAllLevels");
            Assert.Equal(200, status);
            return JsonDocument.Parse(body).RootElement.GetProperty("levels").EnumerateArray().Select(l => l.GetProperty("stored").GetInt32()).ToArray();
        }

        [Fact]
        public async Task NotesWaitInEscrowForTheHostsDecision()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true, SetRoutes = new[] { new { Denomination = "1000 EUR", Route = 1 } } });
            var unit = device.StandIn.Device;
            // Open only sends the settings, so the test waits until the unit has applied them
            // before inserting a note.
            await Until(unit, () => unit.Enabled && unit.Channels[1].Route == 1, "the acceptor enabled");

            // Held until accepted, then stored by its route
            unit.InsertNote(2);
            await device.WaitForStatus("ESCROW", "1000");
            // Gives the host time to act wrongly; a note left in escrow must still be uncounted in
            // both the store and the cashbox.
            await Task.Delay(400);
            Assert.Equal((0, 0), Read(unit, () => (unit.Channels[1].Stored, unit.Channels[1].Cashbox)));
            Assert.Equal(200, (await device.Post("AcceptFromEscrow")).Status);
            await device.WaitForStatus("STORED", "1000");
            // Route 1 sends the 1000 note to Stored; route 0, the default for 2000, sends notes to
            // Cashbox and is reported as STACKED.
            Assert.Equal(1, Read(unit, () => unit.Channels[1].Stored));

            // Stored after a credit the host cannot resolve, it is reported as unknown
            unit.AddEvent(0xEE, 0x00);
            unit.AddEvent(0xDB);
            await device.WaitForStatus("STORED", "\"value\":0");

            // Handed back, nothing is counted
            unit.InsertNote(3);
            await device.WaitForStatus("ESCROW", "2000");
            Assert.Equal(200, (await device.Post("ReturnFromEscrow")).Status);
            await device.WaitForStatus("REJECTED");
            // A returned note only raises NotesRejected, here to 1.
            Assert.Equal((0, 0, 1), Read(unit, () => (unit.Channels[2].Stored, unit.Channels[2].Cashbox, unit.NotesRejected)));

            // Accepted with no call, stacked by its route
            Assert.Equal(200, (await device.Post("SetAutoAccept", true)).Status);
            Assert.Equal("true", (await device.Get("GetAutoAccept")).Body);
            unit.InsertNote(3);
            await device.WaitForStatus("STACKED", "2000");
            Assert.Equal(1, Read(unit, () => unit.Channels[2].Cashbox));

            // Disabled, the unit refuses notes
            Assert.Equal(200, (await device.Post("DisableAcceptor")).Status);
            await Until(unit, () => !unit.Enabled, "the acceptor disabled");
            unit.InsertNote(3);
            await device.WaitForStatus("REJECTED");
            // The disabled unit rejects the note, so NotesRejected goes from 1 to 2 while the
            // cashbox stays at the 1 from the auto-accepted note.
            Assert.Equal((1, 2), Read(unit, () => (unit.Channels[2].Cashbox, unit.NotesRejected)));
            Assert.Equal(200, (await device.Post("EnableAcceptor")).Status);
            await Until(unit, () => unit.Enabled, "the acceptor enabled again");
        }

        [Fact]
        public async Task EachInhibitEndpointSetsTheMaskTheUnitApplies()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true, EnableAutoAcceptEscrow = true });
            var unit = device.StandIn.Device;

            // Each call must return 200 and then bring the unit's mask to the expected value;
            // Until waits for the change to arrive over the link.
            async Task Sets(string endpoint, object body, uint mask)
            {
                Assert.Equal(200, (await device.Post(endpoint, body)).Status);
                await Until(unit, () => unit.InhibitMask == mask, $"mask {mask:X8} from {endpoint}");
            }

            // Bits 0 to 3 are the channels for 500, 1000, 2000 and 5000 EUR, and a cleared bit
            // means inhibited. Each step below starts from the mask the previous one left.
            await Sets("SetDenominationInhibits", new { ValueCountryCodes = new[] { "500 EUR", "1000 EUR" }, Inhibit = true }, AllEnabled & ~0b0011u);
            await Sets("SetDenominationInhibit", new { Value = 1000, CountryCode = "EUR", Inhibit = false }, AllEnabled & ~0b0001u);
            await Sets("SetDenominationInhibitSingleCurrency", new { Value = 5000, Inhibit = true }, AllEnabled & ~0b1001u);
            await Sets("SetDenominationInhibitsSingleCurrency", new { Values = new[] { 2000, 1000 }, Inhibit = true }, AllEnabled & ~0b1111u);
            // Index 1 is the 1000 channel, so the index is zero-based: 0b1111 becomes 0b1101, and
            // 1000 is enabled again.
            await Sets("SetDenominationInhibitByIndex", new { Index = 1, Inhibit = false }, AllEnabled & ~0b1101u);

            // The unit refuses an inhibited note for that reason and takes an enabled one
            unit.InsertNote(3);
            await device.WaitForStatus("REJECTED");
            Assert.Equal(CashDeviceStandIn.Device.REJECT_CHANNEL_INHIBIT, Read(unit, () => unit.LastRejectCode));
            unit.InsertNote(2);
            await device.WaitForStatus("STACKED", "1000");
            Assert.Equal((0, 1), Read(unit, () => (unit.Channels[2].Cashbox, unit.Channels[1].Cashbox)));
        }

        [Fact]
        public async Task LevelsAndCurrencyComeFromTheUnit()
        {
            using var device = await Device.Open(6);
            var unit = device.StandIn.Device;
            // Levels are set directly on the unit, under the lock, so the host can only learn them
            // by asking.
            lock (unit.Sync)
            {
                unit.Channels[0].Stored = 3;
                unit.Channels[2].Stored = 2;
            }

            Assert.Equal(new[] { 3, 0, 2, 0 }, await Stored(device));
            // 3 × 500 + 2 × 2000 = 5500 EUR. GBP gives 0 because no channel is in GBP. The body is
            // the bare JSON string of the currency.
            Assert.Equal("{\"countryCode\":\"EUR\",\"storedValue\":5500}", (await device.GetWithBody("GetStoredValue", "EUR")).Body);
            Assert.Equal("{\"countryCode\":\"GBP\",\"storedValue\":0}", (await device.GetWithBody("GetStoredValue", "GBP")).Body);

            var channels = JsonDocument.Parse((await device.Get("GetCurrencyAssignment")).Body).RootElement.EnumerateArray().ToList();
            Assert.Equal(unit.Channels.Select(c => (c.Number, c.Value, c.Country)),
                channels.Select(c => (c.GetProperty("channel").GetInt32(), c.GetProperty("value").GetUInt32(), c.GetProperty("countryCode").GetString()!)));

            Assert.Equal(200, (await device.Post("SetDenominationLevel", new { Value = 1000, CountryCode = "EUR", NumCoinsToAdd = 4 })).Status);
            // The 4 is added to a level of 0, giving 4, and GetAllLevels then reports it next to
            // the earlier 3 and 2.
            Assert.Equal(4, Read(unit, () => unit.Channels[1].Stored));
            Assert.Equal(new[] { 3, 4, 2, 0 }, await Stored(device));
        }

        [Fact]
        public async Task RoutesDecideWhereTheNextNoteGoes()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true, EnableAutoAcceptEscrow = true });
            var unit = device.StandIn.Device;

            Assert.Equal(200, (await device.Post("SetDenominationRoute", new { Value = 2000, CountryCode = "EUR", Route = 1 })).Status);
            // A 200 status alone does not show that the route was set; the test waits for the
            // status item that reports the route call finished.
            await device.WaitForStatus("SetDenominationRouteFinished", "true");
            Assert.Equal(1, Read(unit, () => unit.Channels[2].Route));
            unit.InsertNote(3);
            await device.WaitForStatus("STORED", "2000");

            Assert.Equal(200, (await device.Post("SetDenominationRouteSingleCurrency", new { Value = 2000, Route = 0 })).Status);
            await device.WaitForStatus("SetDenominationRouteFinished", "true");
            unit.InsertNote(3);
            await device.WaitForStatus("STACKED", "2000");
            // The first 2000 note went to Stored on route 1, and the second went to Cashbox after
            // the route returned to 0.
            Assert.Equal((1, 1), Read(unit, () => (unit.Channels[2].Stored, unit.Channels[2].Cashbox)));

            // The twin coin system's feeder sorts by its sorter routes
            using var coins = await Device.Open(5);
            Assert.Equal(200, (await coins.Post("SetSorterRoute", new { Value = 50, CountryCode = "EUR", SorterRoute = 1 })).Status);
            // After the 50 EUR coin is set to sorter route 1, the test expects index 4 of the
            // unit's SorterRoutes and the fourth entry (index 3) of the host's six-entry list to
            // carry that route.
            Assert.Equal(1, Read(coins.StandIn.Device, () => coins.StandIn.Device.SorterRoutes[4]));
            var routes = JsonDocument.Parse((await coins.Get("GetSorterRouteAssignment")).Body).RootElement;
            Assert.Equal(new[] { 0, 0, 0, 1, 0, 0 }, routes.EnumerateArray().Select(r => r.GetProperty("currentSorterRoute").GetInt32()));
        }

        [Fact]
        public async Task EscrowDecisionsNeedANoteInEscrow()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true });
            var unit = device.StandIn.Device;
            // With nothing in escrow, both escrow decisions are refused with 400.
            Assert.Equal(400, (await device.Post("AcceptFromEscrow")).Status);
            Assert.Equal(400, (await device.Post("ReturnFromEscrow")).Status);

            // Once the note is handed back, it can no longer be accepted
            await Until(unit, () => unit.Enabled, "the acceptor enabled");
            unit.InsertNote(1);
            await device.WaitForStatus("ESCROW", "500");
            Assert.Equal(200, (await device.Post("ReturnFromEscrow")).Status);
            await device.WaitForStatus("REJECTED");
            // Once the note has been returned, escrow is empty again, so accepting fails and
            // neither the stacked nor the stored count moves.
            Assert.Equal(400, (await device.Post("AcceptFromEscrow")).Status);
            Assert.Equal((0, 0), Read(unit, () => (unit.NotesStacked, unit.NotesStored)));
        }

        [Fact]
        public async Task UnknownDenominationsAndIndexesChangeNothing()
        {
            using var device = await Device.Open(6);
            var unit = device.StandIn.Device;
            // Waits for the start-up mask, so that the final comparison cannot pass just because
            // the unit had not yet been set.
            await Until(unit, () => unit.InhibitMask == AllEnabled, "the start-up mask");

            // 700 is no channel's value, and 500 exists only in EUR, so both are refused.
            Assert.Equal(400, (await device.Post("SetDenominationInhibit", new { Value = 700, CountryCode = "EUR", Inhibit = true })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationInhibit", new { Value = 500, CountryCode = "GBP", Inhibit = true })).Status);
            // One unknown entry fails the whole list; the unchanged mask below shows that 500 EUR
            // was not inhibited either. A value without the space before the currency is refused
            // too.
            Assert.Equal(400, (await device.Post("SetDenominationInhibits", new { ValueCountryCodes = new[] { "500 EUR", "700 EUR" }, Inhibit = true })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationInhibits", new { ValueCountryCodes = new[] { "500EUR" }, Inhibit = true })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationInhibitSingleCurrency", new { Value = 700, Inhibit = true })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationInhibitsSingleCurrency", new { Values = new[] { 500, 700 }, Inhibit = true })).Status);
            // Index 4 is past the last of the four channels, 0 to 3.
            Assert.Equal(400, (await device.Post("SetDenominationInhibitByIndex", new { Index = 4, Inhibit = true })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationRoute", new { Value = 700, CountryCode = "EUR", Route = 1 })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationRouteSingleCurrency", new { Value = 700, Route = 1 })).Status);
            Assert.Equal(400, (await device.Post("SetDenominationLevel", new { Value = 700, CountryCode = "EUR", NumCoinsToAdd = 1 })).Status);
            // Lets any command the server might still send reach the unit before its state is
            // checked.
            await Task.Delay(400);
            lock (unit.Sync)
            {
                Assert.Equal(AllEnabled, unit.InhibitMask);
                // Every channel must still have route 0 and a stored level of 0.
                Assert.All(unit.Channels, c => Assert.Equal((0, 0), (c.Route, c.Stored)));
            }
            // Also refused on this note unit, for the same unknown value.
            Assert.Equal(400, (await device.Post("SetSorterRoute", new { Value = 700, CountryCode = "EUR", SorterRoute = 1 })).Status);
        }
    }
}

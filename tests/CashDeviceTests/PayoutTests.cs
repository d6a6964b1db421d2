using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 11 to 13: payout, emptying and refilling, cashbox counts; and the payout rules they
    // rest on
    public class PayoutTests
    {
        private static T Read<T>(CashDeviceStandIn.Device unit, Func<T> read)
        {
            lock (unit.Sync)
            {
                return read();
            }
        }

        // Waits (bounded) until the stand-in's state meets the condition
        private static async Task Until(CashDeviceStandIn.Device unit, Func<bool> condition, string what)
        {
            // Tries up to 50 times, 50 ms apart (about 2.5 s), then asserts once more, so a
            // timeout fails with a message naming what was awaited.
            for (int i = 0; i < 50 && !Read(unit, condition); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(Read(unit, condition), $"the stand-in never saw {what}");
        }

        // The stored levels as GetAllLevels shows them, channel order
        private static async Task<int[]> Stored(Device device)
        {
            var (status, body) = await device.Get("GetAllLevels");
            Assert.Equal(200, status);
            // Takes the stored count from each entry of the levels array. A missing property or a
            // non-integer value throws, which fails the test.
            return JsonDocument.Parse(body).RootElement.GetProperty("levels").EnumerateArray().Select(l => l.GetProperty("stored").GetInt32()).ToArray();
        }

        // Adds to the levels through SetDenominationLevel, then reads them (the host checks
        // payouts by denomination and floats against the levels it last read)
        private static async Task Fill(Device device, params (uint Value, uint Count)[] levels)
        {
            // Each count is added to what is already stored, not set: Fill with (1000, 4) on a
            // stored 1 leaves 5.
            foreach (var (value, count) in levels)
            {
                Assert.Equal(200, (await device.Post("SetDenominationLevel", new { Value = value, CountryCode = "EUR", NumCoinsToAdd = count })).Status);
            }
            // The result is discarded; the read is made so the host's view of the levels is
            // current before a payout is checked against it.
            await Stored(device);
        }

        // Payouts, floats and empties start only while the host's device is idle; its state
        // settles a poll after the last one ends
        private static async Task<(int Status, string Body)> Pay(Device device, string endpoint, object body)
        {
            // Polls GetCompleteCashDevice up to 50 times, 50 ms apart, until deviceState is IDLE.
            // It then posts whether or not idle was seen, leaving a still-busy device for the
            // caller's assertions to catch.
            for (int i = 0; i < 50 && !Regex.IsMatch((await device.Get("GetCompleteCashDevice")).Body, "\"deviceState\":\\s*\"IDLE\""); i++)
            {
                await Task.Delay(50);
            }
            return await device.Post(endpoint, body);
        }

        // Routes a denomination and waits until the host has set it (the request is queued)
        private static async Task Route(Device device, uint value, int route)
        {
            Assert.Equal(200, (await device.Post("SetDenominationRoute", new { Value = value, CountryCode = "EUR", Route = route })).Status);
            // The host queues the route request, so the test waits for RouteFinished to be true
            // before relying on the route.
            await device.WaitForStatus("RouteFinished", "true");
        }

        private static void Completed((int Status, string Body) reply)
        {
            // The reply body is passed as the assertion message, so a failure shows the host's
            // reason.
            Assert.True(reply.Status == 200, reply.Body);
            Assert.Contains("COMPLETED", reply.Body);
        }

        private static void Refused((int Status, string Body) reply, string reason)
        {
            Assert.Equal(400, reply.Status);
            Assert.Contains(reason, reply.Body);
        }

        [Fact]
        public async Task PayoutPaysFromTheLevels()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true, EnablePayout = true });
            var unit = device.StandIn.Device;
            // Two 500, four 1000 and two 2000 notes, and no 5000.
            await Fill(device, (500, 2), (1000, 4), (2000, 2));
            Assert.Equal(new[] { 2, 4, 2, 0 }, await Stored(device));

            // By value: the unit reports DISPENSING and DISPENSED and lowers its levels
            Completed(await Pay(device, "DispenseValue", new { Value = 3500, CountryCode = "EUR" }));
            // 3500 is paid as one each of 500, 1000 and 2000, so each of those channels drops by
            // one.
            await device.WaitForStatus("DISPENSED", "3500");
            Assert.Equal(new[] { 1, 3, 1, 0 }, await Stored(device));
            // The single-currency call takes only a value; 1000 is paid from the 1000 channel.
            Completed(await Pay(device, "DispenseValueSingleCurrency", 1000u));
            Assert.Equal(new[] { 1, 2, 1, 0 }, await Stored(device));

            // By denomination; a poll while it runs takes the events of the payout before, and it
            // still ends
            Task<(int Status, string Body)> polled = Pay(device, "PayoutByDenomination", new { Value = 2000, CountryCode = "EUR", NumNotes = 1 });
            await Until(unit, () => unit.OperationRunning, "the payout");
            await device.Get("GetDeviceStatus");
            Completed(await polled);
            // The array gives a count per channel: one 500 and one 1000, which leaves [0, 1, 0, 0]
            // after the 2000 paid above.
            Completed(await Pay(device, "PayoutMultipleDenominations", new uint[] { 1, 1 }));
            Assert.Equal(new[] { 0, 1, 0, 0 }, await Stored(device));

            // Float keeps the counts asked for and sends the rest to the cashbox, no more than the
            // cashbox payout limit
            await Fill(device, (1000, 4));
            // Adding four 1000 notes makes five stored; a float to three sends two of them to the
            // cashbox.
            Completed(await Pay(device, "Float", new uint[] { 0, 3 }));
            Assert.Equal(new[] { 0, 3, 0, 0 }, await Stored(device));
            // With a cashbox payout limit of one 1000 note, a float to zero moves only one note.
            // Stored goes from 3 to 2, and the cashbox holds the earlier 2 plus 1, which makes 3.
            Assert.Equal(200, (await Pay(device, "SetCashboxPayoutLimit", new uint[] { 0, 1 })).Status);
            Completed(await Pay(device, "Float", new uint[] { 0, 0 }));
            Assert.Equal(new[] { 0, 2, 0, 0 }, await Stored(device));
            Assert.Equal(3, Read(unit, () => unit.Channels[1].Cashbox));

            // The payout limit and the count of the last payout
            Assert.Equal(200, (await device.Post("SetPayoutLimit", (ushort)1)).Status);
            // With a payout limit of 1, a payout of two notes is refused and a payout of one note
            // passes; the payout count then reports that single note.
            Assert.Equal(400, (await Pay(device, "PayoutMultipleDenominations", new uint[] { 0, 2 })).Status);
            Completed(await Pay(device, "PayoutMultipleDenominations", new uint[] { 0, 1 }));
            Assert.Contains("PayoutCount = 1", (await device.Get("GetPayoutCount")).Body);

            // A disabled payout refuses
            Assert.Equal(200, (await device.Post("DisablePayout")).Status);
            Refused(await Pay(device, "DispenseValue", new { Value = 1000, CountryCode = "EUR" }), "DEVICE_DISABLED");
            // Payout is turned back on with both EnablePayoutDevice and EnablePayout before the
            // last 1000 is paid.
            Assert.Equal(200, (await device.Post("EnablePayoutDevice")).Status);
            Assert.Equal(200, (await device.Post("EnablePayout")).Status);
            Completed(await Pay(device, "DispenseValue", new { Value = 1000, CountryCode = "EUR" }));
            Assert.Equal(new[] { 0, 0, 0, 0 }, await Stored(device));

            // A halted payout ends with HALTED; what was not paid stays stored
            await Fill(device, (2000, 4));
            // The host is polled once so the state left by the previous payout has settled before
            // this payout starts.
            await device.Get("GetDeviceStatus");
            Task<(int Status, string Body)> payout = Pay(device, "DispenseValue", new { Value = 8000, CountryCode = "EUR" });
            await Until(unit, () => unit.OperationRunning, "the payout");
            Assert.Equal(200, (await device.Post("HaltPayout")).Status);
            Refused(await payout, "HALTED");
            string halted = await device.WaitForStatus("HALTED");
            // The amount paid is taken from the HALTED event. Each 2000 paid takes one note, so if
            // 4000 was paid, 2 notes stay stored.
            uint paid = uint.Parse(Regex.Match(halted, "\"HALTED\",\"value\":(\\d+)").Groups[1].Value);
            Assert.True(paid < 8000);
            Assert.Equal(new[] { 0, 0, 4 - (int)(paid / 2000), 0 }, await Stored(device));
        }

        // The smart currency system builds its channel table from its datasets after start-up
        [Fact]
        public async Task SmartCurrencySystemPaysOut()
        {
            using var device = await Device.Open(12, new { EnableAcceptor = true, EnablePayout = true });
            // Three 500 and two 1000 notes; 1500 is paid as one of each, which leaves [2, 1, 0,
            // 0].
            await Fill(device, (500, 3), (1000, 2));
            Completed(await Pay(device, "DispenseValue", new { Value = 1500, CountryCode = "EUR" }));
            Assert.Equal(new[] { 2, 1, 0, 0 }, await Stored(device));

            // Opened again on a unit with two datasets, the table holds both
            lock (device.StandIn.Device.Sync)
            {
                device.StandIn.Device.Datasets = 2;
            }
            // The device is closed and reopened on the same port, so the host rebuilds its channel
            // table after the unit gains a second dataset.
            Assert.Equal(200, (await device.Post("CloseDevice")).Status);
            Assert.Equal(200, (await device.Post("OpenConnection", new { ComPort = device.Port, EnableAcceptor = true, EnablePayout = true })).Status);
            await Fill(device, (2000, 1), (5000, 1));
            // 7000 is paid from the 2000 and 5000 added after reopening, so the earlier levels of
            // 2 and 1 stay.
            Completed(await Pay(device, "DispenseValue", new { Value = 7000, CountryCode = "EUR" }));
            Assert.Equal(new[] { 2, 1, 0, 0 }, await Stored(device));
        }

        [Fact]
        public async Task EmptyingAndRefillingMoveTheStoredCash()
        {
            using (var device = await Device.Open(6, new { EnableAcceptor = true, EnablePayout = true }))
            {
                var unit = device.StandIn.Device;
                await Fill(device, (500, 2), (1000, 3));
                // SmartEmpty of module 0 sends every stored note to the cashbox: two 500 and three
                // 1000.
                Completed(await Pay(device, "SmartEmpty", new { ModuleNumber = 0 }));
                await device.WaitForStatus("EMPTYING");
                Assert.Equal(new[] { 0, 0, 0, 0 }, await Stored(device));
                Assert.Equal((2, 3), Read(unit, () => (unit.Channels[0].Cashbox, unit.Channels[1].Cashbox)));

                await Fill(device, (1000, 2));
                // Each fill is purged and awaited to PURGED before the next fill. The cashbox ends
                // at [2, 5, 1, 1], with the 1000 channel at 3 plus 2.
                Assert.Equal(200, (await device.Post("Purge")).Status);
                await device.WaitForStatus("PURGED");
                await Fill(device, (2000, 1));
                Assert.Equal(200, (await device.Post("PurgeDevice", (byte)1)).Status);
                await device.WaitForStatus("PURGED");
                await Fill(device, (5000, 1));
                Assert.Equal(200, (await device.Post("PurgeDeviceHopper", new { Device = 0, Hopper = 1 })).Status);
                await device.WaitForStatus("PURGED");
                Assert.Equal(new[] { 0, 0, 0, 0 }, await Stored(device));
                Assert.Equal(new[] { 2, 5, 1, 1 }, Read(unit, () => unit.Channels.Select(c => (int)c.Cashbox).ToArray()));
            }

            // A unique log under the temp directory; it is deleted after the using block has
            // closed the device.
            string log = Path.Combine(Path.GetTempPath(), $"ssp-log-{Guid.NewGuid():N}.log");
            using (var device = await Device.Open(18, new { EnableAcceptor = true, EnablePayout = true, LogFilePath = log }))
            {
                var unit = device.StandIn.Device;
                // Modules that did not change, the main unit without a denomination among them,
                // are not reported as changed
                Assert.Equal(200, (await device.Get("GetModulesInfo")).Status);
                Assert.DoesNotContain("module(s) state changed", InfoTests.ReadShared(log));
                // After 1000 and 2000 are routed to 2 and 3, the host reports replenish mode.
                await Route(device, 1000, 2);
                await Route(device, 2000, 3);
                Assert.Equal((200, "RC_MODE_REPLENISH"), await device.Get("GetRCMode"));

                // Replenishing moves cassette notes into the recyclers; one without a recycler
                // goes to the tray
                unit.LoadCassette(2, 2);
                unit.LoadCassette(3, 1);
                unit.LoadCassette(1, 1);
                Assert.Equal(200, (await device.Post("RefillMode", true)).Status);
                await Until(unit, () => unit.RefillMode, "refill mode");
                await device.Get("GetDeviceStatus");
                Assert.Equal(200, (await device.Post("Replenish", 4u)).Status);
                string seen = await device.WaitForStatus("DispenserTransaction", "COMPLETED");
                Assert.Contains("REPLENISH_SENT_TO_RC_TRAY", seen);
                // The notes sent to the recyclers appear as two 1000 and one 2000 stored.
                Assert.Equal(new[] { 0, 2, 1, 0 }, await Stored(device));
                Assert.Contains("Recycler Total In: 3", (await device.Get("GetRecyclerCounters")).Body);
                Assert.Equal(200, (await device.Get("GetModulesInfo")).Status);

                // Recycler 1 emptied to the cashbox
                Completed(await Pay(device, "SmartEmpty", new { ModuleNumber = 1 }));
                // Emptying module 1 takes the two 1000 notes to the cashbox, leaves only the 2000,
                // and counts two notes out.
                Assert.Equal(new[] { 0, 0, 1, 0 }, await Stored(device));
                Assert.Contains("Recycler Total Out: 2", (await device.Get("GetRecyclerCounters")).Body);
                Assert.Equal(200, (await device.Post("RefillMode", false)).Status);
                await Until(unit, () => !unit.RefillMode, "refill mode off");

                // A denomination routed to the cassette puts it in payout mode
                await Route(device, 5000, 6);
                Assert.Equal((200, "RC_MODE_PAYOUT"), await device.Get("GetRCMode"));
            }
            File.Delete(log);
        }

        [Fact]
        public async Task CashboxCountsAddReadAndClear()
        {
            using var device = await Device.Open(9, new { EnableAcceptor = true, EnablePayout = true });
            // Cashbox counts add up: 5 and then 2 of 100 give 7. The 300 request is refused, and
            // the total stays 7.
            var r = await device.Post("SetCashboxLevels", new { NumCoinsToAdd = 5, Denomination = 100, CountryCode = "EUR" });
            Assert.True(r.Status == 200, r.Body);
            Assert.Equal(200, (await device.Post("SetCashboxLevels", new { NumCoinsToAdd = 2, Denomination = 100, CountryCode = "EUR" })).Status);
            Assert.Equal(400, (await device.Post("SetCashboxLevels", new { NumCoinsToAdd = 2, Denomination = 300, CountryCode = "EUR" })).Status);
            Assert.Contains("7 x 100 EUR", (await device.Get("GetCashboxLevels")).Body);
            // After clearing, the denomination is still listed, with a count of 0.
            Assert.Equal(200, (await device.Post("ClearCashboxLevels")).Status);
            Assert.Contains("0 x 100 EUR", (await device.Get("GetCashboxLevels")).Body);
        }

        [Fact]
        public async Task PayoutsTheLevelsCannotMakeOrThatOverlapAreRefused()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true, EnablePayout = true });
            var unit = device.StandIn.Device;
            // 4000 in all: two 1000 and one 2000.
            await Fill(device, (1000, 2), (2000, 1));

            // 5000 is more than the 4000 stored. 3500 is within it but cannot be made from 1000
            // and 2000 notes. Two 2000 notes are asked for where only one is stored. A value of 0
            // is refused as not payable exactly.
            Refused(await Pay(device, "DispenseValue", new { Value = 5000, CountryCode = "EUR" }), "NOT_ENOUGH_VALUE");
            Refused(await Pay(device, "DispenseValue", new { Value = 3500, CountryCode = "EUR" }), "CANNOT_PAY_EXACT_AMOUNT");
            Refused(await Pay(device, "PayoutByDenomination", new { Value = 2000, CountryCode = "EUR", NumNotes = 2 }), "NOT_ENOUGH_VALUE");
            Refused(await Pay(device, "DispenseValue", new { Value = 0, CountryCode = "EUR" }), "CANNOT_PAY_EXACT_AMOUNT");
            // None of the refused payouts moved any notes.
            Assert.Equal(new[] { 0, 2, 1, 0 }, await Stored(device));

            // A second payout while one runs
            Task<(int Status, string Body)> payout = Pay(device, "DispenseValue", new { Value = 4000, CountryCode = "EUR" });
            await Until(unit, () => unit.OperationRunning, "the payout");
            // This request is posted directly rather than through Pay, which would wait for idle;
            // the running payout makes the host answer BUSY.
            Refused(await device.Post("DispenseValue", new { Value = 1000, CountryCode = "EUR" }), "BUSY");
            Completed(await payout);
            // The 4000 payout takes every stored note.
            Assert.Equal(new[] { 0, 0, 0, 0 }, await Stored(device));
        }
    }
}

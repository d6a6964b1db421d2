/*
 * Tests the coin-mechanism and barcode-ticket endpoints of the cash device HTTP API against a unit
 * object whose state the tests read and change directly. Each test opens a device through
 * Device.Open with open options and checks the messages in device.Opened. It then drives endpoints
 * through Post and Get and confirms the effect either on the unit's fields or in the status text
 * from WaitForStatus. The acceptor must report Enabled before coins or tickets are inserted, so
 * each insert waits on Until(() => unit.Enabled).
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 14 and 15: coin handling and barcode tickets
    public class CoinAndBarcodeTests
    {

        // Waits (bounded) until the stand-in's state holds
        private static void Until(Func<bool> condition)
        {
            // Checks up to 50 times, 100 ms apart, so the wait lasts about five seconds at most
            // and ends early once the condition holds.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            // The condition is tested once more after the loop, so a success that comes just after
            // the last sleep still passes, and a timeout fails the test here.
            Assert.True(condition());
        }

        [Fact]
        public async Task CoinHandling()
        {
            // The hopper options and the coin inhibit are applied as part of the open, and each
            // outcome comes back as a text field of device.Opened.
            using var device = await Device.Open(9, new
            {
                EnableAcceptor = true,
                SetHopperOptions = new { Reg0 = 0xA1, Reg1 = 0x02 },
                SetCoinMechInhibits = new { ValueCountryCodes = new[] { "5 EUR" }, Inhibit = true },
            });
            var unit = device.StandIn.Device;
            Assert.Equal("Successfully set hopper options.", device.Opened.GetProperty("hopperOptions").GetString());
            Assert.Equal("Successfully set coin mech inhibits.", device.Opened.GetProperty("coinMechInhibits").GetString());
            // The register value given in the open options reaches the unit unchanged.
            Assert.Equal(0xA1, unit.HopperRegister0);
            Until(() => unit.Enabled);
            // InsertCoin returns whether the unit took the coin: coin 1 is refused after the
            // open-time inhibit, while coin 2 is still taken.
            Assert.False(unit.InsertCoin(1));
            Assert.True(unit.InsertCoin(2));

            Assert.Equal(200, (await device.Post("SetHopperOptions", new { Reg0 = 0x12, Reg1 = 0x34 })).Status);
            // The read-back prints the registers as hex digits with no prefix, so 0x12 and 0x34
            // show as 12 and 34.
            Assert.Contains("{ Reg0 = 12, Reg1 = 34 }", (await device.Get("GetHopperOptions")).Body);

            // Each stir is awaited to STIRRED before the next one starts, because a stir requested
            // while another runs is refused with 400.
            Assert.Equal(200, (await device.Post("CoinStir", 1)).Status);
            Assert.Contains("STIRRING", await device.WaitForStatus("STIRRED"));
            Assert.Equal(200, (await device.Post("CoinStirWithMode", new { Seconds = 1, ModeByte = 3 })).Status);
            Assert.Contains("STIRRING", await device.WaitForStatus("STIRRED"));

            // The device index 0 goes in the request body, and the whole formatted line for device
            // 0 is matched.
            Assert.Contains("CoinAcceptanceDevice0 = 01 00 00 00 00 00 00 00 64", (await device.GetWithBody("GetCoinAcceptance", 0)).Body);

            // The three fields are set together under unit.Sync, so the exit and lifter queries
            // see them as one consistent change.
            lock (unit.Sync)
            {
                unit.CoinsPaidOut = 5;
                unit.LastOperation = new CashDeviceStandIn.OperationData { Valid = true, PaidOut = new ushort[] { 0, 2, 1, 0, 0, 0 } };
                unit.LifterJammed = true;
            }
            // CoinsPayoutRequest is 3, the sum of the PaidOut entries 0+2+1+0+0+0, while
            // CoinsSeenAtExitSensor echoes CoinsPaidOut, which is 5.
            Assert.Contains("CoinsPayoutRequest = 3, CoinsSeenAtExitSensor = 5", (await device.Get("GetCoinsExit")).Body);
            Assert.Contains("LifterConnected = True, LifterOptoClear = True, LifterJammed = True", (await device.Get("GetLifterStatus")).Body);

            // The event after a lifter event is read; a lone calibration failure gives its code
            unit.AddEvent(0x9B, 0x10, 0x18, 0x04);
            unit.AddEvent(0xE3);
            // Reaching CASHBOX_REMOVED shows that the event queued behind the multi-byte lifter
            // event was read.
            await device.WaitForStatus("CASHBOX_REMOVED");
            unit.AddEvent(0x83, 0x02);
            // The data byte 0x02 after the event code is reported as value 2.
            await device.WaitForStatus("CALIBRATION_FAILED", "\"value\":2");

            // Coin 2 is the probe both ways: it is refused while the mech is disabled and taken
            // again once it is re-enabled.
            Assert.Equal(200, (await device.Post("EnableCoinMechOrFeeder", false)).Status);
            Assert.False(unit.InsertCoin(2));
            Assert.Equal(200, (await device.Post("EnableCoinMechOrFeeder", true)).Status);
            Assert.True(unit.InsertCoin(2));

            // The reply echoes the count, and the unit field confirms that it reached the unit.
            Assert.Contains("NoPayinCount = 7", (await device.Post("SetNoPayinCount", 7)).Body);
            Assert.Equal(7, unit.NoPayinCount);
        }

        [Fact]
        public async Task TwinCoinSystemTakesItsOpenOptionsAndRefusesBadInput()
        {
            // One of the two feeder routes is invalid, yet the open still completes and reports
            // each route's result separately.
            using var device = await Device.Open(5, new
            {
                EnableAcceptor = true,
                SetTwinMode = 2,
                SetFeederRoutes = new[] { new { Denomination = "100 EUR", Route = 1 }, new { Denomination = "20 EUR", Route = 4 } },
            });
            var unit = device.StandIn.Device;
            Assert.Equal("Successfully set twin mode to Twin Single Smart Coin System.", device.Opened.GetProperty("twinMode").GetString());
            string routes = device.Opened.GetProperty("feederRoutes").GetString()!;
            Assert.Contains("SUCCESS: Set feeder route for 100 EUR to SLAVE ROUTE.", routes);
            Assert.Contains("FAILED: Set feeder route for 20 EUR to UNKNOWN ROUTE.", routes);
            // Only the successful route is stored: key 5 holds route 1, and key 3 has no entry.
            Assert.Equal(2, unit.TwinMode);
            Assert.Equal(1, unit.SorterRoutes[5]);
            Assert.False(unit.SorterRoutes.ContainsKey(3));

            // The endpoint name is spelled SetTwInMode as the API has it.
            Assert.Equal(200, (await device.Post("SetTwInMode", 3)).Status);
            Assert.Equal(3, unit.TwinMode);
            // Mode 7 is refused with 400 and TwinMode stays 3, so a refused request leaves the
            // unit as it was.
            Assert.Equal(400, (await device.Post("SetTwInMode", 7)).Status);
            Assert.Equal(3, unit.TwinMode);

            // A stir needs a paddle mode of 1 to 5 and is refused while another runs
            Assert.Equal(400, (await device.Post("CoinStirWithMode", new { Seconds = 1, ModeByte = 9 })).Status);
            // The two-second stir is accepted, and the second request, sent while it still runs,
            // is refused.
            Assert.Equal(200, (await device.Post("CoinStir", 2)).Status);
            Assert.Equal(400, (await device.Post("CoinStir", 1)).Status);
        }

        [Fact]
        public async Task BarcodeTickets()
        {
            using var device = await Device.Open(6, new { EnableAcceptor = true });
            var unit = device.StandIn.Device;

            // EnableReaders 2 reads back as Bottom and format 1 as Interleaved 2 of 5, while the
            // character count is echoed as the string "6".
            Assert.Equal(200, (await device.Post("SetBarcodeReaderConfiguration", new { EnableReaders = 2, BarCodeFormat = 1, NumberOfCharacters = 6 })).Status);
            string config = (await device.Get("GetBarcodeReaderConfiguration")).Body;
            Assert.Contains("\"barCodeHardwareStatus\":\"Both fitted\",\"readerEnabled\":\"Bottom\",\"barCodeFormat\":\"Interleaved 2 of 5\",\"numberOfCharacters\":\"6\"", config);

            // The inhibit byte travels in the query suffix with a null body, and 252 reads back as
            // both currency and barcode enabled.
            Assert.Equal(200, (await device.Post("SetBarcodeInhibit", null, "&inhibitByte=252")).Status);
            Assert.Contains("Both Currency and Barcode Enabled", (await device.Get("GetBarcodeInhibit")).Body);

            Until(() => unit.Enabled);
            // RunLine takes a text command line, and here it reports the ticket of six characters
            // as taken.
            Assert.True(unit.RunLine("ticket 123456"));
            // The ticket goes through ESCROW on its way to the validated event, and GetBarcodeData
            // then shows it held in escrow with its data.
            Assert.Contains("ESCROW", await device.WaitForStatus("BAR_CODE_TICKET_VALIDATED"));
            Assert.Contains("{\"ticketStatus\":\"Ticket in escrow\",\"barcodeData\":\"123456\"}", (await device.Get("GetBarcodeData")).Body);

            // Accepting from escrow moves the ticket on, which shows up as the acknowledge event
            // and the status Ticket stacked.
            Assert.Equal(200, (await device.Post("AcceptFromEscrow")).Status);
            await device.WaitForStatus("BAR_CODE_TICKET_ACKNOWLEDGE");
            Assert.Contains("Ticket stacked", (await device.Get("GetBarcodeData")).Body);
        }

        [Fact]
        public async Task TicketsAreRefusedOrReturnedAsTheReaderSettingsSay()
        {
            using var device = await Device.Open(0, new { EnableAcceptor = true });
            var unit = device.StandIn.Device;
            Until(() => unit.Enabled);

            // No reader enabled, then barcodes inhibited (the default): the ticket goes back
            Assert.False(unit.InsertTicket("4711"));
            // Enabling readers alone does not admit tickets while barcodes stay inhibited, and
            // GetBarcodeData then has no valid data.
            Assert.Equal(200, (await device.Post("SetBarcodeReaderConfiguration", new { EnableReaders = 3, BarCodeFormat = 1, NumberOfCharacters = 4 })).Status);
            Assert.False(unit.InsertTicket("4711"));
            Assert.Contains("No valid data", (await device.Get("GetBarcodeData")).Body);

            // Readers and format must be ones the unit has; the setting stays as it was
            Assert.Equal(500, (await device.Post("SetBarcodeReaderConfiguration", new { EnableReaders = 4, BarCodeFormat = 1, NumberOfCharacters = 8 })).Status);
            Assert.Equal(500, (await device.Post("SetBarcodeInhibit", null, "&inhibitByte=1")).Status);
            Assert.Contains("\"numberOfCharacters\":\"4\"", (await device.Get("GetBarcodeReaderConfiguration")).Body);

            // Inhibit byte 253 lets tickets through, so the same ticket is now taken into escrow.
            Assert.Equal(200, (await device.Post("SetBarcodeInhibit", null, "&inhibitByte=253")).Status);
            Assert.True(unit.InsertTicket("4711"));
            await device.WaitForStatus("BAR_CODE_TICKET_VALIDATED");
            Assert.Equal(200, (await device.Post("ReturnFromEscrow")).Status);
            // The status is quoted so that only the whole name REJECTED matches, not a longer
            // status that contains it.
            await device.WaitForStatus("\"REJECTED\"");
            Assert.Contains("{\"ticketStatus\":\"Ticket rejected\",\"barcodeData\":\"4711\"}", (await device.Get("GetBarcodeData")).Body);
        }
    }
}

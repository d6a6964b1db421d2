using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 16 to 20: device information, service information, clock, custom command, logging and
    // key options
    public class InfoTests
    {

        /// <summary>
        /// Packs a four-character week-and-year string into the four ASCII byte fields that the
        /// maintenance reset takes, one character per field; "2625" gives 0x32, 0x36, 0x32, 0x35,
        /// which is how GetServiceInformation later prints it. A string shorter than four
        /// characters throws IndexOutOfRangeException.
        /// </summary>
        private static object MaintenanceReset(string weekAndYear) => new
        {
            WeekNumber1AsciiByte = (byte)weekAndYear[0],
            WeekNumber2AsciiByte = (byte)weekAndYear[1],
            YearNumber1AsciiByte = (byte)weekAndYear[2],
            YearNumber2AsciiByte = (byte)weekAndYear[3],
        };

        [Fact]
        public async Task DeviceInformationComesFromTheUnit()
        {
            using var device = await Device.Open(6, new
            {
                EnableAcceptor = true,
                EnableAutoAcceptEscrow = true,
                EnablePayout = true,
                SetRoutes = new[] { new { Denomination = "1000 EUR", Route = 1 } },
            });
            var unit = device.StandIn.Device;
            lock (unit.Sync)
            {
                unit.FirmwareVersion = "0522";
                unit.DatasetVersion = "00042";
                unit.GlobalErrorCode = 0x0207;
            }

            Assert.Equal(200, (await device.Get("GetUnitInfo")).Status);
            // The host puts a prefix on the versions it reads from the unit, so the firmware
            // "0522" comes back as SI060522 and the dataset "00042" as EUR00042.
            Assert.Contains("\"firmware\": \"SI060522\"", (await device.Get("GetCompleteCashDevice")).Body);
            Assert.Contains("ExtendedFirmware = SI060522.", (await device.Get("ExtendeDGetFirmwareVersion")).Body);
            Assert.Contains("ExtendedDataset = EUR00042.", (await device.Get("ExtendedGetDatasetVersion")).Body);
            // The error code is split into bytes, low byte first: 0x0207 gives Reg0 = 07 and Reg1
            // = 02.
            Assert.Contains("Reg0 = 07, Reg1 = 02", (await device.Get("GetGlobalErrorCode")).Body);

            // One note stacked, one stored and paid out, one handed back, once the acceptor is enabled
            for (int i = 0; i < 50 && !(unit.Enabled && RoutedToStore(unit, 1)); i++)
            {
                await Task.Delay(100);
            }
            // The wait above gives up after 50 tries 100 ms apart without failing. Only 1000 EUR
            // was routed to storage, so the 500 note is stacked, and the 1000 note is stored and
            // can then be dispensed.
            unit.InsertNote(1);
            await device.WaitForStatus("STACKED", "500");
            unit.InsertNote(2);
            await device.WaitForStatus("STORED", "1000");
            Assert.Equal(200, (await device.Post("DispenseValue", new { Value = 1000, CountryCode = "EUR" })).Status);
            // With auto-accept off, the next note stops in escrow until the host acts on it, and
            // returning it is counted as a rejection with the host as its reason.
            Assert.Equal(200, (await device.Post("SetAutoAccept", false)).Status);
            unit.InsertNote(1);
            await device.WaitForStatus("ESCROW", "500");
            Assert.Equal(200, (await device.Post("ReturnFromEscrow")).Status);
            await device.WaitForStatus("REJECTED");

            // Each of the three notes shows up once in the counters: one stack, one store plus its
            // dispense, and one reject.
            string counters = (await device.Get("GetCounters")).Body;
            Assert.Contains("Stacked: 1\nStored: 1\nDispensed: 1\n", counters);
            Assert.Contains("Rejected: 1\n", counters);
            Assert.Contains("Host Reject", (await device.Get("GetLastRejectCode")).Body);
        }

        [Fact]
        public async Task MaintenanceResetShowsInTheServiceInformation()
        {
            using var device = await Device.Open(6);
            var unit = device.StandIn.Device;
            lock (unit.Sync)
            {
                unit.NotesStacked = 3;
            }

            // Sub-command 1 reads the note counts. The NotesStacked value set above feeds both the
            // count since the maintenance reset and the module's total cycles.
            Assert.Contains("Notes Since Maintenance Reset: 3\n", (await device.GetWithBody("GetServiceInformation", 1)).Body);
            Assert.Contains("Total cycles: 3\r\n", (await device.GetWithBody("GetServiceInformationForModule", new { Module = 5, SubCommand = 0 })).Body);
            Assert.Contains("Service Level 1 is required. : 49997\r\n", (await device.GetWithBody("GetServiceInformationForModule", new { Module = 0, SubCommand = 1 })).Body);
            lock (unit.Sync)
            {
                // Raising the cycles of service level 1 changes the reported service level to 2,
                // along with the service type it requires.
                unit.ServiceLevelCycles[1] = 3;
            }
            Assert.Contains("Service Level: 2\r\n  Service Type Required: Replace disk", (await device.GetWithBody("GetServiceInformationForModule", new { Module = 0, SubCommand = 0 })).Body);

            // The reset zeroes the count since maintenance but keeps the count since power on. It
            // also stores the week and year, which sub-command 0 shows as the hex of the four
            // ASCII bytes.
            Assert.Equal(200, (await device.Post("SetServiceInformationMaintenanceReset", MaintenanceReset("2625"))).Status);
            string notes = (await device.GetWithBody("GetServiceInformation", 1)).Body;
            Assert.Contains("Notes Since Maintenance Reset: 0\n", notes);
            Assert.Contains("Notes Since Power On: 3\n", notes);
            Assert.Contains("32 36 32 35", (await device.GetWithBody("GetServiceInformation", 0)).Body);
        }

        [Fact]
        public async Task ClockReadsBackTheTimeSet()
        {
            using var device = await Device.Open(6);
            Assert.Equal(200, (await device.Post("SetRealTimeClock", new { Byte1 = 3, Byte2 = 7, Byte3 = 24, Byte4 = 9, Byte5 = 15, Byte6 = 30 })).Status);
            // The six bytes are day, month, two-digit year, hour, minute and second. The check
            // stops at the tens of seconds, so the clock may tick from 30 to 39 before it is read.
            Assert.Contains("RealTimeClock = 3 July 2024 09:15:3", (await device.Get("GetRealTimeClock")).Body);
        }

        [Fact]
        public async Task CustomCommandGoesToTheUnitAsGiven()
        {
            using var device = await Device.Open(6);
            // SET_REAL_TIME_CLOCK 1 December 2025 23:59:00, in hex and decimal
            var (status, body) = await device.Post("SendCustomCommand", new { CustomCommandDataString = "0x64, 0x01, 0x0C, 25, 23, 59, 0" });
            // A known command gets 200 and a fixed success text. The clock read-back shows the
            // bytes reached the unit in the order given, with the decimal 25 taken as the year.
            Assert.Equal(200, status);
            Assert.Equal("Custom command sent successfully.", body);
            Assert.Contains("RealTimeClock = 1 December 2025 23:59:0", (await device.Get("GetRealTimeClock")).Body);

            // A command the unit does not know
            (status, body) = await device.Post("SendCustomCommand", new { CustomCommandDataString = "0xF9, 1" });
            // The unit's refusal of the unknown command becomes a 400 with a fixed failure text.
            Assert.Equal(400, status);
            Assert.Equal("Failed to send custom command.", body);
        }

        [Fact]
        public async Task RawPacketLoggingAndA32BitKeyExchange()
        {
            // A unique name under the temp directory keeps test runs from sharing one log.
            string log = Path.Combine(Path.GetTempPath(), $"ssp-log-{Guid.NewGuid():N}.log");
            try
            {
                // The using declaration ends with the try block, so the device is closed before
                // the finally deletes its log.
                using var device = await Device.Open(6, new { LogFilePath = log });
                // Raw packets are not written to the log until LogRawPackets turns them on.
                Assert.DoesNotContain("| Unencrypted |", ReadShared(log));

                Assert.Equal(200, (await device.Post("LogRawPackets", true)).Status);
                Assert.Equal(200, (await device.Get("GetCounters")).Status);
                // The logged frame is matched as 7F, then a sequence byte that may be 00 or 80, a
                // length of 1, the command byte and two trailing bytes, each written as two hex
                // digits.
                Assert.Matches(@"=> 7F-[08]0-01-58-[0-9A-F]{2}-[0-9A-F]{2} \| Unencrypted \| GET_COUNTERS", ReadShared(log));

                // The key is read before and after the exchange: it must change, and it must fit
                // in 32 bits.
                ulong key = device.StandIn.Link.VariableKey;
                Assert.Equal(200, (await device.Post("KeyExchangeLimit32bit")).Status);
                Assert.NotEqual(key, device.StandIn.Link.VariableKey);
                Assert.True(device.StandIn.Link.VariableKey <= uint.MaxValue);

                // Encrypted commands go on working with the new key
                Assert.Contains("Stacked: 0\n", (await device.Get("GetCounters")).Body);
                // After the exchange, the log must hold a nine-byte packet whose data ends in four
                // zero bytes, as an eight-byte field holding a value within 32 bits, low bytes
                // first, would.
                Assert.Matches(@"=> 7F-[08]0-09-4B-([0-9A-F]{2}-){4}00-00-00-00-", ReadShared(log));
            }
            finally
            {
                File.Delete(log);
            }
        }

        [Fact]
        public async Task RefusedServiceAndClockSettingsChangeNothing()
        {
            using var device = await Device.Open(6);
            // Week 99 and a non-digit are refused; the date stays as it was
            Assert.Equal(400, (await device.Post("SetServiceInformationMaintenanceReset", MaintenanceReset("9925"))).Status);
            Assert.Equal(400, (await device.Post("SetServiceInformationMaintenanceReset", MaintenanceReset("1A25"))).Status);
            // The week and year were never set, so they still print as the ASCII for "0000". This
            // shows that both refused requests left them unchanged.
            Assert.Contains("30 30 30 30", (await device.GetWithBody("GetServiceInformation", 0)).Body);
            // Sub-command 9 is outside what GetServiceInformation accepts, so it is refused.
            Assert.Equal(400, (await device.GetWithBody("GetServiceInformation", 9)).Status);

            // 31 February does not exist
            Assert.Equal(200, (await device.Post("SetRealTimeClock", new { Byte1 = 3, Byte2 = 7, Byte3 = 24, Byte4 = 9, Byte5 = 15, Byte6 = 30 })).Status);
            // A valid time is set first, so the test can see that the refused date does not
            // overwrite it.
            Assert.Equal(400, (await device.Post("SetRealTimeClock", new { Byte1 = 31, Byte2 = 2, Byte3 = 24, Byte4 = 9, Byte5 = 15, Byte6 = 30 })).Status);
            Assert.Contains("3 July 2024", (await device.Get("GetRealTimeClock")).Body);
        }

        /// <summary>
        /// Reads the channel's routing flag under unit.Sync, so the polling loop in
        /// DeviceInformationComesFromTheUnit reads it under the same lock the writes use.
        /// </summary>
        private static bool RoutedToStore(CashDeviceStandIn.Device unit, int channel)
        {
            lock (unit.Sync)
            {
                return unit.Channels[channel].RoutedToStore;
            }
        }

        /// <summary>
        /// Opens the file with ReadWrite sharing because the running device still holds the log
        /// open for writing.
        /// </summary>
        internal static string ReadShared(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}

// A stand-in for a cash device: this file answers the commands of the host's start-up sequence
// (unit information, setup, inhibits, routes, levels, enabling, operation data, clock, reset) and
// the smart currency system's dataset commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        // Identity of the unit; the unit information replies are built from these
        public uint SerialNumber { get; set; }
        public string FirmwareVersion { get; set; } = "0410";
        public string DatasetVersion { get; set; } = "00001";
        public ushort BuildRevision { get; set; } = 410;

        // Host protocol version in use (HostProtocolVersion 06)
        public byte ProtocolVersion { get; set; } = 6;

        // The host's clock setting (64) as an offset from this machine's clock
        public TimeSpan ClockOffset { get; set; }

        // Firmware text (20): a stand-in model code, the unit type and the version
        public string Firmware => $"SI{UnitType:D2}{FirmwareVersion}";

        // Dataset text (21): the currency and the dataset version, 8 characters
        public string Dataset => Channels[0].Country + DatasetVersion;

        // Header code (15): the unit type's code
        public byte HeaderCode => (byte)(0x20 + UnitType);

        // Smart currency system: the country of the active dataset (1A)
        public string ActiveDatasetCountry { get; set; } = "";

        // Smart currency system: the number of datasets (5E) the channel set is split into, in
        // channel order
        public int Datasets { get; set; } = 1;

        [Handlers]
        private void RegisterStartup()
        {
            SerialNumber = 10_000_000u + UnitType * 1000u;
            ActiveDatasetCountry = Channels[0].Country;

            Commands[0x06] = HostProtocolVersion;
            Commands[0x05] = Setup;
            Commands[0x0C] = GetSerialNumber;
            Commands[0x20] = c => Ok(Encoding.ASCII.GetBytes(Firmware));
            Commands[0x21] = c => Ok(Encoding.ASCII.GetBytes(Dataset));
            Commands[0x13] = c => Ok(Encoding.ASCII.GetBytes($"{Firmware}.{BuildRevision}"));
            Commands[0x14] = c => Ok(Encoding.ASCII.GetBytes($"{Dataset}.{Channels.Count}"));
            Commands[0x15] = c => Ok(HeaderCode);
            Commands[0x4F] = GetBuildRevision;
            Commands[0x16] = GetAsciiType;
            Commands[0x73] = ModuleInformation;
            Commands[0x02] = SetInhibits;
            Commands[0x3B] = SetDenominationRoute;
            Commands[0x22] = GetAllLevels;
            Commands[0x53] = CashboxPayoutOperationData;
            Commands[0x0A] = c => { Enabled = true; return Ok(); };
            Commands[0x09] = c => { Enabled = false; return Ok(); };
            Commands[0x5C] = EnablePayoutDevice;
            Commands[0x5B] = c => { PayoutEnabled = false; return Ok(); };
            Commands[0x4E] = SetCashboxPayoutLimit;
            Commands[0x64] = SetRealTimeClock;
            Commands[0x63] = GetRealTimeClock;
            Commands[0x01] = Reset;
            Commands[0x1A] = SetCurrencyInhibit;
            Commands[0x5E] = CountryData;
        }

        private byte[] HostProtocolVersion(byte[] c)
        {
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            ProtocolVersion = c[1];
            return Ok();
        }

        // SETUP_REQUEST, laid out as the host's channel parsers read it
        private byte[] Setup(byte[] c)
        {
            var r = new List<byte> { RESPONSE_OK, UnitType };
            int n = Channels.Count;
            if (IsSmartCurrency)
            {
                // Number of datasets, then the protocol version
                PutUInt16(r, (uint)Datasets);
                r.Add(ProtocolVersion);
            }
            else if (IsCoinType)
            {
                r.AddRange(Encoding.ASCII.GetBytes(FirmwareVersion));
                PutCountry(r, Channels[0].Country);
                r.Add(ProtocolVersion);
                r.Add((byte)n);
                Channels.ForEach(ch => PutUInt16(r, ch.Value));
                Channels.ForEach(ch => PutCountry(r, ch.Country));
            }
            else
            {
                // Firmware version, currency, value multiplier, channel count, channel values and
                // security levels (one byte each), real value multiplier (big-endian), protocol
                // version, then the countries and the values in units of 100
                r.AddRange(Encoding.ASCII.GetBytes(FirmwareVersion));
                PutCountry(r, Channels[0].Country);
                r.AddRange(new byte[] { 0, 0, 1 });
                r.Add((byte)n);
                Channels.ForEach(ch => r.Add((byte)(ch.Value / 100)));
                Channels.ForEach(ch => r.Add(2));
                r.AddRange(new byte[] { 0, 0, 100 });
                r.Add(ProtocolVersion);
                Channels.ForEach(ch => PutCountry(r, ch.Country));
                Channels.ForEach(ch => PutUInt32(r, ch.Value / 100));
            }
            return r.ToArray();
        }

        // Modules that answer for a serial number or build revision on this unit type
        private bool HasModule(byte module)
        {
            return module == 0
                || UnitType == TYPE_NV4000 && module >= 0x10 && module <= 0x17
                || UnitType == TYPE_SPECTRAL_PAYOUT && module == 1
                || (UnitType == TYPE_SMART_COIN_SYSTEM || UnitType == TYPE_TWIN_COIN_SYSTEM) && module == 1
                || UnitType == TYPE_TWIN_COIN_SYSTEM && module == 2
                || IsCoinType && LifterConnected && module == 3;
        }

        // Serial number of a module, big-endian
        private byte[] GetSerialNumber(byte[] c)
        {
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (!HasModule(c[1]))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            uint serial = SerialNumber + c[1];
            return Ok((byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial);
        }

        // Without a module: entries id rev_lo rev_hi for the main unit (00) and, on units with
        // one, the payout module (06). With a module: rev_lo rev_hi of that module.
        private byte[] GetBuildRevision(byte[] c)
        {
            var r = new List<byte> { RESPONSE_OK };
            if (c.Length == 1)
            {
                r.Add(0);
                PutUInt16(r, BuildRevision);
                if (UnitType == TYPE_SPECTRAL_PAYOUT || UnitType == TYPE_NV4000)
                {
                    r.Add(6);
                    PutUInt16(r, BuildRevision + 6u);
                }
                return r.ToArray();
            }
            if (!HasModule(c[1]))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            PutUInt16(r, BuildRevision + (uint)c[1]);
            return r.ToArray();
        }

        // Coin types: the hopper type letter, and the coin feeder's where there is one
        private byte[] GetAsciiType(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            return UnitType == TYPE_SMART_HOPPER ? Ok((byte)'H') : Ok((byte)'H', (byte)'F');
        }

        // 73: the attached modules of a coin unit; 73 10: the NV4000 main unit and its module
        // addresses; 73 11..16: one NV4000 module
        private byte[] ModuleInformation(byte[] c)
        {
            var r = new List<byte> { RESPONSE_OK };
            if (c.Length == 1 && IsCoinType)
            {
                var types = new List<byte>();
                if (UnitType != TYPE_SMART_HOPPER)
                {
                    types.Add(1);       // coin feeder
                }
                if (UnitType == TYPE_TWIN_COIN_SYSTEM)
                {
                    types.Add(2);       // secondary hopper
                }
                if (LifterConnected)
                {
                    types.Add(3);       // lifter
                }
                r.AddRange(new byte[] { 0, ModuleFlags[0], (byte)types.Count });
                r.AddRange(types);
                return r.ToArray();
            }
            if (c.Length != 2 || UnitType != TYPE_NV4000 || c[1] < 0x10 || c[1] > 0x16)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            int module = c[1] - 0x10;
            if (module == 0)
            {
                r.AddRange(new byte[] { 0, ModuleFlags[0], 6, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16 });
                return r.ToArray();
            }
            // Module type: 1 recycler, 2 interface, 3 replenishment cassette
            r.Add((byte)(module <= 4 ? 1 : module == 5 ? 2 : 3));
            r.Add(ModuleFlags[module]);
            Channel? held = module <= 4 ? RecyclerChannel(module) : module == 6 ? CassetteChannel : null;
            PutItem(r, held?.Value ?? 0, held?.Country ?? "");
            PutUInt16(r, module <= 4 ? held?.Stored ?? 0u : module == 6 ? CassetteStored : 0u);
            return r.ToArray();
        }

        private byte[] SetInhibits(byte[] c)
        {
            if (c.Length < 2 || c.Length > 5)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            uint mask = 0;
            for (int i = 1; i < c.Length; i++)
            {
                mask |= (uint)c[i] << (8 * (i - 1));
            }
            InhibitMask = mask;
            return Ok();
        }

        // Routes this unit type can take
        private bool RouteAllowed(byte route)
        {
            if (IsCoinType)
            {
                return route == ROUTE_CASHBOX || route == ROUTE_RECYCLER || route == ROUTE_PAYOUT;
            }
            switch (UnitType)
            {
                case TYPE_SPECTRAL_PAYOUT:
                    return route == ROUTE_CASHBOX || route == ROUTE_RECYCLER;
                case TYPE_NV4000:
                    return route == ROUTE_CASHBOX || (route >= ROUTE_RECYCLER_1 && route <= ROUTE_CASSETTE);
                default:
                    return route == ROUTE_CASHBOX;
            }
        }

        // 3B route value(4) country(3). Route 06 makes the denomination the one the NV4000
        // cassette pays out; a recycler takes one denomination only.
        private byte[] SetDenominationRoute(byte[] c)
        {
            if (c.Length != 9)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            byte route = c[1];
            Channel? channel = ReadItem(c, 2);
            if (channel == null || !RouteAllowed(route))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            if (route == ROUTE_CASSETTE)
            {
                CassetteChannel = channel;
                return Ok();
            }
            if (UnitType == TYPE_NV4000 && route >= ROUTE_RECYCLER_1 && Channels.Any(ch => ch != channel && ch.Route == route))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            channel.Route = route;
            return Ok();
        }

        // Record list of every channel's stored level
        private byte[] GetAllLevels(byte[] c)
        {
            var r = new List<byte> { RESPONSE_OK, (byte)Channels.Count };
            Channels.ForEach(ch => PutRecord(r, ch.Stored, ch.Value, ch.Country));
            return r.ToArray();
        }

        // 53 00 cashbox, 01 paid out, 02 replenished: the last completed operation's counts;
        // F4 when there is none
        private byte[] CashboxPayoutOperationData(byte[] c)
        {
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            OperationData op = LastOperation;
            ushort[]? counts = c[1] switch { 0 => op.ToCashbox, 1 => op.PaidOut, 2 => op.Replenished, _ => null };
            if (!op.Valid || counts == null)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            var r = new List<byte> { RESPONSE_OK, (byte)Channels.Count };
            for (int i = 0; i < Channels.Count; i++)
            {
                PutRecord(r, i < counts.Length ? counts[i] : 0u, Channels[i].Value, Channels[i].Country);
            }
            if (c[1] == 0)
            {
                PutUInt32(r, op.UnknownToCashbox);
            }
            else if (c[1] == 2)
            {
                PutUInt32(r, op.ReplenishRejects);
            }
            return r.ToArray();
        }

        // 5C or 5C bb; a unit without a payout has no device to enable (F5 01)
        private byte[] EnablePayoutDevice(byte[] c)
        {
            if (UnitType == TYPE_NOTE_VALIDATOR)
            {
                return CannotProcess(0x01);
            }
            PayoutEnabled = true;
            return Ok();
        }

        // 4E n records: the count of each record is that denomination's limit
        private byte[] SetCashboxPayoutLimit(byte[] c)
        {
            if (c.Length < 2 || c.Length != 2 + 9 * c[1])
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            var limits = new List<(Channel, ushort)>();
            for (int i = 0; i < c[1]; i++)
            {
                Channel? channel = ReadItem(c, 2 + 9 * i + 2);
                if (channel == null)
                {
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
                }
                limits.Add((channel, ReadUInt16(c, 2 + 9 * i)));
            }
            limits.ForEach(l => l.Item1.CashboxLimit = l.Item2);
            return Ok();
        }

        // 64 DD MM YY hh mm ss
        private byte[] SetRealTimeClock(byte[] c)
        {
            if (c.Length != 7)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            string text = $"{c[1]:D2}{c[2]:D2}{2000 + c[3]:D4}{c[4]:D2}{c[5]:D2}{c[6]:D2}";
            if (!DateTime.TryParseExact(text, "ddMMyyyyHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime set))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            ClockOffset = set - DateTime.Now;
            return Ok();
        }

        private byte[] GetRealTimeClock(byte[] c)
        {
            DateTime now = DateTime.Now + ClockOffset;
            return Ok((byte)now.Day, (byte)now.Month, (byte)(now.Year % 100), (byte)now.Hour, (byte)now.Minute, (byte)now.Second);
        }

        // The unit restarts: it comes back disabled with every channel inhibited, the payout
        // disabled and no note in the path; levels, routes and counts stay. RESET is the first
        // event after it.
        private byte[] Reset(byte[] c)
        {
            Enabled = false;
            PayoutEnabled = false;
            InhibitMask = 0;
            ClearNotePath();
            Events.Clear();
            Resets++;
            Events.Add(new byte[] { 0xF1 });
            return Ok();
        }

        // Smart currency system: 1A c0 c1 c2 00 makes the dataset of that country the active one
        private byte[] SetCurrencyInhibit(byte[] c)
        {
            if (!IsSmartCurrency)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 5)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            string country = ReadCountry(c, 1);
            if (country != Channels[0].Country)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            ActiveDatasetCountry = country;
            return Ok();
        }

        // Smart currency system: 5E ii, dataset ii built from its part of the channel set
        private byte[] CountryData(byte[] c)
        {
            if (!IsSmartCurrency)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2 || c[1] >= Datasets)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            string country = Channels[0].Country;
            var r = new List<byte> { RESPONSE_OK, c[1], (byte)(ActiveDatasetCountry == country ? 0 : 1) };
            PutCountry(r, country);
            r.AddRange(Encoding.ASCII.GetBytes(Dataset.PadRight(8)[..8]));
            int from = c[1] * Channels.Count / Datasets, to = (c[1] + 1) * Channels.Count / Datasets;
            r.Add((byte)(to - from));
            foreach (Channel ch in Channels.GetRange(from, to - from))
            {
                PutCountry(r, ch.Country);
                PutUInt32(r, ch.Value);
                r.Add((byte)(ChannelEnabled(ch) ? 0 : 1));
            }
            return r.ToArray();
        }
    }
}

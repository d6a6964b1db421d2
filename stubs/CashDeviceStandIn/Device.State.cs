// A stand-in for a cash device: this file holds the state that the other partial files of Device
// share: the channel set with its levels and routes, the inhibit mask, the enable flags, the
// counters, the last operation's per-channel counts, and helpers to read commands and build
// replies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CashDeviceStandIn
{
    // One channel (denomination) of the unit
    public sealed class Channel
    {
        // 1-based channel number, as the host's Denomination.Channel
        public int Number { get; init; }

        // Full value, e.g. 500 = 5.00
        public uint Value { get; init; }

        public string Country { get; init; } = "";

        // Level held for payout (recycler, payout store or hopper)
        public ushort Stored { get; set; }

        // Count in the cashbox
        public ushort Cashbox { get; set; }

        // DenominationRoute value: 0 cashbox, 1 recycler, 2..5 recycler 1-4, 6 cassette, 7 payout
        public byte Route { get; set; }

        // Most that a payout may send on to the cashbox (SetCashboxPayoutLimit 4E)
        public ushort CashboxLimit { get; set; }

        // True when the route keeps the item for payout (not the cashbox)
        public bool RoutedToStore => Route != Device.ROUTE_CASHBOX;
    }

    // Per-channel counts of the last completed operation, as CashboxPayoutOperationData (53)
    // reports them. The payout/emptying code fills it when an operation ends; Valid false means
    // "no operation data" (F4).
    public sealed class OperationData
    {
        public bool Valid { get; set; }

        // Indexed like Channels
        public ushort[] ToCashbox { get; set; } = Array.Empty<ushort>();
        public ushort[] PaidOut { get; set; } = Array.Empty<ushort>();
        public ushort[] Replenished { get; set; } = Array.Empty<ushort>();

        // Unknown notes sent to the cashbox (53 00)
        public uint UnknownToCashbox { get; set; }

        // Replenish rejects / unknown notes to the tray (53 02)
        public uint ReplenishRejects { get; set; }
    }

    public partial class Device
    {
        public const byte RESPONSE_WRONG_NO_PARAMETERS = 0xF3;
        public const byte RESPONSE_PARAMETER_OUT_OF_RANGE = 0xF4;
        public const byte RESPONSE_COMMAND_CANNOT_BE_PROCESSED = 0xF5;

        // Reasons after F5
        public const byte REASON_BUSY = 0x03;
        public const byte REASON_DISABLED = 0x04;

        public const byte ROUTE_CASHBOX = 0;
        public const byte ROUTE_RECYCLER = 1;
        public const byte ROUTE_RECYCLER_1 = 2;
        public const byte ROUTE_RECYCLER_4 = 5;
        public const byte ROUTE_CASSETTE = 6;
        public const byte ROUTE_PAYOUT = 7;

        // Unit types (--type)
        public const byte TYPE_NOTE_VALIDATOR = 0;
        public const byte TYPE_SMART_HOPPER = 3;
        public const byte TYPE_TWIN_COIN_SYSTEM = 5;
        public const byte TYPE_SPECTRAL_PAYOUT = 6;
        public const byte TYPE_SMART_COIN_SYSTEM = 9;
        public const byte TYPE_SMART_CURRENCY_SYSTEM = 12;
        public const byte TYPE_NV4000 = 18;

        // Reject codes (GetLastRejectCode 17)
        public const byte REJECT_ACCEPTED = 0x00;
        public const byte REJECT_CHANNEL_INHIBIT = 0x06;
        public const byte REJECT_HOST_REJECT = 0x08;

        public bool IsCoinType => UnitType == TYPE_SMART_HOPPER || UnitType == TYPE_TWIN_COIN_SYSTEM || UnitType == TYPE_SMART_COIN_SYSTEM;
        public bool IsNoteType => !IsCoinType;
        public bool IsSmartCurrency => UnitType == TYPE_SMART_CURRENCY_SYSTEM;

        // The channel set, channel 1 first: EUR 5, 10, 20, 50 on note types, EUR 0.05 to 2.00 on
        // coin types (built on first use, so every [Handlers] method may use it)
        public List<Channel> Channels => channels ??= MakeChannels();
        private List<Channel>? channels;

        // SetInhibits (02): bit i set = channel i+1 enabled
        public uint InhibitMask { get; set; }

        // Acceptor enabled by Enable (0A) / Disable (09)
        public bool Enabled { get; set; }

        // Payout device enabled by EnablePayoutDevice (5C) / DisablePayoutDevice (5B)
        public bool PayoutEnabled { get; set; }

        // Cashbox (stacker) fitted; "cashbox out" / "cashbox in"
        public bool CashboxFitted { get; set; } = true;

        // Last reject reason (17)
        public byte LastRejectCode { get; set; } = REJECT_ACCEPTED;

        // Note counters as GetCounters (58) reports them on note types
        public int NotesStacked { get; set; }
        public int NotesStored { get; set; }
        public int NotesDispensed { get; set; }
        public int NotesTransferredToStack { get; set; }
        public int NotesRejected { get; set; }

        // Coin counters as GetCounters (58) reports them on coin types, in its order
        public int CoinsPaidOut { get; set; }
        public int CoinsPaidIn { get; set; }
        public int FeederRejects { get; set; }
        public int HopperJams { get; set; }
        public int FeederJams { get; set; }
        public int FraudAttempts { get; set; }
        public int CalibrationFails { get; set; }
        public int Resets { get; set; }
        public int CoinsToCashbox { get; set; }

        // The last completed payout/float/empty/replenish operation (53)
        public OperationData LastOperation { get; set; } = new();

        // NV4000 replenishment cassette (module 16): the denomination it pays out (set by route
        // 06; null = replenish mode) and the notes it holds
        public Channel? CassetteChannel { get; set; }
        public ushort CassetteStored { get; set; }

        // NV4000 module flags by address - 0x10 (0 main unit, 1..4 recyclers, 5 interface,
        // 6 cassette): bit0 out of service, bit1 incompatible currency, bit2 requires emptying,
        // bit3 full
        public byte[] ModuleFlags { get; } = new byte[7];

        // A coin lifter is attached (coin types)
        public bool LifterConnected { get; set; } = true;

        // The channel held in NV4000 recycler 1..4 (the one routed there); null if none
        public Channel? RecyclerChannel(int recycler) => Channels.FirstOrDefault(c => c.Route == ROUTE_RECYCLER_1 + recycler - 1);

        private List<Channel> MakeChannels()
        {
            uint[] values = IsCoinType ? new uint[] { 5, 10, 20, 50, 100, 200 } : new uint[] { 500, 1000, 2000, 5000 };
            byte route = IsCoinType ? ROUTE_PAYOUT : ROUTE_CASHBOX;
            return values.Select((v, i) => new Channel { Number = i + 1, Value = v, Country = "EUR", Route = route }).ToList();
        }

        // Mask bit of a channel is set (the host enabled it)
        public bool ChannelEnabled(Channel channel) => (InhibitMask & (1u << (channel.Number - 1))) != 0;

        // Channel with that value and country; an empty country matches any; null if none
        public Channel? FindChannel(uint value, string country)
        {
            return Channels.FirstOrDefault(c => c.Value == value && (country.Length == 0 || c.Country == country));
        }

        // Channel by its 1-based number; null if none
        public Channel? ChannelByNumber(int number)
        {
            return number >= 1 && number <= Channels.Count ? Channels[number - 1] : null;
        }

        /////////////////////////////////////////////
        // Reading commands (little-endian)
        /////////////////////////////////////////////
        public static ushort ReadUInt16(byte[] data, int at) => (ushort)(data[at] | data[at + 1] << 8);

        public static uint ReadUInt32(byte[] data, int at) => (uint)(data[at] | data[at + 1] << 8 | data[at + 2] << 16 | data[at + 3] << 24);

        // 3 country bytes; zero bytes (an empty country) give ""
        public static string ReadCountry(byte[] data, int at) => Encoding.ASCII.GetString(data, at, 3).TrimEnd('\0');

        // The channel an item (value(4) country(3)) at data[at] names; null if none
        public Channel? ReadItem(byte[] data, int at) => FindChannel(ReadUInt32(data, at), ReadCountry(data, at + 4));

        /////////////////////////////////////////////
        // Building replies
        /////////////////////////////////////////////
        public static void PutUInt16(List<byte> reply, uint v)
        {
            reply.Add((byte)v);
            reply.Add((byte)(v >> 8));
        }

        public static void PutUInt32(List<byte> reply, uint v)
        {
            reply.Add((byte)v);
            reply.Add((byte)(v >> 8));
            reply.Add((byte)(v >> 16));
            reply.Add((byte)(v >> 24));
        }

        public static void PutCountry(List<byte> reply, string country)
        {
            for (int i = 0; i < 3; i++)
            {
                reply.Add(i < country.Length ? (byte)country[i] : (byte)0);
            }
        }

        // Item: value(4) country(3)
        public static void PutItem(List<byte> reply, uint value, string country)
        {
            PutUInt32(reply, value);
            PutCountry(reply, country);
        }

        // Item list: n, then n items
        public static void PutItemList(List<byte> reply, IReadOnlyCollection<(uint Value, string Country)> items)
        {
            reply.Add((byte)items.Count);
            foreach (var item in items)
            {
                PutItem(reply, item.Value, item.Country);
            }
        }

        // Record: count(2) value(4) country(3)
        public static void PutRecord(List<byte> reply, uint count, uint value, string country)
        {
            PutUInt16(reply, count);
            PutItem(reply, value, country);
        }

        // Reply with status F0 and the given data
        public static byte[] Ok(params byte[] data) => [RESPONSE_OK, .. data];

        // Reply F5 with its reason
        public static byte[] CannotProcess(byte reason) => [RESPONSE_COMMAND_CANNOT_BE_PROCESSED, reason];
    }
}

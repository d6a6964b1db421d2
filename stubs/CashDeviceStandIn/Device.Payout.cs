// A stand-in for a cash device: this file pays out and moves the stored cash: payout by amount
// (33) and by denomination (46), float (44), halt (38), empty (3F), smart empty (52), purge (82),
// the NV4000 replenish (80) and refill mode (1B), the recycler counters (1E), the payout limit and
// count (28, 29), denomination levels (34) and the cashbox counts (2D, 2E, 2F).
//
// An operation moves its items at once and is reported over the following polls, a share of the
// items a poll (e.g. DISPENSING, DISPENSING, ..., DISPENSED); HaltPayout stops a payout or float
// where the polls have got to and puts back the items not yet reported.
// Standard input line: "cassette N COUNT" (COUNT notes of channel N are put in the NV4000
// replenishment cassette).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        // Reasons after F5 for payouts, floats and replenishing
        public const byte REASON_NOT_ENOUGH_VALUE = 0x01;
        public const byte REASON_CANNOT_PAY_EXACT = 0x02;

        // Most polls an operation is reported over before its end event
        private const int MaxSteps = 4;

        // Most notes one payout by denomination may pay (28); 0 = no limit
        public ushort PayoutLimit { get; set; }

        // Items paid by the last payout (29)
        public ushort PayoutCount { get; set; }

        // NV4000 refill mode (1B)
        public bool RefillMode { get; set; }

        // Items of no known denomination in the cashbox (2F); cleared with the counts (2E)
        public uint CashboxUnknown { get; set; }

        // NV4000 replenishment cassette in replenish mode (no cassette denomination): the notes
        // in it, first out first
        public List<Channel> ReplenishNotes { get; } = new();

        // Notes the NV4000 recyclers took in by replenishing, and items that left the stores of
        // a note unit (1E)
        public int RecyclerReplenished { get; set; }
        public int RecyclerOut { get; set; }

        // One item moved by an operation, and how to put it back
        private sealed class Move
        {
            public Move(Channel channel, Action undo)
            {
                Channel = channel;
                Undo = undo;
            }

            public Channel Channel { get; }
            public Action Undo { get; }
        }

        // An operation whose events are queued
        private sealed class Operation
        {
            // Its events and reply breaks, in queue order
            public List<byte[]> Queued { get; } = new();

            // The items each reply reports, by the first event of that reply
            public List<(byte[] First, List<Move> Moves)> Steps { get; } = new();

            public bool Haltable { get; init; }

            // Records the outcome (LastOperation etc.) from the items that were moved
            public Action<List<Move>> Finish { get; init; } = m => { };
        }

        private Operation? operation;

        // An operation still has events to report
        public bool OperationRunning => operation != null && operation.Queued.Any(Events.Contains);

        // The payout can be used: a SMART hopper is enabled with Enable (0A), the others with
        // EnablePayoutDevice (5C)
        private bool PayoutReady => UnitType == TYPE_SMART_HOPPER ? Enabled : PayoutEnabled;

        [Handlers]
        private void RegisterPayout()
        {
            Commands[0x33] = PayoutAmount;
            Commands[0x46] = PayoutByDenomination;
            Commands[0x44] = FloatByDenomination;
            Commands[0x38] = HaltPayout;
            Commands[0x3F] = c => c.Length == 1 ? Empty(0x3F, 0xC2, false, 0xC3, Channels, true) : new[] { RESPONSE_WRONG_NO_PARAMETERS };
            Commands[0x52] = SmartEmpty;
            Commands[0x82] = Purge;
            Commands[0x80] = Replenish;
            Commands[0x1B] = c => c.Length == 2 ? SetRefillMode(c[1] != 0) : new[] { RESPONSE_WRONG_NO_PARAMETERS };
            Commands[0x1E] = GetRecyclerCounters;
            Commands[0x28] = c => c.Length == 3 ? SetPayoutLimit(ReadUInt16(c, 1)) : new[] { RESPONSE_WRONG_NO_PARAMETERS };
            Commands[0x29] = c => { var r = new List<byte> { RESPONSE_OK }; PutUInt16(r, PayoutCount); return r.ToArray(); };
            Commands[0x34] = SetDenominationLevel;
            Commands[0x2D] = SetCashboxLevels;
            Commands[0x2E] = c => { Channels.ForEach(ch => ch.Cashbox = 0); CashboxUnknown = 0; return Ok(); };
            Commands[0x2F] = GetCashboxLevels;
            Lines["cassette"] = words =>
            {
                if (words.Length != 2 || !int.TryParse(words[0], out int channel) || !ushort.TryParse(words[1], out ushort count))
                {
                    throw new ArgumentException("use: cassette N COUNT (N = channel)");
                }
                LoadCassette(channel, count);
            };
        }

        /////////////////////////////////////////////
        // Payout
        /////////////////////////////////////////////

        // Items of the channel that can be paid: its store, and on an NV4000 the cassette that
        // pays out this denomination
        private int Available(Channel ch) => ch.Stored + (ch == CassetteChannel ? CassetteStored : 0);

        // 33 value(4) country(3) option: the unit picks the items
        private byte[] PayoutAmount(byte[] c)
        {
            if (c.Length != 9)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            uint value = ReadUInt32(c, 1);
            string country = ReadCountry(c, 5);
            byte[]? refused = PayoutRefused(c[8]);
            if (refused != null)
            {
                return refused;
            }
            List<Channel> candidates = Channels.Where(ch => (country.Length == 0 || ch.Country == country) && Available(ch) > 0).ToList();
            if (candidates.Sum(ch => (long)ch.Value * Available(ch)) < value)
            {
                return CannotProcess(REASON_NOT_ENOUGH_VALUE);
            }
            int[]? counts = value == 0 ? null : Choose(candidates, value);
            if (counts == null)
            {
                return CannotProcess(REASON_CANNOT_PAY_EXACT);
            }
            StartPayout(candidates.Select((ch, i) => (ch, counts[i])));
            return Ok();
        }

        // 46 n records option: the given count of each denomination
        private byte[] PayoutByDenomination(byte[] c)
        {
            if (c.Length < 3 || c.Length != 3 + 9 * c[1])
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            byte[]? refused = PayoutRefused(c[^1]);
            if (refused != null)
            {
                return refused;
            }
            var items = new List<(Channel, int)>();
            for (int i = 0; i < c[1]; i++)
            {
                Channel? ch = ReadItem(c, 2 + 9 * i + 2);
                if (ch == null)
                {
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
                }
                items.Add((ch, ReadUInt16(c, 2 + 9 * i)));
            }
            int total = items.Sum(item => item.Item2);
            if (PayoutLimit != 0 && total > PayoutLimit)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            if (items.GroupBy(item => item.Item1).Any(g => g.Sum(item => item.Item2) > Available(g.Key)))
            {
                return CannotProcess(REASON_NOT_ENOUGH_VALUE);
            }
            if (total == 0)
            {
                return CannotProcess(REASON_CANNOT_PAY_EXACT);
            }
            StartPayout(items);
            return Ok();
        }

        // Why a payout cannot start now; null if it can. The option byte (58 or 69) is taken
        // either way: the payout is carried out for both.
        private byte[]? PayoutRefused(byte option)
        {
            if (option != 0x58 && option != 0x69)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            if (OperationRunning)
            {
                return CannotProcess(REASON_BUSY);
            }
            return PayoutReady ? null : CannotProcess(REASON_DISABLED);
        }

        // Counts (indexed like candidates, which share one country) that make the value exactly:
        // from the highest denomination down, as many as still leave a rest the lower ones can
        // make; null if the value cannot be made
        private int[]? Choose(List<Channel> candidates, uint value)
        {
            List<int> order = Enumerable.Range(0, candidates.Count).OrderBy(i => candidates[i].Value).ToList();
            uint unit = order.Aggregate(value, (g, i) => Gcd(g, candidates[i].Value));
            int units = (int)(value / unit);
            // reach[k][v]: v units can be made from the k lowest denominations
            var reach = new List<bool[]> { new bool[units + 1] };
            reach[0][0] = true;
            foreach (int i in order)
            {
                int u = (int)(candidates[i].Value / unit);
                int most = Available(candidates[i]);
                bool[] lower = reach[^1];
                bool[] next = new bool[units + 1];
                int[] used = new int[units + 1];
                for (int v = 0; v <= units; v++)
                {
                    if (lower[v])
                    {
                        next[v] = true;
                    }
                    else if (v >= u && next[v - u] && used[v - u] < most)
                    {
                        next[v] = true;
                        used[v] = used[v - u] + 1;
                    }
                }
                reach.Add(next);
            }
            if (!reach[^1][units])
            {
                return null;
            }
            int[] counts = new int[candidates.Count];
            int rest = units;
            for (int k = order.Count - 1; k >= 0; k--)
            {
                int i = order[k];
                int u = (int)(candidates[i].Value / unit);
                int take = Math.Min(Available(candidates[i]), rest / u);
                while (!reach[k][rest - take * u])
                {
                    take--;
                }
                counts[i] = take;
                rest -= take * u;
            }
            return counts;
        }

        private static uint Gcd(uint a, uint b) => b == 0 ? a : Gcd(b, a % b);

        // Pays the items out (each channel's store first, then the cassette) and reports
        // DISPENSING with the value paid so far, then DISPENSED with the total
        private void StartPayout(IEnumerable<(Channel Channel, int Count)> items)
        {
            var moves = new List<Move>();
            foreach (var (ch, count) in items)
            {
                for (int n = 0; n < count; n++)
                {
                    moves.Add(Take(ch, false, ch.Stored == 0));
                }
            }
            Start(new Operation
            {
                Haltable = true,
                Finish = done =>
                {
                    LastOperation = Outcome(paidOut: done);
                    PayoutCount = (ushort)done.Count;
                },
            }, 0xDA, true, 0xD2, true, moves);
        }

        // 44 n records 69: keep the given count of each denomination and send the rest to the
        // cashbox (no more than its cashbox payout limit, where one is set)
        private byte[] FloatByDenomination(byte[] c)
        {
            if (c.Length < 3 || c.Length != 3 + 9 * c[1])
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            byte[]? refused = PayoutRefused(c[^1]);
            if (refused != null)
            {
                return refused;
            }
            var keep = new List<(Channel Channel, int Count)>();
            for (int i = 0; i < c[1]; i++)
            {
                Channel? ch = ReadItem(c, 2 + 9 * i + 2);
                if (ch == null || keep.Any(k => k.Channel == ch))
                {
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
                }
                keep.Add((ch, ReadUInt16(c, 2 + 9 * i)));
            }
            if (keep.Any(k => k.Count > k.Channel.Stored))
            {
                return CannotProcess(REASON_NOT_ENOUGH_VALUE);
            }
            var moves = new List<Move>();
            foreach (var (ch, count) in keep)
            {
                int send = ch.Stored - count;
                if (ch.CashboxLimit != 0)
                {
                    send = Math.Min(send, ch.CashboxLimit);
                }
                for (int n = 0; n < send; n++)
                {
                    moves.Add(Take(ch, true, false));
                }
            }
            Start(new Operation { Haltable = true, Finish = done => LastOperation = Outcome(toCashbox: done) }, 0xD7, true, 0xD8, true, moves);
            return Ok();
        }

        // 38: stops the running payout or float; the items not yet reported go back and HALTED
        // reports the value moved
        private byte[] HaltPayout(byte[] c)
        {
            if (!OperationRunning || !operation!.Haltable)
            {
                return new[] { RESPONSE_COMMAND_CANNOT_BE_PROCESSED };
            }
            var done = new List<Move>();
            foreach (var (first, moves) in operation.Steps)
            {
                if (Events.Contains(first))
                {
                    moves.ForEach(m => m.Undo());
                }
                else
                {
                    done.AddRange(moves);
                }
            }
            operation.Queued.ForEach(ev => Events.Remove(ev));
            operation.Finish(done);
            operation = null;
            Events.Add(ItemList(0xD6, done));
            return Ok();
        }

        /////////////////////////////////////////////
        // Emptying
        /////////////////////////////////////////////

        // 52 mm: empties module mm to the cashbox; on an NV4000 0 = all, 1..4 a recycler, 6 the
        // cassette, on the other units the whole store
        private byte[] SmartEmpty(byte[] c)
        {
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            byte module = c[1];
            if (UnitType != TYPE_NV4000 || module == 0)
            {
                return Empty(0x52, 0xB3, true, 0xB4, Channels, true);
            }
            if (module >= 1 && module <= 4)
            {
                Channel? held = RecyclerChannel(module);
                return Empty(0x52, 0xB3, true, 0xB4, held == null ? new List<Channel>() : new List<Channel> { held }, false);
            }
            return module == 6 ? Empty(0x52, 0xB3, true, 0xB4, new List<Channel>(), true) : new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
        }

        // 82, 82 dd or 82 dd hh: purges the unit, or one device (and hopper) of it, to the
        // cashbox; PURGING then PURGED
        private byte[] Purge(byte[] c)
        {
            if (c.Length > 3)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c.Skip(1).Any(module => !HasModule(module)))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            return Empty(0x82, 0x8C, false, 0x8D, Channels, true);
        }

        // Sends the stored items of the channels (and the cassette's, if asked) to the cashbox;
        // the step event (with the value so far if stepItems), then the end event (with the total
        // if endItems)
        private byte[] Empty(byte command, byte step, bool stepItems, byte end, List<Channel> channels, bool cassette)
        {
            if (OperationRunning)
            {
                return CannotProcess(REASON_BUSY);
            }
            if (command != 0x82 && !PayoutReady)
            {
                return CannotProcess(REASON_DISABLED);
            }
            var moves = new List<Move>();
            foreach (Channel ch in channels)
            {
                while (ch.Stored > 0)
                {
                    moves.Add(Take(ch, true, false));
                }
            }
            if (cassette && CassetteChannel != null)
            {
                while (CassetteStored > 0)
                {
                    moves.Add(Take(CassetteChannel, true, true));
                }
            }
            while (cassette && ReplenishNotes.Count > 0)
            {
                Channel note = ReplenishNotes[0];
                ReplenishNotes.RemoveAt(0);
                note.Cashbox++;
                moves.Add(new Move(note, () => { note.Cashbox--; ReplenishNotes.Insert(0, note); }));
            }
            Start(new Operation { Finish = done => LastOperation = Outcome(toCashbox: done) }, step, stepItems, end, end != 0x8D, moves);
            return Ok();
        }

        /////////////////////////////////////////////
        // NV4000 replenishment cassette
        /////////////////////////////////////////////

        // Notes of that channel (1-based) are put in the replenishment cassette: in payout mode
        // only its own denomination, in replenish mode any
        public void LoadCassette(int channel, ushort count)
        {
            lock (Sync)
            {
                Channel ch = ChannelByNumber(channel) ?? throw new ArgumentOutOfRangeException(nameof(channel), $"no channel {channel} (1..{Channels.Count})");
                if (UnitType != TYPE_NV4000)
                {
                    throw new InvalidOperationException("only the NV4000 (type 18) has a replenishment cassette");
                }
                if (CassetteChannel != null && CassetteChannel != ch)
                {
                    throw new InvalidOperationException($"the cassette pays out channel {CassetteChannel.Number}");
                }
                if (CassetteChannel != null)
                {
                    CassetteStored += count;
                }
                else
                {
                    ReplenishNotes.AddRange(Enumerable.Repeat(ch, count));
                }
            }
        }

        // 80 n(4): moves n notes from the cassette (replenish mode) into the recyclers that hold
        // their denominations; a note no recycler takes goes to the tray
        private byte[] Replenish(byte[] c)
        {
            if (UnitType != TYPE_NV4000)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 5)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (OperationRunning)
            {
                return CannotProcess(REASON_BUSY);
            }
            if (!PayoutReady)
            {
                return CannotProcess(REASON_DISABLED);
            }
            uint count = ReadUInt32(c, 1);
            if (count == 0 || count > ReplenishNotes.Count)
            {
                return CannotProcess(REASON_NOT_ENOUGH_VALUE);
            }
            var stored = new List<Move>();
            var tray = new List<Move>();
            var events = new List<byte[]>();
            for (int n = 0; n < count; n++)
            {
                Channel note = ReplenishNotes[0];
                ReplenishNotes.RemoveAt(0);
                bool recycled = note.Route >= ROUTE_RECYCLER_1 && note.Route <= ROUTE_RECYCLER_4 && (ModuleFlags[note.Route - 1] & 0x08) == 0;
                if (recycled)
                {
                    note.Stored++;
                    RecyclerReplenished++;
                    stored.Add(new Move(note, () => { note.Stored--; RecyclerReplenished--; ReplenishNotes.Insert(0, note); }));
                    events.Add(new byte[] { 0x72, (byte)note.Number });
                }
                else
                {
                    tray.Add(new Move(note, () => ReplenishNotes.Insert(0, note)));
                    events.Add(new byte[] { 0x74 });
                }
            }
            var op = new Operation
            {
                Finish = done => LastOperation = new OperationData
                {
                    Valid = true,
                    ToCashbox = new ushort[Channels.Count],
                    PaidOut = new ushort[Channels.Count],
                    Replenished = PerChannel(done.Intersect(stored)),
                    ReplenishRejects = (uint)done.Intersect(tray).Count(),
                },
            };
            operation = op;
            Post(op, new List<byte[]> { new byte[] { 0x70 } }, new List<Move>());
            int steps = Math.Min(events.Count, MaxSteps);
            for (int s = 0; s < steps; s++)
            {
                int from = s * events.Count / steps, to = (s + 1) * events.Count / steps;
                Post(op, events.GetRange(from, to - from), new List<Move>());
            }
            Post(op, new List<byte[]> { new byte[] { 0x71 } }, new List<Move>());
            op.Finish(stored.Concat(tray).ToList());
            return Ok();
        }

        private byte[] SetRefillMode(bool on)
        {
            if (UnitType != TYPE_NV4000)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            RefillMode = on;
            return Ok();
        }

        // 1E: F0, 104 reserved bytes, then the recyclers' total in and total out (Int32 each)
        private byte[] GetRecyclerCounters(byte[] c)
        {
            if (UnitType != TYPE_NV4000 && UnitType != TYPE_SPECTRAL_PAYOUT)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            var r = new List<byte> { RESPONSE_OK };
            r.AddRange(new byte[104]);
            PutUInt32(r, (uint)(NotesStored + RecyclerReplenished));
            PutUInt32(r, (uint)RecyclerOut);
            return r.ToArray();
        }

        /////////////////////////////////////////////
        // Limits, levels and cashbox counts
        /////////////////////////////////////////////
        private byte[] SetPayoutLimit(ushort limit)
        {
            PayoutLimit = limit;
            return Ok();
        }

        // 34 level(2): the level of the denomination the NV4000 cassette pays out;
        // 34 count(2) value(4) country(3): adds count to that denomination's stored level
        private byte[] SetDenominationLevel(byte[] c)
        {
            if (c.Length == 3)
            {
                if (CassetteChannel == null)
                {
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
                }
                CassetteStored = ReadUInt16(c, 1);
                return Ok();
            }
            if (c.Length != 10)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            Channel? ch = ReadItem(c, 3);
            if (ch == null || ch.Stored + ReadUInt16(c, 1) > ushort.MaxValue)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            ch.Stored += ReadUInt16(c, 1);
            return Ok();
        }

        // 2D count(2) value(4) country(3): adds count to that denomination's cashbox count
        private byte[] SetCashboxLevels(byte[] c)
        {
            if (c.Length != 10)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            Channel? ch = ReadItem(c, 3);
            if (ch == null || ch.Cashbox + ReadUInt16(c, 1) > ushort.MaxValue)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            ch.Cashbox += ReadUInt16(c, 1);
            return Ok();
        }

        // 2F: record list of the cashbox counts, then the unknown items (UInt32)
        private byte[] GetCashboxLevels(byte[] c)
        {
            var r = new List<byte> { RESPONSE_OK, (byte)Channels.Count };
            Channels.ForEach(ch => PutRecord(r, ch.Cashbox, ch.Value, ch.Country));
            PutUInt32(r, CashboxUnknown);
            return r.ToArray();
        }

        /////////////////////////////////////////////
        // Moving items and reporting them
        /////////////////////////////////////////////

        // Takes one item of the channel from its store (or the NV4000 cassette) and pays it out
        // or sends it to the cashbox, with the counters
        private Move Take(Channel ch, bool toCashbox, bool fromCassette)
        {
            Count(ch, toCashbox, fromCassette, 1);
            return new Move(ch, () => Count(ch, toCashbox, fromCassette, -1));
        }

        private void Count(Channel ch, bool toCashbox, bool fromCassette, int n)
        {
            if (fromCassette)
            {
                CassetteStored = (ushort)(CassetteStored - n);
            }
            else
            {
                ch.Stored = (ushort)(ch.Stored - n);
            }
            if (toCashbox)
            {
                ch.Cashbox = (ushort)(ch.Cashbox + n);
            }
            if (IsCoinType)
            {
                CoinsPaidOut += n;
                CoinsToCashbox += toCashbox ? n : 0;
            }
            else
            {
                RecyclerOut += n;
                NotesTransferredToStack += toCashbox ? n : 0;
                NotesDispensed += toCashbox ? 0 : n;
            }
        }

        // Queues the operation: the step event once a poll (the moves shared out over at most
        // MaxSteps polls; with the value moved so far if stepItems), then the end event (with the
        // total if endItems); and records its outcome
        private void Start(Operation op, byte step, bool stepItems, byte end, bool endItems, List<Move> moves)
        {
            operation = op;
            int steps = Math.Min(moves.Count, MaxSteps);
            for (int s = 0; s < steps; s++)
            {
                List<Move> share = moves.GetRange(s * moves.Count / steps, (s + 1) * moves.Count / steps - s * moves.Count / steps);
                List<Move> sofar = moves.GetRange(0, (s + 1) * moves.Count / steps);
                Post(op, new List<byte[]> { stepItems ? ItemList(step, sofar) : new[] { step } }, share);
            }
            Post(op, new List<byte[]> { endItems ? ItemList(end, moves) : new[] { end } }, new List<Move>());
            op.Finish(moves);
        }

        // Queues the events of one poll reply for the operation, after a reply break
        private void Post(Operation op, List<byte[]> reply, List<Move> moves)
        {
            if (op.Queued.Count > 0)
            {
                byte[] gap = new byte[0];
                op.Queued.Add(gap);
                Events.Add(gap);
            }
            op.Steps.Add((reply[0], moves));
            op.Queued.AddRange(reply);
            Events.AddRange(reply);
        }

        // Event code with an item list: the value of the moves, one item per country
        private byte[] ItemList(byte code, IEnumerable<Move> moves)
        {
            var r = new List<byte> { code };
            PutItemList(r, moves.GroupBy(m => m.Channel.Country).Select(g => ((uint)g.Sum(m => m.Channel.Value), g.Key)).ToList());
            return r.ToArray();
        }

        private ushort[] PerChannel(IEnumerable<Move> moves)
        {
            var counts = new ushort[Channels.Count];
            foreach (Move m in moves)
            {
                counts[m.Channel.Number - 1]++;
            }
            return counts;
        }

        private OperationData Outcome(IEnumerable<Move>? paidOut = null, IEnumerable<Move>? toCashbox = null)
        {
            return new OperationData
            {
                Valid = true,
                PaidOut = PerChannel(paidOut ?? Enumerable.Empty<Move>()),
                ToCashbox = PerChannel(toCashbox ?? Enumerable.Empty<Move>()),
                Replenished = new ushort[Channels.Count],
            };
        }
    }
}

// A stand-in for a cash device: this file takes cash in. A note goes through the note path over
// the following polls: READ_NOTE 00 (reading), READ_NOTE ch (in escrow, the host holds it), then
// on the host's decision CREDIT + STACKING and STACKED or RC_NOTE_STORED, or REJECTING and
// REJECTED. A coin is credited at once. Standard input lines: "note N", "coin N" (channel N),
// "cashbox out", "cashbox in".
using System;
using System.Collections.Generic;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        private enum NoteStep
        {
            None,
            Read,       // next poll: READ_NOTE 00
            Escrow,     // next poll: READ_NOTE ch
            Held,       // in escrow; a poll now means the host accepts it
            Stack,      // next poll: STACKED or RC_NOTE_STORED
            Rejecting,  // next poll: REJECTING
            Rejected,   // next poll: REJECTED
        }

        private NoteStep noteStep;
        private Channel? noteChannel;

        // Notes inserted while another is in the path
        private readonly Queue<Channel> notesWaiting = new();

        [Handlers]
        private void RegisterCash()
        {
            Commands[0x18] = c => noteStep == NoteStep.Held ? Ok() : new[] { RESPONSE_COMMAND_CANNOT_BE_PROCESSED };
            Commands[0x08] = RejectNote;
            Commands[0x17] = c => Ok(LastRejectCode);
            Lines["note"] = words => Insert(words);
            Lines["coin"] = words => Insert(words);
            Lines["cashbox"] = words =>
            {
                if (words.Length == 1 && words[0] == "out")
                {
                    RemoveCashbox();
                }
                else if (words.Length == 1 && words[0] == "in")
                {
                    ReplaceCashbox();
                }
                else
                {
                    throw new ArgumentException("use: cashbox out | cashbox in");
                }
            };
        }

        private void Insert(string[] words)
        {
            if (words.Length != 1 || !int.TryParse(words[0], out int channel))
            {
                throw new ArgumentException("use: note N | coin N (N = channel)");
            }
            if (IsCoinType)
            {
                if (!InsertCoin(channel))
                {
                    Console.WriteLine($"coin of channel {channel} returned (disabled or inhibited)");
                }
            }
            else
            {
                InsertNote(channel);
            }
        }

        private Channel ChannelOrThrow(int channel)
        {
            return ChannelByNumber(channel) ?? throw new ArgumentOutOfRangeException(nameof(channel), $"no channel {channel} (1..{Channels.Count})");
        }

        // A note of that channel (1-based) enters the note path; the polls report it
        public void InsertNote(int channel)
        {
            lock (Sync)
            {
                notesWaiting.Enqueue(ChannelOrThrow(channel));
            }
        }

        // A coin of that channel (1-based) arrives: credited and stored (or sent to the cashbox
        // by its route), or returned (false) while the unit or its coin mech is disabled, or the
        // channel or the coin mech inhibits the coin
        public bool InsertCoin(int channel)
        {
            lock (Sync)
            {
                Channel coin = ChannelOrThrow(channel);
                if (!Enabled || !CoinMechEnabled || !ChannelEnabled(coin) || CoinMechInhibits.Contains(coin.Number))
                {
                    return false;
                }
                CoinsPaidIn++;
                if (coin.Route == ROUTE_CASHBOX)
                {
                    coin.Cashbox++;
                    CoinsToCashbox++;
                }
                else
                {
                    coin.Stored++;
                }
                var ev = new List<byte> { 0xDF };
                PutItem(ev, coin.Value, coin.Country);
                Events.Add(ev.ToArray());
                return true;
            }
        }

        // The cashbox is taken out (and emptied)
        public void RemoveCashbox()
        {
            lock (Sync)
            {
                if (!CashboxFitted)
                {
                    return;
                }
                CashboxFitted = false;
                Channels.ForEach(ch => ch.Cashbox = 0);
                Events.Add(new byte[] { 0xE3 });
            }
        }

        public void ReplaceCashbox()
        {
            lock (Sync)
            {
                if (CashboxFitted)
                {
                    return;
                }
                CashboxFitted = true;
                Events.Add(new byte[] { 0xE4 });
            }
        }

        // Empties the note path (reset)
        private void ClearNotePath()
        {
            noteStep = NoteStep.None;
            noteChannel = null;
            notesWaiting.Clear();
        }

        private byte[] RejectNote(byte[] c)
        {
            if (noteStep != NoteStep.Held)
            {
                return new[] { RESPONSE_COMMAND_CANNOT_BE_PROCESSED };
            }
            LastRejectCode = REJECT_HOST_REJECT;
            noteStep = NoteStep.Rejecting;
            return Ok();
        }

        // The note's data in READ_NOTE and CREDIT: country and value on the smart currency
        // system, the channel number on the others
        private void PutNote(List<byte> reply, Channel note)
        {
            if (IsSmartCurrency)
            {
                PutCountry(reply, note.Country);
                PutUInt32(reply, note.Value);
            }
            else
            {
                reply.Add((byte)note.Number);
            }
        }

        // Moves the note path one step on for a poll and adds its events to the reply
        private void NotePathStep(List<byte> reply)
        {
            if (noteStep == NoteStep.None && notesWaiting.Count > 0)
            {
                noteChannel = notesWaiting.Dequeue();
                noteStep = NoteStep.Read;
            }
            Channel? note = noteChannel;
            if (note == null)
            {
                return;
            }
            switch (noteStep)
            {
                case NoteStep.Read:
                    reply.AddRange(new byte[] { 0xEF, 0x00 });
                    if (!Enabled || !ChannelEnabled(note))
                    {
                        LastRejectCode = REJECT_CHANNEL_INHIBIT;
                        noteStep = NoteStep.Rejecting;
                    }
                    else
                    {
                        noteStep = NoteStep.Escrow;
                    }
                    break;
                case NoteStep.Escrow:
                    reply.Add(0xEF);
                    PutNote(reply, note);
                    noteStep = NoteStep.Held;
                    break;
                case NoteStep.Held:
                    reply.Add(0xEE);
                    PutNote(reply, note);
                    reply.Add(0xCC);
                    noteStep = NoteStep.Stack;
                    break;
                case NoteStep.Stack:
                    if (note.RoutedToStore)
                    {
                        note.Stored++;
                        NotesStored++;
                        reply.Add(0xDB);
                    }
                    else
                    {
                        note.Cashbox++;
                        NotesStacked++;
                        reply.Add(0xEB);
                    }
                    LastRejectCode = REJECT_ACCEPTED;
                    noteStep = NoteStep.None;
                    noteChannel = null;
                    break;
                case NoteStep.Rejecting:
                    reply.Add(0xED);
                    noteStep = NoteStep.Rejected;
                    break;
                case NoteStep.Rejected:
                    reply.Add(0xEC);
                    NotesRejected++;
                    noteStep = NoteStep.None;
                    noteChannel = null;
                    break;
            }
        }
    }
}

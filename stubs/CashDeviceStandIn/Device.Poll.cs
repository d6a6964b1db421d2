// A stand-in for a cash device: this file answers the polls (POLL 07, POLL WITH ACK 56) with the
// queued events and EVENT ACK (57).
//
// Events are queued in Device.Events, one entry per event (code and data). Every event goes out
// in exactly one poll reply, oldest first. An empty entry ends a reply, so the events after it go
// in the next one:
//
//     AddEvent(0xDA, ...);   // DISPENSING
//     AddEvent();            // (next reply)
//     AddEvent(0xD2, ...);   // DISPENSED
//
// Events after which the host reads no more of the reply (RestEvents) always end a reply.
using System.Collections.Generic;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        public const byte EVENT_DISABLED = 0xE8;

        // Events whose handling in the host skips the rest of the reply
        public static readonly HashSet<byte> RestEvents = new() { 0x83, 0xBF, 0xD9, 0xDC, 0xDD, 0xDF, 0xE5, 0xE6 };

        // Longest reply data, so the reply fits one (encrypted) packet
        private const int MaxPollReply = 200;

        [Handlers]
        private void RegisterPoll()
        {
            Commands[0x07] = Poll;
            Commands[0x56] = Poll;
            Commands[0x57] = c => Ok();
        }

        private byte[] Poll(byte[] c)
        {
            var reply = new List<byte> { RESPONSE_OK };
            // While disabled, every reply says so (the host re-enables on it)
            if (!Enabled)
            {
                reply.Add(EVENT_DISABLED);
            }
            NotePathStep(reply);
            bool queued = false;
            while (Events.Count > 0)
            {
                byte[] ev = Events[0];
                if (ev.Length == 0)
                {
                    Events.RemoveAt(0);
                    if (queued)
                    {
                        break;
                    }
                    continue;
                }
                if (reply.Count + ev.Length > MaxPollReply)
                {
                    break;
                }
                Events.RemoveAt(0);
                reply.AddRange(ev);
                queued = true;
                if (RestEvents.Contains(ev[0]))
                {
                    break;
                }
            }
            return reply.ToArray();
        }
    }
}

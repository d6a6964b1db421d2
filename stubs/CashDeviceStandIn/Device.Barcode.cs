// A stand-in for a cash device: this file is the barcode ticket reader of the note types: its
// configuration (23, 24), its inhibit (25, 26) and the data of the last ticket (27). A ticket put
// in ("ticket 123456" on standard input, or InsertTicket) is reported as BAR_CODE_TICKET_VALIDATED
// and held in escrow; the host's next poll takes it (BAR_CODE_TICKET_ACKNOWLEDGE), a reject (08)
// returns it (REJECTING, REJECTED).
using System;
using System.Collections.Generic;
using System.Text;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        public const byte TICKET_NONE = 0;
        public const byte TICKET_IN_ESCROW = 1;
        public const byte TICKET_STACKED = 2;
        public const byte TICKET_REJECTED = 3;

        // Readers fitted and enabled: 0 none, 1 top, 2 bottom, 3 both
        public byte BarcodeHardware => (byte)(IsNoteType ? 3 : 0);
        public byte BarcodeReadersEnabled { get; set; }

        // 0 none, 1 interleaved 2 of 5; and the number of characters
        public byte BarcodeFormat { get; set; }
        public byte BarcodeCharacters { get; set; }

        // FC both enabled, FD barcode only, FE currency only, FF both disabled: bit 0 set
        // inhibits currency, bit 1 set inhibits barcodes
        public byte BarcodeInhibit { get; set; } = 0xFE;

        // The last ticket and where it is (TICKET_*)
        public string TicketNumber { get; private set; } = "";
        public byte TicketStatus { get; private set; } = TICKET_NONE;

        // The ticket in escrow has been reported to the host (its next poll takes it)
        private bool ticketReported;

        // Named to run after RegisterCash and RegisterPoll, whose hold, reject and poll it wraps
        [Handlers]
        private void RegisterTicketReader()
        {
            Commands[0x23] = c => BarcodeHardware == 0 ? new[] { RESPONSE_COMMAND_NOT_KNOWN } : Ok(BarcodeHardware, BarcodeReadersEnabled, BarcodeFormat, BarcodeCharacters);
            Commands[0x24] = SetBarcodeConfiguration;
            Commands[0x25] = c => BarcodeHardware == 0 ? new[] { RESPONSE_COMMAND_NOT_KNOWN } : Ok(BarcodeInhibit);
            Commands[0x26] = SetBarcodeInhibit;
            Commands[0x27] = GetBarcodeData;

            Func<byte[], byte[]> hold = Commands[0x18];
            Func<byte[], byte[]> reject = Commands[0x08];
            Func<byte[], byte[]> poll = Commands[0x56];
            Commands[0x18] = c => TicketStatus == TICKET_IN_ESCROW ? Ok() : hold(c);
            Commands[0x08] = c => TicketStatus == TICKET_IN_ESCROW ? RejectTicket() : reject(c);
            Commands[0x56] = c => PollTicket(poll, c);
            Commands[0x07] = c => PollTicket(poll, c);
            Lines["ticket"] = words =>
            {
                if (words.Length != 1)
                {
                    throw new ArgumentException("use: ticket NUMBER");
                }
                if (!InsertTicket(words[0]))
                {
                    Console.WriteLine($"ticket {words[0]} returned (unit disabled, barcodes inhibited, no reader enabled or a ticket in escrow)");
                }
            };
        }

        // 24 en fmt nc: readers to enable (of those fitted), format, number of characters
        private byte[] SetBarcodeConfiguration(byte[] c)
        {
            if (BarcodeHardware == 0)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 4)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if ((c[1] & ~BarcodeHardware) != 0 || c[2] > 1)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            BarcodeReadersEnabled = c[1];
            BarcodeFormat = c[2];
            BarcodeCharacters = c[3];
            return Ok();
        }

        // 26 bb, bb = FC..FF
        private byte[] SetBarcodeInhibit(byte[] c)
        {
            if (BarcodeHardware == 0)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[1] < 0xFC)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            BarcodeInhibit = c[1];
            return Ok();
        }

        // 27: status, length and the ASCII number of the last ticket
        private byte[] GetBarcodeData(byte[] c)
        {
            if (BarcodeHardware == 0)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            var r = new List<byte> { RESPONSE_OK, TicketStatus, (byte)TicketNumber.Length };
            r.AddRange(Encoding.ASCII.GetBytes(TicketNumber));
            return r.ToArray();
        }

        // A ticket with that number is put in: read and held in escrow, or returned (false) while
        // the unit is disabled, barcodes are inhibited, no reader is enabled or a ticket is held
        public bool InsertTicket(string number)
        {
            lock (Sync)
            {
                if (!Enabled || (BarcodeInhibit & 0x02) != 0 || (BarcodeReadersEnabled & BarcodeHardware) == 0 || TicketStatus == TICKET_IN_ESCROW)
                {
                    return false;
                }
                TicketNumber = number;
                TicketStatus = TICKET_IN_ESCROW;
                ticketReported = false;
                Events.Add(new byte[] { 0xE5 });
                return true;
            }
        }

        // The host returns the ticket
        private byte[] RejectTicket()
        {
            TicketStatus = TICKET_REJECTED;
            LastRejectCode = REJECT_HOST_REJECT;
            Events.Add(new byte[] { 0xED });
            Events.Add(Array.Empty<byte>());
            Events.Add(new byte[] { 0xEC });
            return Ok();
        }

        // A poll after the host has seen the ticket means it accepts it: the ticket is taken
        private byte[] PollTicket(Func<byte[], byte[]> poll, byte[] c)
        {
            if (TicketStatus == TICKET_IN_ESCROW && ticketReported)
            {
                TicketStatus = TICKET_STACKED;
                Events.Insert(0, new byte[] { 0xD1 });
            }
            byte[] reply = poll(c);
            if (TicketStatus == TICKET_IN_ESCROW && !Events.Exists(e => e.Length > 0 && e[0] == 0xE5))
            {
                ticketReported = true;
            }
            return reply;
        }
    }
}

// A stand-in for a cash device: this file plays the device's side of a firmware download, on
// both paths the host's Download.cs takes: the packet path (PROGRAM 0B 07, the header and the
// data lines in DOWNLOAD_DATA_PACKET 0x74 commands, RESET) and the legacy path (PROGRAM 0B 03,
// the header as one frame, then raw bytes each step answered with a single byte).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CashDeviceStandIn
{
    // Sits between the SSP slave and the device: the download's commands are taken here, all
    // others go on to the device. While Raw is set the host sends unframed bytes, which go to
    // Receive. What arrives is checked against the lengths and the checksum in the file's header.
    public sealed class FirmwareDownload
    {
        private const byte CMD_RESET = 0x01;
        private const byte CMD_PROGRAM = 0x0B;
        private const byte CMD_DATA_PACKET = 0x74;
        private const byte PROG_RAM = 0x03;
        private const byte PROG_RAM_PACKET = 0x07;

        private const byte CHECKSUM_ERROR = 0xF7;
        private const byte FAIL = 0xF8;
        private const byte HEADER_FAIL = 0xF9;

        // Legacy path: the answer that the RAM code runs and took the header
        private const byte RAM_CODE_READY = 0x32;

        private const int HEADER_LENGTH = 128;
        private const int LINE_LENGTH = 128;
        private const int LINES_PER_BLOCK = 32;
        private const uint HEADER_BLOCK = 0xFFFFFFFF;

        private enum Step
        {
            None,
            PacketHeader, PacketRam, PacketHeaderAgain, PacketFirmware, PacketDone,
            LegacyHeader,
            // Raw steps (legacy path after the header) come last
            RawRam, RawStart, RawHeader, RawBlock
        }

        private readonly Func<byte[], byte[]> device;
        private readonly Action<byte[]> output;

        private Step step;
        private byte[] header = Array.Empty<byte>();
        private int ramLength;
        private int firmwareLength;
        // The RAM file and then the firmware, as received
        private readonly List<byte> received = new();
        // Lines received of the current section (packet path)
        private uint lines;
        // Bytes of the current raw step
        private readonly List<byte> raw = new();

        public FirmwareDownload(Func<byte[], byte[]> device, Action<byte[]> output)
        {
            this.device = device;
            this.output = output;
        }

        // Bytes of each legacy firmware block, given in the reply to PROGRAM 0B 03
        public ushort BlockSize { get; set; } = LINE_LENGTH * LINES_PER_BLOCK;

        // True while the host sends raw bytes
        public bool Raw => step >= Step.RawRam;

        // Downloads that ended with the whole file received and its checksum matching
        public int Completed { get; private set; }

        // The header, RAM file and firmware of the last completed download
        public byte[] Programmed { get; private set; } = Array.Empty<byte>();

        // One command from the host, answered here or by the device
        public byte[] Handle(byte[] command)
        {
            if (step == Step.LegacyHeader)
            {
                // The frame after PROGRAM 0B 03 is the file header, not a command
                if (command.Length != HEADER_LENGTH)
                {
                    return Fail(HEADER_FAIL);
                }
                SetHeader(command);
                step = Step.RawRam;
                return new[] { Device.RESPONSE_OK };
            }
            switch (command[0])
            {
                case CMD_PROGRAM:
                    return Program(command);
                case CMD_DATA_PACKET when step != Step.None:
                    return DataPacket(command);
                case CMD_RESET when step != Step.None:
                    // The end of a packet download: the device checks what it got, then restarts
                    if (step != Step.PacketDone)
                    {
                        return Fail(FAIL);
                    }
                    if (!Finish())
                    {
                        return new[] { CHECKSUM_ERROR };
                    }
                    return device(command);
                default:
                    return device(command);
            }
        }

        // One raw byte from the host (legacy path)
        public void Receive(byte b)
        {
            raw.Add(b);
            switch (step)
            {
                case Step.RawRam:
                    if (raw.Count == ramLength)
                    {
                        received.AddRange(raw);
                        raw.Clear();
                        output(new[] { Xor(received) });
                        step = Step.RawStart;
                    }
                    break;
                case Step.RawStart:
                    // The host sends byte 6 of the header to see that the RAM code runs
                    raw.Clear();
                    if (b != header[6])
                    {
                        output(Fail(FAIL));
                        break;
                    }
                    output(new[] { RAM_CODE_READY });
                    step = Step.RawHeader;
                    break;
                case Step.RawHeader:
                    if (raw.Count == HEADER_LENGTH)
                    {
                        if (!raw.SequenceEqual(header))
                        {
                            output(Fail(HEADER_FAIL));
                            break;
                        }
                        raw.Clear();
                        output(new[] { RAM_CODE_READY });
                        step = Step.RawBlock;
                    }
                    break;
                case Step.RawBlock:
                    // A block and its checksum byte; the answer is the checksum of the block as
                    // received
                    if (raw.Count == BlockSize + 1)
                    {
                        List<byte> block = raw.GetRange(0, BlockSize);
                        byte checksum = Xor(block);
                        bool good = checksum == raw[BlockSize];
                        raw.Clear();
                        output(new[] { checksum });
                        if (!good)
                        {
                            Fail(CHECKSUM_ERROR);
                            break;
                        }
                        received.AddRange(block);
                        if (received.Count >= ramLength + firmwareLength)
                        {
                            Finish();
                        }
                    }
                    break;
            }
        }

        private byte[] Program(byte[] c)
        {
            if (c.Length != 2)
            {
                return new[] { Device.RESPONSE_WRONG_NO_PARAMETERS };
            }
            received.Clear();
            raw.Clear();
            lines = 0;
            switch (c[1])
            {
                case PROG_RAM_PACKET:
                    step = Step.PacketHeader;
                    return new[] { Device.RESPONSE_OK };
                case PROG_RAM:
                    step = Step.LegacyHeader;
                    return new[] { Device.RESPONSE_OK, (byte)(BlockSize & 0xFF), (byte)(BlockSize >> 8) };
                default:
                    step = Step.None;
                    return new[] { Device.RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
        }

        // 74 bb bb bb bb ll data: block (most significant byte first), line, data; block
        // FFFFFFFF carries the header
        private byte[] DataPacket(byte[] c)
        {
            if (c.Length < 7)
            {
                return Fail(Device.RESPONSE_WRONG_NO_PARAMETERS);
            }
            uint block = (uint)((c[1] << 24) | (c[2] << 16) | (c[3] << 8) | c[4]);
            byte line = c[5];
            byte[] data = c[6..];

            if (block == HEADER_BLOCK)
            {
                if (line != 0 || data.Length != HEADER_LENGTH)
                {
                    return Fail(HEADER_FAIL);
                }
                if (step == Step.PacketHeader)
                {
                    SetHeader(data);
                    step = ramLength > 0 ? Step.PacketRam : Step.PacketHeaderAgain;
                }
                else if (step == Step.PacketHeaderAgain && data.SequenceEqual(header))
                {
                    // The RAM code has started and takes the header again before the firmware
                    step = firmwareLength > 0 ? Step.PacketFirmware : Step.PacketDone;
                }
                else
                {
                    return Fail(HEADER_FAIL);
                }
                return new[] { Device.RESPONSE_OK };
            }

            // RAM lines are counted straight through (block = count >> 8, line = count & FF);
            // firmware lines 32 to a block
            uint expectedBlock, expectedLine;
            int end;
            if (step == Step.PacketRam)
            {
                expectedBlock = lines >> 8;
                expectedLine = lines & 0xFF;
                end = ramLength;
            }
            else if (step == Step.PacketFirmware)
            {
                expectedBlock = lines / LINES_PER_BLOCK;
                expectedLine = lines % LINES_PER_BLOCK;
                end = ramLength + firmwareLength;
            }
            else
            {
                return Fail(FAIL);
            }
            if (block != expectedBlock || line != expectedLine || data.Length != Math.Min(LINE_LENGTH, end - received.Count))
            {
                return Fail(Device.RESPONSE_PARAMETER_OUT_OF_RANGE);
            }
            received.AddRange(data);
            lines++;
            if (received.Count == end)
            {
                lines = 0;
                step = step == Step.PacketRam ? Step.PacketHeaderAgain : Step.PacketDone;
            }
            return new[] { Device.RESPONSE_OK };
        }

        // Lengths from the header (most significant byte first): RAM file at 7, firmware at 17
        private void SetHeader(byte[] data)
        {
            header = data.ToArray();
            ramLength = (int)ReadBigEndian(header, 7);
            firmwareLength = (int)ReadBigEndian(header, 17);
        }

        // The RAM file and firmware are whole when their CRC matches the one in the header (27,
        // low byte first)
        private bool Finish()
        {
            byte[] data = received.ToArray();
            step = Step.None;
            received.Clear();
            if (SspSlave.Crc16(data, 0, data.Length) != (header[27] | (header[28] << 8)))
            {
                return false;
            }
            Programmed = header.Concat(data).ToArray();
            Completed++;
            return true;
        }

        private byte[] Fail(byte code)
        {
            step = Step.None;
            received.Clear();
            raw.Clear();
            return new[] { code };
        }

        private static byte Xor(IEnumerable<byte> data)
        {
            byte x = 0;
            foreach (byte b in data)
            {
                x ^= b;
            }
            return x;
        }

        private static uint ReadBigEndian(byte[] data, int offset)
        {
            return (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
        }
    }
}

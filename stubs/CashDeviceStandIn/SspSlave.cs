// A stand-in for a cash device: this file plays the device's end of the SSP link (framing,
// sequence bit, key exchange and AES packets), as the host's SSP.cs speaks it.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace CashDeviceStandIn
{
    // The slave side of SSP. Bytes from the host go into Receive; a whole frame for this address
    // with a good CRC is answered through Output. Commands other than SYNC and the key exchange
    // go to the device (command data in, reply data out).
    public sealed class SspSlave
    {
        private const byte STX = 0x7F;
        private const byte STEX = 0x7E;
        private const byte SEQ_BIT = 0x80;

        private const byte CMD_SYNC = 0x11;
        private const byte CMD_SET_GENERATOR = 0x4A;
        private const byte CMD_SET_MODULUS = 0x4B;
        private const byte CMD_REQUEST_KEY_EXCHANGE = 0x4C;


        private readonly byte address;
        private readonly ulong fixedKey;
        private readonly Func<byte[], byte[]> device;
        private readonly Action<byte[]> output;

        // Frame being received (unstuffed)
        private readonly byte[] rx = new byte[260];
        private int rxPtr;
        private int rxLength;
        private bool checkStuff;

        // Last frame answered and the bytes of its reply, for the host's retries
        private byte[]? lastFrame;
        private byte[]? lastReply;

        // Key exchange
        private ulong generator;
        private ulong modulus;
        private ulong? pendingKey;
        private readonly Aes aes = Aes.Create();

        public SspSlave(byte address, ulong fixedKey, Func<byte[], byte[]> device, Action<byte[]> output)
        {
            this.address = address;
            this.fixedKey = fixedKey;
            this.device = device;
            this.output = output;
            SetKey(0);
        }

        // The negotiated (variable) half of the AES key
        public ulong VariableKey { get; private set; }

        // Encrypted packet counter: the count the next encrypted command must carry
        public uint PacketCounter { get; private set; }

        public void Receive(byte b)
        {
            if (rxPtr == 0)
            {
                if (b == STX)
                {
                    rx[rxPtr++] = b;
                }
                return;
            }

            if (checkStuff)
            {
                checkStuff = false;
                if (b != STX)
                {
                    // A lone STX starts a new frame
                    rx[0] = STX;
                    rxPtr = 1;
                    Store(b);
                    return;
                }
                Store(b);
            }
            else if (b == STX)
            {
                checkStuff = true;
                return;
            }
            else
            {
                Store(b);
            }

            if (rxPtr >= 3 && rxPtr == rxLength)
            {
                byte[] frame = rx[..rxLength];
                rxPtr = 0;
                if ((frame[1] & 0x7F) == address && Crc16(frame, 1, frame.Length - 3) == (frame[^2] | (frame[^1] << 8)))
                {
                    OnFrame(frame);
                }
            }
        }

        private void Store(byte b)
        {
            rx[rxPtr++] = b;
            if (rxPtr == 3)
            {
                rxLength = rx[2] + 5;
            }
        }

        private void OnFrame(byte[] frame)
        {
            byte seq = (byte)(frame[1] & SEQ_BIT);

            // The host repeats a frame unchanged (same sequence bit) when it missed the reply:
            // send the same reply again rather than running the command twice.
            if (lastFrame != null && lastReply != null && (lastFrame[1] & SEQ_BIT) == seq && lastFrame.SequenceEqual(frame))
            {
                output(lastReply);
                return;
            }

            byte[] data = frame[3..^2];
            if (data.Length == 0)
            {
                return;
            }
            bool encrypted = data[0] == STEX;
            byte[]? command = encrypted ? Decrypt(data) : data;
            if (command == null || command.Length == 0)
            {
                // Not readable with this key or counter: no answer
                return;
            }

            byte[] reply = Process(command);
            if (encrypted)
            {
                reply = Encrypt(reply);
            }
            if (pendingKey.HasValue)
            {
                // A new key applies from the packet after the key exchange reply
                SetKey(pendingKey.Value);
                pendingKey = null;
            }

            // A SYNC arrives with the sequence bit set; the reply echoes the bit, and the next
            // new frame comes with it toggled.
            lastFrame = frame;
            lastReply = Stuff(Frame((byte)(address | seq), reply));
            output(lastReply);
        }

        private byte[] Process(byte[] command)
        {
            switch (command[0])
            {
                case CMD_SYNC:
                    return new[] { Device.RESPONSE_OK };
                case CMD_SET_GENERATOR:
                    if (command.Length != 9)
                    {
                        return new[] { Device.RESPONSE_WRONG_NO_PARAMETERS };
                    }
                    generator = BitConverter.ToUInt64(command, 1);
                    return new[] { Device.RESPONSE_OK };
                case CMD_SET_MODULUS:
                    if (command.Length != 9)
                    {
                        return new[] { Device.RESPONSE_WRONG_NO_PARAMETERS };
                    }
                    modulus = BitConverter.ToUInt64(command, 1);
                    return new[] { Device.RESPONSE_OK };
                case CMD_REQUEST_KEY_EXCHANGE:
                    if (command.Length != 9)
                    {
                        return new[] { Device.RESPONSE_WRONG_NO_PARAMETERS };
                    }
                    if (generator == 0 || modulus == 0)
                    {
                        return new[] { Device.RESPONSE_COMMAND_CANNOT_BE_PROCESSED };
                    }
                    ulong hostInter = BitConverter.ToUInt64(command, 1);
                    ulong slaveRandom = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
                    ulong slaveInter = PowMod(generator, slaveRandom, modulus);
                    pendingKey = PowMod(hostInter, slaveRandom, modulus);
                    byte[] reply = new byte[9];
                    reply[0] = Device.RESPONSE_OK;
                    BitConverter.GetBytes(slaveInter).CopyTo(reply, 1);
                    return reply;
                default:
                    return device(command);
            }
        }

        private void SetKey(ulong variableKey)
        {
            byte[] key = new byte[16];
            BitConverter.GetBytes(fixedKey).CopyTo(key, 0);
            BitConverter.GetBytes(variableKey).CopyTo(key, 8);
            aes.Key = key;
            VariableKey = variableKey;
            PacketCounter = 0;
        }

        // data = STEX + AES(length, counter, command, padding, CRC); null if the CRC or the
        // counter does not match
        private byte[]? Decrypt(byte[] data)
        {
            int n = data.Length - 1;
            if (n == 0 || n % 16 != 0)
            {
                return null;
            }
            byte[] plain = aes.DecryptEcb(data.AsSpan(1), PaddingMode.None);
            if (Crc16(plain, 0, n - 2) != (plain[n - 2] | (plain[n - 1] << 8)))
            {
                return null;
            }
            int length = plain[0];
            if (length + 7 > n || BitConverter.ToUInt32(plain, 1) != PacketCounter)
            {
                return null;
            }
            PacketCounter++;
            return plain[5..(5 + length)];
        }

        // The reply carries the advanced counter, which the host checks against its own
        private byte[] Encrypt(byte[] reply)
        {
            int n = reply.Length + 7;
            n += (16 - n % 16) % 16;
            byte[] plain = RandomNumberGenerator.GetBytes(n);
            plain[0] = (byte)reply.Length;
            BitConverter.GetBytes(PacketCounter).CopyTo(plain, 1);
            reply.CopyTo(plain, 5);
            ushort crc = Crc16(plain, 0, n - 2);
            plain[n - 2] = (byte)(crc & 0xFF);
            plain[n - 1] = (byte)(crc >> 8);
            byte[] data = new byte[n + 1];
            data[0] = STEX;
            aes.EncryptEcb(plain, PaddingMode.None).CopyTo(data, 1);
            return data;
        }

        private static byte[] Frame(byte addressAndSeq, byte[] data)
        {
            byte[] frame = new byte[data.Length + 5];
            frame[0] = STX;
            frame[1] = addressAndSeq;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            ushort crc = Crc16(frame, 1, data.Length + 2);
            frame[^2] = (byte)(crc & 0xFF);
            frame[^1] = (byte)(crc >> 8);
            return frame;
        }

        // Every STX after the first byte is sent twice
        private static byte[] Stuff(byte[] frame)
        {
            var stuffed = new System.Collections.Generic.List<byte>(frame.Length + 8) { frame[0] };
            for (int i = 1; i < frame.Length; i++)
            {
                stuffed.Add(frame[i]);
                if (frame[i] == STX)
                {
                    stuffed.Add(STX);
                }
            }
            return stuffed.ToArray();
        }

        // CRC-16, seed 0xFFFF, polynomial 0x8005
        internal static ushort Crc16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[offset + i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        private static ulong PowMod(ulong x, ulong y, ulong n)
        {
            UInt128 result = 1;
            UInt128 b = x % n;
            while (y > 0)
            {
                if ((y & 1) == 1)
                {
                    result = result * b % n;
                }
                b = b * b % n;
                y >>= 1;
            }
            return (ulong)result;
        }
    }
}

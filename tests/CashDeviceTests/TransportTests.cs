using System;
using System.IO;
using System.Reflection;
using CashDeviceStandIn;
using MELMELIN.Comms;
using Xunit;

namespace CashDeviceTests
{
    // The host's SSP transport, used as CashDevice uses it, against the stand-in on a
    // pseudo-terminal
    public class TransportTests
    {
        private static string TempPath(string name)
        {
            return Path.Combine(Path.GetTempPath(), $"{name}-{Guid.NewGuid():N}");
        }

        private static uint HostCounter(SSPDevice dev)
        {
            // The field is read by name. If it is renamed or changes type, GetField returns null
            // or the unboxing cast fails, and the test throws.
            return (uint)typeof(SSPDevice).GetField("encPktCount", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dev)!;
        }

        private static SendCommandResult Send(SSPDevice dev, params byte[] command)
        {
            command.CopyTo(dev.CommandData, 0);
            dev.CommandDataLength = (byte)command.Length;
            return dev.SendCommand();
        }

        [Fact]
        public void KeyExchangeThenEncryptedAndPlainCommands()
        {
            string port = TempPath("ssp");
            using var standIn = new StandIn();
            standIn.Start(port);
            using var ssp = new SSP(TempPath("ssp-log"));
            SSPDevice dev = ssp.AddDevice();
            Assert.True(ssp.OpenComPort(port, 9600));
            try
            {
                Assert.True(dev.NegotiateKeys());
                Assert.NotEqual(0UL, standIn.Link.VariableKey);
                dev.EncryptionStatus = true;

                for (uint i = 1; i <= 2; i++)
                {
                    Assert.Equal(SendCommandResult.REPLY_OK, Send(dev, 0x11));
                    Assert.True(dev.PacketDecrypted);
                    Assert.Equal(1, dev.ResponseDataLength);
                    Assert.Equal(0xF0, dev.ResponseData[0]);
                    Assert.Equal(i, HostCounter(dev));
                    Assert.Equal(i, standIn.Link.PacketCounter);
                }

                // A command the device does not know, answered encrypted
                Assert.Equal(SendCommandResult.REPLY_OK, Send(dev, 0xFF));
                // The unknown command still counts as an encrypted packet, taking the counters to
                // 3, and its 0xF2 answer comes back encrypted.
                Assert.True(dev.PacketDecrypted);
                Assert.Equal(0xF2, dev.ResponseData[0]);

                // Plain commands are answered plain and leave the counter
                dev.EncryptionStatus = false;
                Assert.Equal(SendCommandResult.REPLY_OK, Send(dev, 0x11));
                Assert.False(dev.PacketDecrypted);
                Assert.Equal(0xF0, dev.ResponseData[0]);
                // The counter is still 3, because the plain command did not advance it.
                Assert.Equal(3u, standIn.Link.PacketCounter);

                // The host may close and reopen the port
                Assert.True(ssp.CloseComPort());
                Assert.True(ssp.OpenComPort(port, 9600));
                dev.EncryptionStatus = true;
                Assert.Equal(SendCommandResult.REPLY_OK, Send(dev, 0x11));
                Assert.True(dev.PacketDecrypted);
                // The counter survives the close and reopen and goes on from 3 to 4, with the keys
                // negotiated before.
                Assert.Equal(4u, standIn.Link.PacketCounter);
            }
            finally
            {
                ssp.CloseComPort();
            }
        }

        [Fact]
        public void OtherFixedKeyGivesNoEncryptedReply()
        {
            string port = TempPath("ssp");
            using var standIn = new StandIn();
            standIn.Start(port, 6, 0x1111111111111111);
            using var ssp = new SSP(TempPath("ssp-log"));
            SSPDevice dev = ssp.AddDevice();
            Assert.True(ssp.OpenComPort(port, 9600));
            try
            {
                // The exchange itself is plain and succeeds; the keys then differ in the fixed half
                Assert.True(dev.NegotiateKeys());
                dev.EncryptionStatus = true;
                dev.Timeout = 200;
                Assert.NotEqual(SendCommandResult.REPLY_OK, Send(dev, 0x11));
                Assert.False(dev.PacketDecrypted);
                Assert.Equal(0u, standIn.Link.PacketCounter);
            }
            finally
            {
                ssp.CloseComPort();
            }
        }

        [Fact]
        public void CommandWithoutOpenPortGivesPortError()
        {
            string port = TempPath("ssp");
            using var ssp = new SSP(TempPath("ssp-log"));
            SSPDevice dev = ssp.AddDevice();
            // With no port open, the send reports PORT_ERROR rather than throwing.
            Assert.Equal(SendCommandResult.PORT_ERROR, Send(dev, 0x11));

            // Open fails where nothing is linked, as CashDevice.Open meets it
            Assert.False(ssp.OpenComPort(port, 9600));
            // Nothing is listening at the temp path, so the open fails and sends still report
            // PORT_ERROR.
            Assert.Equal(SendCommandResult.PORT_ERROR, Send(dev, 0x11));

            // and after the port is closed again
            using var standIn = new StandIn();
            standIn.Start(port);
            Assert.True(ssp.OpenComPort(port, 9600));
            Assert.True(ssp.CloseComPort());
            Assert.Equal(SendCommandResult.PORT_ERROR, Send(dev, 0x11));
        }
    }
}

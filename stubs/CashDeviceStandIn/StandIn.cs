// A stand-in for a cash device: this file joins the pseudo-terminal, the SSP slave and the
// device, for the console program and for tests that run the stand-in in-process.
using System;
using System.IO;
using System.Threading;

namespace CashDeviceStandIn
{
    public sealed class StandIn : IDisposable
    {
        public const ulong DefaultKey = 0x0123456701234567;

        private Pty? pty;
        private Thread? reader;
        private volatile bool stopping;
        private string? portPath;

        public Device Device { get; private set; } = null!;
        public SspSlave Link { get; private set; } = null!;
        public FirmwareDownload Download { get; private set; } = null!;

        // Opens a pseudo-terminal, links its slave at portPath (replacing what is there) and
        // answers the host on it until Stop
        public void Start(string portPath, byte unitType = 6, ulong fixedKey = DefaultKey, byte address = 0)
        {
            Device = new Device(unitType);
            pty = new Pty();
            Download = new FirmwareDownload(Device.Handle, pty.Write);
            Link = new SspSlave(address, fixedKey, Download.Handle, pty.Write);
            File.Delete(portPath);
            File.CreateSymbolicLink(portPath, pty.SlavePath);
            this.portPath = portPath;
            stopping = false;
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "StandInReader" };
            reader.Start();
        }

        public void Stop()
        {
            stopping = true;
            reader?.Join();
            reader = null;
            pty?.Dispose();
            pty = null;
            if (portPath != null)
            {
                File.Delete(portPath);
                portPath = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[512];
            while (!stopping)
            {
                int n = pty!.Read(buffer, 100);
                for (int i = 0; i < n; i++)
                {
                    // The legacy firmware download sends raw bytes after its header
                    if (Download.Raw)
                    {
                        Download.Receive(buffer[i]);
                    }
                    else
                    {
                        Link.Receive(buffer[i]);
                    }
                }
            }
        }
    }
}

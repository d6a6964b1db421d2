// A stand-in for a cash device: this file opens the pseudo-terminal whose slave end the host
// opens as its serial port.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CashDeviceStandIn
{
    // A pseudo-terminal through libc. The stand-in reads and writes the master end and keeps a
    // slave descriptor of its own open, so the host may close and reopen the slave.
    internal sealed class Pty : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;
        private const short POLLIN = 1;
        private const int EINTR = 4;
        private const int EAGAIN = 11;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);
        // termios is handled as an opaque buffer, larger than the struct on any Linux libc
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        private int master = -1;
        private int slave = -1;

        public string SlavePath { get; }

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw Fail("posix_openpt");
            }
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master)) ?? throw Fail("ptsname");
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
            if (slave < 0)
            {
                throw Fail("open " + SlavePath);
            }

            // Raw mode, so bytes pass both ways unchanged
            byte[] termios = new byte[256];
            if (tcgetattr(slave, termios) != 0)
            {
                throw Fail("tcgetattr");
            }
            cfmakeraw(termios);
            if (tcsetattr(slave, TCSANOW, termios) != 0)
            {
                throw Fail("tcsetattr");
            }
        }

        // Reads what the host wrote; 0 when nothing came within timeoutMs
        public int Read(byte[] buffer, int timeoutMs)
        {
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            int ready = poll(fds, 1, timeoutMs);
            if (ready <= 0)
            {
                return 0;
            }
            nint n = read(master, buffer, buffer.Length);
            if (n < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                if (errno == EINTR || errno == EAGAIN)
                {
                    return 0;
                }
                throw new Win32Exception(errno, "read");
            }
            return (int)n;
        }

        public void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                byte[] rest = done == 0 ? data : data[done..];
                nint n = write(master, rest, rest.Length);
                if (n < 0)
                {
                    throw Fail("write");
                }
                done += (int)n;
            }
        }

        public void Dispose()
        {
            if (slave >= 0)
            {
                close(slave);
                slave = -1;
            }
            if (master >= 0)
            {
                close(master);
                master = -1;
            }
        }

        private static Win32Exception Fail(string what)
        {
            return new Win32Exception(Marshal.GetLastWin32Error(), what);
        }
    }
}

// A stand-in for a cash device: it plays the device's end of the SSP serial line on a
// pseudo-terminal, whose slave end is linked at --port for the host to open as a serial port.
// Lines on standard input are physical events (e.g. "note 2", "ticket 123456", "cashbox out").
//
//     dotnet run --project stubs/CashDeviceStandIn -- --port /tmp/ssp0 --type 6 [--key 0x0123456701234567] [--address 0]
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace CashDeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string port = "/tmp/ssp0";
            byte type = 6;
            ulong key = StandIn.DefaultKey;
            byte address = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = args[i + 1]; break;
                    case "--type": type = (byte)ParseNumber(args[i + 1]); break;
                    case "--key": key = ParseNumber(args[i + 1]); break;
                    case "--address": address = (byte)ParseNumber(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine($"unknown argument {args[i]}");
                        return 2;
                }
            }

            using var standIn = new StandIn();
            standIn.Start(port, type, key, address);
            Console.WriteLine($"cash device stand-in: type {type}, address {address}, port {port}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

            var input = new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        if (!standIn.Device.RunLine(line))
                        {
                            Console.WriteLine($"unknown: {line}");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{line}: {e.Message}");
                    }
                }
            }) { IsBackground = true };
            input.Start();

            // Runs on when standard input ends, until Ctrl+C or SIGTERM; then the link is removed
            stop.Wait();
            return 0;
        }

        private static ulong ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : ulong.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}

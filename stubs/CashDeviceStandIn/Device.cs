// A stand-in for a cash device: this file holds the device's state, its command table, its poll
// event queue and the table of standard input lines. The commands themselves live in other
// partial files of Device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CashDeviceStandIn
{
    // Marks a parameterless instance method of Device that fills Commands and Lines. The
    // constructor calls every such method (in name order), so a new partial file adds its
    // commands without touching this one:
    //
    //     public partial class Device
    //     {
    //         [Handlers]
    //         private void RegisterPayout()
    //         {
    //             Commands[0x33] = PayoutAmount;                  // byte[] command -> byte[] reply
    //             Lines["jam"] = words => Jam();                  // words after the first one
    //         }
    //     }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HandlersAttribute : Attribute
    {
    }

    public partial class Device
    {
        public const byte RESPONSE_OK = 0xF0;
        public const byte RESPONSE_COMMAND_NOT_KNOWN = 0xF2;

        // Command byte -> handler. A handler gets the whole command data (command byte at [0],
        // as the host's CommandData) and returns the whole reply data (status byte first).
        protected readonly Dictionary<byte, Func<byte[], byte[]>> Commands = new();

        // First word of a standard input line -> handler, which gets the remaining words
        protected readonly Dictionary<string, Action<string[]>> Lines = new(StringComparer.OrdinalIgnoreCase);

        // Events waiting for the next poll, oldest first; each entry is one event (its code and
        // data) as it goes into the poll reply. Guard with Sync.
        public List<byte[]> Events { get; } = new();

        // Commands, input lines and public actions all run under this lock
        public object Sync { get; } = new();

        // The unit type byte (--type)
        public byte UnitType { get; }

        public Device(byte unitType)
        {
            UnitType = unitType;
            foreach (MethodInfo method in typeof(Device).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(m => m.IsDefined(typeof(HandlersAttribute)))
                         .OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                method.Invoke(this, null);
            }
        }

        // Answers one command from the host
        public byte[] Handle(byte[] command)
        {
            lock (Sync)
            {
                return Commands.TryGetValue(command[0], out var handler) ? handler(command) : new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
        }

        // Runs one line such as "note 2"; false if its first word is not known
        public bool RunLine(string line)
        {
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            lock (Sync)
            {
                if (!Lines.TryGetValue(words[0], out var handler))
                {
                    return false;
                }
                handler(words[1..]);
                return true;
            }
        }

        // Queues one event for the following polls
        public void AddEvent(params byte[] ev)
        {
            lock (Sync)
            {
                Events.Add(ev);
            }
        }
    }
}

// A stand-in for a cash device: this file answers the unit's information and service commands:
// the counters (58), the global error code (19), the service information (6C, with a sub-command
// or with a module and a sub-command), the last service of a module (31) and the maintenance
// reset (32). Every figure is computed from the counters in Device.State.cs. Standard input line:
// "error N" (the unit's global error code, e.g. "error 0x0105").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        // Global error code (19), low byte first in the reply; 0 = no error
        public ushort GlobalErrorCode { get; set; }

        // Note jams seen by the validator (note types)
        public int NoteJams
        {
            get => noteJams;
            set
            {
                noteJams = value;
                jamsAtNote.Add(NotesValidated);
            }
        }
        private int noteJams;

        // NotesValidated when each note jam happened, for "jams in the last 1000 notes"
        private readonly List<int> jamsAtNote = new();

        // Cycles after which service level 1 and level 2 fall due
        public int[] ServiceLevelCycles { get; } = { 50_000, 200_000 };

        // Week and two-digit year of the last maintenance reset (32), four ASCII digits
        public byte[] MaintenanceResetDate { get; private set; } = Encoding.ASCII.GetBytes("0000");

        private readonly DateTime poweredOn = DateTime.Now;

        // The counters as they stood at the last maintenance reset
        private ServiceCounts atMaintenanceReset;

        // Per module: the last services recorded (31), newest first, and the counters as they
        // stood at the last service of level 1 and of level 2
        private readonly Dictionary<byte, ModuleService> moduleService = new();

        private readonly record struct ServiceCounts(int Cycles, int Validated, int Accepted, int Jams, int CalibrationFails);

        private sealed class ModuleService
        {
            public List<(byte Type, byte Month, byte Year)> Services { get; } = new();
            public ServiceCounts[] AtService { get; } = new ServiceCounts[2];
        }

        // Notes (or coins) that went through the validator, and those it accepted
        public int NotesValidated => IsCoinType ? CoinsPaidIn + FeederRejects : NotesStacked + NotesStored + NotesRejected;
        public int NotesAccepted => IsCoinType ? CoinsPaidIn : NotesStacked + NotesStored;

        // Items the unit moved: validated and paid out
        public int Cycles => NotesValidated + (IsCoinType ? CoinsPaidOut : NotesDispensed);

        private int Jams => IsCoinType ? HopperJams + FeederJams : NoteJams;

        private ServiceCounts Counts => new(Cycles, NotesValidated, NotesAccepted, Jams, CalibrationFails);

        [Handlers]
        private void RegisterInfo()
        {
            Commands[0x58] = GetCounters;
            Commands[0x19] = c => Ok((byte)GlobalErrorCode, (byte)(GlobalErrorCode >> 8));
            Commands[0x6C] = GetServiceInformation;
            Commands[0x31] = SetServiceInformation;
            Commands[0x32] = MaintenanceReset;
            Lines["error"] = words =>
            {
                if (words.Length != 1)
                {
                    throw new ArgumentException("use: error N");
                }
                GlobalErrorCode = words[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? ushort.Parse(words[0][2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : ushort.Parse(words[0], CultureInfo.InvariantCulture);
            };
        }

        // k, then k Int32 counters: 9 on coin types, 5 on note types
        private byte[] GetCounters(byte[] c)
        {
            int[] counters = IsCoinType
                ? new[] { CoinsPaidOut, CoinsPaidIn, FeederRejects, HopperJams, FeederJams, FraudAttempts, CalibrationFails, Resets, CoinsToCashbox }
                : new[] { NotesStacked, NotesStored, NotesDispensed, NotesTransferredToStack, NotesRejected };
            var r = new List<byte> { RESPONSE_OK, (byte)counters.Length };
            foreach (int counter in counters)
            {
                PutUInt32(r, (uint)counter);
            }
            return r.ToArray();
        }

        private ModuleService Module(byte module)
        {
            if (!moduleService.TryGetValue(module, out ModuleService? service))
            {
                service = new ModuleService();
                moduleService[module] = service;
            }
            return service;
        }

        // Bit i set: service level i+1 of the module is due
        private byte ServiceDue(byte module)
        {
            byte bits = 0;
            for (int level = 0; level < ServiceLevelCycles.Length; level++)
            {
                if (Cycles - Module(module).AtService[level].Cycles >= ServiceLevelCycles[level])
                {
                    bits |= (byte)(1 << level);
                }
            }
            return bits;
        }

        // 6C ss: 00 date of the maintenance reset, 01 notes, 02 accepted notes, 03 jams, 04 service
        // flags. 6C mm ss: see ModuleServiceInformation.
        private byte[] GetServiceInformation(byte[] c)
        {
            if (c.Length == 3)
            {
                return ModuleServiceInformation(c[1], c[2]);
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            ServiceCounts now = Counts;
            var r = new List<byte> { RESPONSE_OK };
            switch (c[1])
            {
                case 0x00:
                    r.AddRange(MaintenanceResetDate);
                    break;
                case 0x01:
                    int lastJam = jamsAtNote.Count > 0 ? jamsAtNote[^1] : 0;
                    PutUInt32(r, (uint)(now.Validated - atMaintenanceReset.Validated));
                    PutUInt32(r, (uint)now.Validated);      // since the firmware was loaded
                    PutUInt32(r, (uint)now.Validated);      // since power on
                    PutUInt32(r, (uint)(now.Validated - lastJam));
                    break;
                case 0x02:
                    PutUInt32(r, (uint)(now.Accepted - atMaintenanceReset.Accepted));
                    PutUInt32(r, (uint)now.Accepted);
                    PutUInt32(r, (uint)now.Accepted);
                    break;
                case 0x03:
                    PutUInt32(r, (uint)(now.Jams - atMaintenanceReset.Jams));
                    PutUInt32(r, (uint)now.Jams);
                    PutUInt32(r, (uint)(IsCoinType ? now.Jams : jamsAtNote.Count(at => at > now.Validated - 1000)));
                    break;
                case 0x04:
                    r.Add(ServiceDue(0));
                    break;
                default:
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            return r.ToArray();
        }

        // Module 05: total cycles, power-on count, seconds since power on. Otherwise by ss: 00
        // service levels due, 01 cycles until each service level, 02 the last three services,
        // 04 performance since the last service, 05 lifetime cycles.
        private byte[] ModuleServiceInformation(byte module, byte sub)
        {
            ModuleService service = Module(module);
            ServiceCounts now = Counts;
            ServiceCounts since = service.AtService[0];
            var r = new List<byte> { RESPONSE_OK };
            if (module == 0x05)
            {
                PutUInt32(r, (uint)now.Cycles);
                PutUInt32(r, (uint)(Resets + 1));
                PutUInt32(r, (uint)(DateTime.Now - poweredOn).TotalSeconds);
                return r.ToArray();
            }
            switch (sub)
            {
                case 0x00:
                    r.Add(ServiceDue(module));
                    break;
                case 0x01:
                    for (int level = 0; level < ServiceLevelCycles.Length; level++)
                    {
                        r.Add((byte)(level + 1));
                        PutUInt32(r, (uint)Math.Max(0, ServiceLevelCycles[level] - (now.Cycles - service.AtService[level].Cycles)));
                    }
                    break;
                case 0x02:
                    for (int i = 0; i < 3; i++)
                    {
                        var (type, month, year) = i < service.Services.Count ? service.Services[i] : default;
                        r.AddRange(new[] { type, month, year });
                    }
                    break;
                case 0x04:
                    int validated = now.Validated - since.Validated;
                    PutUInt32(r, (uint)validated);
                    r.Add((byte)(validated == 0 ? 0 : 100 * (now.Accepted - since.Accepted) / validated));
                    PutUInt32(r, (uint)(now.Jams - since.Jams));
                    PutUInt32(r, (uint)(now.CalibrationFails - since.CalibrationFails));
                    break;
                case 0x05:
                    PutUInt32(r, (uint)now.Cycles);
                    break;
                default:
                    return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            return r.ToArray();
        }

        // 31 mm type month year: a service of that type was done on the module; type 1 restarts
        // the count to service level 1, a higher type the counts to both levels
        private byte[] SetServiceInformation(byte[] c)
        {
            if (c.Length != 5)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[2] == 0 || c[3] < 1 || c[3] > 12 || c[4] > 99)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            ModuleService service = Module(c[1]);
            service.Services.Insert(0, (c[2], c[3], c[4]));
            if (service.Services.Count > 3)
            {
                service.Services.RemoveAt(3);
            }
            for (int level = 0; level < Math.Min((int)c[2], service.AtService.Length); level++)
            {
                service.AtService[level] = Counts;
            }
            return Ok();
        }

        // 32 w1 w2 y1 y2 (ASCII digits): the "since maintenance reset" counts start again
        private byte[] MaintenanceReset(byte[] c)
        {
            if (c.Length != 5)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            byte[] date = c[1..5];
            if (date.Any(b => b < '0' || b > '9'))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            int week = (date[0] - '0') * 10 + date[1] - '0';
            if (week < 1 || week > 53)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            MaintenanceResetDate = date;
            atMaintenanceReset = Counts;
            return Ok();
        }
    }
}

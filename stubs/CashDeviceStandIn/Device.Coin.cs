// A stand-in for a cash device: this file answers the coin handling commands: hopper options
// (50, 51), coin stir (5D, reported over the polls as STIRRING then STIRRED when the time is up),
// coin acceptance (6B), coins exit (6A), lifter status (1D), the coin mech or feeder's global
// enable (49), the coin mech inhibits (40), twin mode (2A), the no pay-in count (1F) and, on the
// twin coin system, the feeder's sorter routes (2B, 2C).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CashDeviceStandIn
{
    public partial class Device
    {
        // Hopper option registers (50 / 51)
        public byte HopperRegister0 { get; set; }
        public byte HopperRegister1 { get; set; }

        // Coin mech or feeder enabled (49)
        public bool CoinMechEnabled { get; set; } = true;

        // Channel numbers of the coins the coin mech inhibits (40), apart from the inhibit mask
        public HashSet<int> CoinMechInhibits { get; } = new();

        // Twin coin system mode (2A): 0 normal, 1 twin, 2 twin single, 3 balanced
        public byte TwinMode { get; set; }

        // Coin lift attempts without a pay-in (1F)
        public byte NoPayinCount { get; set; }

        // Lifter sensors (1D); LifterConnected is in Device.State.cs
        public bool LifterOptoBlocked { get; set; }
        public bool LifterJammed { get; set; }

        // Twin coin system: the feeder's sorter route per channel number, 0 primary, 1 secondary
        public Dictionary<int, byte> SorterRoutes { get; } = new();

        // A coin stir is running (5D) until its timer ends it
        public bool Stirring { get; private set; }
        private Timer? stirTimer;

        [Handlers]
        private void RegisterCoin()
        {
            Commands[0x50] = SetHopperOptions;
            Commands[0x51] = c => IsCoinType ? Ok(HopperRegister0, HopperRegister1) : new[] { RESPONSE_COMMAND_NOT_KNOWN };
            Commands[0x5D] = CoinStir;
            Commands[0x6B] = GetCoinAcceptance;
            Commands[0x6A] = GetCoinsExit;
            Commands[0x1D] = c => IsCoinType ? Ok((byte)(LifterConnected ? 1 : 0), (byte)(LifterOptoBlocked ? 1 : 0), (byte)(LifterJammed ? 1 : 0)) : new[] { RESPONSE_COMMAND_NOT_KNOWN };
            Commands[0x49] = SetCoinMechGlobalInhibit;
            Commands[0x40] = SetCoinMechInhibit;
            Commands[0x2A] = SetTwinMode;
            Commands[0x1F] = SetNoPayinCount;
            Commands[0x2B] = GetSorterRoute;
            Commands[0x2C] = SetSorterRoute;
        }

        // 50 r0 r1
        private byte[] SetHopperOptions(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 3)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            HopperRegister0 = c[1];
            HopperRegister1 = c[2];
            return Ok();
        }

        // 5D ss or 5D ss mm: stirs for ss seconds (non-zero) with paddle mode mm (1..5)
        private byte[] CoinStir(byte[] c)
        {
            if (!IsCoinType && UnitType != TYPE_SPECTRAL_PAYOUT)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2 && c.Length != 3)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[1] == 0 || c.Length == 3 && (c[2] < 1 || c[2] > 5))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            if (Stirring)
            {
                return CannotProcess(REASON_BUSY);
            }
            Stirring = true;
            Events.Add(new byte[] { 0x11 });
            stirTimer?.Dispose();
            stirTimer = new Timer(_ => EndStir(), null, c[1] * 1000, Timeout.Infinite);
            return Ok();
        }

        // The stir is over: STIRRED; it moved no coins, so there is no operation data
        private void EndStir()
        {
            lock (Sync)
            {
                if (!Stirring)
                {
                    return;
                }
                Stirring = false;
                LastOperation = new OperationData();
                Events.Add(new byte[] { 0x12 });
            }
        }

        // 6B dd, dd = 0 main unit or 1 coin feeder: coins accepted (UInt32), coins rejected
        // (UInt32) and the acceptance in percent
        private byte[] GetCoinAcceptance(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[1] > 1 || !HasModule(c[1]))
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            int seen = CoinsPaidIn + FeederRejects;
            var r = new List<byte> { RESPONSE_OK };
            PutUInt32(r, (uint)CoinsPaidIn);
            PutUInt32(r, (uint)FeederRejects);
            r.Add((byte)(seen == 0 ? 100 : CoinsPaidIn * 100 / seen));
            return r.ToArray();
        }

        // 6A: coins asked for by the last payout (UInt16), coins seen at the exit sensor (UInt16)
        private byte[] GetCoinsExit(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            var r = new List<byte> { RESPONSE_OK };
            PutUInt16(r, LastOperation.Valid ? (uint)LastOperation.PaidOut.Sum(n => n) : 0u);
            PutUInt16(r, (uint)CoinsPaidOut);
            return r.ToArray();
        }

        // 49 01 enables, 49 00 disables the coin mech or feeder
        private byte[] SetCoinMechGlobalInhibit(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[1] > 1)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            CoinMechEnabled = c[1] == 1;
            return Ok();
        }

        // 40 en value(2) country(3): the coin mech accepts (en 1) or inhibits (en 0) that coin
        private byte[] SetCoinMechInhibit(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 7)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            Channel? coin = FindChannel(ReadUInt16(c, 2), ReadCountry(c, 4));
            if (coin == null || c[1] > 1)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            if (c[1] == 1)
            {
                CoinMechInhibits.Remove(coin.Number);
            }
            else
            {
                CoinMechInhibits.Add(coin.Number);
            }
            return Ok();
        }

        // 2A mm, twin coin system only
        private byte[] SetTwinMode(byte[] c)
        {
            if (UnitType != TYPE_TWIN_COIN_SYSTEM)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            if (c[1] > 3)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            TwinMode = c[1];
            return Ok();
        }

        // 1F cc: replies with the count now held
        private byte[] SetNoPayinCount(byte[] c)
        {
            if (!IsCoinType)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 2)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            NoPayinCount = c[1];
            return Ok(NoPayinCount);
        }

        // 2B value(4) country(3): the channel's sorter route
        private byte[] GetSorterRoute(byte[] c)
        {
            if (UnitType != TYPE_TWIN_COIN_SYSTEM)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 8)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            Channel? coin = ReadItem(c, 1);
            if (coin == null)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            return Ok(SorterRoutes.GetValueOrDefault(coin.Number));
        }

        // 2C value(4) country(3) rr: rr 0 primary, 1 secondary
        private byte[] SetSorterRoute(byte[] c)
        {
            if (UnitType != TYPE_TWIN_COIN_SYSTEM)
            {
                return new[] { RESPONSE_COMMAND_NOT_KNOWN };
            }
            if (c.Length != 9)
            {
                return new[] { RESPONSE_WRONG_NO_PARAMETERS };
            }
            Channel? coin = ReadItem(c, 1);
            if (coin == null || c[8] > 1)
            {
                return new[] { RESPONSE_PARAMETER_OUT_OF_RANGE };
            }
            SorterRoutes[coin.Number] = c[8];
            return Ok();
        }
    }
}

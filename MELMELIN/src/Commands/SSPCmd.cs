/*
 * A static command layer for SSP devices: every public method builds the bytes of one command and
 * hands them to Send, or to SendCustomCommand for caller-made packets. Send copies the bytes into
 * the device's CommandData buffer, sets CommandDataLength and calls SendCommand. It reports only
 * whether the result was REPLY_OK, leaving the reply for the caller to read from the device
 * object. The private helpers UInt16Bytes, UInt32Bytes, ValueCountry, Record and Records lay out
 * the multi-byte fields low byte first. Each call writes the same CommandData buffer with no lock
 * here, so calls on one device object must not run at the same time.
 */
using System;
using MELMELIN.Comms;

namespace MELMELIN.Commands
{
    /// <summary>
    /// The SSP command layer. Each method puts one command byte and its parameters into
    /// sspDev.CommandData, sends it and returns true when the device answered (REPLY_OK). The
    /// callers read the status byte and the reply data from sspDev.ResponseData. Values are
    /// 4 bytes and counts 2 bytes, little-endian; country codes are 3 ASCII bytes.
    /// </summary>
    public static class SSPCmd
    {
        /////////////////////////////////////////////
        // Command bytes named in SSP.cs
        /////////////////////////////////////////////
        private const byte SSP_CMD_RESET = 0x01;
        private const byte SSP_CMD_SET_CHANNEL_INHIBITS = 0x02;
        private const byte SSP_CMD_SETUP_REQUEST = 0x05;
        private const byte SSP_CMD_HOST_PROTOCOL_VERSION = 0x06;
        private const byte SSP_CMD_REJECT_BANKNOTE = 0x08;
        private const byte SSP_CMD_DISABLE = 0x09;
        private const byte SSP_CMD_ENABLE = 0x0A;
        private const byte SSP_CMD_GET_SERIAL_NUMBER = 0x0C;
        private const byte SSP_CMD_SYNC = 0x11;
        private const byte SSP_CMD_LAST_REJECT_CODE = 0x17;
        private const byte SSP_CMD_HOLD = 0x18;
        private const byte SSP_CMD_GET_FIRMWARE_VERSION = 0x20;
        private const byte SSP_CMD_GET_DATASET_VERSION = 0x21;
        private const byte SSP_CMD_GET_ALL_LEVELS = 0x22;
        private const byte SSP_CMD_GET_BAR_CODE_READER_CONFIG = 0x23;
        private const byte SSP_CMD_SET_BAR_CODE_CONFIGURATION = 0x24;
        private const byte SSP_CMD_GET_BAR_CODE_INHIBIT_STATUS = 0x25;
        private const byte SSP_CMD_SET_BAR_CODE_INHIBIT_STATUS = 0x26;
        private const byte SSP_CMD_GET_BAR_CODE_DATA = 0x27;
        private const byte SSP_CMD_PAYOUT_AMOUNT = 0x33;
        private const byte SSP_CMD_SET_DENOMINATION_LEVEL = 0x34;
        private const byte SSP_CMD_HALT_PAYOUT = 0x38;
        private const byte SSP_CMD_SET_DENOMINATION_ROUTE = 0x3B;
        private const byte SSP_CMD_EMPTY_ALL = 0x3F;
        private const byte SSP_CMD_FLOAT_BY_DENOMINATION = 0x44;
        private const byte SSP_CMD_PAYOUT_BY_DENOMINATION = 0x46;
        private const byte SSP_CMD_SET_COIN_MECH_GLOBAL_INHIBIT = 0x49;
        private const byte SSP_CMD_SET_CASHBOX_PAYOUT_LIMIT = 0x4E;
        private const byte SSP_CMD_GET_BUILD_REVISION = 0x4F;
        private const byte SSP_CMD_SET_HOPPER_OPTIONS = 0x50;
        private const byte SSP_CMD_GET_HOPPER_OPTIONS = 0x51;
        private const byte SSP_CMD_SMART_EMPTY = 0x52;
        private const byte SSP_CMD_CASHBOX_PAYOUT_OPERATION_DATA = 0x53;
        private const byte SSP_CMD_POLL_WITH_ACK = 0x56;
        private const byte SSP_CMD_EVENT_ACK = 0x57;
        private const byte SSP_CMD_GET_COUNTERS = 0x58;
        private const byte SSP_CMD_DISABLE_PAYOUT_DEVICE = 0x5B;
        private const byte SSP_CMD_ENABLE_PAYOUT_DEVICE = 0x5C;
        private const byte SSP_CMD_COIN_STIR = 0x5D;
        private const byte SSP_CMD_GET_REAL_TIME_CLOCK = 0x63;
        private const byte SSP_CMD_SET_REAL_TIME_CLOCK = 0x64;
        private const byte SSP_CMD_GET_COINS_EXIT = 0x6A;
        private const byte SSP_CMD_GET_COIN_ACCEPTANCE = 0x6B;
        private const byte SSP_CMD_SERVICE_INFORMATION = 0x6C;
        private const byte SSP_CMD_MODULE_INFORMATION = 0x73;
        private const byte SSP_CMD_REPLENISH = 0x80;
        private const byte SSP_CMD_PURGE = 0x82;

        /////////////////////////////////////////////
        // Command bytes SSP.cs does not name; values are this project's own
        /////////////////////////////////////////////
        private const byte SSP_CMD_EXTENDED_GET_FIRMWARE_VERSION = 0x13;
        private const byte SSP_CMD_EXTENDED_GET_DATASET_VERSION = 0x14;
        private const byte SSP_CMD_GET_HEADER_CODE = 0x15;
        private const byte SSP_CMD_GET_ASCII_TYPE = 0x16;
        private const byte SSP_CMD_GET_GLOBAL_ERROR_CODE = 0x19;
        private const byte SSP_CMD_SET_REFILL_MODE = 0x1B;
        private const byte SSP_CMD_GET_LIFTER_STATUS = 0x1D;
        private const byte SSP_CMD_GET_RECYCLER_COUNTERS = 0x1E;
        private const byte SSP_CMD_SET_NO_PAYIN_COUNT = 0x1F;
        private const byte SSP_CMD_SET_PAYOUT_LIMIT = 0x28;
        private const byte SSP_CMD_GET_PAYOUT_COUNT = 0x29;
        private const byte SSP_CMD_SET_TWIN_MODE = 0x2A;
        private const byte SSP_CMD_GET_SORTER_ROUTE = 0x2B;
        private const byte SSP_CMD_SET_SORTER_ROUTE = 0x2C;
        private const byte SSP_CMD_SET_CASHBOX_LEVELS = 0x2D;
        private const byte SSP_CMD_CLEAR_CASHBOX_LEVELS = 0x2E;
        private const byte SSP_CMD_GET_CASHBOX_LEVELS = 0x2F;
        private const byte SSP_CMD_SET_SERVICE_INFORMATION = 0x31;
        private const byte SSP_CMD_SET_SERVICE_INFORMATION_MAINTENANCE_RESET = 0x32;

        // Option byte that ends a float: carry it out (payout callers pass their own).
        private const byte SSP_OPTION_DO = 0x69;

        /////////////////////////////////////////////
        // Link and general control
        /////////////////////////////////////////////
        public static bool Sync(SSPDevice sspDev) => Send(sspDev, SSP_CMD_SYNC);

        /// <summary>
        /// The packet is two bytes, the command and the version, with no check on the version's
        /// range.
        /// </summary>
        public static bool HostProtocolVersion(SSPDevice sspDev, byte version) => Send(sspDev, SSP_CMD_HOST_PROTOCOL_VERSION, version);

        public static bool ResetDevice(SSPDevice sspDev) => Send(sspDev, SSP_CMD_RESET);

        public static bool Enable(SSPDevice sspDev) => Send(sspDev, SSP_CMD_ENABLE);

        public static bool Disable(SSPDevice sspDev) => Send(sspDev, SSP_CMD_DISABLE);

        /// <summary>
        /// Bit n of the mask enables channel n + 1; the mask goes out as 4 bytes.
        /// </summary>
        public static bool SetInhibits(SSPDevice sspDev, uint inhibits) => Send(sspDev, [SSP_CMD_SET_CHANNEL_INHIBITS, .. UInt32Bytes(inhibits)]);

        public static bool PollWithAck(SSPDevice sspDev) => Send(sspDev, SSP_CMD_POLL_WITH_ACK);

        public static bool EventAck(SSPDevice sspDev) => Send(sspDev, SSP_CMD_EVENT_ACK);

        public static bool Hold(SSPDevice sspDev) => Send(sspDev, SSP_CMD_HOLD);

        public static bool Reject(SSPDevice sspDev) => Send(sspDev, SSP_CMD_REJECT_BANKNOTE);

        public static bool GetLastRejectCode(SSPDevice sspDev) => Send(sspDev, SSP_CMD_LAST_REJECT_CODE);

        /// <summary>
        /// Sends the first customCommandDataLength bytes of customCommandData as they are.
        /// </summary>
        public static bool SendCustomCommand(SSPDevice sspDev, byte[] customCommandData, byte customCommandDataLength)
        {
            // The copy length comes from the caller rather than the array, so customCommandData
            // must hold at least customCommandDataLength bytes or Buffer.BlockCopy throws, and
            // CommandData must have room for them.
            Buffer.BlockCopy(customCommandData, 0, sspDev.CommandData, 0, customCommandDataLength);
            sspDev.CommandDataLength = customCommandDataLength;
            // The bytes go out exactly as given, so the caller supplies the command byte as the
            // first byte of customCommandData.
            return sspDev.SendCommand() == SendCommandResult.REPLY_OK;
        }

        /////////////////////////////////////////////
        // Unit information
        /////////////////////////////////////////////
        public static bool GetSetup(SSPDevice sspDev) => Send(sspDev, SSP_CMD_SETUP_REQUEST);

        public static bool GetFirmwareVersion(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_FIRMWARE_VERSION);

        public static bool GetDatasetVersion(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_DATASET_VERSION);

        public static bool ExtendedGetFirmwareVersion(SSPDevice sspDev) => Send(sspDev, SSP_CMD_EXTENDED_GET_FIRMWARE_VERSION);

        public static bool ExtendedGetDatasetVersion(SSPDevice sspDev) => Send(sspDev, SSP_CMD_EXTENDED_GET_DATASET_VERSION);

        /// <summary>
        /// The module byte follows the command, making a two-byte packet.
        /// </summary>
        public static bool GetSerialNumber(SSPDevice sspDev, byte module) => Send(sspDev, SSP_CMD_GET_SERIAL_NUMBER, module);

        /// <summary>
        /// Without a module the reply lists the revisions of all modules.
        /// </summary>
        public static bool GetBuildRevision(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_BUILD_REVISION);

        /// <summary>
        /// Same command as the overload above, with the module byte appended to pick one module's
        /// revision.
        /// </summary>
        public static bool GetBuildRevision(SSPDevice sspDev, byte module) => Send(sspDev, SSP_CMD_GET_BUILD_REVISION, module);

        public static bool GetHeaderCode(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_HEADER_CODE);

        public static bool GetAsciiType(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_ASCII_TYPE);

        /// <summary>
        /// Without a module the reply describes the main unit and lists its attached modules.
        /// </summary>
        public static bool ModuleInformation(SSPDevice sspDev) => Send(sspDev, SSP_CMD_MODULE_INFORMATION);

        /// <summary>
        /// Adding the module byte narrows the reply to that one module.
        /// </summary>
        public static bool ModuleInformation(SSPDevice sspDev, byte module) => Send(sspDev, SSP_CMD_MODULE_INFORMATION, module);

        public static bool GetCounters(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_COUNTERS);

        public static bool GetGlobalErrorCode(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_GLOBAL_ERROR_CODE);

        public static bool GetRecyclerCounters(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_RECYCLER_COUNTERS);

        public static bool GetLifterStatus(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_LIFTER_STATUS);

        /////////////////////////////////////////////
        // Levels, routes and payout
        /////////////////////////////////////////////
        public static bool GetAllLevels(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_ALL_LEVELS);

        /// <summary>
        /// Sets the stored level of the denomination the unit pays out from its cassette.
        /// </summary>
        public static bool SetDenominationLevel(SSPDevice sspDev, ushort level) => Send(sspDev, [SSP_CMD_SET_DENOMINATION_LEVEL, .. UInt16Bytes(level)]);

        /// <summary>
        /// Only the low 16 bits of numCoinsToAdd go out, because Record writes the count with
        /// UInt16Bytes. For example 10 coins of value 500 in "EUR" gives 34 0A 00 F4 01 00 00 45 55
        /// 52, and a count of 70000 (0x11170) goes out as 70 11, which is 4464.
        /// </summary>
        public static bool SetDenominationLevel(SSPDevice sspDev, uint value, string countryCode, uint numCoinsToAdd) =>
            Send(sspDev, [SSP_CMD_SET_DENOMINATION_LEVEL, .. Record(numCoinsToAdd, value, countryCode)]);

        /// <summary>
        /// The index selects one entry of denominations, and an index outside the array throws
        /// IndexOutOfRangeException before anything is sent. The packet is nine bytes: the command,
        /// the route as a byte, the 4-byte value and 3 country bytes.
        /// </summary>
        public static bool SetDenominationRoute(SSPDevice sspDev, DenominationRoute route, int index, Denomination[] denominations) =>
            Send(sspDev, [SSP_CMD_SET_DENOMINATION_ROUTE, (byte)route, .. ValueCountry(denominations[index].Value, denominations[index].CountryCode)]);

        /// <summary>
        /// The option byte comes last, after the 7-byte value and country field. For example 1000
        /// in "EUR" gives 33 E8 03 00 00 45 55 52 followed by the option.
        /// </summary>
        public static bool PayoutAmount(SSPDevice sspDev, uint value, string countryCode, byte option) =>
            Send(sspDev, [SSP_CMD_PAYOUT_AMOUNT, .. ValueCountry(value, countryCode), option]);

        /// <summary>
        /// The literal 1 is the record count, so this packet has the same layout as the array
        /// overload with a single record: 12 bytes in all.
        /// </summary>
        public static bool PayoutByDenomination(SSPDevice sspDev, uint value, string countryCode, uint numNotes, byte option) =>
            Send(sspDev, [SSP_CMD_PAYOUT_BY_DENOMINATION, 1, .. Record(numNotes, value, countryCode), option]);

        /// <summary>
        /// The note counts and denominations are paired by index, so denominations must be at least
        /// as long as noteCounts or Records throws.
        /// </summary>
        public static bool PayoutByDenomination(SSPDevice sspDev, uint[] noteCounts, Denomination[] denominations, byte option) =>
            Send(sspDev, [SSP_CMD_PAYOUT_BY_DENOMINATION, .. Records(noteCounts, denominations), option]);

        /// <summary>
        /// Unlike the payout calls, the float always ends with SSP_OPTION_DO, so a caller cannot
        /// choose another option here.
        /// </summary>
        public static bool FloatByDenomination(SSPDevice sspDev, uint[] noteCounts, Denomination[] denominations) =>
            Send(sspDev, [SSP_CMD_FLOAT_BY_DENOMINATION, .. Records(noteCounts, denominations), SSP_OPTION_DO]);

        /// <summary>
        /// The same record list as the payout and float calls, but with no option byte after it.
        /// </summary>
        public static bool SetCashboxPayoutLimit(SSPDevice sspDev, uint[] noteCounts, Denomination[] denominations) =>
            Send(sspDev, [SSP_CMD_SET_CASHBOX_PAYOUT_LIMIT, .. Records(noteCounts, denominations)]);

        public static bool HaltPayout(SSPDevice sspDev) => Send(sspDev, SSP_CMD_HALT_PAYOUT);

        public static bool Empty(SSPDevice sspDev) => Send(sspDev, SSP_CMD_EMPTY_ALL);

        public static bool SmartEmpty(SSPDevice sspDev, byte module) => Send(sspDev, SSP_CMD_SMART_EMPTY, module);

        /// <summary>
        /// The note count goes out as 4 bytes here, while the counts inside records use 2.
        /// </summary>
        public static bool Replenish(SSPDevice sspDev, uint numNotes) => Send(sspDev, [SSP_CMD_REPLENISH, .. UInt32Bytes(numNotes)]);

        /// <summary>
        /// The flag becomes a single byte, 1 to enable and 0 to disable.
        /// </summary>
        public static bool SetRefillMode(SSPDevice sspDev, bool enable) => Send(sspDev, SSP_CMD_SET_REFILL_MODE, (byte)(enable ? 1 : 0));

        public static bool EnablePayoutDevice(SSPDevice sspDev) => Send(sspDev, SSP_CMD_ENABLE_PAYOUT_DEVICE);

        /// <summary>
        /// Appending the option byte makes a two-byte packet, where the overload above sends the
        /// command alone.
        /// </summary>
        public static bool EnablePayoutDevice(SSPDevice sspDev, byte option) => Send(sspDev, SSP_CMD_ENABLE_PAYOUT_DEVICE, option);

        public static bool DisablePayoutDevice(SSPDevice sspDev) => Send(sspDev, SSP_CMD_DISABLE_PAYOUT_DEVICE);

        /// <summary>
        /// The limit goes out as 2 bytes, low byte first.
        /// </summary>
        public static bool SetPayoutLimit(SSPDevice sspDev, ushort limit) => Send(sspDev, [SSP_CMD_SET_PAYOUT_LIMIT, .. UInt16Bytes(limit)]);

        public static bool GetPayoutCount(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_PAYOUT_COUNT);

        /// <summary>
        /// 0 cashbox, 1 paid out, 2 replenished.
        /// </summary>
        public static bool CashboxPayoutOperationData(SSPDevice sspDev, byte dataSet) => Send(sspDev, SSP_CMD_CASHBOX_PAYOUT_OPERATION_DATA, dataSet);

        /////////////////////////////////////////////
        // Cashbox counts
        /////////////////////////////////////////////
        public static bool SetCashboxLevels(SSPDevice sspDev, ushort numCoinsToAdd, uint value, string countryCode) =>
            Send(sspDev, [SSP_CMD_SET_CASHBOX_LEVELS, .. Record(numCoinsToAdd, value, countryCode)]);

        public static bool ClearCashboxLevels(SSPDevice sspDev) => Send(sspDev, SSP_CMD_CLEAR_CASHBOX_LEVELS);

        public static bool GetCashboxLevels(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_CASHBOX_LEVELS);

        /////////////////////////////////////////////
        // Coin handling
        /////////////////////////////////////////////
        public static bool EnableCoinMechOrFeeder(SSPDevice sspDev) => Send(sspDev, SSP_CMD_SET_COIN_MECH_GLOBAL_INHIBIT, 1);

        /// <summary>
        /// The same command as EnableCoinMechOrFeeder; only the parameter byte differs, 0 here
        /// against 1 there.
        /// </summary>
        public static bool DisableCoinMechorFeeder(SSPDevice sspDev) => Send(sspDev, SSP_CMD_SET_COIN_MECH_GLOBAL_INHIBIT, 0);

        /// <summary>
        /// The two register bytes are sent in parameter order, reg_0 first.
        /// </summary>
        public static bool SetHopperOptions(SSPDevice sspDev, byte reg_0, byte reg_1) => Send(sspDev, SSP_CMD_SET_HOPPER_OPTIONS, reg_0, reg_1);

        public static bool GetHopperOptions(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_HOPPER_OPTIONS);

        public static bool CoinStir(SSPDevice sspDev, byte seconds) => Send(sspDev, SSP_CMD_COIN_STIR, seconds);

        /// <summary>
        /// The mode byte follows the seconds, so this packet is three bytes against two for the
        /// overload above.
        /// </summary>
        public static bool CoinStir(SSPDevice sspDev, byte seconds, byte mode) => Send(sspDev, SSP_CMD_COIN_STIR, seconds, mode);

        public static bool GetCoinAcceptance(SSPDevice sspDev, byte device) => Send(sspDev, SSP_CMD_GET_COIN_ACCEPTANCE, device);

        public static bool GetCoinsExit(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_COINS_EXIT);

        public static bool SetTwInMode(SSPDevice sspDev, byte mode) => Send(sspDev, SSP_CMD_SET_TWIN_MODE, mode);

        public static bool SetNoPayinCount(SSPDevice sspDev, byte count) => Send(sspDev, SSP_CMD_SET_NO_PAYIN_COUNT, count);

        public static bool GetSorterRoute(SSPDevice sspDev, uint value, string countryCode) =>
            Send(sspDev, [SSP_CMD_GET_SORTER_ROUTE, .. ValueCountry(value, countryCode)]);

        /// <summary>
        /// The route byte comes after the 7-byte value and country field, as the option does in
        /// PayoutAmount.
        /// </summary>
        public static bool SetSorterRoute(SSPDevice sspDev, uint value, string countryCode, byte route) =>
            Send(sspDev, [SSP_CMD_SET_SORTER_ROUTE, .. ValueCountry(value, countryCode), route]);

        public static bool Purge(SSPDevice sspDev) => Send(sspDev, SSP_CMD_PURGE);

        public static bool Purge(SSPDevice sspDev, byte device) => Send(sspDev, SSP_CMD_PURGE, device);

        /// <summary>
        /// The three Purge overloads send one, two or three bytes, so the device tells them apart
        /// by the packet length alone.
        /// </summary>
        public static bool Purge(SSPDevice sspDev, byte device, byte hopper) => Send(sspDev, SSP_CMD_PURGE, device, hopper);

        /////////////////////////////////////////////
        // Barcode reader
        /////////////////////////////////////////////
        public static bool SetBarcodeReaderConfiguration(SSPDevice sspDev, byte enableReaders, byte barCodeFormat, byte numberOfCharacters) =>
            Send(sspDev, SSP_CMD_SET_BAR_CODE_CONFIGURATION, enableReaders, barCodeFormat, numberOfCharacters);

        public static bool GetBarcodeReaderConfiguration(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_BAR_CODE_READER_CONFIG);

        public static bool SetBarcodeInhibit(SSPDevice sspDev, byte inhibitByte) => Send(sspDev, SSP_CMD_SET_BAR_CODE_INHIBIT_STATUS, inhibitByte);

        public static bool GetBarcodeReaderInhibit(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_BAR_CODE_INHIBIT_STATUS);

        public static bool GetBarcodeData(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_BAR_CODE_DATA);

        /////////////////////////////////////////////
        // Service information and clock
        /////////////////////////////////////////////
        public static bool GetServiceInformation(SSPDevice sspDev, byte subCommand) => Send(sspDev, SSP_CMD_SERVICE_INFORMATION, subCommand);

        /// <summary>
        /// The module byte goes before the sub-command, so the sub-command sits in the third byte
        /// here and in the second byte of the overload above.
        /// </summary>
        public static bool GetServiceInformation(SSPDevice sspDev, byte module, byte subCommand) => Send(sspDev, SSP_CMD_SERVICE_INFORMATION, module, subCommand);

        public static bool SetServiceInformation(SSPDevice sspDev, byte module, byte serviceType, byte month, byte year) =>
            Send(sspDev, SSP_CMD_SET_SERVICE_INFORMATION, module, serviceType, month, year);

        /// <summary>
        /// The four bytes are sent in parameter order with no range check.
        /// </summary>
        public static bool SetServiceInformation_MaintenanceReset(SSPDevice sspDev, byte week1, byte week2, byte year1, byte year2) =>
            Send(sspDev, SSP_CMD_SET_SERVICE_INFORMATION_MAINTENANCE_RESET, week1, week2, year1, year2);

        /// <summary>
        /// Day, month, two-digit year, hour, minute, second.
        /// </summary>
        public static bool SetRealTimeClock(SSPDevice sspDev, byte day, byte month, byte year, byte hour, byte minute, byte second) =>
            Send(sspDev, SSP_CMD_SET_REAL_TIME_CLOCK, day, month, year, hour, minute, second);

        public static bool GetRealTimeClock(SSPDevice sspDev) => Send(sspDev, SSP_CMD_GET_REAL_TIME_CLOCK);

        /////////////////////////////////////////////
        // Packet building
        /////////////////////////////////////////////
        private static bool Send(SSPDevice sspDev, params byte[] data)
        {
            // Because data is a params array, callers can pass loose bytes or one collection
            // expression. The whole array is copied, so CommandData must be at least data.Length
            // long.
            Buffer.BlockCopy(data, 0, sspDev.CommandData, 0, data.Length);
            // The length keeps only its low 8 bits. A payout by denomination is 3 + 9n bytes for n
            // records, so it fits only while n is 28 or less (255 bytes).
            sspDev.CommandDataLength = (byte)data.Length;
            // Any result other than REPLY_OK gives false; the status byte of the reply is not
            // examined here.
            return sspDev.SendCommand() == SendCommandResult.REPLY_OK;
        }

        /// <summary>
        /// The parameter is a uint so that uint counts can be passed straight in, and only bits 0
        /// to 15 survive. For example 0x1234 gives 34 12.
        /// </summary>
        private static byte[] UInt16Bytes(uint v) => [(byte)v, (byte)(v >> 8)];

        /// <summary>
        /// Low byte first. For example 500 (0x1F4) gives F4 01 00 00.
        /// </summary>
        private static byte[] UInt32Bytes(uint v) => [(byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24)];

        /// <summary>
        /// 4-byte value and 3 country bytes; an empty country code goes out as three zero bytes.
        /// </summary>
        private static byte[] ValueCountry(uint value, string countryCode)
        {
            // The three country slots start at zero, so a code shorter than three characters
            // leaves the remaining bytes zero.
            byte[] data = [.. UInt32Bytes(value), 0, 0, 0];
            // Characters past the third are ignored, and a null countryCode throws
            // NullReferenceException when Length is read.
            for (int i = 0; i < 3 && i < countryCode.Length; i++)
            {
                // Each char is cast to byte, keeping only its low 8 bits, so only ASCII codes
                // arrive unchanged.
                data[4 + i] = (byte)countryCode[i];
            }
            return data;
        }

        /// <summary>
        /// The 9-byte record the level replies use: 2-byte count, 4-byte value, 3 country bytes.
        /// </summary>
        private static byte[] Record(uint count, uint value, string countryCode) => [.. UInt16Bytes(count), .. ValueCountry(value, countryCode)];

        /// <summary>
        /// A record count followed by one record per channel, in channel order.
        /// </summary>
        private static byte[] Records(uint[] counts, Denomination[] denominations)
        {
            // One count byte plus nine bytes per record. For example three channels need 1 + 27 =
            // 28 bytes.
            byte[] data = new byte[1 + counts.Length * 9];
            // The count byte keeps only the low 8 bits of the array length.
            data[0] = (byte)counts.Length;
            for (int i = 0; i < counts.Length; i++)
            {
                // Record i lands at offset 1 + 9i: the first at bytes 1 to 9, the second at bytes
                // 10 to 18, and so on.
                Record(counts[i], denominations[i].Value, denominations[i].CountryCode).CopyTo(data, 1 + i * 9);
            }
            return data;
        }
    }
}

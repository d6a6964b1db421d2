using MELMELIN.Comms;
using MELMELIN;
using System.Linq;
using System.Text.Json.Serialization;
using static MELMELIN.Comms.SSPDevice;

namespace CSharp_RestAPI
{
    /// <summary>
    /// Represents the request to open a connection.
    /// </summary>
    public class OpenConnectionRequest
    {
        /// <summary>
        /// The COM port to connect to (e.g., "COM1").
        /// </summary>
        public string ComPort { get; set; } = string.Empty;

        /// <summary>
        /// The SSP address of the device.
        /// </summary>
        public byte SspAddress { get; set; }

        /// <summary>
        /// The encryption key for the connection.
        /// </summary>
        public ulong EncKey { get; set; } = 0x0123456701234567;

        /// <summary>
        /// Optional: Enable OpenLogging to log communication between the device and the API to file.
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Optional: List of inhibits to be set.
        /// </summary>
        public List<SetInhibitRequest> SetInhibits { get; set; }

        /// <summary>
        /// Optional: Enable the note acceptor after opening the connection.
        /// </summary>
        public bool EnableAcceptor { get; set; } = false;

        /// <summary>
        /// Optional: Enable auto-accept escrow after opening the connection.
        /// </summary>
        public bool EnableAutoAcceptEscrow { get; set; } = false;

        /// <summary>
        /// Optional: Enable the payout after opening the connection.
        /// </summary>
        public bool EnablePayout { get; set; } = false;

        /// <summary>
        /// Optional: List of denomination routes to be set.
        /// </summary>
        public List<DenominationRouteRequest> SetRoutes { get; set; }

        /// <summary>
        /// Optional: Set coin mechanism inhibits.
        /// </summary>
        public InhibitsRequest SetCoinMechInhibits { get; set; }

        /// <summary>
        /// Optional: Set hopper options.
        /// </summary>
        public HopperOptionsRequest SetHopperOptions { get; set; }

        /// <summary>
        /// Optional: Set cash box payout limit.
        /// </summary>
        public uint[] SetCashBoxPayoutLimit { get; set; }

        /// <summary>
        /// Optional: Set NV4000 twin mode.
        /// </summary>
        public byte? SetTwinMode { get; set; }

        /// <summary>
        /// Optional: List of coin feeder (SMART Coin) routes.
        /// </summary>
        public List<FeederRouteRequest> SetFeederRoutes { get; set; }
    }

    /// <summary>
    /// Denomination is text such as "5.00", and Route is a plain int. This differs from
    /// SetDenomRoutesRequest, which takes a uint Value, a DenominationRoute enum and a country
    /// code.
    /// </summary>
    public class DenominationRouteRequest
    {
        public string Denomination { get; set; } // e.g., "5.00"
        public int Route { get; set; } // 0 for cashbox, 1 for payout
    }

    /// <summary>
    /// Identifies the note channel by denomination text, not by value or by channel index.
    /// </summary>
    public class SetInhibitRequest
    {
        /// <summary>
        /// Represents the denomination of a note channel.
        /// </summary>
        public string Denomination { get; set; }

        /// <summary>
        /// True means inhibited, False means enabled.
        /// </summary>
        public bool Inhibit { get; set; }
    }

    /// <summary>
    /// SMART Coin feeder route pair. The denomination is decimal text, and Route is a raw byte
    /// passed along as given.
    /// </summary>
    public class FeederRouteRequest
    {
        public string Denomination { get; set; } // e.g. "1.00" or "0.20"
        public byte Route { get; set; }
    }

    /// <summary>
    /// Represents the response after attempting to open a connection, 
    /// containing various device-specific information and statuses.
    /// </summary>
    public class OpenConnectionResult
    {
        /// <summary>
        /// The unique identifier for the connected device.
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// Indicates whether the connection to the device is open.
        /// </summary>
        public bool IsOpen { get; set; }

        /// <summary>
        /// The model name or type of the device (e.g. "NV200Spectral").
        /// </summary>
        public string DeviceModel { get; set; }

        /// <summary>
        /// The SSP protocol version of the device (between 2 and 7 - first version used when this is implemented)
        /// </summary>
        public uint sspProtocolVersion { get; set; }

        /// <summary>
        /// Description of any error encountered while opening the connection.
        /// </summary>
        public string DeviceError { get; set; }

        /// <summary>
        /// The firmware version currently installed on the device.
        /// </summary>
        public string Firmware { get; set; }

        /// <summary>
        /// The dataset version or configuration data identifier on the device.
        /// </summary>
        public string Dataset { get; set; }

        /// <summary>
        /// The main serial number of the device.
        /// </summary>
        public string MainSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the validator module.
        /// </summary>
        public string ValidatorSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the payout (dispensing) module.
        /// </summary>
        public string PayoutModuleSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the primary hopper module for coin dispensing.
        /// </summary>
        public string PrimaryHopperSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the coin feeder module.
        /// </summary>
        public string CoinFeederSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the secondary hopper module.
        /// </summary>
        public string SecondaryHopperSerialNumber { get; set; }

        /// <summary>
        /// Serial number of the coin lifter module.
        /// </summary>
        public string CoinLifterSerialNumber { get; set; }

        /// <summary>
        /// Hardware revision of the validator module.
        /// </summary>
        public string ValidatorRevision { get; set; }

        /// <summary>
        /// Hardware revision of the payout module.
        /// </summary>
        public string PayoutModuleRevision { get; set; }

        /// <summary>
        /// Hardware revision of the primary hopper module.
        /// </summary>
        public string PrimaryHopperBuildRevision { get; set; }

        /// <summary>
        /// Hardware revision of the coin feeder module.
        /// </summary>
        public string CoinFeederBuildRevision { get; set; }

        /// <summary>
        /// Hardware revision of the secondary hopper module.
        /// </summary>
        public string SecondaryHopperBuildRevision { get; set; }

        /// <summary>
        /// Hardware revision of the coin lifter module.
        /// </summary>
        public string CoinLifterBuildRevision { get; set; }

        /// <summary>
        /// Additional fields that are specific to NV4000 device models. 
        /// This property is optional and will only be included in the response if it contains non-null data.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NV4000 NV4000Fields { get; set; }

        /// <summary>
        /// The device's real-time clock reading.
        /// </summary>
        public string RealTimeClock { get; set; }

        /// <summary>
        /// Node counters or other device-specific counters (e.g. number of notes dispensed).
        /// </summary>
        public string Counters { get; set; }

        /// <summary>
        /// Denomination inhibit status (which currencies or notes are inhibited).
        /// </summary>
        public string Inhibits { get; set; }

        /// <summary>
        /// Denomination routes for dispensing or cash acceptance.
        /// </summary>
        public string Routes { get; set; }

        /// <summary>
        /// Coin mechanism inhibits.
        /// </summary>
        public string CoinMechInhibits { get; set; }

        /// <summary>
        /// Feeder routes for SMARTCoin.
        /// </summary>
        public string FeederRoutes { get; set; }

        /// <summary>
        /// Hopper options (which hoppers are enabled and whether they declare 0.01).
        /// </summary>
        public string HopperOptions { get; set; }

        /// <summary>
        /// Cash box payout limit for each denomination.
        /// </summary>
        public string CashBoxPayoutLimit { get; set; }

        /// <summary>
        /// Twin mode status (currency dependent).
        /// </summary>
        public string TwinMode { get; set; }

        /// <summary>
        /// Device's acceptor status.
        /// </summary>
        public bool AcceptorEnabled { get; set; }

        /// <summary>
        /// A list of containing level information for different denominations.
        /// </summary>
        public List<LevelInfo> AllLevels { get; set; } = new List<LevelInfo>();

        /// <summary>
        /// Optional: The auto accept escrow enabled status.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? AutoAcceptEscrowEnabled { get; set; } = false;

        /// <summary>
        /// The payout enabled status.
        /// </summary>
        public bool? PayoutEnabled { get; set; } = false;
    }


    /// <summary>
    /// Only for NV4000 models. OpenConnectionResult leaves the whole object out of the JSON when it
    /// is null. The serial numbers here are uint, unlike the string serials on
    /// OpenConnectionResult.
    /// </summary>
    public class NV4000
    {
        public uint Recycler1SerialNumber { get; set; }
        public uint Recycler2SerialNumber { get; set; }
        public uint Recycler3SerialNumber { get; set; }
        public uint Recycler4SerialNumber { get; set; }
        public uint InterfaceSerialNumber { get; set; }
        public uint DockSerialNumber { get; set; }
        public uint ReplenishmentCassetteSerialNumber { get; set; }
        public uint ConveyorSerialNumber { get; set; }
        public string RCCurrentMode { get; set; }
        public uint CurrentRC_PayoutValue { get; set; }
        public uint RCNoteCount { get; set; }
    }

    /// <summary>
    /// NumCoins is a ushort, so it ranges from 0 to 65535. Denomination is decimal text.
    /// </summary>
    public class SetCashboxLevels
    {
        public string Denomination { get; set; }
        public ushort NumCoins { get; set; }
    }

    /// <summary>
    /// One Inhibit flag applies to every listed coin, so inhibiting some coins and enabling others
    /// takes two requests.
    /// </summary>
    public class InhibitsRequest
    {
        /// <summary>
        /// The coin values to be inhibited or enabled.
        /// </summary>
        public List<string> ValueCountryCodes { get; set; }

        /// <summary>
        /// True = inhibit, False = enable
        /// </summary>
        public bool Inhibit { get; set; }
    }

    /// <summary>
    /// Represents information about a regular (note) level for a particular denomination and currency.
    /// </summary>
    public class LevelInfo
    {
        /// <summary>
        /// The denomination value of the note.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// The number of notes of this denomination that are stored.
        /// </summary>
        public uint Stored { get; set; }

        /// <summary>
        /// ISO currency country code (e.g., USD, GBP, EUR).
        /// </summary>
        public string CountryCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// A fresh result serialises with an empty list and an empty message rather than nulls, and
    /// Success starts as false.
    /// </summary>
    public class LevelsResult
    {
        public bool Success { get; set; }
        public List<LevelInfo> Levels { get; set; } = new List<LevelInfo>();
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Value and NumNotes are unsigned, so negative amounts cannot be bound. CountryCode defaults
    /// to an empty string.
    /// </summary>
    public class PayoutRequest
    {
        public uint Value { get; set; }
        public uint NumNotes { get; set; }
        public string CountryCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Route uses the DenominationRoute enum, not the int used by DenominationRouteRequest.
    /// </summary>
    public class SetDenomRoutesRequest
    {
        /// <summary>
        /// The value of the note.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// The denomination route (0 - cashbox, 1 - payout).
        /// </summary>
        public DenominationRoute Route { get; set; }

        /// <summary>
        /// The country code for the denomination (default is an empty string).
        /// </summary>
        public string CountryCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Single-currency form, so it has no country code field.
    /// </summary>
    public class DenominationInhibitSingleCurrencyRequest
    {
        /// <summary>
        /// The value of the note.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// True means inhibited, False means enabled.
        /// </summary>
        public bool Inhibit { get; set; }
    }

    /// <summary>
    /// One Inhibit flag is applied to every value in the list.
    /// </summary>
    public class SetDenominationInhibitsSingleCurrencyRequest
    {
        /// <summary>
        /// A list of note values for which to set inhibit status.
        /// </summary>
        public List<uint> Values { get; set; }

        /// <summary>
        /// True means inhibit, False means enable.
        /// </summary>
        public bool Inhibit { get; set; }
    }

    /// <summary>
    /// Addresses an inhibit channel by its position rather than by note value.
    /// </summary>
    public class DenominationInhibitByIndexRequest
    {
        /// <summary>
        /// The index of the inhibit channel.
        /// </summary>
        public uint Index { get; set; }

        /// <summary>
        /// True means inhibited, False means enabled.
        /// </summary>
        public bool Inhibit { get; set; }
    }

    /// <summary>
    /// All three values are single raw bytes, with no range check here.
    /// </summary>
    public class SetBarcodeReaderConfigurationRequest
    {
        /// <summary>
        /// The ID byte of barcode readers to enable.
        /// </summary>
        public byte EnableReaders { get; set; }

        /// <summary>
        /// The ID of the barcode format to use.
        /// </summary>
        public byte BarCodeFormat { get; set; }

        /// <summary>
        /// The number of characters for barcode 25 Interleaved.
        /// </summary>
        public byte NumberOfCharacters { get; set; }
    }

    /// <summary>
    /// Multi-currency form. An empty CountryCode is what goes out when the client omits it.
    /// </summary>
    public class DenominationInhibitRequest
    {
        /// <summary>
        /// The value of the note.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// True means inhibited, False means enabled.
        /// </summary>
        public bool Inhibit { get; set; }

        /// <summary>
        /// The denomination country code (default is empty string).
        /// </summary>
        public string CountryCode { get; set; } = string.Empty;
    }

    public class SmartEmptyRequest
    {
        /// <summary>
        /// The position of the module to be smart emptied (Payout is 0, SMART Hopper 1 is 1, SMART Hopper 2 is 2, etc.)
        /// </summary>
        public byte ModuleNumber { get; set; }
    }

    /// <summary>
    /// The command arrives as text. CustomCommandData is filled only by ConvertStringToByteArray
    /// and is never read from or written to JSON.
    /// </summary>
    public class CustomCommandRequest
    {
        /// <summary>
        /// The raw command string (persisted as a string).
        /// </summary>
        public string CustomCommandDataString { get; set; }

        /// <summary>
        /// The parsed byte array (not persisted).
        /// </summary>
        [JsonIgnore]
        public byte[] CustomCommandData { get; set; }

        /// <summary>
        /// Converts the raw string command, to be sent to api, to bytes before sending.
        /// Allows for hex (0x) or decimal values.
        /// </summary>
        /// <remarks>
        /// Examples:
        /// To send SMART Payout Set Coin Mech Inhibits with the following inhibit bytes 0xFF, 0xFF
        ///     CustomCommandDataString = "0xB8, 0xFF, 0xFF"
        ///     CustomCommandDataString = "184, 255, 255"
        ///     NOTE: First field is the command to be sent to the device.
        /// </remarks>
        public void ConvertStringToByteArray()
        {
            // Null or empty input leaves CustomCommandData as it was. Any field that fails to
            // parse throws out of ToArray, and the previous array stays in place. For example,
            // "0xB8, 255" gives { 0xB8, 0xFF }.
            if (!string.IsNullOrEmpty(CustomCommandDataString))
            {
                CustomCommandData = CustomCommandDataString
                    .Split(',')
                    .Select(s => ParseByte(s.Trim()))
                    .ToArray();
            }
        }

        /// <summary>
        /// Input starting with "0x" or "x", in any case, is read as hex, so "0x1F" and "X1F" both
        /// give 31. Anything else is read as decimal, so "1F" throws FormatException. Values above
        /// 255, such as "256" or "0x100", throw OverflowException. An empty field, as in "1,,2",
        /// also throws.
        /// </summary>
        private static byte ParseByte(string value)
        {
            // Handle hex values with or without '0x' prefix
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("x", StringComparison.OrdinalIgnoreCase))
            {
                // Convert hex (with or without '0x' prefix)
                return Convert.ToByte(value.Replace("0x", "", StringComparison.OrdinalIgnoreCase).Replace("x", "", StringComparison.OrdinalIgnoreCase), 16);
            }
            else
            {
                // Convert decimal values
                return Convert.ToByte(value, 10);
            }
        }
    }

    /// <summary>
    /// For example, Reg0 = 0xF0 sets all four hopper-enable bits and leaves every declare-unit bit
    /// clear.
    /// </summary>
    public class HopperOptionsRequest
    {
        /// <summary>
        /// First byte:
        /// - Bits 7-4 select whether a hopper is enabled or disabled.
        /// - Bits 3-0 enable/disable the 0.01 declare unit. 
        /// </summary>
        public byte Reg0 { get; set; }

        /// <summary>
        /// Second byte:
        /// Extended support for hoppers and their declare units.
        /// </summary>
        public byte Reg1 { get; set; }
    }

    /// <summary>
    /// Both bytes are sent as given. The codes are listed in hex, so Hopper 1 (0x14) is 20 in
    /// decimal.
    /// </summary>
    public class ServiceInformationForModuleRequest
    {
        /// <summary>
        /// The module number to query:
        /// - 0x00: Base Unit
        /// - 0x01-0x03: Recyclers
        /// - 0x13: Coin-Lifter
        /// - 0x14: Hopper 1
        /// - 0x15: Hopper 2
        /// - 0x16: Coin Feeder
        /// </summary>
        public byte Module { get; set; }

        /// <summary>
        /// The information subcommand:
        /// - 0x00: Serial number
        /// - 0x01: Software revision
        /// - 0x02: Build revision
        /// - 0x03-0x08: Exception counters (time-outs, off-times, fail counters, etc.)
        /// </summary>
        public byte SubCommand { get; set; }
    }

    /// <summary>
    /// Four ASCII digit characters, week digits first and then year digits. For example, week "07"
    /// is sent as 0x30, 0x37.
    /// </summary>
    public class ServiceInformationMaintenanceResetRequest
    {
        public byte WeekNumber1AsciiByte { get; set; }
        public byte WeekNumber2AsciiByte { get; set; }
        public byte YearNumber1AsciiByte { get; set; }
        public byte YearNumber2AsciiByte { get; set; }
    }

    public class PurgeDeviceHopperRequest
    {
        /// <summary>
        /// Selects the hopper device for which the excess notes are to be purged.
        /// Use 0x00 for the NV200 or 0x14 and 0x15 for hoppers.
        /// </summary>
        public byte Device { get; set; }

        /// <summary>
        /// Selects which hopper contains the excess notes (e.g. index in SSP spec).
        /// </summary>
        public byte Hopper { get; set; }
    }

    /// <summary>
    /// Despite its name, Seconds counts 100 ms steps: 50 means 5 s, and 255 (the byte maximum)
    /// means 25.5 s. Neither field is range-checked here.
    /// </summary>
    public class CoinStirWithModeRequest
    {
        /// <summary>
        /// The number of 100ms intervals to stir the coins.
        /// This is a non zero byte.
        /// </summary>
        public byte Seconds { get; set; }

        /// <summary>
        /// A mode/paddle selection byte.
        /// 0x01 - 0x05 represent valid options.
        /// </summary>
        public byte ModeByte { get; set; }
    }

    /// <summary>
    /// Six raw bytes, sent in declaration order with no check here.
    /// </summary>
    public class SetRealTimeClockRequest
    {
        public byte Byte1 { get; set; }
        public byte Byte2 { get; set; }
        public byte Byte3 { get; set; }
        public byte Byte4 { get; set; }
        public byte Byte5 { get; set; }
        public byte Byte6 { get; set; }
    }

    /// <summary>
    /// NumCoinsToAdd is a ushort (0 to 65535). CountryCode has no default, unlike the other
    /// requests, so it is null when omitted.
    /// </summary>
    public class SetCashboxLevelsRequest
    {
        public ushort NumCoinsToAdd { get; set; }
        public uint Denomination { get; set; }
        public string CountryCode { get; set; }
    }

    /// <summary>
    /// Single-currency form of SetDenomRoutesRequest, with no country code.
    /// </summary>
    public class SetDenominationRouteSingleCurrencyRequest
    {
        /// <summary>
        /// The value of the note.
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// The denomination route (0 - cashbox, 1 - payout).
        /// </summary>
        public DenominationRoute Route { get; set; }
    }
}

/*
 * Sends single SSP commands for the cash device through SSPCmd on sspDev and decodes
 * sspDev.ResponseData, where byte 0 is the status that is mostly compared with SSP_RESPONSE_OK and
 * the later bytes carry the payload. Decoded results go into fields such as sorter routes, lifter
 * flags, barcode and payout texts, counters and the currAssign denomination table. Every public
 * method holds lockHost, so a command and the read of its reply buffer cannot interleave with
 * another host call on the same device. Private helpers check dispense requests, record dispense
 * errors and rebuild currAssign from the enabled smart-currency datasets. The firmware path builds
 * a fresh SSP session, starts the download and relays state and block callbacks as public events,
 * clearing isDownloading when a terminal state arrives.
 */
namespace MELMELIN
{
    using System;
    using System.Text;
    using MELMELIN.Comms;
    using MELMELIN.Events;
    using MELMELIN.Commands;
    using MELMELIN.SmartCurrency;

    /// <summary>
    /// Main CashDevice class
    /// </summary>
    public partial class CashDevice
    {

        private enum SystemSMstate
        {
            SYNC,
            NEGOTIATE_KEYS,
            DISABLE,
            SET_INHIBITS,
            HOST_PROTOCOL_VERSION,
            GET_INFO,
            GOT_INFO,
            GET_MODULES_INFO,
            SET_INITIAL_ROUTES,
            GET_LEVELS,
            CASHBOX_PAYOUT_OPERATION_DATA,
            ENABLE_PAYOUT,
            POLL,
            COMMS_LOST,
            UNSUPPORTED_DEVICE,
            OTHER_ERROR,
            COMMAND_FAILED,
            STARTUP_ERROR,
        }

        /// <summary>
        /// Internal state of a dispense operation
        /// </summary>
        private enum DispenseStatePrivate
        {
            /// <summary>
            /// Only this value lets DeviceValidityCheck accept a new dispense; REQUESTED or
            /// IN_PROGRESS makes it return BUSY.
            /// </summary>
            IDLE,
            REQUESTED,
            IN_PROGRESS,
        }

        enum EnableState
        {
            DISABLED,
            ENABLE_REQUESTED,
            ENABLED,
            DISABLE_REQUESTED,
            COINMECH_DISABLED
        };


        enum Month
        {
            January,
            February,
            March,
            April,
            May,
            June,
            July,
            August,
            September,
            October,
            November,
            December
        }

        /// <summary>
        /// Rebuilds sorterRouteAssign with one entry per channel by asking the device for each
        /// denomination's route in currAssign order, so currAssign must already hold
        /// number_of_channels entries. It takes no lock itself and never throws: failures fall back
        /// to PRIMARY and exceptions are logged.
        /// </summary>
        private void GetSorterRoutes()
        {
            try
            {
                // A fresh array replaces any earlier one, so routes set through SetSorterRoute are
                // re-read from the device rather than kept.
                sorterRouteAssign = new Sorter[number_of_channels];

                for (int c = 0; c < number_of_channels; c++)
                {
                    sorterRouteAssign[c] = new Sorter();

                    // The || short-circuits, so ResponseData is inspected only when the command
                    // call returned true; byte 0 is the status and byte 1 the route.
                    if (!SSPCmd.GetSorterRoute(sspDev, currAssign[c].ValueCountryCode.Value, currAssign[c].ValueCountryCode.CountryCode) ||
                        sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        ssp.LogWrite($"GetSorterRoute Command - FAIL, could not Get Sorter Route for Channel {c}, setting Route to PRIMARY");
                        // Only the current route is forced here; PreviousSorterRoute keeps
                        // whatever a new Sorter starts with.
                        sorterRouteAssign[c].CurrentSorterRoute = SorterRoute.PRIMARY;
                    }
                    else if (sspDev.ResponseData[1] == 0)
                    {
                        // A reply of OK then 0 maps to PRIMARY; Current and Previous are set alike
                        // so both fields start at the same value.
                        sorterRouteAssign[c].CurrentSorterRoute = SorterRoute.PRIMARY;
                        sorterRouteAssign[c].PreviousSorterRoute = SorterRoute.PRIMARY;
                    }
                    else if (sspDev.ResponseData[1] == 1)
                    {
                        sorterRouteAssign[c].CurrentSorterRoute = SorterRoute.SECONDARY;
                        sorterRouteAssign[c].PreviousSorterRoute = SorterRoute.SECONDARY;
                    }
                    else
                    {
                        // Any route byte other than 0 or 1 is logged and treated as PRIMARY for
                        // both fields.
                        ssp.LogWrite($"etSorterRoute Command - OK but could not Get Sorter Route for Channel {c}, setting Route to PRIMARY");
                        sorterRouteAssign[c].CurrentSorterRoute = SorterRoute.PRIMARY;
                        sorterRouteAssign[c].PreviousSorterRoute = SorterRoute.PRIMARY;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop early; it is logged and not rethrown.
                ssp.LogWrite($"GetSorterRoutes Error: {e}");
            }
        }

        /// <summary>
        /// Command to set the sorter route for a given device.
        /// </summary>
        public SetSorterRouteRequestResult SetSorterRoute(ValueCountryCode valueCountryCode, byte sorterRoute)
        {
            // Checks run in order: model, then denomination lookup, then route range, and only
            // then is the command sent. The local table is updated only after the device answers
            // OK, so a refused or failed command leaves sorterRouteAssign unchanged.
            lock (lockHost)
            {
                try
                {
                    int index = 0;

                    // A plain note validator gets NOT_SUPPORTED before any lookup is done.
                    if (deviceModel == DeviceModel.NOTE_VALIDATOR)
                    {
                        ssp.LogWrite("Not supported");
                        return SetSorterRouteRequestResult.NOT_SUPPORTED;
                    }

                    // GetIndex maps the value and country code to a position in currAssign;
                    // anything outside 0 to Length - 1 is rejected below.
                    index = GetIndex(valueCountryCode);

                    if (currAssign == null)
                    {
                        ssp.LogWrite("Null Currency assignment");
                        return SetSorterRouteRequestResult.INVALID_INPUT;
                    }

                    //denom value not valid
                    if (index < 0 || index >= currAssign.Length)
                    {
                        ssp.LogWrite($"Invalid denomination: {valueCountryCode} ");
                        return SetSorterRouteRequestResult.INVALID_INPUT;
                    }

                    // Only 0 (PRIMARY) and 1 (SECONDARY) are accepted; for example 2 returns
                    // INVALID_INPUT and nothing is sent to the device.
                    if (sorterRoute > 1)
                    {
                        ssp.LogWrite($"Invalid sorter route: {sorterRoute} ");
                        return SetSorterRouteRequestResult.INVALID_INPUT;
                    }

                    //refresh sorter route
                    if (!SSPCmd.SetSorterRoute(sspDev,
                                               currAssign[index].ValueCountryCode.Value,
                                               currAssign[index].ValueCountryCode.CountryCode,
                                               sorterRoute) ||
                        sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        ssp.LogWrite($"SetSorterRoutes Command {currAssign[index].ValueCountryCode.Value}  {currAssign[index].ValueCountryCode.CountryCode} - FAILED");
                        // A transport failure and a non-OK status both come out as FAILED.
                        return SetSorterRouteRequestResult.FAILED;
                    }

                    // A value other than 0 or 1 was refused above, before it reached the device.
                    switch (sorterRoute)
                    {
                        case 0:
                            // Only CurrentSorterRoute changes; PreviousSorterRoute keeps its
                            // earlier value.
                            sorterRouteAssign[index].CurrentSorterRoute = SorterRoute.PRIMARY;
                            break;
                        case 1:
                            sorterRouteAssign[index].CurrentSorterRoute = SorterRoute.SECONDARY;
                            break;
                        default:
                            return SetSorterRouteRequestResult.INVALID_INPUT;
                    }
                    return SetSorterRouteRequestResult.OK;
                }
                catch (Exception e)
                {
                    // Any exception inside the checks or the command is logged and reported as
                    // FAILED instead of propagating.
                    ssp.LogWrite($"SetSorterRoutes Error: {e}");
                    return SetSorterRouteRequestResult.FAILED;
                }
            }

        }


        /// <summary>
        /// Set the payout limit. The host system should not send ‘Payout By Denomination’ with
        /// number of notes greater than this value
        /// </summary>
        /// <param name="value">Payout limit value</param>
        public bool SetPayoutLimit(ushort value)
        {
            lock (lockHost)
            {
                // Returns true only when the call succeeds and the status byte is OK; the limit is
                // not stored locally.
                if (!SSPCmd.SetPayoutLimit(sspDev, value) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Get the payout count of the Device.
        /// </summary>
        public bool GetPayoutCount()
        {
            lock (lockHost)
            {
                if (!SSPCmd.GetPayoutCount(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK ||
                    sspDev.ResponseData.Length < 3)
                {
                    return false;
                }
                // The count is the two bytes after the status byte, read with BitConverter in the
                // machine's byte order; for example bytes 0x10 0x00 on a little-endian host give
                // 16. The length test above ensures indices 1 and 2 exist.
                payout_count = BitConverter.ToUInt16(sspDev.ResponseData, 1);
                return true;
            }
        }

        /// <summary>
        /// Sets the Two-Way-In mode of the device.
        /// </summary>
        /// <param name="twinMode">Two-Way-In mode value</param>
        public bool SetTwInMode(byte twinMode)
        {
            lock (lockHost)
            {
                // The mode byte is passed through unchecked; success means the call returned true
                // and the status is OK.
                if (!SSPCmd.SetTwInMode(sspDev, twinMode) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Gets the extended dataset version of the device.
        /// </summary>
        public bool ExtendedGetDatasetVersion()
        {
            lock (lockHost)
            {
                if (!SSPCmd.ExtendedGetDatasetVersion(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                else
                {
                    // Everything after the status byte, ResponseDataLength - 1 bytes, is decoded
                    // as UTF-8; for example a data length of 9 yields eight bytes of text.
                    extendedDataset = Encoding.UTF8.GetString(sspDev.ResponseData, 1, sspDev.ResponseDataLength - 1);
                    ssp.LogWrite("Extended Dataset: " + extendedDataset);
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets the extended firmware version.
        /// </summary>

        public bool ExtendedGetFirmwareVersion()
        {
            lock (lockHost)
            {
                if (!SSPCmd.ExtendedGetFirmwareVersion(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                else
                {
                    // Same layout as the dataset version: the text runs from byte 1 for
                    // ResponseDataLength - 1 bytes.
                    extendedFirmware = Encoding.UTF8.GetString(sspDev.ResponseData, 1, sspDev.ResponseDataLength - 1);
                    ssp.LogWrite("Extended Firmware: " + extendedFirmware);
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns whether a comm port read error has been detected.
        /// </summary>
        public bool comPortReadError()
        {
            lock (lockHost)
            {
                // The flag lives on the current ssp instance, which DownloadFirmware can replace
                // under this same lock, so the read cannot happen during that swap.
                return ssp.comPortReadError;
            }
        }

        /// <summary>
        /// Check deviceStateToCheck is a startup ready state.
        /// </summary>
        /// <param name="deviceStateToCheck">Device state to validate.</param>
        public bool DeviceState_StartupReady(DeviceState deviceStateToCheck)
        {
            lock (lockHost)
            {
                // Six states count as ready; every other DeviceState, including ERROR and
                // DISABLED, returns false.
                switch (deviceStateToCheck)
                {
                    case DeviceState.STARTING:
                    case DeviceState.IDLE:
                    case DeviceState.RESET:
                    case DeviceState.PURGED:
                    case DeviceState.CASHBOX_REPLACED:
                    case DeviceState.COIN_MECH_ENABLED:
                        return true;
                    default:
                        return false;
                }
            }
        }


        /// <summary>
        /// Gets the status of the lifter
        /// </summary>
        /// <returns>Result</returns>
        public bool Get_Lifter_Status()
        {
            lock (lockHost)
            {
                // ResponseDataLength must be at least 4 so bytes 1 to 3 can be read; a shorter or
                // refused reply returns false and leaves the previous flags untouched.
                if (!SSPCmd.GetLifterStatus(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK || sspDev.ResponseDataLength < 4)
                {
                    return false;
                }

                // All three flags are cleared first so each one reflects only this reply.
                lifterConnected = false;
                lifterOptoClear = false;
                lifterJammed = false;

                // Byte 1 equal to 1 means connected, byte 2 equal to 0 means the opto is clear
                // (inverted sense), byte 3 equal to 1 means jammed; any other value leaves the
                // flag false. For example OK,1,0,0 gives connected, clear and not jammed.
                if (sspDev.ResponseData[1] == 1) { lifterConnected = true; }
                if (sspDev.ResponseData[2] == 0) { lifterOptoClear = true; }
                if (sspDev.ResponseData[3] == 1) { lifterJammed = true; }
                return true;
            }
        }

        /// <summary>
        /// Get a reason for the last note reject.
        /// </summary>
        public bool GetLastRejectCode()
        {
            // The log line is written before the lock is taken, so it appears even while another
            // call holds lockHost.
            ssp.LogWrite("Host - Get Last Reject code - ");
            lock (lockHost)
            {
                // Only the call's own result decides the return value; byte 0 is not compared with
                // OK, and with a single byte of data rejectCategory keeps its previous text.
                if (SSPCmd.GetLastRejectCode(sspDev))
                {
                    if (sspDev.ResponseDataLength > 1)
                    {
                        // Byte 1 is the reject code. A few codes have their own text, the listed
                        // group maps to Transportation Fail, and any code not listed, for example
                        // 0x01, falls to Validation Fail.
                        switch (sspDev.ResponseData[1])
                        {
                            case 0x00:
                                rejectCategory = "Reject Code 0 (Note Accepted)";
                                break;
                            case 0x06:
                                rejectCategory = "Reject Reason: Channel Inhibit";
                                break;
                            case 0x08:
                            case 0x0C:
                                rejectCategory = "Reject Reason: Host Reject";
                                break;
                            case 0x13:
                                rejectCategory = "Reject Reason: Escrow Timeout";
                                break;
                            case 0x1B:
                                rejectCategory = "Reject Reason: Payout Note";
                                break;
                            case 0x07:
                            case 0x0A:
                            case 0x0D:
                            case 0x0E:
                            case 0x0F:
                            case 0x10:
                            case 0x12:
                            case 0x15:
                            case 0x18:
                            case 0x1C:
                            case 0x1D:
                                rejectCategory = "Reject Reason (Category): Transportation Fail";
                                break;
                            default:
                                rejectCategory = "Reject Reason (Category): Validation Fail";
                                break;
                        }
                        ssp.LogWrite(rejectCategory ?? "");
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Add coins to the tube for a specific denomination.
        /// </summary>
        /// <param name="setLevelsDenomination">Denomination to add coins for.</param>
        /// <param name="numCoinsToAdd">Number of coins to add.</param>
        public bool Set_Denomination_Level(ValueCountryCode setLevelsDenomination, uint numCoinsToAdd)
        {
            lock (lockHost)
            {
                // Sends value, country and count together and only checks for OK; local Stored
                // counts are not adjusted here.
                if (!SSPCmd.SetDenominationLevel(sspDev, setLevelsDenomination.Value, setLevelsDenomination.CountryCode, numCoinsToAdd) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Check deviceErrorToCheck is a limp mode error.
        /// </summary>
        /// <param name="deviceErrorToCheck">Device error to validate.</param>
        public bool DeviceError_LimpMode(DeviceError deviceErrorToCheck)
        {
            lock (lockHost)
            {
                // NONE and the two hopper payout errors count as limp-mode errors;
                // DeviceValidityCheck pairs this with deviceState ERROR to let a dispense go
                // ahead.
                switch (deviceErrorToCheck)
                {
                    case DeviceError.NONE:
                    case DeviceError.HOPPER_PAYOUT_TIMEOUT:
                    case DeviceError.HOPPER_PAYOUT_MOTOR_NOT_DETECTED:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Check deviceStateToCheck is a limp mode state.
        /// </summary>
        /// <param name="deviceStateToCheck">Device state to validate.</param>
        public bool DeviceState_LimpMode(DeviceState deviceStateToCheck)
        {
            lock (lockHost)
            {
                // Three coin-mech and tube jam states count as limp mode; DeviceValidityCheck lets
                // a dispense proceed in any of them.
                switch (deviceStateToCheck)
                {
                    case DeviceState.COIN_MECH_ERROR:
                    case DeviceState.TUBE_JAM:
                    case DeviceState.COIN_MECH_JAMMED:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Reads the last barcode ticket: byte 1 is the ticket status, byte 2 the length of the
        /// text, and the text follows from byte 3.
        /// </summary>
        public bool GetBarcodeData()
        {
            lock (lockHost)
            {
                if (!SSPCmd.GetBarcodeData(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }

                // Status codes 0 to 3 map to fixed text; any other value gives N/A.
                switch (sspDev.ResponseData[1])
                {
                    case 0:
                        ticketStatus = "No valid data";
                        break;
                    case 1:
                        ticketStatus = "Ticket in escrow";
                        break;
                    case 2:
                        ticketStatus = "Ticket stacked";
                        break;
                    case 3:
                        ticketStatus = "Ticket rejected";
                        break;
                    default:
                        ticketStatus = "N/A";
                        break;
                }

                // Resulting length of Barcode ASCII data
                int length_of_data = sspDev.ResponseData[2];
                // The length byte drives the decode, so a length of 18 reads bytes 3 to 20 and a
                // length of 0 gives an empty string.
                barcode_ascii_data = Encoding.UTF8.GetString(sspDev.ResponseData, 3, length_of_data);
                return true;
            }
        }

        /// <summary>
        /// The three bytes go to the device as given with no range check here;
        /// GetBarcodeReaderConfiguration reads the settings back.
        /// </summary>
        public bool SetBarcodeReaderConfiguration(byte enableReaders, byte barCodeFormat, byte numberOfCharacters)
        {
            lock (lockHost)
            {
                if (!SSPCmd.SetBarcodeReaderConfiguration(sspDev, enableReaders, barCodeFormat, numberOfCharacters) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                return true;
            }

        }



        /// <summary>
        /// Decodes four reply bytes into display strings: byte 1 fitted hardware, byte 2 enabled
        /// readers, byte 3 format, byte 4 character count.
        /// </summary>
        public bool GetBarcodeReaderConfiguration()
        {
            lock (lockHost)
            {
                if (!SSPCmd.GetBarcodeReaderConfiguration(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                // For bytes 1 and 2 the values 0 to 3 read as none, top, bottom and both; anything
                // else gives N/A.
                switch (sspDev.ResponseData[1])
                {
                    case 0:
                        barCodeHardwareStatus = "None";
                        break;
                    case 1:
                        barCodeHardwareStatus = "Top reader fitted";
                        break;
                    case 2:
                        barCodeHardwareStatus = "Bottom reader fitted";
                        break;
                    case 3:
                        barCodeHardwareStatus = "Both fitted";
                        break;
                    default:
                        barCodeHardwareStatus = "N/A";
                        break;
                }

                switch (sspDev.ResponseData[2])
                {
                    case 0:
                        readersEnabled = "None";
                        break;
                    case 1:
                        readersEnabled = "Top";
                        break;
                    case 2:
                        readersEnabled = "Bottom";
                        break;
                    case 3:
                        readersEnabled = "Both";
                        break;
                    default:
                        readersEnabled = "N/A";
                        break;
                }

                // Here barCodeFormat and numberOfCharacters are the class fields, while in
                // SetBarcodeReaderConfiguration the same names are parameters. Only formats 0 and
                // 1 are named; for example 2 becomes N/A.
                switch (sspDev.ResponseData[3])
                {
                    case 0:
                        barCodeFormat = "None";
                        break;
                    case 1:
                        barCodeFormat = "Interleaved 2 of 5";
                        break;
                    default:
                        barCodeFormat = "N/A";
                        break;
                }

                // The count is stored as decimal text, so byte 0x12 becomes "18".
                numberOfCharacters = $"{sspDev.ResponseData[4]}";
                return true;
            }
        }


        /// <summary>
        /// The inhibit byte is passed as given; GetBarcodeInhibit names the four values 0xFC to
        /// 0xFF that it reads back.
        /// </summary>
        public bool SetBarcodeInhibit(byte inhibitByte)
        {
            lock (lockHost)
            {
                if (!SSPCmd.SetBarcodeInhibit(sspDev, inhibitByte) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Get the Barcode Reader Inhibit
        /// </summary>
        /// <returns>Result</returns>
        public bool GetBarcodeInhibit()
        {
            lock (lockHost)
            {
                if (!SSPCmd.GetBarcodeReaderInhibit(sspDev) ||
                    sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }


                // Only 0xFC to 0xFF are named, each stating which of currency and barcode is
                // enabled; any other byte gives N/A while the method still returns true.
                switch (sspDev.ResponseData[1])
                {
                    case 0xFC:
                        barCodeInhibit = "Both Currency and Barcode Enabled";
                        break;
                    case 0xFD:
                        barCodeInhibit = "Barcode Enabled and Currency Disabled";
                        break;
                    case 0xFE:
                        barCodeInhibit = "Barcode Disabled and Currency Enabled (Default)";
                        break;
                    case 0xFF:
                        barCodeInhibit = "Both Currency and Barcode Disabled";
                        break;
                    default:
                        barCodeInhibit = "N/A";
                        break;
                }

                return true;
            }
        }

        /// <summary>
        /// Enable the Payout device. The host must enable the payout device before bill payouts can be made. 
        /// </summary>
        /// <returns>Success or failure</returns>
        public bool EnablePayoutDevice()
        {
            lock (lockHost)
            {
                try
                {
                    // The error text is cleared first so a later failure never shows text left by
                    // an earlier call.
                    enablePayoutDeviceError = "";

                    // Call the Enable Payout Device Encrypted Command
                    if (!SSPCmd.EnablePayoutDevice(sspDev))
                    {
                        // A failed call returns false with enablePayoutDeviceError still empty,
                        // which tells a transport failure from a device refusal.
                        return false;
                    }

                    // Command Successful 0xF0
                    if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                    {
                        return true;
                    }
                    // Command UnSuccessful 0xF5
                    else if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                    {
                        // Received Byte which tells us why the command has failed
                        enablePayoutDeviceError = GetEnablePayoutDeviceErrorString(sspDev.ResponseData[1]);
                    }
                    // Any other status, and COMMAND_NOT_PROCESSED after its reason is recorded,
                    // both end here with false.
                    return false;
                }
                catch (Exception e)
                {
                    ssp.LogWrite($"EnablePayoutDevice error: {e}\n");
                    // The exception detail goes only to the log; callers see this fixed message.
                    enablePayoutDeviceError = "Exception occurred while enabling Payout Device";
                    return false;
                }
            }
        }

        /// <summary>
        /// Enable the Payout device. The host must enable the payout device before bill payouts can be made. 
        /// Specify the enabled denominations in the payout devices memory.
        /// </summary>
        /// <param name="enablePayoutDeviceByte">Enable Payout Device Byte</param>
        /// <returns>Success or failure</returns>
        public bool EnablePayoutDevice(byte enablePayoutDeviceByte)
        {
            // Same flow as the parameterless overload; the only difference is the extra byte
            // handed to the command.
            lock (lockHost)
            {
                try
                {
                    enablePayoutDeviceError = "";

                    // Call the Enable Payout Device Encrypted Command
                    if (!SSPCmd.EnablePayoutDevice(sspDev, enablePayoutDeviceByte))
                    {
                        return false;
                    }

                    // Command Successful 0xF0
                    if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                    {
                        return true;
                    }
                    // Command UnSuccessful 0xF5
                    else if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                    {
                        // The reason byte follows the status byte and is turned into text by
                        // GetEnablePayoutDeviceErrorString.
                        enablePayoutDeviceError = GetEnablePayoutDeviceErrorString(sspDev.ResponseData[1]);
                    }
                    return false;
                }
                catch (Exception e)
                {
                    ssp.LogWrite($"EnablePayoutDevice error: {e}\n");
                    enablePayoutDeviceError = "Exception occurred while enabling Payout Device";
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the reason from a fixed prefix plus one of four known codes; for example 0x03
        /// gives "Command cannot be processed. Reason: Busy" and 0x04, which has no case, ends in
        /// N/A.
        /// </summary>
        private static string GetEnablePayoutDeviceErrorString(byte responseDataByte)
        {
            string errMsg = "Command cannot be processed. Reason: ";

            switch (responseDataByte)
            {
                case 0x01:
                    errMsg += "No device connected";
                    break;
                case 0x02:
                    errMsg += "Invalid currency detected";
                    break;
                case 0x03:
                    errMsg += "Busy";
                    break;
                case 0x05:
                    errMsg += "Device error / Recycler out of service";
                    break;
                default:
                    errMsg += "N/A";
                    break;
            }

            return errMsg;
        }

        /// <summary>
        /// Clears recyclerCountersString, then on an OK reply appends two totals, each on its own
        /// line ending in CR LF.
        /// </summary>
        public bool GetRecyclerCounters()
        {
            lock (lockHost)
            {
                try
                {
                    recyclerCountersString = "";

                    if (!SSPCmd.GetRecyclerCounters(sspDev) || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        return false;
                    }

                    // BitConverter reads four bytes at offsets 105 and 109 in machine byte order;
                    // a reply array shorter than 113 bytes throws and is handled by the catch
                    // below.
                    var humanCount = $"Recycler Total In: {BitConverter.ToInt32(sspDev.ResponseData, 105)}\r\n" +
                                     $"Recycler Total Out: {BitConverter.ToInt32(sspDev.ResponseData, 109)}\r\n";

                    recyclerCountersString += humanCount;
                }
                catch (Exception e)
                {
                    ssp.LogWrite($"GetRecyclerCounters error: {e}\n");
                    // After an exception the string holds a fixed message instead of counts.
                    recyclerCountersString = "Exception occurred while retrieving the Recycler Counters";
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Checks the device validity.
        /// </summary>
        /// <param name="log"></param>
        /// <returns>The device validity check.</returns>
        private DispenseTransactionRequestResult DeviceValidityCheck(string log)
        {
            // Check model supports dispense
            if (deviceModel == DeviceModel.NOTE_VALIDATOR)
            {
                // A note validator is refused before any state check.
                ssp.LogWrite(log + DispenseTransactionRequestResult.NOT_SUPPORTED.ToString());
                return DispenseTransactionRequestResult.NOT_SUPPORTED;
            }

            // Check device state is in IDLE or limp mode or ...
            if ((deviceState != DeviceState.IDLE) &&
                (deviceState != DeviceState.DISABLED) &&
                (!DeviceState_LimpMode(deviceState)) &&
                ((deviceState != DeviceState.ERROR) ||
                (!DeviceError_LimpMode(deviceError))) ||
                (dispenseStatePrivate != DispenseStatePrivate.IDLE))
            {
                // && binds tighter than ||, so BUSY is returned when dispenseStatePrivate is not
                // IDLE, or when the state is none of IDLE, DISABLED, a limp-mode state, or ERROR
                // with a limp-mode error. For example ERROR with HOPPER_PAYOUT_TIMEOUT passes,
                // ERROR with an unlisted error is BUSY. The helpers take lockHost, which is
                // re-entrant for a caller already holding it.
                ssp.LogWrite($"{log}  {DispenseTransactionRequestResult.BUSY} (deviceState: {deviceState} dispenseState:{dispenseStatePrivate} ) ");
                return DispenseTransactionRequestResult.BUSY;
            }

            // OK says nothing about stock; NoteCountCheck tests the requested counts.
            return DispenseTransactionRequestResult.OK;
        }

        /// <summary>
        /// Checks the note count.
        /// </summary>
        /// <param name="noteCounts">The note counts.</param>
        /// <param name="log">The log.</param>
        /// <param name="payout">If set to <c>true</c> payout.</param>
        /// <returns>The note count check.</returns>
        private DispenseTransactionRequestResult NoteCountCheck(uint[] noteCounts, string log, bool payout = true)
        {
            if (noteCounts == null)
            {
                // A null array is refused before currAssign is touched.
                ssp.LogWrite(log + "null - " + DispenseTransactionRequestResult.INVALID_INPUT);
                return DispenseTransactionRequestResult.INVALID_INPUT;
            }

            // Ensure noteCounts array size is less than or equal to denomination array size
            if (noteCounts.Length > currAssign.Length)
            {
                // A shorter array is allowed; entry i always refers to currAssign[i], and channels
                // past its end are not requested.
                ssp.LogWrite(log + DispenseTransactionRequestResult.INVALID_INPUT);
                return DispenseTransactionRequestResult.INVALID_INPUT;
            }

            // Check device contains at least the number of notes 
            uint totalDispenseNoteCount = 0;
            for (int i = 0; i < noteCounts.Length; i++)
            {
                uint RC_Stored = 0;
                // On an NV4000, notes held for RC_DenominationForPayout are added to a channel's
                // own Stored when their denominations match.
                if (deviceModel == DeviceModel.NV4000)
                {
                    if (RC_DenominationForPayout != null && currAssign[i].ValueCountryCode == RC_DenominationForPayout.ValueCountryCode)
                    {
                        RC_Stored = RC_DenominationForPayout.Stored;
                    }
                }
                // The first channel that is short returns NOT_ENOUGH_VALUE; for example Stored 3
                // plus RC_Stored 2 against a request of 6 fails, while a request of 5 passes.
                if (((currAssign[i].Stored + RC_Stored) < noteCounts[i]))
                {
                    ssp.LogWrite(log + DispenseTransactionRequestResult.NOT_ENOUGH_VALUE);
                    return DispenseTransactionRequestResult.NOT_ENOUGH_VALUE;
                }
                // The total only matters for the zero test below.
                totalDispenseNoteCount += noteCounts[i];
            }

            // An all-zero request is refused only when payout is true; with payout false an empty
            // request returns OK.
            if (totalDispenseNoteCount == 0 & payout == true)
            {
                ssp.LogWrite(log + DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT);
                return DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT;
            }

            return DispenseTransactionRequestResult.OK;
        }


        /// <summary>
        /// Sets the error dispense state and reason.
        /// </summary>

        private void Set_Error_DispenseState_And_Reason()
        {
            // Starts from UNKNOWN, which stays for any status other than COMMAND_NOT_PROCESSED and
            // for reason codes outside 1 to 4.
            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;

            if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
            {
                // After COMMAND_NOT_PROCESSED, byte 1 carries the reason: 1 not enough value, 2
                // cannot pay exact amount, 3 busy, 4 disabled.
                switch (sspDev.ResponseData[1])
                {
                    case 0x01:
                        dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.NOT_ENOUGH_VALUE;
                        break;
                    case 0x02:
                        dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.CANNOT_PAY_EXACT_AMOUNT;
                        break;
                    case 0x03:
                        dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.BUSY;
                        break;
                    case 0x04:
                        dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.DEVICE_DISABLED;
                        break;
                }
            }
            // The state is set to ERROR and the event raised whatever reason was found;
            // ErrorReason is written first so handlers see it.
            dispenseState = DispenserTransactionState.ERROR;
            SendDispenserTransactionEvent(dispenseState);
        }


        /// <summary>
        /// We already know the device has a lifter fitted but check if the lifter device is connected.
        /// </summary>
        /// <returns>true if the lifter is connected.</returns>
        private bool LifterConnected()
        {
            lock (lockHost)
            {
                bool isLifterConnected = false;

                try
                {
                    // A failed call or non-OK status returns false, the same answer as no lifter.
                    if (!SSPCmd.ModuleInformation(sspDev))
                    {
                        return false;
                    }

                    if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        return false;
                    }

                    // Get the number of modules attached to the currency device
                    int numberOfModules = sspDev.ResponseData[3];

                    // Iterate through all the modules and determine if a lifter is attached.
                    for (int i = 4; i < (4 + numberOfModules); i++)
                    {
                        // Byte 3 holds the module count and the module type bytes follow from byte
                        // 4; for example a count of 2 scans bytes 4 and 5. A type byte of 0x03 is
                        // taken as the lifter and the scan stops there.
                        if (sspDev.ResponseData[i] == 0x03)
                        {
                            isLifterConnected = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception, such as a count larger than the reply, reads as not
                    // connected.
                    isLifterConnected = false;
                }

                return isLifterConnected;
            }
        }



        /// <summary>
        /// Set the channel information for a smart currency system, 
        /// This function is used to obtain information about the individual 
        /// channels of a smart currency system. 
        /// It sets the total number of channels based on the enabled datasets, 
        /// retrieves denomination information, and populates the currAssign array.
        /// </summary>
        private void UpdateChannelInfo_SmartCurrencySystem()
        {
            // enabledDatasetResult becomes 1 only when at least one enabled channel exists; it
            // picks the log line at the end.
            enabledDatasetResult = 0;
            string DS_result = "";
            try
            {
                // Channels are counted over enabled datasets only; for example enabled datasets
                // with 7 and 5 denominations give 12 channels, and a disabled one adds nothing.
                number_of_channels = 0;

                foreach (SmartCurrencyDataset dataset in SmartCurrencyData)
                {
                    if (dataset.Enabled) { number_of_channels += dataset.DenomCount; }
                }

                // With no channels currAssign and the transaction arrays keep their old contents,
                // and the loop below writes no entries.
                if (number_of_channels > 0)
                {
                    currAssign = new Denomination[number_of_channels];
                    // The transaction data shares the new table, with one counter per channel
                    dispenserTransactionData.currencyAssignment = currAssign;
                    // Each counter array is sized to the channel count, so counter i matches
                    // currAssign[i].
                    dispenserTransactionData.denominationsPaidOut = new uint[currAssign.Length];
                    dispenserTransactionData.denominationsToCashbox = new uint[currAssign.Length];
                    dispenserTransactionData.denominationsReplenished = new uint[currAssign.Length];
                    enabledDatasetResult = 1;
                }

                int index = 0;
                foreach (SmartCurrencyDataset dataset in SmartCurrencyData)
                {
                    if (dataset.Enabled)
                    {
                        // bld is recreated for each enabled dataset, so the final log line names
                        // only the last enabled dataset code.
                        bld = new StringBuilder();
                        bld.Append($"{dataset.DatasetCode} ");

                        // i is the running index across all enabled datasets; the dataset's Denom
                        // accessors take the index within the dataset, i - index.
                        for (int i = index; i < index + dataset.DenomCount; i++)
                        {
                            // Each entry starts as a banknote routed to the cashbox, not
                            // recyclable, with Stored and Channel 0; value, country and inhibit
                            // come from the dataset. With datasets of 7 then 5 denominations, the
                            // second dataset's first note lands at currAssign[7] with Index 7 and
                            // is read from that dataset at position 0.
                            currAssign[i] = new Denomination();
                            currAssign[i].Index = (byte)i;
                            currAssign[i].Type = DenominationType.BANKNOTE;
                            currAssign[i].ValueCountryCode.CountryCode = dataset.DenomCountry(i - index);
                            currAssign[i].ValueCountryCode.Value = dataset.DenomValue(i - index);
                            currAssign[i].IsInhibited = dataset.DenomIsInhibited(i - index);
                            currAssign[i].IsRecyclable = false;
                            currAssign[i].AcceptRoute = DenominationRoute.CASHBOX;
                            currAssign[i].PreviousAcceptRoute = DenominationRoute.CASHBOX;
                            currAssign[i].Stored = 0;
                            currAssign[i].Channel = 0;

                            // Each country code is added once, in first-seen order; the list is
                            // not cleared here, so codes added by earlier calls stay.
                            if (!Currencies.Contains(currAssign[i].ValueCountryCode.CountryCode))
                            {
                                Currencies.Add(currAssign[i].ValueCountryCode.CountryCode);
                            }
                        }
                        // Advancing by DenomCount places the next dataset's entries directly after
                        // this one's.
                        index += dataset.DenomCount;
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception the method returns before the summary log and without setting
                // initial_smartCurrency_channelInfo_updated.
                ssp.LogWrite($"Error encountered while enabling dataset: {e}");
                return;
            }

            if (enabledDatasetResult == 0)
            {
                DS_result = "No enabled dataset detected";
            }
            else if (enabledDatasetResult == 1)
            {
                DS_result = "Enabled Dataset " + bld.ToString() + " detected";
            }

            ssp.LogWrite(DS_result);
            // Set on every path that does not throw, including when no dataset was enabled.
            initial_smartCurrency_channelInfo_updated = true;
        }


        /// <summary>
        /// Downloads firmware to a device. The method initiates the firmware downloading process
        /// and sets up the required parameters. Fails if the device is already open or a download is running.
        /// </summary>
        /// <param name="comPort">The comPort parameter specifies the communication port to be used for the firmware download.</param>
        /// <param name="sspAddress">The SSPAddress parameter represents the SSP address of the target device.</param>
        /// <param name="downloadFile">The downloadFile parameter specifies the path to the firmware file to be downloaded.</param>
        /// <param name="enablePacketDownload">enablePacketDownload parameter is optional. 
        /// Packet download can be disabled by passing in false to this parameter.</param>
        /// <param name="baudRate">baudRate parameter is optional. Default is 115200.</param>
        /// <param name="encKey"> passes in the fixed host key to encrypt the device.</param>
        /// <returns>true if the download was started, or false if there is a error in the download.</returns>
        public bool DownloadFirmware(string comPort, byte sspAddress, string downloadFile, bool enablePacketDownload = true, int baudRate = 115200, ulong encKey = 0x0123456701234567)
        {
            // Refuses to start while the port is open or a download is running. isDownloading is
            // set only when ssp.DownloadFirmware returns true and is cleared by
            // DownloadStateChangedHandler on a terminal state.
            lock (lockHost)
            {
                //Prevent concurrect access with opening the com port. 
                if (isOpen || isDownloading)
                {
                    ssp.LogWrite("CashSystem.DownloadFirmware - failed - already running");
                    return false;
                }

                // A new SSP and device replace the current ssp and sspDev on this instance; the
                // address and fixed key are applied before the download starts.
                ssp = new SSP();
                sspDev = ssp.AddDevice();
                sspDev.SSPAddress = sspAddress;
                sspDev.SetFixedKey(encKey);
                this.comPort = comPort;

                downloadStatus = new DownloadStatus();

                // The two handlers are wired here and relay state and block changes to this
                // instance's public events while the download proceeds.
                bool txResult = ssp.DownloadFirmware(comPort, sspDev, downloadFile, true, enablePacketDownload, baudRate,
                                                     new MELMELIN.Comms.DownloadStateEventHandler(DownloadStateChangedHandler), new MELMELIN.Comms.DownloadBlockEventHandler(DownloadBlockChangedHandler));
                if (txResult == true)
                {
                    // Block totals are copied from the device's status once the start succeeds,
                    // and the public state is set to READY_FOR_DOWNLOAD directly.
                    downloadStatus.TotalRamBlocks = sspDev.DownloadStatus.TotalRamBlocks;
                    downloadStatus.TotalDownloadBlocks = sspDev.DownloadStatus.TotalDownloadBlocks;
                    downloadStatus.State = DownloadState.READY_FOR_DOWNLOAD;
                    isDownloading = true;
                }
                else
                {
                    // On failure the device's own state, for example FILE_IO_ERROR, is converted
                    // to the public enum so callers can see why.
                    downloadStatus.State = ConvertDownloadState(sspDev.DownloadStatus.State);
                }
                return txResult;
            }
        }

        /// <summary>
        /// Conversion from internal download states to user download states.
        /// </summary>
        /// <param name="downloadState"> Internal download state</param>
        /// <returns> User download state</returns>
        private DownloadState ConvertDownloadState(MELMELIN.Comms.DownloadState downloadState)
        {
            // Each internal state maps to the public state of the same name; a value with no case
            // returns IDLE.
            var state = DownloadState.IDLE;
            switch (downloadState)
            {
                case MELMELIN.Comms.DownloadState.IDLE: state = DownloadState.IDLE; break;
                case MELMELIN.Comms.DownloadState.READY_FOR_DOWNLOAD: state = DownloadState.READY_FOR_DOWNLOAD; break;
                case MELMELIN.Comms.DownloadState.RAM_FILE_UPDATE: state = DownloadState.RAM_FILE_UPDATE; break;
                case MELMELIN.Comms.DownloadState.FILE_IO_ERROR: state = DownloadState.FILE_IO_ERROR; break;
                case MELMELIN.Comms.DownloadState.NOT_MELMELIN_FILE: state = DownloadState.NOT_MELMELIN_FILE; break;
                case MELMELIN.Comms.DownloadState.COMS_FAIL: state = DownloadState.COMS_FAIL; break;
                case MELMELIN.Comms.DownloadState.PROGRAM_COMMAND_FAIL: state = DownloadState.PROGRAM_COMMAND_FAIL; break;
                case MELMELIN.Comms.DownloadState.HEADER_FAIL: state = DownloadState.HEADER_FAIL; break;
                case MELMELIN.Comms.DownloadState.RAM_CHECKSUM_FAIL: state = DownloadState.RAM_CHECKSUM_FAIL; break;
                case MELMELIN.Comms.DownloadState.RAM_CHECKSUM_TIMEOUT: state = DownloadState.RAM_CHECKSUM_TIMEOUT; break;
                case MELMELIN.Comms.DownloadState.WAIT_FOR_RAM_START: state = DownloadState.WAIT_FOR_RAM_START; break;
                case MELMELIN.Comms.DownloadState.UPDATE_CODE_TIMEOUT: state = DownloadState.UPDATE_CODE_TIMEOUT; break;
                case MELMELIN.Comms.DownloadState.UPDATE_CODE_RETURN_FAIL: state = DownloadState.UPDATE_CODE_RETURN_FAIL; break;
                case MELMELIN.Comms.DownloadState.UPDATE_HEADER_TIMEOUT: state = DownloadState.UPDATE_HEADER_TIMEOUT; break;
                case MELMELIN.Comms.DownloadState.UPDATE_HEADER_FAIL: state = DownloadState.UPDATE_HEADER_FAIL; break;
                case MELMELIN.Comms.DownloadState.UPDATING: state = DownloadState.UPDATING; break;
                case MELMELIN.Comms.DownloadState.UPDATE_SECTION_TIMEOUT: state = DownloadState.UPDATE_SECTION_TIMEOUT; break;
                case MELMELIN.Comms.DownloadState.UPDATE_SECTION_CHECKSUM_FAIL: state = DownloadState.UPDATE_SECTION_CHECKSUM_FAIL; break;
                case MELMELIN.Comms.DownloadState.COMPLETE: state = DownloadState.COMPLETE; break;
            }
            return state;
        }

        /// <summary>
        /// Call back event for firmware download state.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Instance of the DownloadStateEventArgs with new state.</param>
        private void DownloadStateChangedHandler(object sender, MELMELIN.Comms.DownloadStateEventArgs e)
        {
            // These states end the download and clear isDownloading. FILE_IO_ERROR and
            // NOT_MELMELIN_FILE are not in this list.
            switch (ConvertDownloadState(e.State))
            {
                case DownloadState.COMS_FAIL:
                case DownloadState.PROGRAM_COMMAND_FAIL:
                case DownloadState.HEADER_FAIL:
                case DownloadState.RAM_CHECKSUM_FAIL:
                case DownloadState.RAM_CHECKSUM_TIMEOUT:
                case DownloadState.UPDATE_CODE_TIMEOUT:
                case DownloadState.UPDATE_CODE_RETURN_FAIL:
                case DownloadState.UPDATE_HEADER_TIMEOUT:
                case DownloadState.UPDATE_HEADER_FAIL:
                case DownloadState.UPDATE_SECTION_TIMEOUT:
                case DownloadState.UPDATE_SECTION_CHECKSUM_FAIL:
                case DownloadState.COMPLETE:
                    // Clearing the flag lets a later DownloadFirmware call pass its busy check.
                    isDownloading = false;
                    break;
            }


            // Every state, terminal or not, is forwarded; it is raised after the flag change, so a
            // handler of a terminal state already sees isDownloading false.
            if (DownloadStateEvent != null)
            {
                DownloadStateEvent(this, new MELMELIN.Events.DownloadStateEventArgs(ConvertDownloadState(e.State)));
            }
        }

        /// <summary>
        /// Call back event for firmware download blocks.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Instance of the DownloadBlockEventArgs with current block.</param>
        private void DownloadBlockChangedHandler(object sender, MELMELIN.Comms.DownloadBlockEventArgs e)
        {
            // Block numbers are passed on unchanged; with no subscriber the callback does nothing.
            if (DownloadBlockEvent != null)
            {
                DownloadBlockEvent(this, new MELMELIN.Events.DownloadBlockEventArgs(e.Block));
            }
        }
    }
}

/*
 * Reads identity and channel data from the connected SSP cash device, and sends host notifications
 * for state, cash, replenish, dispenser-transaction and module changes. GetUnitInfo is the
 * start-up sequence. Under lockHost it sends the firmware, dataset, protocol-version and setup
 * requests in order, picks the model from the setup reply and builds the channel table from that
 * same reply. It then collects serial numbers, build revisions and model-specific details before
 * sizing the dispenser counters. Every command leaves its reply in sspDev.ResponseData, and the
 * parse helpers read that shared buffer, so each parse must follow its own command with nothing
 * sent in between. GetModulesInfo and GetRCMode poll module addresses for status, stock and
 * cassette mode.
 */
using MELMELIN.Commands;
using MELMELIN.Events;
using MELMELIN.Comms;
using System;
using System.Text;


namespace MELMELIN
{
    public partial class CashDevice
    {
        /// <summary>
        /// setUpdateModules updates the updateModules flag.
        /// </summary>
        /// <param name="value"></param>
        private void setUpdateModules(bool value = true)
        {
            // Clears the flag first, so every model other than NV4000 ends with updateModules
            // false whatever value is passed. Only NV4000 keeps the requested value, which
            // defaults to true.
            updateModules = false;
            if(deviceModel == DeviceModel.NV4000)
            {
                updateModules = value;
            }
        }

        /// <summary>
        /// setDenominationRouteResult is used to notify the host  about the result of a host set route request event (True = success, False = failed).
        /// </summary>
        /// <param name="result">True is success, False is failed</param>
        private void setDenominationRouteResult(bool result)
        {
            // The pending host route request flag is cleared before the log line and the event. A
            // handler that starts another route request therefore already sees it cleared.
            hostSetDenominationRouteRequest = false;
            // Logged before the subscriber check, so the result is recorded even when no handler
            // is attached; the notifiers below follow the same order.
            ssp.LogWrite("Host - set route request result - " + result.ToString());
            if(SetDenominationRouteFinishedEvent != null)
            {
                SetDenominationRouteFinishedEvent(this, new SetDenominationRouteFinishedArgs(result));
            }
        }

        /// <summary>
        /// DeviceState returns the state of the device.
        /// </summary>
        public DeviceState deviceState
        {
            // Returns the backing field deviceStatePrevious, which holds the current state once
            // the setter has run.
            get
            {
                return deviceStatePrevious;
            }
            private set
            {
                // Only a real change does anything: setting the same state again writes no log,
                // raises no event and leaves the jam details untouched.
                if (deviceStatePrevious != value)
                {
                    deviceStatePrevious = value;
                    // The log detail for an ERROR state depends on deviceError. UNKNOWN appends
                    // otherErrorString, COMMAND_FAILED appends commandFailedDetailsString, and any
                    // other value appends the error's own name. Non-ERROR states log the name
                    // only. The check reads deviceState, which already returns the new value here.
                    if (deviceError == DeviceError.UNKNOWN)
                    {
                        ssp.LogWrite("Device state event = " + value.ToString() + (deviceState == DeviceState.ERROR ? " - " + otherErrorString : ""));
                    }
                    else if (deviceError == DeviceError.COMMAND_FAILED)
                    {
                        ssp.LogWrite("Device state event = " + value.ToString() + (deviceState == DeviceState.ERROR ? " - " + commandFailedDetailsString : ""));
                    }
                    else
                    {
                        ssp.LogWrite("Device state event = " + value.ToString() + (deviceState == DeviceState.ERROR ? " - " + deviceError.ToString() : ""));
                    }
                    // Handlers receive deviceState, which is the new value because the backing
                    // field was written first.
                    if (DeviceStateChangedEvent != null)
                    {
                        DeviceStateChangedEvent(this, new DeviceStateEventArgs(deviceState));
                    }
                    // Jam details are cleared after the event on every state change, so they are
                    // still set while the state-change handlers run.
                    jammedCurrency = "";
                    jammedValue = 0;
                }
               
            }
        }

        /// <summary>
        /// SendCashEvent Sends Cash Event Notification.
        /// </summary>
        /// <param name="cashEvent">CashEvent</param>
        /// <param name="value">Value of Cash Event.</param>
        /// <param name="countryCode">Country Code of Cash Event.</param>
        private void SendCashEvent(CashEvent cashEvent, uint value, string countryCode)
        {
            // Single-value form; the log line and the event args carry the same event, value and
            // country code.
            ssp.LogWrite("Cash event = " + cashEvent.ToString() + " " + value.ToString() + " " + countryCode);
            if (CashEvent != null)
            {
                CashEvent(this, new CashEventArgs(cashEvent, value, countryCode));
            }
        }

        /// <summary>
        /// SendCashEvent Sends Cash Event Notification.
        /// </summary>
        /// <param name="cashEvent">CashEvent</param>
        /// <param name="value1">Value1 of Emptied or Empty event.</param>
        /// <param name="value2">Value2 of Emptied or Empty event</param>
        /// <param name="countryCode">Country Code of Cash Event.</param>
        private void SendCashEvent(CashEvent cashEvent, uint value1, uint value2, string countryCode)
        {
            // Two-value form for events that report a pair of amounts; both values go into the log
            // and the args unchanged, in the same order.
            ssp.LogWrite("Cash event = " + cashEvent.ToString() + " " + value1.ToString() + " " + value2.ToString() + " " + countryCode);
            if (CashEvent != null)
            {
                CashEvent(this, new CashEventArgs(cashEvent, value1, value2, countryCode));
            }
        }

        /// <summary>
        /// SendReplenishEvent Sends Replenish Cash Event Notification.
        /// </summary>
        /// <param name="replenishEvent"> Replenish Event.</param>
        /// <param name="storedChannel"> Channel the cash is stored (i.e. route to storage) </param>
        private void SendReplenishEvent(ReplenishEvent replenishEvent, byte storedChannel)
        {
            // The stored channel is logged as a plain number and passed unchanged to the event
            // args.
            ssp.LogWrite("Replenish event = " + replenishEvent.ToString() +", Channel " + storedChannel.ToString());
            if (ReplenishEvent != null)
            {
                ReplenishEvent(this, new ReplenishEventArgs(replenishEvent, storedChannel));
            }
        }

        /// <summary>
        /// SendDispenserTransactionEvent is used to send the DispenserTransactionEvent.
        /// </summary>
        /// <param name="dispTransactionState"> Dispenser Transaction State event to send.</param>
        private void SendDispenserTransactionEvent(DispenserTransactionState dispTransactionState)
        {
            // The two flags choose what the transaction data includes when formatted: both true
            // for NV4000, both false for the hopper and coin-system models, and event output only
            // for SPECTRAL_DEVICE and every other model. The initial true values are always
            // overwritten by the switch.
            bool eventOutput = true;
            bool bankNoteOutput = true;
            switch (deviceModel)
            {
                case DeviceModel.NV4000:
                    eventOutput = true;
                    bankNoteOutput = true;
                    break;
                case DeviceModel.SMART_HOPPER_4:
                case DeviceModel.SMART_COIN_SYSTEM:
                case DeviceModel.TWIN_SMART_COIN_SYSTEM:
                    eventOutput = false;
                    bankNoteOutput = false;
                    break;
                case DeviceModel.SPECTRAL_DEVICE:
                    eventOutput = true;
                    bankNoteOutput = false;
                    break;
                default:
                    eventOutput = true;
                    bankNoteOutput = false;
                    break;
            }
            // The same two flags drive the log text through OperationDataString and the event
            // args, so the log line matches what subscribers are told to output.
            ssp.LogWrite("Sending Dispenser Transaction event = " + dispTransactionState.ToString() + " - " + dispenserTransactionData.OperationDataString(eventOutput, bankNoteOutput));
            if (DispenserTransactionEvent != null)
            {
                // Handlers get the object returned by Clone() on dispenserTransactionData, not the
                // field itself, together with the two output flags.
                DispenserTransactionEvent(this, new DispenserTransactionArgs(dispTransactionState, (DispenserTransactionData)dispenserTransactionData.Clone(), eventOutput, bankNoteOutput));
            }
        }

        /// <summary>
        /// Smart Currency Status Update
        /// </summary>
        /// <param name="status"> Smart Currency status code </param>
        private void SmartCurrencyStatusUpdate(int status)
        {
            // A status of zero is not logged, but the event below still fires for it, so
            // subscribers are told of zero as well as non-zero codes.
            if(status != 0)
            {
                ssp.LogWrite("Smart Currency Status " + status.ToString());
            }
            if(SmartCurrencyStatusEvent != null)
            {
                SmartCurrencyStatusEvent(this, new SmartCurrencyStatus(status));
            }
        }
        /// <summary>
        /// This method gets the information about the connected unit. It will be
        /// called on start up. All important information is stored in class
        /// variables so the host can easily get the unit data it needs.
        /// 
        /// Must be used
        /// </summary>
        /// <returns></returns>
        public bool GetUnitInfo()
        {
            // Holds lockHost for the whole sequence, so no other host command can overwrite
            // sspDev.ResponseData between a request and its parsing. Helpers that lock it again
            // run on the same thread, and a C# lock is re-entrant.
            lock (lockHost)
            {
                // Cleared at the start and set true only on the success exits, so any early false
                // return leaves the unit marked as not retrieved.
                unit_info_retrieved = false;
                var commandSent = SSPCmd.GetFirmwareVersion(sspDev);
                // Each step accepts a reply only when the command was sent and byte 0 equals
                // SSP_RESPONSE_OK. A send failure or any other status ends GetUnitInfo with false.
                if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                {
                    // Byte 0 of every reply is the status, so the text starts at byte 1 and takes
                    // ResponseDataLength - 1 bytes. For example, a 9-byte reply gives an
                    // 8-character firmware string.
                    firmware = Encoding.UTF8.GetString(sspDev.ResponseData, 1, sspDev.ResponseDataLength - 1);
                    ssp.LogWrite("Firmware: " + firmware);
                }
                else
                {
                    return false;
                }

                // The dataset version is decoded the same way; a failure here aborts before the
                // protocol version is sent.
                commandSent = SSPCmd.GetDatasetVersion(sspDev);
                if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                {
                    dataset = Encoding.UTF8.GetString(sspDev.ResponseData, 1, sspDev.ResponseDataLength - 1);
                    ssp.LogWrite("Dataset: " + dataset);
                }
                else
                {
                    return false;
                }


                // The host protocol version is announced before GetSetup; only the status byte of
                // this reply is checked.
                commandSent = SSPCmd.HostProtocolVersion(sspDev, SSP_PROTOCOL_VERSION);
                if (!commandSent || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                commandSent = SSPCmd.GetSetup(sspDev);
                if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                {
                    // Reset before the switch, so an unlisted type code on a repeat call does not
                    // keep the model from an earlier run.
                    deviceModel = DeviceModel.UNKNOWN;
                    deviceType = DeviceType.UNKNOWN;
                    // Byte 1 of the setup reply is the unit type code, and each listed code fixes
                    // both deviceModel and deviceType. For example, 18 selects NV4000, and 6
                    // selects SPECTRAL_DEVICE with type MULTI_DENOMINATION_RECYCLER.
                    switch (sspDev.ResponseData[1])
                    {
                        case 0:
                            deviceModel = DeviceModel.NOTE_VALIDATOR;
                            deviceType = DeviceType.BANKNOTE_VALIDATOR;
                            break;
                        case 3:
                            deviceModel = DeviceModel.SMART_HOPPER_4;
                            deviceType = DeviceType.SMART_HOPPER;
                            break;
                        case 5:
                            deviceModel = DeviceModel.TWIN_SMART_COIN_SYSTEM;
                            deviceType = DeviceType.TWIN_SMART_COIN_SYSTEM;
                            break;
                        case 6:
                            deviceModel = DeviceModel.SPECTRAL_DEVICE;
                            deviceType = DeviceType.MULTI_DENOMINATION_RECYCLER;
                            break;
                        case 9:
                            deviceModel = DeviceModel.SMART_COIN_SYSTEM;
                            deviceType = DeviceType.SMART_COIN_SYSTEM;
                            break;
                        case 12:
                            deviceModel = DeviceModel.SMART_CURRENCY_SYSTEM;
                            deviceType = DeviceType.SMART_CURRENCY_SYSTEM;
                            // For this model the protocol version comes from byte 4 of the setup
                            // reply; the other models read it inside their channel parser.
                            sspProtocolVersion = sspDev.ResponseData[4];
                            break;
                        case 18:
                            deviceModel = DeviceModel.NV4000;
                            deviceType = DeviceType.NV4000;
                            break;
                        default:
                            // An unlisted type code ends the sequence with success and
                            // unit_info_retrieved set. Model and type stay UNKNOWN, and the
                            // channel, serial and revision reads are skipped.
                            unit_info_retrieved = true;
                            return true;
                    }
                }
                else
                {
                    return false;
                }

                //Initializes currAssign array with different data for each device type.
                getChannelInfo();

                // getChannelInfo above parses the setup reply still held in sspDev.ResponseData,
                // so it has to run before this next command replaces the buffer.
                commandSent = SSPCmd.GetSerialNumber(sspDev, 0);
                if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                {
                    // Serial address 0 is the main unit, and failing to read it fails the whole
                    // sequence, unlike most module serials below.
                    mainSerialNumber = ParseSerialNumber();
                    ssp.LogWrite("Main Serial number: " + mainSerialNumber);
                }
                else
                {
                    return false;
                }

                // Module serial reads differ per model. For NV4000 every module read is optional:
                // a failure stores 0 and clears the matching Valid flag, so a missing serial is
                // distinct from a serial of 0.
                switch (deviceModel)
                {
                    case DeviceModel.NV4000:
                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_1);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            recycler1SerialNumber = ParseSerialNumber();
                            recycler1SerialNumberValid = true;
                            ssp.LogWrite("Recycler1 Serial number: " + recycler1SerialNumber);
                        }
                        else
                        {
                            recycler1SerialNumber = 0;
                            recycler1SerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Recycler1 Serial number");
                            
                        }

                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_2);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            recycler2SerialNumber = ParseSerialNumber();
                            recycler2SerialNumberValid = true;
                            ssp.LogWrite("Recycler2 Serial number: " + recycler2SerialNumber);
                        }
                        else
                        {
                            recycler2SerialNumber = 0;
                            recycler2SerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Recycler2 Serial number");
                            
                        }
                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_3);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            recycler3SerialNumber = ParseSerialNumber();
                            recycler3SerialNumberValid = true;
                            ssp.LogWrite("Recycler3 Serial number: " + recycler3SerialNumber);
                        }
                        else
                        {
                            recycler3SerialNumber = 0;
                            recycler3SerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Recycler3 Serial number");
                            
                        }
                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_4);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            recycler4SerialNumber = ParseSerialNumber();
                            recycler4SerialNumberValid = true;
                            ssp.LogWrite("Recycler4 Serial number: " + recycler4SerialNumber);
                        }
                        else
                        {
                            recycler4SerialNumber = 0;
                            recycler4SerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Recycler4 Serial number");
                            
                        }
                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_INTERFACE);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            interfaceSerialNumber = ParseSerialNumber();
                            interfaceSerialNumberValid = true;
                            ssp.LogWrite("Interface Serial number: " + interfaceSerialNumber);
                        }
                        else
                        {
                            interfaceSerialNumber = 0;
                            interfaceSerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Interface Serial number");
                            
                        }
                        // Raw addresses 0x16 and 0x17 supply the dock and replenishment cassette
                        // serials, using the same optional pattern as the enum addresses.
                        commandSent = SSPCmd.GetSerialNumber(sspDev, 0x16);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            dockSerialNumber = ParseSerialNumber();
                            dockSerialNumberValid = true;
                            ssp.LogWrite("Dock Serial number: " + dockSerialNumber);
                        }
                        else
                        {
                            dockSerialNumber = 0;
                            dockSerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Dock Serial number");
                            
                        }
                        commandSent = SSPCmd.GetSerialNumber(sspDev, 0x17);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            replenishmentCassetteSerialNumber = ParseSerialNumber();
                            replenishmentCassetteSerialNumberValid = true;
                            ssp.LogWrite("Replenishment Cassette Serial number: " + replenishmentCassetteSerialNumber);
                        }
                        else
                        {
                            replenishmentCassetteSerialNumber = 0;
                            replenishmentCassetteSerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Replenishment Cassette Serial number");
                            
                        }
                        commandSent = SSPCmd.GetSerialNumber(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_CONVEYOR);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            conveyorSerialNumber = ParseSerialNumber();
                            conveyorSerialNumberValid = true;
                            ssp.LogWrite("Conveyor Serial number: " + conveyorSerialNumber);
                        }
                        else
                        {
                            conveyorSerialNumber = 0;
                            conveyorSerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Conveyor Serial number");
                            
                        }
                        break;
                    case DeviceModel.SMART_COIN_SYSTEM:
                    case DeviceModel.TWIN_SMART_COIN_SYSTEM:
                        // On the coin-system models the coin feeder serial at address 1 is
                        // required: failure returns false with unit_info_retrieved still false.
                        commandSent = SSPCmd.GetSerialNumber(sspDev, 1);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            coinFeederSerialNumber = ParseSerialNumber();
                            coinFeederSerialNumberValid = true;
                            ssp.LogWrite("Coin Feeder Serial number: " + coinFeederSerialNumber);
                        }
                        else
                        {
                            return false;
                        }

                        // Only the twin system queries address 2. A failure there is tolerated and
                        // recorded through secondaryHopperSerialNumberValid.
                        if (deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
                        {
                            commandSent = SSPCmd.GetSerialNumber(sspDev, 2);
                            if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                            {
                                secondaryHopperSerialNumber = ParseSerialNumber();
                                secondaryHopperSerialNumberValid = true;
                                ssp.LogWrite("Secondary Hopper Serial number: " + secondaryHopperSerialNumber);
                            }
                            else
                            {
                                secondaryHopperSerialNumber = 0;
                                secondaryHopperSerialNumberValid = false;
                                ssp.LogWrite("Could not retrieve Secondary Hopper Serial number");
                               
                            }
                        }
                        // lifterConnected is stored here and read later by GetAllBuildRevisions,
                        // so the lifter check must happen before that call.
                        lifterConnected = LifterConnected();
                        if (lifterConnected)
                        {
                            Get_Lifter_Status();

                            commandSent = SSPCmd.GetSerialNumber(sspDev, 3);
                            if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                            {
                                coinLifterSerialNumber = ParseSerialNumber();
                                coinLifterSerialNumberValid = true;
                                ssp.LogWrite("Lifter Serial number: " + coinLifterSerialNumber);
                            }
                            else
                            {
                                coinLifterSerialNumber = 0;
                                coinLifterSerialNumberValid = false;
                                ssp.LogWrite("Could not retrieve Lifter Serial number");
                                
                            }
                        }
                        break;
                    case DeviceModel.SMART_HOPPER_4:
                        lifterConnected = LifterConnected();
                        if (lifterConnected)
                        {
                            Get_Lifter_Status();
                            commandSent = SSPCmd.GetSerialNumber(sspDev, 3);
                            if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                            {
                                coinLifterSerialNumber = ParseSerialNumber();
                                coinLifterSerialNumberValid = true;
                                ssp.LogWrite("Lifter Serial number: " + coinLifterSerialNumber);
                            }
                            else
                            {
                                coinLifterSerialNumber = 0;
                                coinLifterSerialNumberValid = false;
                                ssp.LogWrite("Could not retrieve Lifter Serial number");
                                
                            }
                        }
                        break;
                    case DeviceModel.SPECTRAL_DEVICE:
                        // SPECTRAL_DEVICE reads an optional payout module serial at address 1,
                        // then asks for a header code.
                        commandSent = SSPCmd.GetSerialNumber(sspDev, 1);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            payoutModuleSerialNumber = ParseSerialNumber();
                            payoutModuleSerialNumberValid = true;
                            ssp.LogWrite("Payout Module Serial number: " + payoutModuleSerialNumber);
                        }
                        else
                        {
                            payoutModuleSerialNumber = 0;
                            payoutModuleSerialNumberValid = false;
                            ssp.LogWrite("Could not retrieve Payout Module Serial number");
                            
                        }

                        commandSent = SSPCmd.GetHeaderCode(sspDev);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            // Only header code 46 in byte 1 sets nv22SpectralDevice; any other
                            // code, or a failed request, leaves it false.
                            if (sspDev.ResponseData[1] == 46)
                            {
                                nv22SpectralDevice = true;
                            }
                            else
                            {
                                nv22SpectralDevice = false;
                            }
                        }
                        else
                        {
                            nv22SpectralDevice = false;
                        }

                        break;
                    case DeviceModel.NOTE_VALIDATOR:
                        commandSent = SSPCmd.GetHeaderCode(sspDev);
                        if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            // For a plain note validator, header codes 40 and 60 set
                            // nv200SpectralDevice; anything else, or a failed request, clears it.
                            if (sspDev.ResponseData[1] == 40 || sspDev.ResponseData[1] == 60)
                            {
                                nv200SpectralDevice = true;
                            }
                            else
                            {
                                nv200SpectralDevice = false;
                            }
                        }
                        else
                        {
                            nv200SpectralDevice = false;
                        }
                        break;
                }
                
                // Runs after the serial reads because it depends on deviceModel and
                // lifterConnected set above. Its failures are logged inside it and do not change
                // this method's result.
                GetAllBuildRevisions();
                
                // ASCII type letters are read only for the hopper and coin-system models, and
                // sorter routes only for the twin system.
                if (deviceModel == DeviceModel.SMART_COIN_SYSTEM || deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM ||
                    deviceModel == DeviceModel.SMART_HOPPER_4)
                {
                    GetAsciiTypes();
                }
                if (deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
                {
                    GetSorterRoutes();
                }

                // The transaction record is given the channel table and currency list built above.
                dispenserTransactionData.currencyAssignment = currAssign;
                dispenserTransactionData.Currencies = Currencies;
                // isMultiCurrency becomes true when the channels use more than one distinct
                // country code; for example, EUR and GBP channels give Currencies.Count 2. Nothing
                // here sets it back to false.
                if (Currencies.Count > 1)
                {
                    isMultiCurrency = true;
                }
                dispenserTransactionData.IsMultiCurrency = isMultiCurrency;

                
                // This model's channel table and per-channel counters are made from its datasets
                // in UpdateChannelInfo_SmartCurrencySystem; it is always marked multi-currency.
                if(deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                {
                    unit_info_retrieved = true;

                    isMultiCurrency = true;
                    dispenserTransactionData.IsMultiCurrency = isMultiCurrency;
                    return true;
                }

                // A note validator finishes here without per-denomination counters. Every other
                // model needs a channel table and fails if none was built.
                if (deviceModel == DeviceModel.NOTE_VALIDATOR)
                {
                    unit_info_retrieved = true;
                    return true;
                }
                else if (currAssign == null)
                {
                    return false;
                }
                // Paid-out, cashbox and replenished counters get one slot per channel, indexed the
                // same as currAssign and starting at zero.
                dispenserTransactionData.denominationsPaidOut = new uint[currAssign.Length];
                dispenserTransactionData.denominationsToCashbox = new uint[currAssign.Length];
                dispenserTransactionData.denominationsReplenished = new uint[currAssign.Length];

                unit_info_retrieved = true;
                return true;
            }
        }

        /// <summary>
        /// Dispatches on deviceModel to the parser for the setup-reply layout. Note validator,
        /// SPECTRAL_DEVICE and NV4000 share one layout, and the hopper and coin systems share
        /// another. Any other model leaves currAssign as it was.
        /// </summary>
        private void getChannelInfo()
        {
            switch (deviceModel)
            {
                case DeviceModel.NOTE_VALIDATOR:
                case DeviceModel.SPECTRAL_DEVICE:
                case DeviceModel.NV4000:
                    getChannelInfoNV4000();
                    break;
                case DeviceModel.SMART_COIN_SYSTEM:
                case DeviceModel.SMART_HOPPER_4:
                case DeviceModel.TWIN_SMART_COIN_SYSTEM:
                    getChannelInfoSCS();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the coin channel table from the setup reply: protocol version at byte 9, channel
        /// count n at byte 10, n 16-bit values from byte 11, then n three-byte country codes from
        /// byte 11 + 2n. With n = 3 the values sit at 11, 13 and 15 and the codes at 17, 20 and 23.
        /// </summary>
        private void getChannelInfoSCS()
        {
            sspProtocolVersion = sspDev.ResponseData[9];
            number_of_channels = sspDev.ResponseData[10];
            currAssign = new Denomination[number_of_channels];

            for (int c = 0; c < number_of_channels; c++)
            {
                currAssign[c] = new Denomination();
                currAssign[c].Index = (byte)c;
                currAssign[c].Type = DenominationType.COIN;

                // BitConverter follows the host's byte order, so on a little-endian machine the
                // low byte of each value comes first.
                currAssign[c].ValueCountryCode.Value = BitConverter.ToUInt16(sspDev.ResponseData, 11 + (c * 2));
                currAssign[c].ValueCountryCode.CountryCode = Encoding.UTF8.GetString(sspDev.ResponseData, 11 + number_of_channels * 2 + (c * 3), 3);
                // Coin channels start uninhibited, recyclable and routed to payout. Channel is
                // numbered from 1 while Index stays 0-based.
                currAssign[c].IsInhibited = false;
                currAssign[c].IsRecyclable = true;
                currAssign[c].AcceptRoute = DenominationRoute.PAYOUT;
                currAssign[c].PreviousAcceptRoute = DenominationRoute.PAYOUT;
                currAssign[c].Stored = 0;
                currAssign[c].Channel = (uint)(c + 1);

                // Each country code is added to Currencies only once, in the order first seen,
                // however many channels use it.
                if (!Currencies.Contains(currAssign[c].ValueCountryCode.CountryCode))
                {
                    Currencies.Add(currAssign[c].ValueCountryCode.CountryCode);
                }
            }
        }

        /// <summary>
        /// Builds the banknote channel table from the setup reply: channel count n at byte 12,
        /// protocol version at byte 16 + 2n, three-byte country codes from byte 17 + 2n, then
        /// 32-bit values from byte 17 + 5n. With n = 4 the version is at 24, the codes at 25, 28,
        /// 31 and 34, and the values at 37, 41, 45 and 49.
        /// </summary>
        private void getChannelInfoNV4000()
        {
            number_of_channels = sspDev.ResponseData[12];
            sspProtocolVersion = sspDev.ResponseData[16 + (number_of_channels * 2)];
            
            currAssign = new Denomination[number_of_channels];

            for (int c = 0; c < number_of_channels; c++)
            {
                currAssign[c] = new Denomination();
                currAssign[c].Index = (byte)c;
                currAssign[c].Type = DenominationType.BANKNOTE;
                currAssign[c].ValueCountryCode.CountryCode = Encoding.UTF8.GetString(sspDev.ResponseData, 17 + (number_of_channels * 2) + (c * 3), 3);
                // The raw 32-bit value is multiplied by 100 before it is stored, so a raw 20
                // becomes 2000.
                currAssign[c].ValueCountryCode.Value = BitConverter.ToUInt32(sspDev.ResponseData, 17 + (number_of_channels * 5) + (c * 4)) * 100;
                currAssign[c].IsInhibited = false;
                // Only SPECTRAL_DEVICE and NV4000 channels are marked recyclable; note validator
                // channels are not. All banknote channels start routed to the cashbox.
                if (deviceModel == DeviceModel.SPECTRAL_DEVICE || deviceModel == DeviceModel.NV4000)
                {
                    currAssign[c].IsRecyclable = true;
                }
                else
                {
                    currAssign[c].IsRecyclable = false;
                }
                currAssign[c].AcceptRoute = DenominationRoute.CASHBOX;
                currAssign[c].PreviousAcceptRoute = DenominationRoute.CASHBOX;
                currAssign[c].Stored = 0;
                currAssign[c].Channel = (uint)(c + 1);
                if (!Currencies.Contains(currAssign[c].ValueCountryCode.CountryCode))
                {
                    Currencies.Add(currAssign[c].ValueCountryCode.CountryCode);
                }
            }
        }

        /// <summary>
        /// Gets all the build revisions using the unit information. Stores the results
        /// in class variables that can be publically accessed
        /// </summary>
        private void GetAllBuildRevisions()
        {
            // Locks lockHost so the revision requests are not interleaved with other commands.
            // When called from GetUnitInfo, the same thread already holds the lock and re-enters
            // it.
            lock (lockHost)
            {
                try
                {
                    // Hopper and coin-system models are asked module by module: address 0 for the
                    // main unit, 1 for the coin feeder, 2 for the twin system's secondary hopper
                    // and 3 for the lifter.
                    if (deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM
                        || deviceModel == DeviceModel.SMART_COIN_SYSTEM
                        || deviceModel == DeviceModel.SMART_HOPPER_4)
                    {
                        switch (deviceModel)
                        {
                            case DeviceModel.SMART_HOPPER_4:
                                if (SSPCmd.GetBuildRevision(sspDev, 0x00)
                                            && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                {
                                    mainBuildRevisionString = ParseBuildRevision();
                                }
                                else
                                {
                                    ssp.LogWrite("could not retrieve Primary Hopper Build Revision");
                                    // Any failed request returns at once, skipping later modules
                                    // and the main revision log line; strings already read keep
                                    // their values.
                                    return;
                                }
                                if (lifterConnected)
                                {
                                    if (SSPCmd.GetBuildRevision(sspDev, 0x03)
                                                    && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                    {
                                        coinLifterBuildRevisionString = ParseBuildRevision();
                                        ssp.LogWrite("Lifter Revision: " + coinLifterBuildRevisionString);
                                    }
                                    else
                                    {
                                        coinLifterBuildRevisionString = "";
                                        ssp.LogWrite("could not retrieve Lifter Build Revision");
                                        return;
                                    }
                                }
                                break;
                            default:
                                if (SSPCmd.GetBuildRevision(sspDev, 0x00)
                                            && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                {
                                    mainBuildRevisionString = ParseBuildRevision();
                                }
                                else
                                {
                                    ssp.LogWrite("could not retrieve Primary Hopper Build Revision");
                                    return;
                                }

                                // This default branch is reached only by SMART_COIN_SYSTEM and
                                // TWIN_SMART_COIN_SYSTEM, and both need the coin feeder revision
                                // to continue.
                                if (SSPCmd.GetBuildRevision(sspDev, 0x01)
                                            && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                {
                                    coinFeederBuildRevisionString = ParseBuildRevision();
                                    ssp.LogWrite("Coin Feeder Build Revision: " + coinFeederBuildRevisionString);
                                }
                                else
                                {
                                    ssp.LogWrite("could not retrieve Coin Feeder Build Revision");
                                    return;
                                }

                                if (deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
                                {
                                    if (SSPCmd.GetBuildRevision(sspDev, 0x02)
                                                    && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                    {
                                        seondaryHopperBuildRevisionString = ParseBuildRevision();
                                        ssp.LogWrite("Secondary Hopper Build Revision: " + seondaryHopperBuildRevisionString);
                                    }
                                    else
                                    {
                                        seondaryHopperBuildRevisionString = "";
                                        ssp.LogWrite("could not retrieve Secondary Hopper Build Revision");
                                        return;
                                    }
                                }
                                if (lifterConnected)
                                {
                                    if (SSPCmd.GetBuildRevision(sspDev, 0x03)
                                                    && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                                    {
                                        coinLifterBuildRevisionString = ParseBuildRevision();
                                        ssp.LogWrite("Lifter Revision: " + coinLifterBuildRevisionString);
                                    }
                                    else
                                    {
                                        coinLifterBuildRevisionString = "";
                                        ssp.LogWrite("could not retrieve Lifter Build Revision");
                                        return;
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Other models answer one request with every module's revision: after the
                        // status byte come three-byte records of module id, low byte and high
                        // byte.
                        if (SSPCmd.GetBuildRevision(sspDev)
                                        && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            // index advances by three per record (index += 2, then index++), so
                            // records start at 1, 4, 7 and so on until index reaches
                            // ResponseDataLength.
                            for (int moduleId = 0, index = 1; index < sspDev.ResponseDataLength; index += 2, index++)
                            {
                                moduleId = sspDev.ResponseData[index];
                                // The revision is the 16-bit value high * 256 + low. Below 100 it
                                // is the major number with minor 0; otherwise major = value / 100
                                // and minor = value % 100, padded to two digits. For low 0xD3 and
                                // high 0x01 the value is 467, giving 4.67; a value of 7 gives
                                // 7.00.
                                initialMainBuildRevision = (((uint)(sspDev.ResponseData[index + 2])) << 8) + ((sspDev.ResponseData[index + 1]));
                                majorBuildRevision = initialMainBuildRevision < 100 ? initialMainBuildRevision : initialMainBuildRevision / 100;
                                minorBuildRevision = initialMainBuildRevision < 100 ? 0 : initialMainBuildRevision % 100;
                                buildRevisionString = majorBuildRevision.ToString() + "." + minorBuildRevision.ToString("00");
                                // Only module ids 0 and 6 are kept, as the main and payout module
                                // revisions; other ids are parsed and discarded.
                                switch (moduleId)
                                {
                                    case 0:
                                        mainBuildRevisionString = buildRevisionString;
                                        break;
                                    case 6:
                                        payoutModuleRevisionString = buildRevisionString;
                                        ssp.LogWrite("Payout Module Build Revision: " + buildRevisionString);
                                        break;
                                }
                                initialMainBuildRevision = 0;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    ssp.LogWrite("Main Build Revision: " + mainBuildRevisionString);
                }
                catch (Exception ex)
                {
                    // Any exception, such as an index beyond the reply, is logged and not
                    // rethrown, so GetUnitInfo carries on.
                    ssp.LogWrite("GetAllBuildRevisions Exception: " + ex);
                }
            }
        }

        /// <summary>
        /// Decodes a single-module revision reply at bytes 1 and 2 with the same rule as the list
        /// loop, so 0x2C, 0x01 gives 300 and then 3.00. It writes the shared revision fields as
        /// well as returning the string, and yields an empty string if reading the reply throws.
        /// </summary>
        private string ParseBuildRevision()
        {
            try
            {
                initialMainBuildRevision = (((uint)(sspDev.ResponseData[2])) << 8) + ((sspDev.ResponseData[1]));
                majorBuildRevision = initialMainBuildRevision < 100 ? initialMainBuildRevision : initialMainBuildRevision / 100;
                minorBuildRevision = initialMainBuildRevision < 100 ? 0 : initialMainBuildRevision % 100;
                buildRevisionString = majorBuildRevision.ToString() + "." + minorBuildRevision.ToString("00");

            }
            catch (Exception)
            {
                buildRevisionString = "";
            }
                       
            return buildRevisionString;
        }

        /// <summary>
        /// Reads bytes 1 to 4 of the current reply as a big-endian 32-bit serial; for example, 00
        /// 01 E2 40 gives 123456. The result is also left in the serialNumber field, and 0 is
        /// returned if reading the reply throws.
        /// </summary>
        private uint ParseSerialNumber()
        {
            try
            {
                serialNumber = (((uint)sspDev.ResponseData[1]) << 24) + (((uint)sspDev.ResponseData[2]) << 16)
                    + (((uint)sspDev.ResponseData[3]) << 8) + (uint)sspDev.ResponseData[4];
            }
            catch (Exception)
            {
                serialNumber = 0;
            }
            
            return serialNumber;
        }
        /// <summary>
        /// Gets the ascii device type for the hopper(s). Results are stored in
        /// the classes primaryHopperAsciiTypeString and coinFeederAsciiTypeString variables
        /// </summary>
        private void GetAsciiTypes()
        {
            lock (lockHost)
            {
                bool commandSent;
                try
                {
                    commandSent = SSPCmd.GetAsciiType(sspDev);
                    if (commandSent && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                    {
                        // Byte 1 is a single character for the primary hopper; a failed or non-OK
                        // request leaves both strings as they were.
                        primaryHopperAsciiTypeString = Encoding.UTF8.GetString(sspDev.ResponseData, 1, 1);
                        // The coin feeder character is read only when the reply holds more than
                        // the status byte and the first character.
                        if(sspDev.ResponseDataLength > 2)
                            coinFeederAsciiTypeString = Encoding.UTF8.GetString(sspDev.ResponseData, 2, 1);
                    }
                }
                catch(Exception ex)
                {
                    ssp.LogWrite("GetAsciiTypes Exception: " + ex);
                }
            }
        }

        private bool IsResponseBusy()
        {
            // True only when the reply has at least two bytes, its status is COMMAND_NOT_PROCESSED
            // and the following byte is 3.
            if (sspDev.ResponseDataLength > 1 &&
                sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED &&
                sspDev.ResponseData[1] == 3)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sets up and updates the module information.
        /// </summary>
        /// <returns></returns>
        private bool GetModulesInfo(bool setup)
        {
            lock (lockHost)
            {
                bool commandSent;
                // The conveyor address is asked first. Its reply gives slot 0's status flags and
                // the list of other attached module addresses.
                commandSent = SSPCmd.ModuleInformation(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_CONVEYOR);
                if (!commandSent)
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                if (setup)
                {
                    // On setup, this allocation is replaced by modules further down, and no change event
                    // is raised on the setup pass.
                    cashDeviceModules = new CashDeviceModule[7];
                }

                // Seven fresh slots are built on each call, slot i typed as CashDeviceModuleType
                // value i. They are compared with the previous set only after all are filled.
                CashDeviceModule[] modules = new CashDeviceModule[7];
                for (int i = 0; i < 7; i++)
                {
                    modules[i] = new CashDeviceModule();
                    modules[i].moduleType = (CashDeviceModuleType)i;
                }
                modules[0].Attached = true;
                // Byte 2 holds the status bits used for every module: 0x01 out of service, 0x02
                // incompatible currency, 0x04 requires emptying, 0x08 full. A value of 0x05 sets
                // OutOfService and RequiresEmptying.
                modules[0].OutOfService = ((sspDev.ResponseData[2] & 0x01) == 0x01);
                modules[0].IncompatibleCurrency = ((sspDev.ResponseData[2] & 0x02) == 0x02);
                modules[0].RequiresEmptying = ((sspDev.ResponseData[2] & 0x04) == 0x04);
                modules[0].Full = ((sspDev.ResponseData[2] & 0x08) == 0x08);

                // Byte 3 is the count of attached module addresses listed from byte 4. Each known
                // address marks one of slots 1 to 6 attached, and unknown addresses are ignored.
                for (int i = 0; i < sspDev.ResponseData[3]; i++)
                {
                    switch ((NV4000_ModuleAddress)sspDev.ResponseData[4 + i])
                    {
                        case NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_1:
                            modules[1].Attached = true;
                            break;
                        case NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_2:
                            modules[2].Attached = true;
                            break;
                        case NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_3:
                            modules[3].Attached = true;
                            break;
                        case NV4000_ModuleAddress.NV4000_MODULE_RECYCLER_4:
                            modules[4].Attached = true;
                            break;
                        case NV4000_ModuleAddress.NV4000_MODULE_INTERFACE:
                            modules[5].Attached = true;
                            break;
                        case NV4000_ModuleAddress.NV4000_MODULE_REPLENISHMENT_CASSETTE:
                            modules[6].Attached = true;
                            break;
                    }
                }

                for (byte i = 1; i < 7; i++)
                {
                    if (modules[i].Attached)
                    {
                        // Each attached slot is queried at 0x10 plus its index, so slot 3 is
                        // queried at 0x13. Any failed or non-OK reply returns false before
                        // cashDeviceModules is replaced.
                        commandSent = SSPCmd.ModuleInformation(sspDev, (byte)(0x10 + i));
                        if (!commandSent)
                        {
                            return false;
                        }
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                        {
                            return false;
                        }
                        modules[i].OutOfService = (sspDev.ResponseData[2] & 0x01) == 0x01;
                        modules[i].IncompatibleCurrency = ((sspDev.ResponseData[2] & 0x02) == 0x02);
                        modules[i].RequiresEmptying = ((sspDev.ResponseData[2] & 0x04) == 0x04);
                        modules[i].Full = ((sspDev.ResponseData[2] & 0x08) == 0x08);
                        // Slots 1 to 4 and 6 also carry stock: a 32-bit value at byte 3, a
                        // three-byte country code at bytes 7 to 9 and a 16-bit stored count at
                        // byte 10. Slot 5 gets status flags only.
                        if (i == 1 || i == 2 || i == 3 || i == 4 || i == 6)
                        {
                            modules[i].ValueCountryCode = new ValueCountryCode(BitConverter.ToUInt32(sspDev.ResponseData, 3), Encoding.UTF8.GetString(sspDev.ResponseData, 7, 3));

                            modules[i].Stored = BitConverter.ToUInt16(sspDev.ResponseData, 10);

                            // For slot 6, the first equal entry in currencyAssignment is cloned
                            // into RC_DenominationForPayout with the slot's stored count. With no
                            // match, an existing RC_DenominationForPayout keeps its denomination
                            // but its count drops to 0.
                            if (i == 6)
                            {
                                int currencyIndex = -1;
                                for (int c = 0; c < currencyAssignment.Length; c++)
                                {
                                    if (currencyAssignment[c].ValueCountryCode.Equals(modules[i].ValueCountryCode))
                                    {
                                        currencyIndex = c;
                                        break;
                                    }
                                }
                                if (currencyIndex != -1)
                                {
                                    RC_DenominationForPayout = (Denomination)currencyAssignment[currencyIndex].Clone();
                                    RC_DenominationForPayout.Stored = modules[i].Stored;
                                }
                                else
                                {
                                    if (RC_DenominationForPayout != null)
                                    {
                                        RC_DenominationForPayout.Stored = 0;
                                    }
                                }
                            }
                        }
                    }
                }  
                bool deviceModuleChanged = false;
                // On the setup pass nothing is compared, so no change event fires. Otherwise slots
                // 0 to 5 are compared with the previous set and the first difference stops the
                // scan; slot 6 is not part of the comparison.
                if (!setup)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            if (!cashDeviceModules[i].Equals(modules[i]))
                            {
                                deviceModuleChanged = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A comparison that throws, such as one on a null slot, is logged and
                            // that slot is not counted as changed.
                            ssp.LogWrite("Get Modules Info exception " + ex);
                        }
                    }
                }
                // The new set replaces the old one before the event fires, so handlers that read
                // the modules see the updated state.
                cashDeviceModules = modules;
                if (deviceModuleChanged)
                {
                    ssp.LogWrite("Device module(s) state changed event");
                    if (DeviceModuleStateChangedEvent != null)
                    {
                        DeviceModuleStateChangedEvent(this);
                    }
                }
            } // end lock
            return true;
        }
        /// <summary>
        /// Publically accessible update of the module information.
        /// </summary>
        /// <returns></returns>
        public bool GetModulesInfo()
        {
            // Re-enters lockHost, which the private overload also takes, and turns any exception
            // from parsing into a logged false result.
            lock (lockHost)
            {
                try
                {
                    return GetModulesInfo(false);
                }
                catch (Exception ex)
                {
                    ssp.LogWrite("GetModulesInfo Exception: " + ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Gets Module Information and determines Replenishment Cassette Mode
        /// </summary>
        /// <returns></returns>
        public bool GetRCMode()
        {
            lock (lockHost)
            {
                try
                {
                    // A failed or non-OK request returns false without touching RC_CurrentMode.
                    if (!SSPCmd.ModuleInformation(sspDev, (byte)NV4000_ModuleAddress.NV4000_MODULE_REPLENISHMENT_CASSETTE))
                    {
                        return false;
                    }
                    if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        return false;
                    }
                    bool maxDispenseValuesZero = false, payOutValuesZero = false, maxReplenishValuesZero = false;
                    // Byte 1 must be 0x03; any other value sets RC_CurrentMode to RC_MODE_INVALID
                    // and returns false.
                    if (sspDev.ResponseData[1] == 0x03)
                    {
                        // A group counts as zero only when all its bytes are 0. Bytes 3 to 6 are
                        // max dispense, 7 and 8 payout, and 10 and 11 max replenish; byte 9 is not
                        // examined.
                        if ((sspDev.ResponseData[0x03] + sspDev.ResponseData[0x04] + sspDev.ResponseData[0x05] + sspDev.ResponseData[0x06]) == 0)
                        {
                            maxDispenseValuesZero = true;
                        }
                        if ((sspDev.ResponseData[0x07] + sspDev.ResponseData[0x08]) == 0)
                        {
                            payOutValuesZero = true;
                        }
                        if ((sspDev.ResponseData[0x0A] + sspDev.ResponseData[0x0B]) == 0)
                        {
                            maxReplenishValuesZero = true;
                        }
                        // All three groups zero means replenish mode; max dispense or payout zero
                        // on their own means invalid; otherwise payout mode. For example, bytes 3
                        // to 8 all zero with byte 10 = 5 gives RC_MODE_INVALID.
                        if (maxDispenseValuesZero && payOutValuesZero && maxReplenishValuesZero)
                        {
                            RC_CurrentMode = ReplenishmentCassetteMode.RC_MODE_REPLENISH;
                        }
                        else if (maxDispenseValuesZero || payOutValuesZero)
                        {
                            RC_CurrentMode = ReplenishmentCassetteMode.RC_MODE_INVALID;
                        }
                        else
                        {
                            RC_CurrentMode = ReplenishmentCassetteMode.RC_MODE_PAYOUT;
                        }
                        return true;
                    }
                    RC_CurrentMode = ReplenishmentCassetteMode.RC_MODE_INVALID;
                    return false;
                }
               catch (Exception ex)
                {
                    // Exceptions while reading the reply are logged and give false, leaving
                    // RC_CurrentMode as it was last set.
                    ssp.LogWrite("GetRCMode Exception: " + ex);
                    return false;
                }
            }
        }
    }
}

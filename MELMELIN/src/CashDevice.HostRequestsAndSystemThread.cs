#pragma warning disable CS1591, IDE1006, IDE0090, IDE0305, CA1852, CA1847, CA2016, CA1806, CA2254, CA1873, CA1859, CA1868, IDE1006, CA1867
using MELMELIN.Commands;
using MELMELIN.Comms;
using System;
using System.Threading;

namespace MELMELIN
{
    public partial class CashDevice
    {
        #region SETTERS- Host can call while device is running
        /// <summary>
        /// Set route of a denomination
        /// Devices require different firmware to set preferred route : 
        /// SR5 & SMART Payout require 10.03 or better
        /// SMART HopperXT & & ST3000 support max firmware (requires 7.08 or better)
        /// </summary>
        /// <param name="valueCountryCode">Denomination</param>
        /// <param name="route">Denomination Route.ROUTE_TO_PAYOUT, Denomination Route.ROUTE_TO_CASHBOX</param>
        public SetDenominationRouteRequestResult SetDenominationRoute(ValueCountryCode valueCountryCode, DenominationRoute route)
        {
            // Each check below overwrites retVal, so when several checks fail only the last
            // failing one is returned. The status string, however, accumulates every reason for
            // the log line.
            var retVal = SetDenominationRouteRequestResult.OK;
            var reqIndex = 0;
            String statusString = "";

            // several hosts use cash box as stacker, some use this as a "hack"
            // to allow cash box notes ( unknown to SSP comms ) to be
            // returned when TITO unsupported
            // added mutex around this block of code
            lock (lockHost)
            {
                if (deviceModel == DeviceModel.NOTE_VALIDATOR) {
                    statusString += "Not supported ";
                    retVal = SetDenominationRouteRequestResult.NOT_SUPPORTED;
                }

                if (this.hostSetDenominationRouteRequest) {
                    statusString += "Set route request already in progress ";
                    retVal = SetDenominationRouteRequestResult.BUSY;
                }

                if (currAssign == null) {
                    statusString += "Null Currency assignment ";
                    retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                    // the next check needs an index in the range [0..currAssign.Length) so needs a return here
                    this.ssp.LogWrite("Host - route " + statusString + " - to " + route.ToString() + " - " + retVal.ToString());
                    return retVal;
                }

                if (valueCountryCode == null) {
                    statusString += "Null ValueCountryCode ";
                    retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                    // the next check needs an index in the range [0..currAssign.Length) so needs a return here
                    this.ssp.LogWrite("Host - route " + statusString + " - to " + route.ToString() + " - " + retVal.ToString());
                    return retVal;
                }
                else {
                    // reqIndex will be negative if the string is not a valid denomination
                    reqIndex = GetIndex(valueCountryCode);

                    // GetIndex returns a negative value for an unrecognised denomination. This
                    // test also rejects an index past the end of currAssign, and the failure is
                    // recorded rather than returned early.
                    if (reqIndex < 0 || reqIndex >= currAssign.Length) {
                        statusString += "Invalid denomination: " + valueCountryCode.ToString() + " ";
                        retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                    }
                }

                try {
                    // A null or out-of-range reqIndex from the checks above reaches this line
                    // unguarded. The resulting exception is caught below and reported as
                    // INVALID_INPUT, so this lookup doubles as the bounds check for that path.
                    if (!currAssign[reqIndex].IsRecyclable) {
                        statusString += "Not supported ";
                        retVal = SetDenominationRouteRequestResult.NOT_SUPPORTED;
                    }
                }
                catch (Exception) 
                {
                    // an invalid index leaves us out of range here
                    // so we just catch an index out of range exception and log input error
                    statusString += "Invalid Input ";
                    retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                }

                // broken out into two statements for clarity
                // second statement deals with SetDenominationRouteRequestResult.OK so we can tell if and why the request failed later
                this.ssp.LogWrite("Host - route " +
                    (retVal == SetDenominationRouteRequestResult.OK ? valueCountryCode.ToString() : statusString) +
                    " - to " + route.ToString() + " - " + retVal.ToString());

                // The request is only queued here. The system thread reads
                // hostSetRouteRequestIndex and hostSetRouteRequestRoute after the event is
                // signalled. Setting the flag also makes any later call return BUSY until the
                // thread clears it.
                if (retVal == SetDenominationRouteRequestResult.OK) {
                    this.hostSetDenominationRouteRequest = true;
                    this.hostSetRouteRequestIndex = reqIndex;
                    this.hostSetRouteRequestRoute = route;
                    this.sendCommandToDevice_Event.Set();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Set route of a denomination
        /// Devices require different firmware to set preferred route : 
        /// SR5 & SMART Payout require 10.03 or better
        /// SMART HopperXT & & ST3000 support max firmware (requires 7.08 or better)
        /// </summary>
        /// <param name="index">Index of denomination</param>
        /// <param name="route">Denomination Route.ROUTE_TO_PAYOUT, Denomination Route.ROUTE_TO_CASHBOX</param>
        public SetDenominationRouteRequestResult SetDenominationRoute(Int32 index, DenominationRoute route)
        {
            SetDenominationRouteRequestResult retVal = SetDenominationRouteRequestResult.OK;

            String statusString = "";

            // several hosts use cash box as stacker, some use this as a "hack"
            // to allow cash box notes ( unknown to SSP comms ) to be
            // returned when TITO unsupported
            // added mutex around this block of code
            lock (this.lockHost)
            {

               if (deviceModel == DeviceModel.NOTE_VALIDATOR)
                {
                    statusString += "Not supported ";
                    retVal = SetDenominationRouteRequestResult.NOT_SUPPORTED;
                }

                if (this.hostSetDenominationRouteRequest)
                {
                    statusString += "Set route request already in progress ";
                    retVal = SetDenominationRouteRequestResult.BUSY;
                }

                // Unlike the ValueCountryCode overload, this overload also refuses the request
                // unless the device is STARTED, DISABLED, IDLE or STARTING.
                if ((this.deviceState != DeviceState.STARTED) &&
                    (this.deviceState != DeviceState.DISABLED) &&
                    (this.deviceState != DeviceState.IDLE) &&
                    (this.deviceState != DeviceState.STARTING))
                {
                    statusString += "Invalid device state ";
                    retVal = SetDenominationRouteRequestResult.INVALID_DEVICE_STATE;
                }

                if (currAssign == null)
                {
                    statusString += "Null Currency assignment ";
                    retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                    // the next check needs an index in the range [0..currAssign.Length) so needs a return here
                    this.ssp.LogWrite("Host - set route request " + statusString + " - to " + route.ToString() + " - " + retVal.ToString());
                    return retVal;
                }

                if (index < 0 || index >= currAssign.Length)
                {
                    statusString += "Invalid denomination index: " + index.ToString() + " ";
                    retVal = SetDenominationRouteRequestResult.INVALID_INPUT;
                }
                else if (!currAssign[index].IsRecyclable)
                {
                    statusString += "Not supported ";
                    retVal = SetDenominationRouteRequestResult.NOT_SUPPORTED;
                }

                // broken out into two statements for clarity
                // second statement deals with SetDenominationRouteRequestResult.OK so we can tell if and why the request failed later
                this.ssp.LogWrite("Host - set route request " +
                    (retVal == SetDenominationRouteRequestResult.OK ? currAssign[index].ToString() : statusString) +
                    " - to " + route.ToString() + " - " + retVal.ToString());

                // The three request fields and the flag are written under lockHost, as in the
                // ValueCountryCode overload, so a second call sees the flag and returns BUSY.
                if (retVal == SetDenominationRouteRequestResult.OK)
                {
                    this.hostSetDenominationRouteRequest = true;
                    this.hostSetRouteRequestIndex = index;
                    this.hostSetRouteRequestRoute = route;
                    this.sendCommandToDevice_Event.Set();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Host requested enable can be sent while device is running
        /// </summary>
        public void EnableAcceptor()
        {
            // while we could use the SMART HOper messages to inhibit payment, the device is
            // better to aid fast enabling/ disabling
            // thus we route the enable request back to  the SetInhibits SSP command as
            // required by the device types
            // we would also note that given the device is a control system there is no real
            // concept of "enabled" because, well it might be, but we would have no idea - as such
            // this is a host request - device might be inhibited for other reasons.
            lock (this.lockHost)
            {
                ssp.LogWrite("Host - Enable");

                // A repeat enable while the device is already enabled or enable is pending does
                // nothing, so the device is not sent a duplicate command. A pending disable is
                // overridden by this request.
                if ((this.enableState != EnableState.ENABLED) && (this.enableState != EnableState.ENABLE_REQUESTED)) {
                    this.enableState = EnableState.ENABLE_REQUESTED;
                    this.sendCommandToDevice_Event.Set();
                }
            }
        }

        /// <summary>
        /// Host requested disable can be sent while device is running
        /// </summary>
        public void DisableAcceptor()
        {
            lock (this.lockHost)
            {
                ssp.LogWrite("Host - Disable");

                // This mirrors EnableAcceptor: a repeat disable does nothing, while a pending
                // enable is replaced by the disable request.
                if ((this.enableState != EnableState.DISABLED) && (this.enableState != EnableState.DISABLE_REQUESTED)) {
                    this.enableState = EnableState.DISABLE_REQUESTED;
                    this.sendCommandToDevice_Event.Set();
                }
            }
        }


        /// <summary>
        /// Expose SSP Custom Commands = send command when required and hope for the best
        /// </summary>
        /// <param name="customCommandData">custom command data</param>
        /// <param name="customCommandDataLength">length of custom command data</param>
        /// <returns></returns>
        public bool SendCustomCommand(byte[] customCommandData, byte customCommandDataLength)
        {
            lock (this.lockHost)
            {
                if(!SSPCmd.SendCustomCommand(sspDev, customCommandData, customCommandDataLength)) {
                    return false;
                }

                // The response code is checked only after the send succeeded. Either a send
                // failure or a non-OK reply yields false, so the caller cannot tell the two apart.
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Send payout command
        /// </summary>
        public bool EnablePayout()
        {
            lock (this.lockHost)
            {
                // when not running on a SR5 or SMART Payout, enable payout command != enable and will disable the device
                switch(deviceModel) {
                    case DeviceModel.SMART_HOPPER_4:
                        if(!SSPCmd.Enable(sspDev)) {
                            return false;
                        }
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                            return false;
                        }
                        break;
                    case DeviceModel.SMART_HOPPER_3: // SMART Hopper XT, NV10usb - all models
                    case DeviceModel.ST3000:
                        // enable device + coin mech (just to be on the safe side)
                        if (!SSPCmd.Enable(sspDev)) {
                            return false;
                        }
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                            return false;
                        }
                        // A failure to enable the coin mech fails the whole call, even though the
                        // device enable above has already been accepted.
                        if (!EnableCoinMechOrFeeder(true)) {
                            return false;
                        }
                        break;
                    default: // Covers all other NV devices, CashCode SC2, Smart Currency System, SR5's and SMART Payouts
                        if(!SSPCmd.EnablePayoutDevice(sspDev)) {
                            return false;
                        }
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                            return false;
                        }
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Enable/ disable coin mech/ feeder (with delay for 3k uncoupling coin feeder protocol)
        /// </summary>
        /// <param name="enabled">parameter</param>
        public bool EnableCoinMechOrFeeder(Boolean enabled = true)
        {
            lock (this.lockHost)
            {
                // this command is only valid for the SH range
                switch (deviceModel) {
                    case DeviceModel.SMART_HOPPER_3: // SMART Hopper XT, NV10usb - all models
                    case DeviceModel.ST3000:
                    case DeviceModel.SMART_COIN_SYSTEM:
                        if (enabled) {
                            if (!SSPCmd.EnableCoinMechOrFeeder(sspDev)) {
                                return false;
                            }
                            if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                                return false;
                            }
                        }
                        else {
                            if (!SSPCmd.DisableCoinMechorFeeder(sspDev)) {
                                return false;
                            }
                            if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                                return false;
                            }
                        }
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Send disable command
        /// </summary>
        public bool DisablePayout()
        {
            lock (this.lockHost)
            {
                if(!SSPCmd.DisablePayoutDevice(sspDev)) {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Halt payout
        /// </summary>
        public bool HaltPayout()
        {
            lock (this.lockHost)
            {
                if (!SSPCmd.HaltPayout(sspDev)) {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Send reset  (device reboots) - we do not send orderly disable command
        /// </summary>
        public bool ResetDevice()
        {
            lock (this.lockHost)
            {
                if (!SSPCmd.ResetDevice(sspDev)) {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replenish float
        /// Note that denominations can be added or removed for many host devices, but this option is only
        /// supported by nv4000s as things stand
        /// </summary>
        /// <param name="numberToReplenish">Number of notes to replenish</param>
        public DispenseTransactionRequestResult Replenish(UInt32 numberToReplenish)
        {
            String statusString = "Host - Replenish ";

            // mutex around this section - prevent mixing up replenish request with 
            // dispense value, however unlikely given this will only be supported on train machines
            // we need to set CashDevice.dispenserStatReplenishing when processing sync command
            lock (this.lockHost)
            {
                // Replenish is accepted only on NV4000. Every other model returns NOT_SUPPORTED
                // without changing any transaction state.
                if (deviceModel != DeviceModel.NV4000)
                {
                    statusString += DispenseTransactionRequestResult.NOT_SUPPORTED.ToString();
                    ssp.LogWrite(statusString);
                    return DispenseTransactionRequestResult.NOT_SUPPORTED;
                }

                ClearDispenserTransactionData();
                // The current levels are snapshotted before the transaction so that the later
                // FLOAT handling can compute per-denomination differences. For example, stored 10
                // before and 7 after gives 3 to cashbox.
                preTransactionLevels = (Denomination[])currAssign.Clone();
                dispenserTransactionData.TransactionType = DispenserTransactionType.REPLENISH;
                // Both the private and the public dispense state are set before the thread is
                // signalled, so the thread never sees a request with a stale state.
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;
                dispenseState = DispenserTransactionState.IN_PROGRESS;
                replenishNumNotes = numberToReplenish;
                this.sendCommandToDevice_Event.Set();
            }

            ssp.LogWrite(statusString + DispenseTransactionRequestResult.OK.ToString());
            return DispenseTransactionRequestResult.OK;
        }

        /// <summary>
        /// Download refill mode
        /// </summary>
        /// <param name="enable">enable or disable</param>
        public void RefillMode(Boolean enable)
        {
            lock (this.lockHost)
            {
                if(enable) {
                    ssp.LogWrite("Host - Refill mode - Enable");
                    // This uses the same request-flag scheme as enable and disable: a repeat
                    // request does nothing, and an opposite pending request is overwritten.
                    if ((this.refillState != EnableState.ENABLED) && (this.refillState != EnableState.ENABLE_REQUESTED)) {
                        this.refillState = EnableState.ENABLE_REQUESTED;
                        this.sendCommandToDevice_Event.Set();
                    }
                }
                else {
                    ssp.LogWrite("Host - Refill mode - Disable");
                    if ((this.refillState != EnableState.DISABLED) && (this.refillState != EnableState.DISABLE_REQUESTED)) {
                        this.refillState = EnableState.DISABLE_REQUESTED;
                        this.sendCommandToDevice_Event.Set();
                    }
                }
            }
        }
        #endregion

        #region THREADED Commands
        /// <summary>
        /// will allow funds to be taken from escrow - device needs to be in PAYOUT mode for this to be valid
        /// </summary>
        /// <returns>True if accept from escrow is valid, false otherwise - note that event will be
        /// generated in any event - result of test is for host reference only!</returns>
        public Boolean AcceptFromEscrow()
        {
            Boolean retVal = false;

            lock (this.lockHost)
            {
                // The flag is set only when a note is held. Otherwise the call is logged and
                // returns false with nothing queued.
                if (this.noteInEscrow) {
                    retVal = true;
                }

                ssp.LogWrite("Host - AcceptFromEscrow - " + retVal.ToString());

                if (retVal) {
                    this.acceptFromEscrow = true;
                    this.sendCommandToDevice_Event.Set();
                }
            }

            return retVal;
        }

        /// <summary>
        /// will return escrow - device needs to be in PAYOUT mode for this to be valid
        /// </summary>
        /// <returns>True if reject from escrow is valid, false otherwise - note that an event
        /// will be generated in any event - result is for user interface display purposes only</returns>
        public Boolean ReturnFromEscrow()
        {
            Boolean retVal = false;

            lock(this.lockHost)
            {
                if(this.noteInEscrow) {
                    retVal = true;
                }

                ssp.LogWrite("Host - ReturnFromEscrow - " + retVal.ToString());

                if (retVal) {
                    this.rejectFromEscrow = true;
                    this.sendCommandToDevice_Event.Set();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Host request Key Synchronisation
        /// </summary>
        /// <returns>true when complete</returns>
        public Boolean KeyExchangelimit32bit()
        {
            Boolean retVal = false;

            lock (this.lockHost)
            {
                // The Sync result is ignored; true is returned only when key negotiation
                // succeeds, which is also when EncryptionStatus becomes true.
                SSPCmd.Sync(sspDev);

                this.sspDev.SetKeyExchangeLimit32bit(true);
                if (this.sspDev.NegotiateKeys())
                {
                    this.sspDev.EncryptionStatus = true;
                    retVal = true;
                }
            }

            return retVal;
        }
        #endregion

        #region System Thread

        /// <summary>
        /// Main System thread
        /// </summary>           
        private void SystemThread()
        {
            SystemSMstate DebugPrevstate = SystemSMstate.SYNC;
            // The thread runs this state machine until terminateSystemThread is set. The error
            // states either block on terminateThreadEvent or loop back to SYNC.
            var state = SystemSMstate.SYNC;

            terminateSystemThread = false;

            // setup sleep pattern on fail
            // Quick dirty way to make threaded synchronisation simpler
            // Main thread signals event that threadTerminate is pending, SystemThread()
            // then sets event thread has shut down and is safe to terminate!
            while (!terminateSystemThread)
            {
                // Only changes of state are logged, so that a state that loops, such as POLL, does
                // not flood the log.
                if (state != DebugPrevstate)
                {
                    this.ssp.LogWrite($"##### [SystemThread] CHANGE OF STATE : {DebugPrevstate} --> {state} #####\r\n");
                    DebugPrevstate = state;
                }

                switch (state)
                {
                    case SystemSMstate.SYNC:
                        {
                            var syncResult = false;
                            lock (this.lockHost)
                            {
                                syncResult = SSPCmd.Sync(this.sspDev);
                                if (syncResult) {
                                    this.sspDev.EncryptionStatus = true;
                                    state = SystemSMstate.SET_INHIBITS;
                                }
                            }

                            // The wait happens outside the lock, so host calls are not blocked
                            // while retrying. It also wakes early if termination is signalled.
                            if (!syncResult) {
                                this.terminateThreadEvent.WaitOne(TimeSpan.FromMilliseconds(100));
                            }
                        }

                        break;

                    case SystemSMstate.SET_INHIBITS:
                        lock (this.lockHost)
                        {
                            if (SSPCmd.SetInhibits(this.sspDev, this.inhibits)) {
                                state = SystemSMstate.HOST_PROTOCOL_VERSION;
                            }
                            else {
                                commandFailedDetailsString = "Set Inhibits failed";
                                state = SystemSMstate.COMMAND_FAILED;
                            }
                        }
                        break;

                    case SystemSMstate.HOST_PROTOCOL_VERSION:
                        lock (this.lockHost)
                        {
                            // Protocol version 7 is requested. A refusal counts as a command
                            // failure, which sends the machine back through SYNC.
                            if (SSPCmd.HostProtocolVersion(this.sspDev, SSP_PROTOCOL_VERSION)) {
                                state = SystemSMstate.GET_INFO;
                            }
                            else {
                                commandFailedDetailsString = "Set Protocol Version Failed";
                                state = SystemSMstate.COMMAND_FAILED;
                            }
                        }

                        break;

                    case SystemSMstate.GET_INFO:

                        lock (this.lockHost)
                        {
                            // unit_info_retrieved is not set in this state, so it must already
                            // have been filled in by the time GET_INFO runs. An UNKNOWN model is
                            // terminal.
                            if (unit_info_retrieved) {
                                if (this.deviceModel == DeviceModel.UNKNOWN) {
                                    state = SystemSMstate.UNSUPPORTED_DEVICE;
                                }
                                else {
                                    // The start-up flags are reset here so that a restart after
                                    // COMMAND_FAILED begins with a clean poll history.
                                    this.deviceState = DeviceState.STARTING;
                                    this.firstPollSent = false;
                                    this.incompletePayoutSeen = false;
                                    this.incompleteFloatSeen = false;
                                    state = SystemSMstate.GOT_INFO;
                                }
                            }
                            else {
                                commandFailedDetailsString = "Could not retrieve all required Device Info";
                                state = SystemSMstate.COMMAND_FAILED;
                            }
                        }

                        break;

                    case SystemSMstate.GOT_INFO:

                        // we use the same logic here for both NV11 and SSPy.y hosts as they are the same protocol wise
                        lock (this.lockHost)
                        {
                            switch (this.deviceModel)
                            {
                                // These models have no payout levels, so they skip the level and
                                // payout-enable states.
                                case DeviceModel.SMART_CURRENCY_SYSTEM:
                                case DeviceModel.NOTE_VALIDATOR:
                                    state = SystemSMstate.POLL;
                                    break;

                                default:
                                    state = SystemSMstate.GET_LEVELS;
                                    break;
                            }
                        }

                        break;

                    case SystemSMstate.GET_LEVELS:

                        lock (this.lockHost)
                        {
                            // here we can be polling while payout is floating, while payout is
                            // dispensing, refilling or in a jam.
                            // Get levels only returns what we have stored in the payout
                            // unit - the fact that we are busy is downgraded to a warning

                            // on entry to This state we were either
                            // a) -- Run process -  before is Enable payout device and polled for operation status
                            // b) jam recovery success/ error
                            // c) dispense/ refill success or error

                            // For b and c - we know we are either
                            // a) we are disabled and have idled or
                            // b) we are busy with some form of state

                            // In the case of c), as soon as we complete get levels
                            // we can process payout operation data, set flags
                            if (GetAllLevels()) {
                                // A finished dispense or jam recovery moves on to operation data
                                // even when fetching the levels failed, so the pending transaction
                                // event is still sent.
                                if (this.dispenserTransactionCompleted || this.jamRecoveryCompleted) {
                                    state = SystemSMstate.CASHBOX_PAYOUT_OPERATION_DATA;
                                }
                                else {
                                    state = SystemSMstate.ENABLE_PAYOUT;
                                }
                            }
                            else {
                                if (this.dispenserTransactionCompleted || this.jamRecoveryCompleted) {
                                    state = SystemSMstate.CASHBOX_PAYOUT_OPERATION_DATA;
                                }
                                else {
                                    // Any response status other than COMMAND_NOT_PROCESSED is
                                    // treated as a comms-level failure and sent to COMMAND_FAILED,
                                    // which re-syncs.
                                    if (this.sspDev.ResponseStatus != SendCommandResult.REPLY_OK) {
                                        // comms state changed so we must have failed others
                                        this.commandFailedDetailsString = "Get Levels failed";
                                        state = SystemSMstate.COMMAND_FAILED;
                                    }
                                    else {
                                        if (this.IsResponseBusy()) {
                                            // note busy response can arrive as a _result_ of Enable by host
                                            if (this.deviceState == DeviceState.STARTING) {
                                                // We expect the device to be ready to start here, however Payouts can go busy on any of the following
                                                // 1) invalid command
                                                // 2) device powered on and sensor fault detected
                                                // 3) device powered on but sensor fault still present on next sspPoll() cycle
                                                // 4) device powered on in jam condition
                                                this.commandFailedDetailsString = "Could not start - Get Levels failed";
                                                state = SystemSMstate.COMMAND_FAILED;
                                            }
                                            else {
                                                state = SystemSMstate.POLL;
                                            }
                                        }
                                        else {
                                            if (this.deviceState == DeviceState.STARTING) {
                                                // We payout not ready to payout - during initial sync
                                                // The most common way we can see this is if the device is failed to complete (HALT or INVALID COMMAND)
                                                // a DISPENSE or a DISPENSE VALUE and so exits to failed(regardless of having dispensed or not)
                                                // While we cant stop the device being failed we wont allow START until and error
                                                // from the command has been cleared
                                                this.otherErrorString = "Could not start - Get Levels failed";
                                                state = SystemSMstate.OTHER_ERROR;
                                            }
                                            else {
                                                // not sure how else to end up here
                                                this.otherErrorString = "Get Levels failed";
                                                state = SystemSMstate.OTHER_ERROR;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        break;

                    case SystemSMstate.CASHBOX_PAYOUT_OPERATION_DATA:

                        lock (this.lockHost)
                        {
                            // We are just about to send enable payout device- we only send on first entry to this state
                            // and allow first poll status response to determine if we are going to power up or
                            // power down the device
                            // thus if the device denominations changed in a cashbox swap, this fact will not be lost
                            // while it might be unnecessary to reset route in all conditions, we need to do so
                            // when a cashbox swap has taken place
                            Boolean operationDataResult = GetCashboxPayoutOperationData();

                            // If doNotSendCashboxPayoutOperationData is set, the fetched result is
                            // ignored and the code takes the fallback branch below.
                            if (!this.doNotSendCashboxPayoutOperationData && operationDataResult) {
                                // We complete dispense transaction here, outside of processSystemStatePoll
                                // to ensure all methods have been called before we transmit the event
                                // payout state still needs to become idle and the device re-enabled
                                if (dispenserTransactionCompleted) {
                                    // When operation data is available, the event carries a
                                    // per-denomination breakdown.
                                    dispenserTransactionData.breakdownByDenominations = true;
                                    SendDispenserTransactionEvent(this.dispenseState);
                                }

                                this.dispenserTransactionCompleted = false;

                                // as GetPayoutOperationData() sends the event we need to set the current state to show the payout is idle
                                dispenseStatePrivate = DispenseStatePrivate.IDLE;
                                this.jamRecoveryCompleted = false;

                                // Only power up payout unit if host has started
                                if (this.started) {
                                    // note this might bend the protocol as its not a poll cycle
                                    // see GOT_INFO above
                                    state = SystemSMstate.POLL;
                                }
                                else {
                                    state = SystemSMstate.ENABLE_PAYOUT;
                                }
                            }
                            else {
                                // as per thread state get levels
                                if (!this.doNotSendCashboxPayoutOperationData && this.sspDev.ResponseStatus != SendCommandResult.REPLY_OK) {
                                    // comms state changed so we must have failed others
                                    this.commandFailedDetailsString = "Get cashbox operation data failed";
                                    state = SystemSMstate.COMMAND_FAILED;
                                }
                                // if we are base and we have not seen 0xf5 then we must have seen a NOT EMPTY message or a LOW PAYOUT message which means we cant
                                // send operation data because the path is not clear
                                else if (this.doNotSendCashboxPayoutOperationData || this.sspDev.ResponseData[0] == SSP.SSP_RESPONSE_PARAMETER_OUT_OF_RANGE)  {

                                    // just to be sure we will reset before we exit so as not to screw anything up
                                    this.doNotSendCashboxPayoutOperationData = false;

                                    // Only power up payout unit if host has started
                                    if (this.started) {
                                        // note this might bend the protocol as its not a poll cycle
                                        // see GOT_INFO above
                                        state = SystemSMstate.POLL;
                                    }
                                    else {

                                        // We complete dispense transaction here, outside of processSystemStatePoll
                                        // to ensure all methods have been called before we transmit the event
                                        // payout state still needs to become idle and the device re-enabled
                                        if (dispenserTransactionCompleted) {
                                            if(this.dispenserTransactionData.TransactionType == DispenserTransactionType.REPLENISH) {
                                                this.dispenserTransactionData.UnknownNotesToCashbox = 0x00;
                                                // The REPLENISH and DISPENSE cases both clear the
                                                // denomination arrays, because without operation
                                                // data the counts are unknown.
                                                Array.Clear(this.dispenserTransactionData.denominationsPaidOut, 0, this.dispenserTransactionData.denominationsPaidOut.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsToCashbox, 0, this.dispenserTransactionData.denominationsToCashbox.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsReplenished, 0, this.dispenserTransactionData.denominationsReplenished.Length);
                                            } 
                                            else if (this.dispenserTransactionData.TransactionType == DispenserTransactionType.PAYOUT)
                                            {
                                                // A dispense reports only the requested value, with
                                                // breakdownByDenominations false.
                                                this.dispenserTransactionData.dispensedValueCountryCodes = new ValueCountryCode[] {this.dispensedValue};
                                                this.dispenserTransactionData.breakdownByDenominations = false;     // true unless we cant get payout operation data

                                                this.dispenserTransactionData.UnknownNotesToCashbox = 0x00;
                                                Array.Clear(this.dispenserTransactionData.denominationsPaidOut, 0, this.dispenserTransactionData.denominationsPaidOut.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsToCashbox, 0, this.dispenserTransactionData.denominationsToCashbox.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsReplenished, 0, this.dispenserTransactionData.denominationsReplenished.Length);
                                            }
                                            else if (this.dispenserTransactionData.TransactionType == DispenserTransactionType.FLOAT)
                                            {
                                                this.dispenserTransactionData.breakdownByDenominations = true;
                                                this.dispenserTransactionData.UnknownNotesToCashbox = 0x00;
                                                Array.Clear(this.dispenserTransactionData.denominationsPaidOut, 0, this.dispenserTransactionData.denominationsPaidOut.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsToCashbox, 0, this.dispenserTransactionData.denominationsToCashbox.Length);
                                                Array.Clear(this.dispenserTransactionData.denominationsReplenished, 0, this.dispenserTransactionData.denominationsReplenished.Length);

                                                // This assumes preTransactionLevels has the same
                                                // length and order as currAssign. Only decreases are
                                                // counted as notes to the cashbox; denominations
                                                // that rose are left at zero.
                                                for (Int32 i = 0; i < currAssign.Length; i++)
                                                {
                                                    if (currAssign[i].Stored < this.preTransactionLevels[i].Stored)
                                                    {
                                                        this.dispenserTransactionData.denominationsToCashbox[i] = this.preTransactionLevels[i].Stored - currAssign[i].Stored;
                                                    }
                                                }
                                            }

                                            SendDispenserTransactionEvent(this.dispenseState);
                                        }

                                        // These flags are cleared after the event is sent, so that
                                        // the next pass through GET_LEVELS heads for ENABLE_PAYOUT
                                        // instead of repeating the event.
                                        this.dispenserTransactionCompleted = false;

                                        // as GetPayoutOperationData() sends the event we need to set the current state to show the payout is idle
                                        dispenseStatePrivate = DispenseStatePrivate.IDLE;
                                        this.jamRecoveryCompleted = false;

                                        state = SystemSMstate.ENABLE_PAYOUT;
                                    }
                                } else {
                                    otherErrorString = "Get cashbox operation data failed";
                                    state = SystemSMstate.OTHER_ERROR;
                                }
                            }
                        }

                        break;

                    case SystemSMstate.ENABLE_PAYOUT:

                        lock (this.lockHost)
                        {
                            if (EnablePayout()) {
                                // gotAllUnitInfo is set only after payout has been enabled
                                // successfully.
                                this.gotAllUnitInfo = true;
                                state = SystemSMstate.POLL;
                            }
                            else {
                                // as per thread state get levels
                                if (this.sspDev.ResponseStatus != SendCommandResult.REPLY_OK)
                                {
                                    // comms state changed so we must have failed others
                                    this.commandFailedDetailsString = "Enable Payout Device failed";
                                    state = SystemSMstate.COMMAND_FAILED;
                                }
                                else
                                {
                                    if (this.IsResponseBusy()) {
                                        // note busy response can arrive as a _result_ of Enable by host
                                        if (this.deviceState == DeviceState.STARTING) {
                                            this.commandFailedDetailsString = "Could not start - Enable Payout Device failed";
                                            state = SystemSMstate.COMMAND_FAILED;
                                        }
                                        else {
                                            state = SystemSMstate.POLL;
                                        }
                                    }
                                    else {
                                        if (this.deviceState == DeviceState.STARTING)
                                        {
                                            this.otherErrorString = "Could not start - Enable Payout Device failed";
                                            state = SystemSMstate.OTHER_ERROR;
                                        }
                                        else {
                                            this.otherErrorString = "Enable Payout Device failed";
                                            state = SystemSMstate.OTHER_ERROR;
                                        }
                                    }
                                }
                            }
                        }

                        break;

                    case SystemSMstate.POLL:
                        
                        // device successfully finish this state only if deviceStarting == device intends to start & emabled
                        state = this.processSystemStatePoll();
                        break;

                    // Failure state comms lost
                    case SystemSMstate.COMMS_LOST:
                        lock (this.lockHost)
                        {
                            if (this.hostSetDenominationRouteRequest)
                            {
                                // A pending route request is completed as failed, so the host is
                                // not left waiting on a request the thread will never send.
                                this.setDenominationRouteResult(false);
                            }
                            this.deviceError = DeviceError.COMMS_LOST;
                            deviceState = DeviceState.ERROR;
                        }

                        this.started = false;
                        this.firstPollSent = false;
                        this.incompletePayoutSeen = false;
                        this.incompleteFloatSeen = false;
                        // COMMS_LOST is terminal: the thread blocks until termination is
                        // signalled, and the loop condition then exits.
                        this.terminateThreadEvent.WaitOne();
                        break;

                    // Failure state unsupported device
                    case SystemSMstate.UNSUPPORTED_DEVICE:
                        lock (this.lockHost)
                        {
                            this.deviceError = DeviceError.UNSUPPORTED_DEVICE;
                            deviceState = DeviceState.ERROR;
                        }

                        this.terminateThreadEvent.WaitOne();
                        break;

                    // Failure state other error
                    case SystemSMstate.OTHER_ERROR:
                        lock (this.lockHost)
                        {
                            if (this.hostSetDenominationRouteRequest)
                            {
                                this.setDenominationRouteResult(false);
                            }

                            this.deviceError = DeviceError.UNKNOWN;
                            deviceState = DeviceState.ERROR;
                        }
                        this.terminateThreadEvent.WaitOne();
                        break;

                    // Failure state command failed
                    case SystemSMstate.COMMAND_FAILED:
                        lock (this.lockHost)
                        {
                            if (this.hostSetDenominationRouteRequest)
                            {
                                this.setDenominationRouteResult(false);
                            }

                            this.deviceError = DeviceError.COMMAND_FAILED;
                            deviceState = DeviceState.ERROR;
                        }

                        this.started = false;
                        this.firstPollSent = false;
                        this.incompletePayoutSeen = false;
                        this.incompleteFloatSeen = false;
                        // COMMAND_FAILED and STARTUP_ERROR are not terminal. After recording the
                        // error, the thread restarts from SYNC, which retries start-up
                        // indefinitely.
                        state = SystemSMstate.SYNC;
                        break;

                    // Failure state startup error
                    case SystemSMstate.STARTUP_ERROR:
                        lock (this.lockHost)
                        {
                            if (this.hostSetDenominationRouteRequest)
                            {
                                this.setDenominationRouteResult(false);
                            }

                            this.deviceError = DeviceError.STARTUP_ERROR;
                            deviceState = DeviceState.ERROR;
                        }

                        this.started = false;
                        this.firstPollSent = false;
                        this.incompletePayoutSeen = false;
                        this.incompleteFloatSeen = false;
                        state = SystemSMstate.SYNC;

                        break;
                }
            }

            // set state to halted so we are in a clearly defined state before 
            // disable command is set
            deviceState = DeviceState.STOPPING;

            // A note regarding Device Disabled state - we have already tested disableDeviceStatus()
            // in the poll loop and possibly resent status in post process step, here we just inhibit any
            // further note acceptance  and remove overhead before we shutdown the acceptor
            SSPCmd.Disable(sspDev);

            // if we are in mid dispense, cancel it
            // see there is a case for this in the jam recovery sequences
            // but as is its not ideal as device is designed to pay only the changed amount
            // halt is to stop runaway stabilisation from the device
            // allow device to halt and issue dispense complete event - stops device in an error condition
            // tested on SMART Hopper & SR5 - halt does not work on SMART Payout at time of testing
            if (dispenseStatePrivate == DispenseStatePrivate.IN_PROGRESS)
            {
                SSPCmd.HaltPayout(sspDev);
            }

            ssp.LogWrite("##### CashDeviceThread TERMINATED #####\r\n");
            // STOPPED is set only after the final commands and before terminatedThreadEvent, so a
            // waiter that wakes sees the final state.
            deviceState = DeviceState.STOPPED;

            // signal thread gracefully terminated
            this.terminatedThreadEvent.Set();
        }
        #endregion
    }
}

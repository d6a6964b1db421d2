/*
 * Runs one cycle of the host-side state machine for a cash device that speaks SSP. Under lockHost
 * it first sends what the host queued: inhibit mask, denomination level, denomination route,
 * refill mode and escrow reject. Then, if a note sits in escrow, it keeps holding it until the
 * host decides. Otherwise it sends a poll with acknowledge, decodes each event in the reply into
 * device state, counters and cash or replenish events, sends follow-up commands and waits out the
 * poll interval. The returned SystemSMstate names the next state, and all shared state lives in
 * fields of the partial class guarded by lockHost.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MELMELIN.Comms;
using MELMELIN.Commands;

namespace MELMELIN
{
    public partial class CashDevice
    {
        /// <summary>
        /// Returns POLL to keep polling and GET_LEVELS after a dispenser transaction ended. It
        /// returns COMMAND_FAILED with commandFailedDetailsString set when a command could not be
        /// completed, STARTUP_ERROR when the unit did not finish starting, and COMMS_LOST when the
        /// poll exchange itself fails. An early return skips the rest of the cycle; the queued
        /// request flags it leaves set are tried again on the next call.
        /// </summary>
        private SystemSMstate processSystemStatePoll()
        {
            // Only two paths change this value: a finished transaction sets GET_LEVELS and a
            // failed poll sets COMMS_LOST. Every other outcome returns its state directly.
            SystemSMstate retState = SystemSMstate.POLL;

            //Lock the SendCommand method as we may send commands
            //outside of the main polling cadence.
            lock (lockHost)
            {

                // This flag means "an inhibit update is pending in this cycle".
                // It is set only when a new inhibit mask has to go out.
                bool inhibitsUpdatePending = false;
                uint inhibitsSnapshot = 0;

                // The mask is copied and the flag cleared before the command goes out, so the
                // value sent is fixed for this cycle. If inhibitsChanged is raised again
                // afterwards, the newer mask goes out on the next cycle.
                if (inhibitsChanged == true)
                {
                    inhibitsChanged = false;
                    inhibitsSnapshot = inhibits;
                    inhibitsUpdatePending = true;
                }

                // The && short-circuits, so SetInhibits is called only when a new mask is pending
                // in this cycle.
                if ((inhibitsUpdatePending == true) && (SSPCmd.SetInhibits(sspDev, inhibitsSnapshot) == false))
                {
                    // Raising the flag again on failure means the same mask is retried the next
                    // time this method runs instead of being dropped.
                    inhibitsChanged = true;
                    commandFailedDetailsString = "Set Inhibits failed";
                    return SystemSMstate.COMMAND_FAILED;
                }

                // The flag is cleared only after the device accepted the level. A failed send
                // returns COMMAND_FAILED with sendDenominationLevel still true, so the level is
                // sent again on a later cycle.
                if (sendDenominationLevel == true)
                {
                    if (SSPCmd.SetDenominationLevel(sspDev, denominationLevel) == false)
                    {
                        commandFailedDetailsString = "Set Denomination Levels failed";
                        return SystemSMstate.COMMAND_FAILED;
                    }

                    // For the NV4000 the locally kept payout denomination record is made to match
                    // the level just sent, by setting its Stored count to denominationLevel.
                    if (deviceModel == DeviceModel.NV4000)
                    {
                        RC_DenominationForPayout.Stored = denominationLevel;
                    }

                    sendDenominationLevel = false;
                    // Requesting a module refresh makes the block near the end of the method
                    // reload module data. That happens on a cycle with no busy event in the poll
                    // reply and no route request pending.
                    setUpdateModules(true);
                }

                // Handles the queued host route request. There are three outcomes. If the exchange
                // itself failed, result false is reported and COMMAND_FAILED returned. If the
                // device answered but refused without being busy, result false is reported and
                // polling continues. If the device was busy, nothing is reported this cycle.
                if (hostSetDenominationRouteRequest == true)
                {
                    bool send_Error_Response_To_Host = false;
                    bool is_Command_Busy = false;
                    bool setDenominationRouteOK = false;

                    // Success needs both a completed exchange and SSP_RESPONSE_OK as the first
                    // reply byte. Either failing leads into this branch, which then tells
                    // transport failures apart from device answers by ResponseStatus.
                    if (SSPCmd.SetDenominationRoute(sspDev, hostSetRouteRequestRoute, hostSetRouteRequestIndex, currAssign) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        if (sspDev.ResponseStatus != Comms.SendCommandResult.REPLY_OK)
                        {
                            send_Error_Response_To_Host = true;
                        }
                        else
                            if (IsResponseBusy() == true)
                        {
                            // A busy answer skips setDenominationRouteResult for this cycle. This
                            // method does not clear hostSetDenominationRouteRequest, so while it
                            // stays set the poll delay at the end is skipped and the module
                            // refresh is held back.
                            is_Command_Busy = true;
                        }
                    }
                    else
                    {
                        // A route to the replenishment cassette is sent to the device but not
                        // stored in the denomination's AcceptRoute. Every other accepted route is
                        // stored at hostSetRouteRequestIndex.
                        if (hostSetRouteRequestRoute != DenominationRoute.REPLENISHMENT_CASSETTE)
                        {
                            currAssign[hostSetRouteRequestIndex].AcceptRoute = hostSetRouteRequestRoute;
                        }
                        setUpdateModules(true);
                        setDenominationRouteOK = true;
                    }

                    // setDenominationRouteResult runs both on success and on a non-busy failure.
                    // For a transport failure it runs before COMMAND_FAILED is returned, so a
                    // result is reported in that case too.
                    if (is_Command_Busy == false)
                    {
                        setDenominationRouteResult(setDenominationRouteOK);

                        if (send_Error_Response_To_Host == true)
                        {
                            commandFailedDetailsString = "Set Denomination Route failed";
                            return SystemSMstate.COMMAND_FAILED;
                        }
                    }
                }

                // Refill mode moves from a requested state to ENABLED or DISABLED only after the
                // device accepted the command. On failure the requested state stays,
                // COMMAND_FAILED is returned and the request is sent again on a later call.
                if (refillState == EnableState.ENABLE_REQUESTED)
                {
                    if (SSPCmd.SetRefillMode(sspDev, true) == true)
                    {
                        // enable Refill Mode
                        refillState = EnableState.ENABLED;
                    }
                    else
                    {
                        commandFailedDetailsString = "Could not Set the Refill Mode";
                        return SystemSMstate.COMMAND_FAILED;
                    }
                }

                // Checked after the enable block, so a request that just succeeded there is now
                // ENABLED and cannot also set off this disable.
                if (refillState == EnableState.DISABLE_REQUESTED)
                {
                    if (SSPCmd.SetRefillMode(sspDev, false) == true)
                    {
                        // disable Refill Mode
                        refillState = EnableState.DISABLED;
                    }
                    else
                    {
                        commandFailedDetailsString = "Could not Un-set the Refill Mode";
                        return SystemSMstate.COMMAND_FAILED;
                    }
                }

                // A reject request with no note in escrow is simply dropped. With a note, Reject
                // is sent. If that fails, the method returns before noteInEscrow is cleared, so
                // both the note and the reject flag stay set for a retry.
                if (rejectFromEscrow == true)
                {
                    if (noteInEscrow == true)
                    {
                        if (SSPCmd.Reject(sspDev) == true)
                        {
                            rejectFromEscrow = false;
                        }
                        else
                        {
                            commandFailedDetailsString = "Could not Reject the note";
                            return SystemSMstate.COMMAND_FAILED;
                        }
                    }
                    else
                    {
                        rejectFromEscrow = false;
                    }

                    // Clearing noteInEscrow sends this cycle past the escrow hold below and into a
                    // normal poll. That poll is where the device reports its rejecting or rejected
                    // events.
                    noteInEscrow = false;
                }

            }

            // While a note is in escrow no poll is sent. The cycle only re-sends Hold until the
            // host sets acceptFromEscrow or a reject request clears noteInEscrow above.
            if (noteInEscrow == true)
            {
                // escrow management
                lock (lockHost)
                {
                    //Check if the host has produced a decision and this has been sent to the unit.
                    if (acceptFromEscrow == false)
                    {
                        // Hold is re-sent each cycle while the host has not decided. A failed
                        // exchange returns COMMAND_FAILED with the note still marked as in escrow.
                        if (SSPCmd.Hold(sspDev) == false)
                        {
                            commandFailedDetailsString = "Hold Note failed";
                            return SystemSMstate.COMMAND_FAILED;
                        }

                        // When the device answered COMMAND_NOT_PROCESSED, the method returns at
                        // once with no wait. Any other answer is followed by a wait of up to
                        // POLL_RATE that ends early if any handle in waitHandlesPollDelay is
                        // signalled. sendCommandToDevice_Event is reset just before the wait.
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                        {
                            sendCommandToDevice_Event.Reset();

                            WaitHandle.WaitAny(waitHandlesPollDelay, POLL_RATE);
                        }

                        return SystemSMstate.POLL;
                    }

                    // After the host accepted, the escrow flag is cleared and the method falls
                    // through to return POLL without polling. The next call polls normally, and
                    // acceptFromEscrow is cleared once that poll succeeds.
                    noteInEscrow = false;
                }
            }
            else // Poll normally.
            {
                // PollWithAck returns the status byte followed by zero or more events. Each event
                // is a one-byte code followed by data of a fixed or counted length.
                // lockHost is taken before the poll and kept until its reply is parsed below, so
                // a host call cannot overwrite the command or the reply in between.
                Monitor.Enter(lockHost);
                // A failed exchange goes to the else branch, which releases this hold on lockHost
                // and reports COMMS_LOST. A successful one is decoded with the lock held
                // throughout.
                if (SSPCmd.PollWithAck(sspDev) == true)
                {
                    // Cleared when a command was sent this cycle (enable, disable or a dispenser
                    // command) or a route request is pending. The next poll then goes out without
                    // the usual delay.
                    bool doWaitForNextPollTimeTimeout = true;
                    bool setDeviceStatusToDisabled = false;
                    // Set by INITIALISING. It stops the general start-up check from marking the
                    // unit started in the same poll.
                    bool enterInitialisingState = false;

                    // These flags record that an error event was in this reply. While one of them
                    // (or coinMechError or purgedSeen) is true, the deviceError set by that event
                    // survives the auto-clear check after the loop.
                    bool notePathJam = false;
                    bool stackerJam = false;
                    bool stackerFull = false;

                    bool eventAck = false;
                    bool setDeviceStatusToIdle = false;
                    // True unless a READ_NOTE event arrives. It lets the enable/disable decision
                    // run for device states other than IDLE and DISABLED.
                    bool checkEnableState = true;
                    bool enableCommand = false;
                    bool disableCommand = false;
                    bool dispensedNoteReceivedInBezelHold = false;
                    bool sendTransactionComplete = false;
                    bool incomingSSPslaveTransaction = false;
                    // Set by events that show the device busy, such as reading, stacking,
                    // rejecting, jams and dispensing. While true it blocks the general start-up
                    // completion, the STARTUP_ERROR check, the module refresh and the clearing of
                    // completion flags for this cycle. The last event in the reply to write it
                    // decides its value.
                    bool sendOnlyDeviceStatusAndReturn = false;
                    bool sendJamRecoveryStart = false;
                    bool errorDuringPayoutSeen = false;
                    bool coinMechError = false;
                    bool purgedSeen = false;

                    byte channel = 0;
                    // numberOfDispensedItems is reused as the entry count of every counted event.
                    // stackerItemDataLoopCounter starts at the event code's index and steps over
                    // the entries.
                    uint numberOfDispensedItems = 0;
                    string countryCode;
                    uint denominationValue = 0;
                    uint stackerItemDataLoopCounter = 0;

                    uint valueDispensed = 0;
                    uint valueRequested = 0;

                    int eventValue = 0;
                    uint reportedValue = 0;
                    int denominationIndex = 0;
                    uint clearedValue = 0;
                    // Holds the status byte of a SMART_CURRENCY_STATUS event and stays 0 when no
                    // such event is in the reply. Both the smart currency start-up check and the
                    // STARTUP_ERROR check read it.
                    int smartCurrencyStatus = 0;

                    // Entering the lock while the Monitor.Enter hold is still owned works because
                    // Monitor locks are re-entrant. After the Exit below, this lock statement owns
                    // the only hold, so any return inside this block releases lockHost fully.
                    lock (lockHost)
                    {
                        // This lock now holds lockHost, so the hold taken before the poll is let go.
                        Monitor.Exit(lockHost);

                        // Clearing the flag after a successful poll means a true value left over
                        // from the last accept cannot let the next escrowed note skip the Hold
                        // loop.
                        acceptFromEscrow = false;

                        // A reply of length 1 is the status byte alone, with no events, so the
                        // device is taken as idle.
                        if (sspDev.ResponseDataLength == 1)
                        {
                            // Poll Response is Just OK..
                            setDeviceStatusToIdle = true;
                            // Set even before start-up has finished. The start-up checks below can
                            // then move it to STARTED or STARTING.
                            deviceState = DeviceState.IDLE;
                        }
                        else
                        {
                            //Poll Response was more than OK..
                            //Loop round Response Data Checking each event received..
                            //Start at the First Poll Response after SSP_RESPONSE_OK..
                            for (uint parameterCounter = 1; parameterCounter < sspDev.ResponseDataLength; parameterCounter++)
                            {
                                switch (sspDev.ResponseData[parameterCounter])
                                {
                                    // These events are consumed with no action and no bytes
                                    // skipped, so the next byte is read as an event code.
                                    case (byte)sspPoll.SSP_POLL_DISPENSE_HOPPER_VALUE:
                                    case (byte)sspPoll.SSP_POLL_DISPENSE_HOPPER_COIN:
                                    case (byte)sspPoll.SSP_POLL_HOPPER_ON:
                                    case (byte)sspPoll.SSP_POLL_HOPPER_OFF:
                                    case (byte)sspPoll.SSP_POLL_COIN_MECH_RETURN_PRESSED:
                                    case (byte)sspPoll.SSP_POLL_PAYOUT_OUT_OF_SERVICE:
                                    case (byte)sspPoll.SSP_POLL_CASH_BOX_PAID:
                                        break;

                                    // Clearing started makes the start-up checks after the loop
                                    // run again before the unit returns to IDLE.
                                    case (byte)sspPoll.SSP_POLL_RESET:
                                        deviceState = DeviceState.RESET;
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        started = false;
                                        break;

                                    // Initialising marks the device busy and, through
                                    // enterInitialisingState, keeps the unit out of the started
                                    // state for this cycle.
                                    case (byte)sspPoll.SSP_POLL_INITIALISING:
                                        enterInitialisingState = true;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        deviceState = DeviceState.INITIALISING;
                                        break;

                                    // Only recorded here. The change of deviceState to DISABLED
                                    // and the re-enable decision are both made after the loop.
                                    case (byte)sspPoll.SSP_POLL_DISABLED:
                                        setDeviceStatusToDisabled = true;
                                        break;

                                    // The data after the code shows whether a note has been
                                    // identified. Clearing checkEnableState holds back enable and
                                    // disable commands unless deviceState is IDLE or DISABLED.
                                    case (byte)sspPoll.SSP_POLL_READ_NOTE:
                                        incomingSSPslaveTransaction = true;
                                        checkEnableState = false;

                                        if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                                        {
                                            // For a SMART_CURRENCY_SYSTEM the data is three
                                            // country characters followed by a 4-byte value. A
                                            // zero first byte is taken as no note identified, and
                                            // only that one byte is skipped.
                                            if (sspDev.ResponseData[parameterCounter + 1] == 0)
                                            {
                                                parameterCounter++;
                                            }
                                            else
                                            {
                                                deviceState = DeviceState.ACCEPTING;
                                                // The note is now in escrow, so the next cycle skips
                                                // polling and sends Hold until the host decides.
                                                noteInEscrow = true;

                                                // Example: with the code at index 1, the country
                                                // comes from bytes 2 to 4 and the value from bytes 5
                                                // to 8. BitConverter uses host byte order, so on a
                                                // little-endian machine 0xF4 0x01 0x00 0x00 reads as
                                                // 500. parameterCounter then moves to 8, and the
                                                // loop continues at 9.
                                                countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 1, 3);
                                                denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 4);
                                                SendCashEvent(MELMELIN.CashEvent.ESCROW, denominationValue, countryCode);

                                                //Skip 7 bytes of note credit
                                                parameterCounter += 7;
                                            }
                                        }
                                        else
                                        {
                                            //If-so previous command did not get valid response so state has not been updated properly..
                                            if (deviceState == DeviceState.IDLE || deviceState == DeviceState.DISABLED ||
                                                deviceState == DeviceState.ACCEPTING)
                                            {
                                                // The state moves to ACCEPTING only from IDLE,
                                                // DISABLED or ACCEPTING, so a READ_NOTE during
                                                // another activity leaves that activity's state in
                                                // place.
                                                deviceState = DeviceState.ACCEPTING;

                                                // The data byte is a 1-based channel, and channel 0
                                                // means not yet identified, so no escrow event is
                                                // sent. Example: channel 3 reports the value and
                                                // country of currAssign[2] and marks the note as in
                                                // escrow.
                                                if (sspDev.ResponseData[parameterCounter + 1] > 0)
                                                {
                                                    int denominationZeroIndex = sspDev.ResponseData[parameterCounter + 1] - 1;
                                                    noteInEscrow = true;
                                                    SendCashEvent(MELMELIN.CashEvent.ESCROW, currAssign[denominationZeroIndex].Value,
                                                                  currAssign[denominationZeroIndex].CountryCode);
                                                }
                                            }

                                            // Other models send a single channel byte, which is
                                            // skipped whether or not the state changed.
                                            parameterCounter++;
                                        }

                                        // A new note resets fraudAttempt. Only a FRAUD_ATTEMPT
                                        // seen after this read makes the following STACKED or
                                        // STORED event report the fraud variant.
                                        fraudAttempt = false;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;

                                        break;

                                    // Records which denomination is on its way, so the following
                                    // STACKED or STORED event can count and report it. The event
                                    // is acknowledged after the loop.
                                    case (byte)sspPoll.SSP_POLL_CREDIT:
                                        if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                                        {
                                            currentDenominationCountry = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 1, 3);
                                            currentDenominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 4);
                                            // GetIndex maps the value and country to an index into
                                            // currAssign. STACKED and STORED treat an index of -1
                                            // as an unknown denomination.
                                            currentDenominationIndexStacking = GetIndex(currentDenominationValue, currentDenominationCountry);

                                            // Skip 7 bytes (1 for channel + 3 for country + 4 for value)
                                            parameterCounter += 7;
                                        }
                                        else
                                        {
                                            // The channel byte is 1-based: channel 4 gives index
                                            // 3, and channel 0 gives -1, which STACKED and STORED
                                            // report as unknown with value 0.
                                            currentDenominationIndexStacking = sspDev.ResponseData[parameterCounter + 1] - 1;

                                            // Skip 1 bytes (channel)
                                            parameterCounter++;
                                        }

                                        eventAck = true;
                                        setDeviceStatusToIdle = false;

                                        break;

                                    // Data is a count byte followed by that many 7-byte entries,
                                    // each a 4-byte value and then three country characters.
                                    // Example: with the code at p and count 2, the first value is
                                    // at p+2 to p+5 and its country at p+6 to p+8. The second
                                    // entry follows at p+9 to p+12 and p+13 to p+15.
                                    case (byte)sspPoll.SSP_POLL_FRAUD_ATTEMPT:
                                        {
                                            currentDenominationIndexStacking = sspDev.ResponseData[parameterCounter + 1] - 1;
                                            fraudAttempt = true;
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (int note = 0; note < numberOfDispensedItems; note++)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    eventValue = BitConverter.ToInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);

                                                    // An entry is reported only when its value is
                                                    // non-negative and differs from the last fraud value
                                                    // reported. A fraud repeated over several polls with
                                                    // the same value therefore raises one event.
                                                    if ((eventValue != fraud_Attempt_Value_CountryCode.Fraud_Attempt_Value)
                                                      && (eventValue >= 0))
                                                    {
                                                        fraud_Attempt_Value_CountryCode.Fraud_Attempt_Value = eventValue;
                                                        denominationValue = Convert.ToUInt32(eventValue);
                                                        SendCashEvent(MELMELIN.CashEvent.FRAUD_ATTEMPT, denominationValue, countryCode);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    // A read past the end of ResponseData throws inside
                                                    // the try, for example when the count exceeds the
                                                    // data present. It is logged, and the loop moves on
                                                    // to the next entry offset.
                                                    ssp.LogWrite($"SSP_POLL_FRAUD_ATTEMPT Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }

                                            // Prevent a response to the last '0x00' data byte of the fraud attempt packet
                                            parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                            // Parsing has ended, because parameterCounter was
                                            // moved to the last byte. The event is acknowledged,
                                            // and deviceState stays FRAUD_ATTEMPT until a later
                                            // event changes it.
                                            eventAck = true;
                                            setDeviceStatusToIdle = false;
                                            deviceState = DeviceState.FRAUD_ATTEMPT;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_NOTE_REJECTING:

                                        // Rejection ends the escrow, so noteInEscrow is cleared
                                        // and the next cycle polls instead of sending Hold.
                                        noteInEscrow = false;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        deviceState = DeviceState.REJECTING;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_REJECTED:

                                        // REJECTED finishes the rejection and lets a started unit
                                        // fall back to IDLE through setDeviceStatusToIdle.
                                        noteInEscrow = false;
                                        deviceState = DeviceState.REJECTED;
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_STACKING:

                                        // Stacking carries no data; it only marks the device busy
                                        // for this cycle.
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_DEVICE_FULL:

                                        ssp.LogWrite("DEVICE FULL");
                                        // DEVICE_FULL sets only deviceState, not deviceError,
                                        // unlike STACKER_FULL below. It also asks for the idle
                                        // status.
                                        deviceState = DeviceState.DEVICE_FULL;
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_STACKED:

                                        // Only report escrow handling at STACKED and RC NOTE STORED event
                                        // already includes criteria for note not fully stacked to the Cash box

                                        if (currentDenominationIndexStacking == -1)
                                        {
                                            // An unknown denomination is counted in
                                            // unknown_stored_in_cashbox and reported with value 0
                                            // and an empty country. That covers a note with no
                                            // CREDIT, or with a CREDIT that named no known
                                            // channel.
                                            unknown_stored_in_cashbox++;

                                            if (fraudAttempt == false)
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STACKED, 0, ""); // unknown denomination
                                            }
                                            else
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STACKED_FRAUD_ATTEMPT, 0, ""); // unknown denomination
                                            }
                                        }
                                        else
                                        {
                                            // The index set by CREDIT selects the denomination
                                            // whose cashbox count goes up and whose value and
                                            // country are reported.
                                            currAssign[currentDenominationIndexStacking].StoredInCashbox++;

                                            if (fraudAttempt == false)
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STACKED,
                                                          currAssign[currentDenominationIndexStacking].Value,
                                                          currAssign[currentDenominationIndexStacking].CountryCode);
                                            }
                                            else
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STACKED_FRAUD_ATTEMPT,
                                                          currAssign[currentDenominationIndexStacking].Value,
                                                          currAssign[currentDenominationIndexStacking].CountryCode);
                                            }
                                        }

                                        // Resetting the index to -1 and the value to 0 ends this
                                        // note's record. A STACKED arriving without a new CREDIT
                                        // is then counted as unknown rather than as the previous
                                        // note.
                                        currentDenominationIndexStacking = -1;
                                        currentDenominationValue = 0;

                                        // Stored counts changed, so a module data refresh is
                                        // requested for after the loop.
                                        setUpdateModules(true);
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_RC_NOTE_STORED:

                                        // As with STACKED, a note whose CREDIT named no known
                                        // denomination is reported with value 0 and an empty
                                        // country.
                                        if (currentDenominationIndexStacking == -1)
                                        {
                                            // Unlike STACKED, no unknown counter is incremented
                                            // here; only the event is sent.
                                            SendCashEvent(fraudAttempt ? MELMELIN.CashEvent.STORED_FRAUD_ATTEMPT : MELMELIN.CashEvent.STORED, 0, ""); // unknown denomination
                                        }
                                        else
                                        {
                                            // Stored counts the note in the recycler for that
                                            // denomination, not in the cashbox.
                                            currAssign[currentDenominationIndexStacking].Stored++;

                                            if (fraudAttempt == false)
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STORED,
                                                              currAssign[currentDenominationIndexStacking].Value,
                                                              currAssign[currentDenominationIndexStacking].CountryCode);
                                            }
                                            else
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.STORED_FRAUD_ATTEMPT,
                                                              currAssign[currentDenominationIndexStacking].Value,
                                                              currAssign[currentDenominationIndexStacking].CountryCode);
                                            }
                                        }

                                        // Only the index is reset here; currentDenominationValue
                                        // is left as it is.
                                        currentDenominationIndexStacking = -1;

                                        setUpdateModules(true);
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    // SAFE_JAM, UNSAFE_JAM and STACKER_FULL each set deviceError,
                                    // ERROR state and a local flag. The flag keeps the auto-clear
                                    // after the loop from removing the error in the same cycle,
                                    // and ERROR state blocks enable and disable commands.
                                    case (byte)sspPoll.SSP_POLL_SAFE_JAM:
                                        deviceError = DeviceError.STACKER_JAM;
                                        deviceState = DeviceState.ERROR;

                                        stackerJam = true;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_UNSAFE_JAM:
                                        deviceError = DeviceError.NOTE_PATH_JAM;
                                        deviceState = DeviceState.ERROR;

                                        notePathJam = true;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_STACKER_FULL:
                                        deviceError = DeviceError.STACKER_FULL;
                                        deviceState = DeviceState.ERROR;

                                        stackerFull = true;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_CASHBOX_REMOVED:

                                        // Removing the cashbox zeroes the cashbox count of each
                                        // denomination and the unknown count. When currAssign is
                                        // null, only the unknown count is reset.
                                        if (currAssign != null)
                                        {
                                            foreach (Denomination denominationVal in currAssign)
                                            {
                                                denominationVal.StoredInCashbox = 0;
                                            }
                                        }

                                        unknown_stored_in_cashbox = 0;
                                        deviceState = DeviceState.CASHBOX_REMOVED;

                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_CASHBOX_REPLACED:

                                        // Replacing the cashbox only zeroes the unknown count;
                                        // per-denomination counts were zeroed at removal.
                                        unknown_stored_in_cashbox = 0;
                                        deviceState = DeviceState.CASHBOX_REPLACED;

                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISH_CASSETTE_FULL:
                                        SendReplenishEvent(MELMELIN.ReplenishEvent.REPLENISH_CASSETTE_FULL, 0);
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISH_CASSETTE_REMOVED:
                                        // replenishCassetteRemoved makes the removal event go out
                                        // once per removal. Repeats are ignored until
                                        // REPLENISH_CASSETTE_REPLACED clears the flag.
                                        if (replenishCassetteRemoved == false)
                                        {
                                            replenishCassetteRemoved = true;
                                            SendReplenishEvent(MELMELIN.ReplenishEvent.REPLENISH_CASSETTE_REMOVED, 0);
                                            setDeviceStatusToIdle = false;
                                            sendOnlyDeviceStatusAndReturn = true;
                                        }
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISH_CASSETTE_REPLACED:
                                        SendReplenishEvent(MELMELIN.ReplenishEvent.REPLENISH_CASSETTE_REPLACED, 0);
                                        setDeviceStatusToIdle = true;
                                        sendOnlyDeviceStatusAndReturn = false;
                                        // Clearing the flag lets the next removal be reported
                                        // again.
                                        replenishCassetteRemoved = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISHING:
                                        deviceState = DeviceState.REPLENISHING;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISHED_ITEM_STORED:

                                        // One data byte: the channel that received the item,
                                        // passed on with the replenish event.
                                        channel = sspDev.ResponseData[parameterCounter + 1];
                                        ssp.LogWrite($"REPLENISH STORED : Channel {channel}");
                                        parameterCounter++;

                                        SendReplenishEvent(MELMELIN.ReplenishEvent.REPLENISH_STORED, channel);

                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISH_STORED_IN_RC_TRAY:
                                        SendReplenishEvent(MELMELIN.ReplenishEvent.REPLENISH_SENT_TO_RC_TRAY, 0);
                                        break;

                                    case (byte)sspPoll.SSP_POLL_REPLENISH_COMPLETE:
                                        ssp.LogWrite("REPLENISHED");
                                        // Replenishment ends the transaction.
                                        // sendTransactionComplete makes this cycle return
                                        // GET_LEVELS and marks the dispenser transaction as
                                        // completed after the loop.
                                        dispenseState = DispenserTransactionState.COMPLETED;

                                        setDeviceStatusToIdle = true;
                                        sendTransactionComplete = true;

                                        setUpdateModules(true);

                                        sendOnlyDeviceStatusAndReturn = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_DISPENSING:
                                        {
                                            // A new dispense clears the bezel-hold flag. It is set
                                            // again only when a NOTE_HELD_IN_BEZEL event arrives.
                                            noteInBezelHold = false;

                                            // Data is a count byte followed by 7-byte entries
                                            // (4-byte value, three country characters). Only the
                                            // first entry is read, at p+2 and p+6.
                                            uint dispensingValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 2);
                                            string dispensingCountryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 6, 3);

                                            // The event is raised only when the amount or country
                                            // changes from the last one stored. A change also
                                            // re-arms the bezel-hold report by clearing
                                            // note_bezel_already_displayed.
                                            if ((dispensingValue != dispensedValue.Value) || (dispensingCountryCode != dispensedValue.CountryCode))
                                            {
                                                dispensedValue.Value = dispensingValue;
                                                dispensedValue.CountryCode = dispensingCountryCode;
                                                SendCashEvent(MELMELIN.CashEvent.DISPENSING, dispensedValue.Value, dispensedValue.CountryCode);
                                                note_bezel_already_displayed = false;
                                            }
                                            else
                                            {
                                                note_bezel_already_displayed = true;
                                            }

                                            // Skips count * 7 + 1 bytes: the count byte and its
                                            // entries. Example: count 1 at p+1 moves
                                            // parameterCounter from p to p+8, so the next code is
                                            // read at p+9.
                                            parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 1u;

                                            setDeviceStatusToIdle = false;
                                            sendOnlyDeviceStatusAndReturn = true;
                                            deviceState = DeviceState.DISPENSING;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_NOTE_HELD_IN_BEZEL:
                                        {
                                            deviceState = DeviceState.NOTE_HELD_IN_BEZEL;

                                            // dispensedNoteReceivedInBezelHold tells the check
                                            // after the loop that the hold is still reported, so
                                            // noteInBezelHold is kept.
                                            dispensedNoteReceivedInBezelHold = true;
                                            noteInBezelHold = true;

                                            // For a Smart Payout - report all available information and let the Host decide...
                                            dispensedNoteValue.Value = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 1);
                                            // This event has no count byte. The value comes from
                                            // p+1 to p+4 and the country from p+5 to p+7, and the
                                            // seven data bytes are skipped below.
                                            dispensedNoteValue.CountryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 5, 3);

                                            // The first hold seen is always reported; this method
                                            // does not reset
                                            // note_bezel_already_displayed_first_time. After that,
                                            // a hold is reported only when
                                            // note_bezel_already_displayed is false, which
                                            // DISPENSING sets on a new amount and DISPENSED sets
                                            // at the end of a payout. Repeated polls for the same
                                            // held note raise one event.
                                            if (note_bezel_already_displayed_first_time == false)
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.NOTE_IN_BEZEL_HOLD, dispensedNoteValue.Value, dispensedNoteValue.CountryCode);
                                                note_bezel_already_displayed = true;
                                                note_bezel_already_displayed_first_time = true;
                                            }
                                            else if (note_bezel_already_displayed == false)
                                            {
                                                SendCashEvent(MELMELIN.CashEvent.NOTE_IN_BEZEL_HOLD, dispensedNoteValue.Value, dispensedNoteValue.CountryCode);
                                                note_bezel_already_displayed = true;
                                            }

                                            parameterCounter += 7; // Skip 7 bytes of data !!!!

                                            sendOnlyDeviceStatusAndReturn = true;

                                            break;
                                        }

                                    // SMART_EMPTIED, EMPTIED and FLOATED end a transaction, and
                                    // their count byte and 7-byte entries are skipped as a block.
                                    // They are acknowledged unless emptyCommand is set; in that
                                    // case emptyCommand is cleared and no EventAck is sent.
                                    case (byte)sspPoll.SSP_POLL_SMART_EMPTIED:
                                    case (byte)sspPoll.SSP_POLL_EMPTIED:
                                    case (byte)sspPoll.SSP_POLL_FLOATED:
                                        {
                                            dispenseState = DispenserTransactionState.COMPLETED;
                                            eventAck = true;

                                            if (emptyCommand == true)
                                            {
                                                eventAck = false;
                                                emptyCommand = false;
                                            }

                                            sendTransactionComplete = true;
                                            setUpdateModules(true);

                                            parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 1u;

                                            sendOnlyDeviceStatusAndReturn = false;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_DISPENSED:

                                        // Reads the first entry's value at p+2 and country at p+6
                                        // and raises DISPENSED. It then ends the transaction and
                                        // re-arms the bezel-hold report for the next payout.
                                        dispensedNoteValue.Value = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 2);
                                        dispensedNoteValue.CountryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 6, 3);
                                        SendCashEvent(MELMELIN.CashEvent.DISPENSED, dispensedNoteValue.Value, dispensedNoteValue.CountryCode);

                                        dispenseState = DispenserTransactionState.COMPLETED;
                                        eventAck = true;
                                        sendTransactionComplete = true;
                                        setUpdateModules(true);

                                        parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 1u;

                                        sendOnlyDeviceStatusAndReturn = false;
                                        note_bezel_already_displayed = false;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_FLOATING:

                                        // FLOATING and SMART_EMPTYING carry counted 7-byte entries
                                        // that are skipped unread. EMPTYING below carries none.
                                        parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 1u;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        setDeviceStatusToIdle = false;
                                        deviceState = DeviceState.FLOATING;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_SMART_EMPTYING:

                                        parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 1u;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        setDeviceStatusToIdle = false;
                                        deviceState = DeviceState.EMPTYING;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_EMPTYING:

                                        sendOnlyDeviceStatusAndReturn = true;
                                        setDeviceStatusToIdle = false;
                                        deviceState = DeviceState.EMPTYING;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_ERROR_DURING_PAYOUT:
                                        {
                                            // Data is a count byte, that many 7-byte entries, then
                                            // one error-code byte. Example: count 1 at p+1 puts
                                            // the entry at p+2 to p+8 and the error code at p +
                                            // 1*7 + 2 = p+9. The skip below moves parameterCounter
                                            // to p+9, so the next code is read at p+10.
                                            uint errorCodeOffset = sspDev.ResponseData[parameterCounter + 1] * 7u + 2u;
                                            byte errorCode = sspDev.ResponseData[parameterCounter + errorCodeOffset];

                                            bld = new StringBuilder();
                                            bld.Append($"(Error code {errorCode}) - ");

                                            switch (errorCode)
                                            {
                                                case 0x00:
                                                    bld.Append("Note not correctly detected as it is routed (reverse validation fail)");
                                                    break;
                                                case 0x01:
                                                    bld.Append("Note jammed in transport");
                                                    break;
                                                case 0x02:
                                                    bld.Append("Cashbox error e.g. stacker full. removed, jammed");
                                                    break;
                                                case 0x03:
                                                    bld.Append("Payout stalled e.g. unable to seek note in payout");
                                                    break;
                                                case 0x04:
                                                    bld.Append("Payout cancelled due to poll timeout");
                                                    break;
                                                default:
                                                    bld.Append(" N/A");
                                                    break;
                                            }

                                            // The text is kept in
                                            // error_during_payout_details_string and written to
                                            // the log after the per-entry events.
                                            error_during_payout_details_string = bld.ToString();

                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            // Each entry raises ERROR_DURING_PAYOUT with its value
                                            // and country. A read past the end of the data is
                                            // logged and skipped.
                                            for (int counter = 0; counter < numberOfDispensedItems; counter++)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);
                                                    SendCashEvent(MELMELIN.CashEvent.ERROR_DURING_PAYOUT, denominationValue, countryCode);
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"SSP_POLL_ERROR_DURING_PAYOUT Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }

                                            ssp.LogWrite("Error details: " + error_during_payout_details_string);

                                            parameterCounter += sspDev.ResponseData[parameterCounter + 1] * 7u + 2u;

                                            eventAck = true;
                                            errorDuringPayoutSeen = true;
                                            // errorDuringPayout is a field and outlasts this poll.
                                            // After the loop it is cleared only on a later poll
                                            // that has neither this event nor JAM_RECOVERY. While
                                            // set, it keeps deviceError from being auto-cleared
                                            // and stops JAM_RECOVERY from changing the state.
                                            errorDuringPayout = true;
                                            sendTransactionComplete = true;
                                            sendOnlyDeviceStatusAndReturn = true;
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.ERROR_DURING_PAYOUT;
                                            dispenseState = DispenserTransactionState.ERROR;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_JAMMED:
                                        {
                                            // JAMMED repeats while the jam lasts. An entry raises
                                            // an event only when its value or country differs from
                                            // the last jammed note, kept in jammedCurrency and
                                            // jammedValue.
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (uint counter = 0; counter < numberOfDispensedItems; ++counter)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);

                                                    if ((jammedCurrency != countryCode) || (jammedValue != denominationValue))
                                                    {
                                                        jammedCurrency = countryCode;
                                                        jammedValue = denominationValue;
                                                        SendCashEvent(MELMELIN.CashEvent.JAMMED, denominationValue, countryCode);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"SSP_POLL_JAMMED Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }

                                            // After the loop, stackerItemDataLoopCounter is p +
                                            // 7n, and adding 1 puts parameterCounter on the last
                                            // entry byte. Example: n = 1 gives p+8, and the loop
                                            // resumes at p+9. With n = 0 it lands on the count
                                            // byte p+1, and the loop resumes at p+2.
                                            parameterCounter = stackerItemDataLoopCounter + 1;
                                            setDeviceStatusToIdle = false;
                                            sendOnlyDeviceStatusAndReturn = true;

                                            deviceState = DeviceState.JAMMED;

                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_JAM_RECOVERY:
                                        sendJamRecoveryStart = true;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_HALTED:
                                        {
                                            // HALTED fails the transaction with reason HALTED and
                                            // reports each entry. It returns the private dispense
                                            // state to IDLE and ends the transaction, so this
                                            // cycle returns GET_LEVELS.
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.HALTED;
                                            dispenseState = DispenserTransactionState.ERROR;
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (uint counter = 0; counter < numberOfDispensedItems; ++counter)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);
                                                    SendCashEvent(MELMELIN.CashEvent.HALTED, denominationValue, countryCode);
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"SSP_POLL_HALTED Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }

                                            dispenseStatePrivate = DispenseStatePrivate.IDLE;

                                            parameterCounter = stackerItemDataLoopCounter + 1;
                                            sendTransactionComplete = true;
                                            sendOnlyDeviceStatusAndReturn = false;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_NOTE_TRANSFERED_TO_STACKER:

                                        if (sspDev.ResponseData[parameterCounter + 5] == 0 &&
                                            sspDev.ResponseData[parameterCounter + 6] == 0 &&
                                            sspDev.ResponseData[parameterCounter + 7] == 0)
                                        {
                                            // Set it to empty to make FindStoredInCashboxInnerLoop() to find the empty text CountryCode on the standard models
                                            countryCode = "";
                                        }
                                        else
                                        {
                                            countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 5, 3);
                                        }

                                        // The value is in bytes p+1 to p+4 and the country in p+5
                                        // to p+7. GetCurrentDenominationIndexStacking maps them to
                                        // currAssign, and a result of -1 is counted as unknown.
                                        reportedValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 1);

                                        denominationIndex = GetCurrentDenominationIndexStacking(countryCode, reportedValue);

                                        if (denominationIndex == -1)
                                        {
                                            unknown_stored_in_cashbox++;
                                        }
                                        else
                                        {
                                            currAssign[denominationIndex].StoredInCashbox++;
                                        }

                                        // The event carries the raw value and country from the
                                        // reply, even when the denomination is unknown.
                                        SendCashEvent(MELMELIN.CashEvent.MOVED_TO_CASHBOX, reportedValue, countryCode);

                                        // Skip 7 bytes of data
                                        parameterCounter += 7;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_CLEARED_FROM_FRONT:
                                    case (byte)sspPoll.SSP_POLL_NOTE_CLEARED_INTO_CASHBOX:
                                        {
                                            // For SMART_CURRENCY_SYSTEM the data is country first
                                            // (p+1 to p+3), then value (p+4 to p+7), the reverse
                                            // of NOTE_TRANSFERED_TO_STACKER. Other models send a
                                            // 1-based channel byte, and channel 0 leaves value 0
                                            // and an empty country. Both branches tell the two
                                            // merged cases apart by re-reading the code at
                                            // ResponseData[parameterCounter] before moving the
                                            // counter.
                                            countryCode = "";
                                            clearedValue = 0;

                                            if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                                            {
                                                countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 1, 3);
                                                clearedValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 4);

                                                if (sspDev.ResponseData[parameterCounter] == (byte)sspPoll.SSP_POLL_NOTE_CLEARED_FROM_FRONT)
                                                {
                                                    SendCashEvent(MELMELIN.CashEvent.NOTE_CLEARED_FROM_FRONT, clearedValue, countryCode);
                                                }
                                                else
                                                {
                                                    // Only a note cleared into the cashbox changes a
                                                    // count; a note cleared from the front only raises
                                                    // its event.
                                                    denominationIndex = GetIndex(clearedValue, countryCode);

                                                    if (denominationIndex == -1)
                                                    {
                                                        unknown_stored_in_cashbox++;
                                                    }
                                                    else
                                                    {
                                                        currAssign[denominationIndex].StoredInCashbox++;
                                                    }

                                                    SendCashEvent(MELMELIN.CashEvent.NOTE_CLEARED_TO_CASHBOX, clearedValue, countryCode);
                                                }

                                                // Skip 7 bytes of data
                                                parameterCounter += 7;
                                            }
                                            else
                                            {
                                                denominationIndex = sspDev.ResponseData[parameterCounter + 1];

                                                if (denominationIndex != 0)
                                                {
                                                    // Channel n maps to currAssign[n - 1]; for example,
                                                    // channel 2 reads currAssign[1].
                                                    countryCode = currAssign[denominationIndex - 1].ValueCountryCode.CountryCode;
                                                    clearedValue = currAssign[denominationIndex - 1].ValueCountryCode.Value;
                                                }

                                                if (sspDev.ResponseData[parameterCounter] == (byte)sspPoll.SSP_POLL_NOTE_CLEARED_FROM_FRONT)
                                                {
                                                    SendCashEvent(MELMELIN.CashEvent.NOTE_CLEARED_FROM_FRONT, clearedValue, countryCode);
                                                }
                                                else
                                                {
                                                    // The value and country taken from the channel are
                                                    // looked up again to find the index whose cashbox
                                                    // count goes up. With channel 0 they are 0 and
                                                    // empty.
                                                    denominationIndex = GetCurrentDenominationIndexStacking(countryCode, clearedValue);

                                                    if (denominationIndex == -1)
                                                    {
                                                        unknown_stored_in_cashbox++;
                                                    }
                                                    else
                                                    {
                                                        currAssign[denominationIndex].StoredInCashbox++;
                                                    }

                                                    SendCashEvent(MELMELIN.CashEvent.NOTE_CLEARED_TO_CASHBOX, clearedValue, countryCode);
                                                }

                                                // Skip 1 byte of data
                                                parameterCounter++;
                                            }

                                            eventAck = true;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_NOTE_PAID_INTO_STORE_AT_POWER_UP:
                                    case (byte)sspPoll.SSP_POLL_NOTE_DISPENSED_AT_POWER_UP:
                                        {
                                            // Skip 7 bytes of data
                                            parameterCounter += 7;
                                            // These power-up events are acknowledged and their 7
                                            // data bytes skipped, with no cash event and no count
                                            // change.
                                            eventAck = true;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_NOTE_PAID_INTO_STACKER_AT_POWER_UP:

                                        // Parsed and counted the same way as
                                        // NOTE_TRANSFERED_TO_STACKER, with the event also
                                        // acknowledged.
                                        if (sspDev.ResponseData[parameterCounter + 5] == 0 &&
                                            sspDev.ResponseData[parameterCounter + 6] == 0 &&
                                            sspDev.ResponseData[parameterCounter + 7] == 0)
                                        {
                                            countryCode = "";
                                        }
                                        else
                                        {
                                            countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 5, 3);
                                        }

                                        reportedValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 1);

                                        denominationIndex = GetCurrentDenominationIndexStacking(countryCode, reportedValue);

                                        if (denominationIndex == -1)
                                        {
                                            unknown_stored_in_cashbox++;
                                        }
                                        else
                                        {
                                            currAssign[denominationIndex].StoredInCashbox++;
                                        }

                                        SendCashEvent(MELMELIN.CashEvent.MOVED_TO_CASHBOX, reportedValue, countryCode);

                                        // Skip 7 bytes of data
                                        parameterCounter += 7;
                                        eventAck = true;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_INCOMPLETE_PAYOUT:

                                        // incompletePayoutSeen is a field read by the start-up
                                        // cleanup of an in-progress PAYOUT. There it stops the
                                        // requested amount from being copied over the dispensed
                                        // one.
                                        incompletePayoutSeen = true;
                                        numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                        stackerItemDataLoopCounter = parameterCounter;

                                        // Cleared before the loop, so a failure on the first entry
                                        // logs zeros rather than values left from an earlier
                                        // event.
                                        valueDispensed = 0;
                                        valueRequested = 0;

                                        for (uint counter = 0; counter < numberOfDispensedItems; counter++)
                                        {
                                            try
                                            {
                                                // Entries here are 11 bytes: 4-byte amount
                                                // dispensed, 4-byte amount requested, then three
                                                // country characters. Example: with the code at p,
                                                // the first entry has dispensed at p+2 to p+5,
                                                // requested at p+6 to p+9 and country at p+10 to
                                                // p+12. The second entry starts 11 bytes later.
                                                countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 10, 3);
                                                valueDispensed = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);
                                                valueRequested = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6);

                                                SendCashEvent(MELMELIN.CashEvent.INCOMPLETE_PAYOUT, valueDispensed, valueRequested, countryCode);
                                            }
                                            catch (Exception e)
                                            {
                                                ssp.LogWrite($"SSP_POLL_INCOMPLETE_PAYOUT Error: valueDispensed:{valueDispensed}; valueRequested: {valueRequested};   Exception: {e}");
                                            }

                                            stackerItemDataLoopCounter += 11;
                                        }

                                        // Levels are re-read because the amount paid differs from
                                        // the request. The private dispense state then returns to
                                        // IDLE and parsing ends.
                                        GetAllLevels();

                                        dispenseStatePrivate = DispenseStatePrivate.IDLE;

                                        // Prevent a response to the last '0x00' data byte of the incomplete payout packet
                                        parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                        eventAck = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_INCOMPLETE_FLOAT:

                                        // Same layout and handling as INCOMPLETE_PAYOUT.
                                        // incompleteFloatSeen makes an in-progress FLOAT end as an
                                        // error in the start-up cleanup.
                                        incompleteFloatSeen = true;
                                        numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                        stackerItemDataLoopCounter = parameterCounter;

                                        valueDispensed = 0;
                                        valueRequested = 0;

                                        for (uint counter = 0; counter < numberOfDispensedItems; counter++)
                                        {
                                            try
                                            {
                                                countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 10, 3);
                                                valueDispensed = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);
                                                valueRequested = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6);

                                                SendCashEvent(MELMELIN.CashEvent.INCOMPLETE_FLOAT, valueDispensed, valueRequested, countryCode);
                                            }
                                            catch (Exception e)
                                            {
                                                ssp.LogWrite($"SSP_POLL_INCOMPLETE_FLOAT Error: valueDispensed:{valueDispensed}; valueRequested: {valueRequested};   Exception: {e}");
                                            }

                                            stackerItemDataLoopCounter += 11;
                                        }

                                        GetAllLevels();

                                        dispenseStatePrivate = DispenseStatePrivate.IDLE;

                                        // Prevent a response to the last '0x00' data byte of the incomplete float packet
                                        parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                        eventAck = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_TIME_OUT:
                                        {
                                            // TIME_OUT lists the affected 7-byte entries, re-reads
                                            // levels and ends parsing. It finishes the transaction
                                            // as an error with reason TIME_OUT, so the cycle
                                            // returns GET_LEVELS.
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (uint counter = 0; counter < numberOfDispensedItems; ++counter)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);

                                                    SendCashEvent(MELMELIN.CashEvent.TIME_OUT, denominationValue, countryCode);
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"SSP_POLL_TIME_OUT Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }

                                            GetAllLevels();

                                            parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                            eventAck = true;
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.TIME_OUT;
                                            dispenseState = DispenserTransactionState.ERROR;

                                            setDeviceStatusToIdle = true;
                                            sendTransactionComplete = true;
                                            sendOnlyDeviceStatusAndReturn = false;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_VALUE_ADDED:
                                        {
                                            // VALUE_ADDED reports each added value and country,
                                            // re-reads levels and ends parsing. It does not set
                                            // sendTransactionComplete.
                                            deviceState = DeviceState.ACCEPTING;
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (uint counter = 0; counter < numberOfDispensedItems; ++counter)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);

                                                    SendCashEvent(MELMELIN.CashEvent.VALUE_ADDED, denominationValue, countryCode);
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"SSP_POLL_VALUE_ADDED Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }
                                                stackerItemDataLoopCounter += 7;
                                            }

                                            GetAllLevels();
                                            parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;
                                            eventAck = true;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_COIN_CREDIT: // NV16
                                        {
                                            deviceState = DeviceState.ACCEPTING;
                                            // A single coin: the value is at p+1 to p+4 and the
                                            // country at p+5 to p+7. Levels are re-read and
                                            // parsing ends, so later events in the reply are not
                                            // decoded.
                                            countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)parameterCounter + 5, 3);
                                            denominationValue = BitConverter.ToUInt32(sspDev.ResponseData, (int)parameterCounter + 1);

                                            SendCashEvent(MELMELIN.CashEvent.COIN_CREDIT, denominationValue, countryCode);

                                            GetAllLevels();

                                            parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;
                                            break;
                                        }

                                    case (byte)sspPoll.SSP_POLL_COIN_MECH_ERROR:
                                        // Handled like the jam events: a COIN_MECH_ERROR error,
                                        // ERROR state, and a local flag that keeps the error
                                        // through this cycle's auto-clear.
                                        deviceError = DeviceError.COIN_MECH_ERROR;
                                        deviceState = DeviceState.ERROR;
                                        coinMechError = true;
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_CALIBRATION_FAIL:

                                        // A reply of exactly 3 bytes is read as status, code and
                                        // one data byte; any other length as a count byte and
                                        // 7-byte entries. In both forms an event goes out only for
                                        // a non-negative value that differs from the last one
                                        // reported. The single-byte form sends an empty country.
                                        if (sspDev.ResponseDataLength == 3)
                                        {
                                            // SMART Hopper NV200
                                            eventValue = sspDev.ResponseData[parameterCounter + 1];
                                            if ((eventValue != calibration_Failed_Value_CountryCode.Calibration_Failed_Value)
                                              && (eventValue >= 0))
                                            {
                                                calibration_Failed_Value_CountryCode.Calibration_Failed_Value = eventValue;
                                                denominationValue = Convert.ToUInt32(eventValue);
                                                SendCashEvent(MELMELIN.CashEvent.CALIBRATION_FAILED, denominationValue, "");
                                            }
                                        }
                                        else
                                        {
                                            // SMART Currency
                                            numberOfDispensedItems = sspDev.ResponseData[parameterCounter + 1];
                                            stackerItemDataLoopCounter = parameterCounter;

                                            for (uint counter = 0; counter < numberOfDispensedItems; ++counter)
                                            {
                                                try
                                                {
                                                    countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 6, 3);
                                                    eventValue = BitConverter.ToInt32(sspDev.ResponseData, (int)stackerItemDataLoopCounter + 2);

                                                    if ((eventValue != calibration_Failed_Value_CountryCode.Calibration_Failed_Value)
                                                      && (eventValue >= 0))
                                                    {
                                                        calibration_Failed_Value_CountryCode.Calibration_Failed_Value = eventValue;
                                                        denominationValue = Convert.ToUInt32(eventValue);
                                                        SendCashEvent(MELMELIN.CashEvent.CALIBRATION_FAILED, denominationValue, countryCode);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    ssp.LogWrite($"CALIBRATION_FAILED Error: value:{denominationValue}; index: {currentDenominationIndexStacking};   Exception: {e}");
                                                }

                                                stackerItemDataLoopCounter += 7;
                                            }
                                        }

                                        // Both forms end parsing, acknowledge the event and leave
                                        // the device in CALIBRATION_FAILED.
                                        parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                        eventAck = true;
                                        deviceState = DeviceState.CALIBRATION_FAILED;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_PURGING:

                                        // PURGING only marks the device busy.
                                        deviceState = DeviceState.PURGING;

                                        sendOnlyDeviceStatusAndReturn = true;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_PURGED:

                                        // PURGED sends the unit back through the start-up checks
                                        // by clearing started. purgedSeen keeps any device error
                                        // from being auto-cleared this cycle.
                                        deviceState = DeviceState.PURGED;

                                        purgedSeen = true;
                                        setDeviceStatusToIdle = true;
                                        started = false;
                                        sendOnlyDeviceStatusAndReturn = false;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_PAY_IN_ACTIVE:

                                        // These events carry no data and only set deviceState.
                                        // They raise no cash event and change no busy flag.
                                        deviceState = DeviceState.PAY_IN_ACTIVE;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_COIN_MECH_ENABLED:

                                        deviceState = DeviceState.COIN_MECH_ENABLED;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_COIN_MECH_DISABLED:

                                        deviceState = DeviceState.COIN_MECH_DISABLED;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_CHANNEL_DISABLE:
                                        deviceState = DeviceState.CHANNEL_DISABLE;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_MAINTENANCE_REQUIRED:
                                        {
                                            // The code byte is read only when the reply is longer
                                            // than two bytes, and then one byte is skipped. Codes
                                            // outside 1 to 9, and a reply with no code byte, leave
                                            // the details string empty.
                                            maintenanceRequiredDetailsString = "";

                                            int maintenanceCode = -1;

                                            try
                                            {
                                                if (sspDev.ResponseDataLength > 2)
                                                {
                                                    maintenanceCode = sspDev.ResponseData[parameterCounter + 1];

                                                    switch (maintenanceCode)
                                                    {
                                                        case 0x01:

                                                            maintenanceRequiredDetailsString = "No coins seen after number of payins (payin triggered several times but no coins seen).";

                                                            break;

                                                        case 0x02:

                                                            maintenanceRequiredDetailsString = "Too many jams during payin (feeder jams several times during payin suggesting foreign object in feeder).";

                                                            break;

                                                        case 0x03:

                                                            maintenanceRequiredDetailsString = "No coins seen - timeout during a payin (payin has continued to long without seeing any coins so times out).";

                                                            break;

                                                        case 0x04:

                                                            maintenanceRequiredDetailsString = "Slow coins seen on track (suggesting payin coin track needs cleaning).";

                                                            break;

                                                        case 0x05:

                                                            maintenanceRequiredDetailsString = "Hopper acceptance low.";

                                                            break;

                                                        case 0x06:

                                                            maintenanceRequiredDetailsString = "Feeder acceptance low.";

                                                            break;

                                                        case 0x07:

                                                            maintenanceRequiredDetailsString = "Feeder track blocked (debris on feeder coin track).";

                                                            break;

                                                        case 0x08:

                                                            maintenanceRequiredDetailsString = "Feeder out of service.";

                                                            break;

                                                        case 0x09:

                                                            maintenanceRequiredDetailsString = "Hopper out of service.";

                                                            break;
                                                    }

                                                    parameterCounter++;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                ssp.LogWrite($"SSP_POLL_MAINTENANCE_REQUIRED Error: ({maintenanceCode} Exception: {e}");
                                            }

                                            deviceState = DeviceState.MAINTENANCE_REQUIRED;

                                            break;
                                        }

                                    case (byte)sspPoll.SSP_LIFTER_EVENT:

                                        // Three data bytes follow: a type code, an address code
                                        // and an event code. Each is turned into text in
                                        // lifterEventString, and unknown codes print N/A.
                                        lifterEventString = "";

                                        bld = new StringBuilder();
                                        bld.Append("lifter Event Data:\r\n");

                                        bld.Append("Type: ");

                                        switch (sspDev.ResponseData[parameterCounter + 1])
                                        {
                                            case 0x10:
                                                bld.Append(" Lifter");
                                                break;
                                            case 0x11:
                                                bld.Append(" Bezel");
                                                break;
                                            default:
                                                bld.Append(" N/A");
                                                break;
                                        }

                                        bld.Append($"\r\nSSP Address: {sspDev.ResponseData[3]} ");

                                        switch (sspDev.ResponseData[parameterCounter + 2])
                                        {
                                            case 0x18:
                                                bld.Append(" (Lifter) ");
                                                break;
                                            case 0x20:
                                                bld.Append(" (Bezel) ");
                                                break;
                                            default:
                                                bld.Append(" N/A ");
                                                break;
                                        }

                                        bld.Append("\r\nEvent: ");

                                        switch (sspDev.ResponseData[parameterCounter + 3])
                                        {
                                            case 0x00:
                                            case 0x02:

                                                bld.Append(" Disconnected  ");
                                                break;

                                            case 0x01:

                                                bld.Append(" Connected  ");
                                                break;

                                            case 0x03:

                                                bld.Append(" Tray blocked   ");
                                                break;

                                            case 0x04:

                                                bld.Append(" Jam  ");
                                                break;

                                            default:

                                                bld.Append(" N/A");
                                                break;
                                        }

                                        bld.Append("\r\n");

                                        lifterEventString = bld.ToString();

                                        deviceState = DeviceState.LIFTER_EVENT;

                                        // Prevent a response to the last 3 data bytes of the lifter event packet..
                                        parameterCounter += 3;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_COIN_MECH_JAMMED:

                                        deviceState = DeviceState.COIN_MECH_JAMMED;

                                        break;

                                    case (byte)sspPoll.SSP_POLL_BAR_CODE_TICKET_VALIDATED:
                                        // The ticket is treated as an escrowed item with value 0
                                        // and no country, so later cycles send Hold until the host
                                        // accepts or rejects it. GetBarcodeData runs first, and
                                        // then parsing ends.
                                        GetBarcodeData();
                                        parameterCounter = Convert.ToUInt32(sspDev.ResponseDataLength) - 1;

                                        deviceState = DeviceState.BAR_CODE_TICKET_VALIDATED;
                                        noteInEscrow = true;
                                        SendCashEvent(MELMELIN.CashEvent.ESCROW, 0, "");
                                        setDeviceStatusToIdle = false;
                                        sendOnlyDeviceStatusAndReturn = true;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_BAR_CODE_TICKET_ACKNOWLEDGE:
                                        eventAck = true;
                                        deviceState = DeviceState.BAR_CODE_TICKET_ACKNOWLEDGE;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_FLOAT_REMOVED:
                                        deviceState = DeviceState.NOTE_FLOAT_REMOVED;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_FLOAT_ATTACHED:
                                        deviceState = DeviceState.NOTE_FLOAT_ATTACHED;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_NOTE_PATH_OPEN:
                                        deviceState = DeviceState.NOTE_PATH_OPEN;
                                        break;

                                    case (byte)sspPoll.SSP_POLL_STIRRING:

                                        // Only SPECTRAL_DEVICE, SMART_HOPPER_3 and
                                        // SMART_COIN_SYSTEM get the stirring states. Other models
                                        // map the event to PROCESS_EVENT.
                                        switch (deviceModel)
                                        {
                                            case DeviceModel.SPECTRAL_DEVICE:
                                            case DeviceModel.SMART_HOPPER_3:
                                            case DeviceModel.SMART_COIN_SYSTEM:
                                                deviceState = DeviceState.STIRRING;
                                                break;

                                            default:
                                                deviceState = DeviceState.PROCESS_EVENT;
                                                break;
                                        }

                                        break;

                                    case (byte)sspPoll.SSP_POLL_STIRRED:

                                        switch (deviceModel)
                                        {
                                            case DeviceModel.SPECTRAL_DEVICE:
                                            case DeviceModel.SMART_HOPPER_3:
                                            case DeviceModel.SMART_COIN_SYSTEM:
                                                // For these coin models STIRRED completes a
                                                // COIN_STIR transaction, so this cycle returns
                                                // GET_LEVELS. Other models get PROCESS_EVENT_END
                                                // with no transaction change.
                                                deviceState = DeviceState.STIRRED;

                                                dispenserTransactionData.TransactionType = DispenserTransactionType.COIN_STIR;
                                                dispenseState = DispenserTransactionState.COMPLETED;

                                                setDeviceStatusToIdle = true;
                                                sendTransactionComplete = true;
                                                sendOnlyDeviceStatusAndReturn = false;
                                                break;

                                            default:
                                                deviceState = DeviceState.PROCESS_EVENT_END;
                                                break;
                                        }

                                        break;

                                    case (byte)sspPoll.SSP_POLL_SMART_CURRENCY_STATUS:

                                        // One status byte. Values 0 to 3 ask for a dataset reload
                                        // after the loop, and a change from the last status is
                                        // passed to SmartCurrencyStatusUpdate. Each time this
                                        // event appears the unit goes back to STARTING with
                                        // started cleared, and the check after the loop finishes
                                        // start-up when the status is 6.
                                        smartCurrencyStatus = sspDev.ResponseData[parameterCounter + 1];

                                        if (smartCurrencyStatus <= 3)
                                        {
                                            SmartCurrencyUpdateDatasets = true;
                                        }

                                        if (smartCurrencyStatus != lastSmartCurrencyStatus)
                                        {
                                            SmartCurrencyStatusUpdate(smartCurrencyStatus);
                                            lastSmartCurrencyStatus = smartCurrencyStatus;
                                        }

                                        started = false;
                                        deviceState = DeviceState.STARTING;
                                        parameterCounter++;
                                        break;

                                    default:

                                        // An unknown code is logged and treated as having no data,
                                        // so any data bytes it carries are read as further event
                                        // codes.
                                        ssp.LogWrite($"Unhandled Poll Response : 0x{sspDev.ResponseData[parameterCounter]:X}");

                                        break;
                                }
                            }
                        }

                        // On the first successful poll of a SMART_CURRENCY_SYSTEM, the channel
                        // info is marked as not loaded and a dataset reload is requested. The
                        // block further down performs that reload in this same cycle.
                        if (firstPollSent == false)
                        {
                            firstPollSent = true;

                            if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                            {
                                initial_smartCurrency_channelInfo_updated = false;
                                SmartCurrencyUpdateDatasets = true;
                            }
                        }

                        // An event that ended a transaction makes this cycle return GET_LEVELS and
                        // sets dispenserTransactionCompleted. That flag is cleared only on a later
                        // cycle that returns POLL.
                        if (sendTransactionComplete == true)
                        {
                            dispenserTransactionCompleted = true;
                            dispenseStatePrivate = DispenseStatePrivate.IDLE;
                            retState = SystemSMstate.GET_LEVELS;
                        }

                        // noteInBezelHold survives only while each poll reports
                        // NOTE_HELD_IN_BEZEL; a poll without it clears the flag.
                        if ((noteInBezelHold == true) && (dispensedNoteReceivedInBezelHold == false))
                        {
                            noteInBezelHold = false;
                        }

                        // Device errors clear themselves: if this reply had none of the error
                        // events and no payout error is pending, deviceError goes back to NONE.
                        // Example: STACKER_FULL in one poll sets the error. A following reply with
                        // no events clears it and sends the unit to idle if started, otherwise to
                        // STARTING.
                        if (deviceError != DeviceError.NONE)
                        {
                            if ((stackerFull == false) && (stackerJam == false) && (notePathJam == false) &&
                                (errorDuringPayout == false) && (coinMechError == false) && (purgedSeen == false))
                            {
                                deviceError = DeviceError.NONE;

                                if (started == true)
                                {
                                    setDeviceStatusToIdle = true;
                                }
                                else
                                {
                                    deviceState = DeviceState.STARTING;
                                }
                            }
                        }

                        // Start-up completion depends on the model. For SMART_CURRENCY_SYSTEM, a
                        // reply without a status event (smartCurrencyStatus 0) marks the unit
                        // started. Status 6 loads the currency data and channel info before
                        // marking it started, status 3 requests a dataset reload, and other values
                        // keep waiting.
                        if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                        {
                            if (started == false)
                            {
                                if (smartCurrencyStatus != 0)
                                {
                                    if (smartCurrencyStatus == 3)
                                    {
                                        SmartCurrencyUpdateDatasets = true;
                                    }

                                    if (smartCurrencyStatus == 6)
                                    {
                                        SmartCurrencyData = UpdateSmartCurrencyData();
                                        UpdateChannelInfo_SmartCurrencySystem();

                                        started = true;
                                        deviceState = DeviceState.STARTED;
                                    }
                                }
                                else
                                {
                                    started = true;
                                    deviceState = DeviceState.STARTED;
                                }
                            }
                        }
                        else if (deviceModel == DeviceModel.NOTE_VALIDATOR)
                        {
                            // A NOTE_VALIDATOR is marked started on its first successful poll,
                            // with no further conditions.
                            if (started == false)
                            {
                                started = true;
                                deviceState = DeviceState.STARTED;
                            }
                        }
                        else if ((started == false) && (DeviceState_StartupReady(deviceState) == true) &&
                            (gotAllUnitInfo == true) && (updateModules == false) && (enterInitialisingState == false) &&
                            (sendOnlyDeviceStatusAndReturn == false))
                        {
                            // A transaction left IN_PROGRESS is settled here instead of starting
                            // the unit. started stays false, so the unit is marked started on a
                            // later poll once dispenseStatePrivate is no longer IN_PROGRESS. This
                            // branch is reached only when deviceState is ready for start-up, unit
                            // info is complete, no module refresh is pending and no busy or
                            // initialising event came in.
                            if (dispenseStatePrivate == DispenseStatePrivate.IN_PROGRESS)
                            {
                                // Cleanup after a triggered dispenser transaction should overlap the first poll..
                                switch (dispenserTransactionData.TransactionType)
                                {
                                    case DispenserTransactionType.PAYOUT:

                                        // Without an INCOMPLETE_PAYOUT event, the full request is
                                        // taken as paid by copying it into dispensedValue, so the
                                        // comparison below succeeds. With one, dispensedValue
                                        // keeps its last value from DISPENSING, and any difference
                                        // from the request ends as ERROR_DURING_PAYOUT.
                                        if (incompletePayoutSeen == false)
                                        {
                                            dispensedValue = (ValueCountryCode)dispenseRequestValue.Clone();
                                        }

                                        if (dispenseRequestValue.Equals(dispensedValue))
                                        {
                                            dispenseState = DispenserTransactionState.COMPLETED;
                                            deviceState = DeviceState.STARTED;
                                            dispenseStatePrivate = DispenseStatePrivate.IDLE;
                                        }
                                        else
                                        {
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.ERROR_DURING_PAYOUT;
                                            dispenseState = DispenserTransactionState.ERROR;
                                        }

                                        // Both outcomes request a module refresh and set
                                        // dispenserTransactionCompleted.
                                        doNotSendCashboxPayoutOperationData = true;
                                        setUpdateModules(true);
                                        dispenserTransactionCompleted = true;
                                        break;

                                    case DispenserTransactionType.FLOAT:

                                        // A float is taken as completed unless INCOMPLETE_FLOAT
                                        // was seen, in which case it ends in ERROR.
                                        if (incompleteFloatSeen == false)
                                        {
                                            dispenseState = DispenserTransactionState.COMPLETED;
                                            deviceState = DeviceState.STARTED;
                                            dispenseStatePrivate = DispenseStatePrivate.IDLE;
                                        }
                                        else
                                        {
                                            dispenseState = DispenserTransactionState.ERROR;
                                        }

                                        doNotSendCashboxPayoutOperationData = true;
                                        setUpdateModules(true);
                                        dispenserTransactionCompleted = true;
                                        break;
                                }
                            }
                            else
                            {
                                // The unit has no transaction to settle, so start-up completes and
                                // the end-of-cycle check can then move it to IDLE or DISABLED.
                                started = true;

                                deviceState = DeviceState.STARTED;
                            }
                        }

                        // Enable or disable is decided when the device is IDLE or DISABLED, or
                        // when no READ_NOTE came in this reply. If the device reported DISABLED
                        // while the host wants it enabled, an enable is queued. Otherwise
                        // SMART_HOPPER_3 and SMART_COIN_SYSTEM get a coin mech or feeder enable
                        // for ENABLE_REQUESTED and a disable for DISABLE_REQUESTED or DISABLED.
                        // Other models get only a disable, when the host wants them disabled.
                        if ((deviceState == DeviceState.DISABLED) || (deviceState == DeviceState.IDLE) || (checkEnableState == true))
                        {
                            if (setDeviceStatusToDisabled == true)
                            {
                                if ((enableState == EnableState.ENABLE_REQUESTED) || (enableState == EnableState.ENABLED))
                                {
                                    enableCommand = true;
                                }
                            }
                            else
                            {
                                if ((deviceModel == DeviceModel.SMART_HOPPER_3) || (deviceModel == DeviceModel.SMART_COIN_SYSTEM))
                                {
                                    if (enableState == EnableState.ENABLE_REQUESTED)
                                    {
                                        enableCommand = true;
                                    }
                                    else
                                    {
                                        if ((enableState == EnableState.DISABLE_REQUESTED) || (enableState == EnableState.DISABLED))
                                        {
                                            // For these coin models a successful disable sets
                                            // enableState to COINMECH_DISABLED, which matches
                                            // neither test here, so the disable is not repeated
                                            // each poll.
                                            disableCommand = true;
                                        }
                                    }
                                }
                                else
                                {
                                    if ((enableState == EnableState.DISABLE_REQUESTED) || (enableState == EnableState.DISABLED))
                                    {
                                        // While the reply carries DISABLED, the first branch above
                                        // is taken instead, so Disable is not sent again on those
                                        // polls.
                                        disableCommand = true;
                                    }
                                }
                            }
                        }

                        if (eventAck == true)
                        {
                            // The acknowledge is sent after every event in the reply has been
                            // decoded and before any enable, disable or dispense command. A
                            // failure returns COMMAND_FAILED and skips all later steps for this
                            // cycle.
                            if (SSPCmd.EventAck(sspDev) == false)
                            {
                                commandFailedDetailsString = "Event Ack failed";
                                return SystemSMstate.COMMAND_FAILED;
                            }
                        }

                        // No enable or disable is sent while deviceState is ERROR; the decision is
                        // made again on the next poll.
                        if (deviceState != DeviceState.ERROR)
                        {
                            if (enableCommand == true)
                            {
                                if ((deviceModel == DeviceModel.SMART_HOPPER_3) || (deviceModel == DeviceModel.SMART_COIN_SYSTEM))
                                {
                                    // For the coin models, a device that reported DISABLED gets a
                                    // full Enable. Otherwise only the coin mech or feeder is
                                    // enabled, and enableState becomes ENABLED. Other models get
                                    // Enable, and enableState is not changed here.
                                    if (setDeviceStatusToDisabled == true)
                                    {
                                        if (SSPCmd.Enable(sspDev) == false)
                                        {
                                            commandFailedDetailsString = "Could not enable the validator";
                                            return SystemSMstate.COMMAND_FAILED;
                                        }
                                    }
                                    else
                                    {
                                        if (EnableCoinMechOrFeeder(true) == false)
                                        {
                                            commandFailedDetailsString = "Could not enable the coin mech or feeder";
                                            return SystemSMstate.COMMAND_FAILED;
                                        }

                                        enableState = EnableState.ENABLED;
                                    }
                                }
                                else
                                {
                                    if (SSPCmd.Enable(sspDev) == false)
                                    {
                                        commandFailedDetailsString = "Could not enable the validator";
                                        return SystemSMstate.COMMAND_FAILED;
                                    }
                                }

                                // A command was sent, so the poll delay is skipped and the next
                                // poll reports its effect straight away.
                                doWaitForNextPollTimeTimeout = false;
                            }

                            if (disableCommand == true)
                            {
                                if ((deviceModel == DeviceModel.SMART_HOPPER_3) || (deviceModel == DeviceModel.SMART_COIN_SYSTEM))
                                {
                                    if (EnableCoinMechOrFeeder(false) == false)
                                    {
                                        commandFailedDetailsString = "Could not disable the coin mech or feeder";
                                        return SystemSMstate.COMMAND_FAILED;
                                    }

                                    // COINMECH_DISABLED keeps the enable/disable decision from
                                    // choosing this disable again on later polls.
                                    enableState = EnableState.COINMECH_DISABLED;
                                }
                                else
                                {
                                    if (SSPCmd.Disable(sspDev) == false)
                                    {
                                        commandFailedDetailsString = "Could not disable the validator";
                                        return SystemSMstate.COMMAND_FAILED;
                                    }
                                }

                                doWaitForNextPollTimeTimeout = false;
                            }
                        }

                        // Reloads the smart currency datasets when the first poll, a status of 0
                        // to 3, or status 3 during start-up asked for it. Channel info is reloaded
                        // as well while initial_smartCurrency_channelInfo_updated is false; this
                        // method only ever sets that flag to false. SmartCurrencyStatusUpdate(0)
                        // is then called.
                        if (SmartCurrencyUpdateDatasets == true)
                        {
                            SmartCurrencyData = UpdateSmartCurrencyData();
                            SmartCurrencyUpdateDatasets = false;

                            if (initial_smartCurrency_channelInfo_updated == false)
                            {
                                UpdateChannelInfo_SmartCurrencySystem();
                            }

                            SmartCurrencyStatusUpdate(0);
                        }

                        if (deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                        {
                            // A pending dataset choice is applied by finding the dataset whose
                            // code matches and passing its country to UpdateSmartCurrencyDataSet.
                            // The request is cleared whether or not a match was found.
                            if (string.IsNullOrEmpty(SmartCurrencyActiveDataset) == false)
                            {
                                foreach (SmartCurrency.SmartCurrencyDataset dataset in SmartCurrencyData)
                                {
                                    if (dataset.DatasetCode == SmartCurrencyActiveDataset)
                                    {
                                        UpdateSmartCurrencyDataSet(dataset.Country);
                                        break;
                                    }
                                }

                                SmartCurrencyActiveDataset = "";
                            }
                        }

                        // A queued dispenser request starts only when no module refresh is
                        // pending. The device must be IDLE, DISABLED, in a limp-mode state, or in
                        // ERROR with a limp-mode error; otherwise the request fails with BUSY.
                        // Each command then has three outcomes: not exchanged gives UNKNOWN and a
                        // transaction event, a non-OK reply gives an error, and OK moves the
                        // request to IN_PROGRESS and skips the poll delay.
                        if ((dispenseStatePrivate == DispenseStatePrivate.REQUESTED) && (updateModules == false))
                        {
                            if ((deviceState == DeviceState.IDLE) || (deviceState == DeviceState.DISABLED) ||
                                DeviceState_LimpMode(deviceState) ||
                                ((deviceState == DeviceState.ERROR) && DeviceError_LimpMode(deviceError)))
                            {
                                switch (dispenserTransactionData.TransactionType)
                                {
                                    case DispenserTransactionType.REPLENISH:
                                        if (SSPCmd.Replenish(sspDev, replenishNumNotes) == false)
                                        {
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                            dispenseState = DispenserTransactionState.ERROR;
                                            SendDispenserTransactionEvent(dispenseState);
                                        }
                                        else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                        {
                                            // For REPLENISH, PAYOUT_BY_DENOMINATION and FLOAT a
                                            // non-OK reply is handed to
                                            // Set_Error_DispenseState_And_Reason. PAYOUT and EMPTY
                                            // decode the reason inline below.
                                            Set_Error_DispenseState_And_Reason();
                                        }
                                        else
                                        {
                                            dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                            doWaitForNextPollTimeTimeout = false;
                                        }
                                        break;

                                    case DispenserTransactionType.PAYOUT_BY_DENOMINATION:
                                        {
                                            bool payoutCommandSent;

                                            // internalDispenseToDefault chooses the last byte
                                            // passed to the payout command.
                                            // payoutMultipleDenominations chooses between counts
                                            // for each denomination in payoutNoteCounts and a
                                            // count of one denomination.
                                            if (internalDispenseToDefault == true)
                                            {
                                                if (payoutMultipleDenominations == true)
                                                {
                                                    payoutCommandSent = SSPCmd.PayoutByDenomination(sspDev, payoutNoteCounts, currAssign, 0x58);
                                                }
                                                else
                                                {
                                                    payoutCommandSent = SSPCmd.PayoutByDenomination(sspDev, dispenseRequestValue.Value, dispenseRequestValue.CountryCode, numNotesToPayout, 0x58);
                                                }
                                            }
                                            else
                                            {
                                                if (payoutMultipleDenominations == true)
                                                {
                                                    payoutCommandSent = SSPCmd.PayoutByDenomination(sspDev, payoutNoteCounts, currAssign, 0x69);
                                                }
                                                else
                                                {
                                                    payoutCommandSent = SSPCmd.PayoutByDenomination(sspDev, dispenseRequestValue.Value, dispenseRequestValue.CountryCode, numNotesToPayout, 0x69);
                                                }
                                            }

                                            if (payoutCommandSent == false)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                            {
                                                Set_Error_DispenseState_And_Reason();
                                            }
                                            else
                                            {
                                                dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                                doWaitForNextPollTimeTimeout = false;
                                            }
                                            break;
                                        }

                                    case DispenserTransactionType.PAYOUT:
                                        {
                                            bool payoutNoteCommandSent = false;

                                            if (internalDispenseToDefault == true)
                                            {
                                                payoutNoteCommandSent = SSPCmd.PayoutAmount(sspDev, dispenseRequestValue.Value, dispenseRequestValue.CountryCode, 0x58);
                                            }
                                            else
                                            {
                                                payoutNoteCommandSent = SSPCmd.PayoutAmount(sspDev, dispenseRequestValue.Value, dispenseRequestValue.CountryCode, 0x69);
                                            }

                                            if (payoutNoteCommandSent == false)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;

                                                // With COMMAND_NOT_PROCESSED, the second reply byte
                                                // gives the reason. Unlisted codes, and any other
                                                // non-OK reply, keep UNKNOWN.
                                                if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                                                {
                                                    switch (sspDev.ResponseData[1])
                                                    {
                                                        case 0x01:  // Not enough value in device
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.NOT_ENOUGH_VALUE;
                                                            break;

                                                        case 0x02:  // Can't pay exact amount 
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.CANNOT_PAY_EXACT_AMOUNT;
                                                            break;

                                                        case 0x03:  // Device is busy
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.BUSY;
                                                            break;

                                                        case 0x04:
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.DEVICE_DISABLED;
                                                            break;
                                                    }
                                                }

                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else
                                            {
                                                dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                                doWaitForNextPollTimeTimeout = false;
                                            }

                                            break;
                                        }

                                    case DispenserTransactionType.FLOAT:
                                        if (SSPCmd.FloatByDenomination(sspDev, floatNoteCounts, currAssign) == false)
                                        {
                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                            dispenseState = DispenserTransactionState.ERROR;
                                            SendDispenserTransactionEvent(dispenseState);
                                        }
                                        else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                        {
                                            Set_Error_DispenseState_And_Reason();
                                        }
                                        else
                                        {
                                            dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                            doWaitForNextPollTimeTimeout = false;
                                        }

                                        break;

                                    case DispenserTransactionType.EMPTY:
                                        // emptyCommand selects a plain Empty; otherwise SmartEmpty
                                        // runs on moduleNumberToEmpty. emptyCommand stays set
                                        // until an emptied-type event clears it, and that event
                                        // then goes unacknowledged.
                                        if (emptyCommand == true)
                                        {
                                            if (SSPCmd.Empty(sspDev) == false)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;

                                                if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                                                {
                                                    switch (sspDev.ResponseData[1])
                                                    {
                                                        case 0x03:
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.BUSY;
                                                            break;

                                                        case 0x04:
                                                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.DEVICE_DISABLED;
                                                            break;
                                                    }
                                                }

                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else
                                            {
                                                dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                                doWaitForNextPollTimeTimeout = false;
                                                // Clearing setDeviceStatusToIdle keeps the
                                                // end-of-cycle status check from forcing IDLE
                                                // through that flag in the cycle the empty started.
                                                setDeviceStatusToIdle = false;
                                            }
                                        }
                                        else
                                        {
                                            if (SSPCmd.SmartEmpty(sspDev, moduleNumberToEmpty) == false)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;
                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                                            {
                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.UNKNOWN;

                                                switch (sspDev.ResponseData[0])
                                                {
                                                    case SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED:

                                                        switch (sspDev.ResponseData[1])
                                                        {
                                                            case 0x03:

                                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.BUSY;
                                                                break;

                                                            case 0x04:

                                                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.DEVICE_DISABLED;
                                                                break;
                                                        }

                                                        break;
                                                }

                                                dispenseState = DispenserTransactionState.ERROR;
                                                SendDispenserTransactionEvent(dispenseState);
                                            }
                                            else
                                            {
                                                dispenseStatePrivate = DispenseStatePrivate.IN_PROGRESS;
                                                doWaitForNextPollTimeTimeout = false;
                                                setDeviceStatusToIdle = false;
                                            }
                                        }

                                        break;
                                }
                            }
                            else
                            {
                                // Busy is reported straight away as an error; the check below then
                                // returns dispenseStatePrivate to IDLE.
                                dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.BUSY; // no internal transition!
                                dispenseState = DispenserTransactionState.ERROR;
                                SendDispenserTransactionEvent(dispenseState);
                            }

                            // A request that did not reach IN_PROGRESS, whether refused or failed,
                            // goes back to IDLE and is not retried by this method.
                            if (dispenseStatePrivate != DispenseStatePrivate.IN_PROGRESS)
                            {
                                dispenseStatePrivate = DispenseStatePrivate.IDLE;
                            }
                        }

                        // A reply from a unit that is not started, lacks its unit info, has no
                        // busy event and sent no smart currency status is a start-up failure. The
                        // state goes back to STARTING, and STARTUP_ERROR is returned before the
                        // module refresh, jam-recovery handling and poll wait.
                        if ((sendOnlyDeviceStatusAndReturn == false) && (started == false) && (gotAllUnitInfo == false) &&
                            (smartCurrencyStatus == 0))
                        {
                            deviceState = DeviceState.STARTING;
                            return SystemSMstate.STARTUP_ERROR;
                        }

                        // Module data is refreshed only on a cycle without a busy event or a
                        // pending route request. Models other than NV4000 just clear the request.
                        if ((sendOnlyDeviceStatusAndReturn == false) && (hostSetDenominationRouteRequest == false) && (updateModules == true))
                        {
                            if (deviceModel == DeviceModel.NV4000)
                            {
                                if (GetModulesInfo(false) == false)
                                {
                                    // A busy device keeps the refresh pending and sets
                                    // sendOnlyDeviceStatusAndReturn, which also keeps the
                                    // completion flags until a later cycle. Any other failure
                                    // returns COMMAND_FAILED.
                                    if (IsResponseBusy() == false)
                                    {
                                        commandFailedDetailsString = "Get modules info failed";
                                        return SystemSMstate.COMMAND_FAILED;
                                    }

                                    sendOnlyDeviceStatusAndReturn = true;
                                }
                                else
                                {
                                    setUpdateModules(false);
                                }
                            }
                            else
                            {
                                setUpdateModules(false);
                            }
                        }
                    }

                    if (errorDuringPayout)
                    {
                        // Clears a pending payout error on the first later poll that has neither
                        // ERROR_DURING_PAYOUT nor JAM_RECOVERY. The transaction then ends as an
                        // error and a module refresh is requested.
                        if ((sendJamRecoveryStart == false) && (errorDuringPayoutSeen == false))
                        {
                            errorDuringPayout = false;
                            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.ERROR_DURING_PAYOUT;
                            dispenseState = DispenserTransactionState.ERROR;
                            dispenserTransactionCompleted = true;
                            setUpdateModules(true);
                        }
                    }

                    if (sendJamRecoveryStart == true)
                    {
                        if (errorDuringPayout == false) // Ignore as soon as ERROR_DURING_PAYOUT is detected
                        {
                            // JAM_RECOVERY moves a started unit to that state unless a payout
                            // error is pending.
                            if ((started == true) && (deviceState != DeviceState.JAM_RECOVERY))
                            {
                                deviceState = DeviceState.JAM_RECOVERY;
                            }
                        }
                    }
                    else if (deviceState == DeviceState.JAM_RECOVERY)
                    {
                        // The first poll without JAM_RECOVERY after that state sets
                        // jamRecoveryCompleted. The flag is cleared on a later cycle that returns
                        // POLL with no busy event.
                        jamRecoveryCompleted = true;
                    }

                    // Start Unit Check..
                    if (started == true)
                    {
                        // Final status for a started unit. With DISABLED in the reply, STARTED or
                        // IDLE (or a request for idle) becomes DISABLED. Without it, STARTED,
                        // DISABLED or a request for idle becomes IDLE. Example: a plain OK reply
                        // on a DISABLED unit gives IDLE, and a reply of OK then DISABLED on an
                        // IDLE unit gives DISABLED. Busy states such as DISPENSING stay unless an
                        // event asked for idle.
                        if (setDeviceStatusToDisabled == true)
                        {
                            if ((deviceState == DeviceState.STARTED) || (deviceState == DeviceState.IDLE) || setDeviceStatusToIdle)
                            {
                                deviceState = DeviceState.DISABLED;
                            }
                        }
                        else if ((deviceState == DeviceState.STARTED) || (deviceState == DeviceState.DISABLED) || setDeviceStatusToIdle)
                        {
                            deviceState = DeviceState.IDLE;
                        }
                    }

                    // End Unit Check..

                    if (sendOnlyDeviceStatusAndReturn == false)
                    {
                        // Completion flags are cleared only on a cycle that returns POLL with no
                        // busy event. After a cycle that returns GET_LEVELS, they stay true at
                        // least until the next such cycle.
                        if ((dispenserTransactionCompleted == true) || (jamRecoveryCompleted == true))
                        {
                            if (retState == SystemSMstate.POLL)
                            {
                                dispenserTransactionCompleted = false;
                                jamRecoveryCompleted = false;
                            }
                        }
                    }

                    if (hostSetDenominationRouteRequest == true)
                    {
                        // A pending route request skips the delay so the next cycle can handle it
                        // straight away.
                        doWaitForNextPollTimeTimeout = false;
                    }

                    // If requested, Hold back for correct poll wait period..
                    if (doWaitForNextPollTimeTimeout == true)
                    {
                        // The wait lasts POLL_RATE_NOTE_READ after a READ_NOTE event and POLL_RATE
                        // otherwise. It ends early if any handle in waitHandlesPollDelay is
                        // signalled, and sendCommandToDevice_Event is reset just before it.
                        sendCommandToDevice_Event.Reset();

                        WaitHandle.WaitAny(waitHandlesPollDelay, incomingSSPslaveTransaction == true ? POLL_RATE_NOTE_READ : POLL_RATE);
                    }
                }
                else
                {
                    // The lock statement was not entered on this path, so the hold taken by
                    // Monitor.Enter is released here before COMMS_LOST is reported.
                    Monitor.Exit(lockHost);
                    retState = SystemSMstate.COMMS_LOST;
                }
            }

            // Reached with POLL (including the cycle after an escrow accept), GET_LEVELS or
            // COMMS_LOST. Every other result was returned earlier.
            return retState;
        }
    }
}

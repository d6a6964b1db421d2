/*
 * Brings a cash device from first contact to a connected state through a polling state machine
 * that runs until a success path or a stop request ends it. Each pass takes the state chosen on
 * the previous pass and runs one step: sync, key negotiation, protocol version, info check, then
 * per-model module, route and level setup. Every device exchange and every change to the shared
 * device error and state fields happens under lockHost. Failed setup commands send the machine
 * back to SYNC. Unsupported devices and other errors park it on terminateThreadEvent. When the
 * loop ends, terminatedThreadEvent is signalled.
 */
using System;
using MELMELIN.Comms;
using MELMELIN.Commands;

namespace MELMELIN
{
    public partial class CashDevice
    {
        #region system thread

        /// <summary>
        /// The switch acts on currentSystemSMstate, while each case writes only newSystemSMstate. A
        /// transition therefore takes effect at the top of the next pass, and a case that leaves
        /// newSystemSMstate alone runs again on the next pass as a retry.
        /// </summary>
        private void SystemThread_Connection()
        {
            /* structure comms state*/
            SystemSMstate newSystemSMstate = SystemSMstate.SYNC;
            // Both start as SYNC, so the first pass logs no change of state.
            SystemSMstate currentSystemSMstate = SystemSMstate.SYNC;

            // Cleared on entry because the success paths below set it to true. Without this, a new
            // run after an earlier connection would leave the loop at once.
            terminateSystemThread = false;

            while (!terminateSystemThread)
            {
                /* 'real' state machine (SYNC) sync with device */
                if (currentSystemSMstate != newSystemSMstate)
                {
                    // Logging only on a real transition keeps retries within one state, such as
                    // repeated SYNC attempts, out of the log.
                    ssp!.LogWrite("##### [SystemThread_Connection] CHANGE OF STATE : " + currentSystemSMstate + " --> " + newSystemSMstate + " #####\r\n");
                    currentSystemSMstate = newSystemSMstate;
                }

                switch (currentSystemSMstate)
                {
                    #region STATE_SYNC

                    case SystemSMstate.SYNC:
                    {
                        bool syncResult = false;
                        lock (lockHost)
                        {
                            // On success the next pass negotiates keys. On failure
                            // newSystemSMstate stays SYNC, so the sync is attempted again.
                            syncResult = SSPCmd.Sync(sspDev!);
                            if (syncResult)
                            {
                                newSystemSMstate = SystemSMstate.NEGOTIATE_KEYS;
                            }
                        }
                        if (!syncResult)
                        {
                            // Runs after the lock is released, so other users of lockHost are not
                            // held up for the 100 ms pause. Waiting on terminateThreadEvent
                            // instead of sleeping lets a signal of that event cut the pause short.
                            terminateThreadEvent.WaitOne(TimeSpan.FromMilliseconds(100.0)); // wait for a bit before next attempt
                        }
                    }
                    break;

                    #endregion STATE_SYNC

                    #region STATE_NEGOTIATE_KEYS

                    case SystemSMstate.NEGOTIATE_KEYS:
                    {
                        lock (lockHost)
                        {
                            // Reset to false first, so a value from an earlier attempt does not
                            // carry over. It is then set to true for the three coin and hopper
                            // models.
                            sspDev!.SetKeyExchangeLimit32bit(false);
                            if(deviceModel == DeviceModel.SMART_COIN_SYSTEM || deviceModel ==  DeviceModel.TWIN_SMART_COIN_SYSTEM || deviceModel == DeviceModel.SMART_HOPPER_4)
                            {
                                sspDev!.SetKeyExchangeLimit32bit(true);
                            }
                            // For example, an NV4000 first negotiates with the 32-bit limit off.
                            // If that fails, it retries once with the limit on. The three models
                            // set to true above repeat the same setting on retry.
                            if (sspDev!.NegotiateKeys())
                            {
                                // Marked only after a successful negotiation. Two failed attempts
                                // send the machine back to SYNC without changing it.
                                sspDev!.EncryptionStatus = true;
                                newSystemSMstate = SystemSMstate.HOST_PROTOCOL_VERSION;
                            }
                            else
                            {
                                sspDev!.SetKeyExchangeLimit32bit(true);
                                if (sspDev!.NegotiateKeys())
                                {
                                    sspDev!.EncryptionStatus = true;
                                    newSystemSMstate = SystemSMstate.HOST_PROTOCOL_VERSION;
                                }
                                else
                                {
                                    newSystemSMstate = SystemSMstate.SYNC;
                                } 
                            }
                        }
                    }
                    break;

                    #endregion STATE_NEGOTIATE_KEYS

                    #region STATE_HOST_PROTOCOL_VERSION

                    case SystemSMstate.HOST_PROTOCOL_VERSION:
                    {
                        lock (lockHost)
                        {
                            // ...and sent the host protocol version
                            if (SSPCmd.HostProtocolVersion(sspDev!, SSP_PROTOCOL_VERSION))
                            {
                                newSystemSMstate = SystemSMstate.GET_INFO;
                            }
                            else
                            {
                                // The detail text is set before the state change, so it is in
                                // place when COMMAND_FAILED reports the error.
                                commandFailedDetailsString = "Set Protocol Version Failed";
                                newSystemSMstate = SystemSMstate.COMMAND_FAILED;
                            }
                        }
                    }
                    break;

                    #endregion STATE_HOST_PROTOCOL_VERSION

                    #region STATE_GET_INFO

                    case SystemSMstate.GET_INFO:
                    {
                        lock (lockHost)
                        {
                            // This state sends no command. It only reads unit_info_retrieved and
                            // deviceModel, which must already have been filled before this pass.
                            if (unit_info_retrieved)
                            {
                                // at this point we KNOW which device we are using
                                // if none of the above match the device will NOT work
                                if (deviceModel == DeviceModel.UNKNOWN)
                                {
                                    // An UNKNOWN model goes to UNSUPPORTED_DEVICE, which blocks
                                    // instead of resyncing.
                                    newSystemSMstate = SystemSMstate.UNSUPPORTED_DEVICE;
                                }
                                else
                                {
                                    newSystemSMstate = SystemSMstate.GOT_INFO;
                                }
                            }
                            else
                            {
                                commandFailedDetailsString = "Could not retrieve all required Device Info";
                                newSystemSMstate = SystemSMstate.COMMAND_FAILED;
                            }
                        }
                    }
                    break;

                    #endregion STATE_GET_INFO

                    #region STATE_GOT_INFO

                    case SystemSMstate.GOT_INFO:
                    {
                        /*
                        * Now to get the module types for an NV200 multi, all other devices can go straight to finished
                        * Depending on the device, may also need to send other initialisation commands
						* for example set payout levels, etc.
						* For NV4000 have to do Get Module Info anyway to get storage amount !
                        */
                        lock (lockHost)
                        {
                            // Routes by model. NV4000 needs module info before routes. Spectral,
                            // hopper and coin systems go straight to routes. Note validators and
                            // smart currency systems finish here. Any other model, such as NV10
                            // USB, also sets gotAllUnitInfo before finishing.
                            if (deviceModel == DeviceModel.NV4000)
                            {
                                newSystemSMstate = SystemSMstate.GET_MODULES_INFO;
                            }
                            else if (deviceModel == DeviceModel.SPECTRAL_DEVICE || deviceModel == DeviceModel.SMART_HOPPER_4 || deviceModel == DeviceModel.SMART_COIN_SYSTEM || deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
                            {
                                newSystemSMstate = SystemSMstate.SET_INITIAL_ROUTES;
                            }
                            else if (deviceModel == DeviceModel.NOTE_VALIDATOR || deviceModel == DeviceModel.SMART_CURRENCY_SYSTEM)
                            {
                                // Setting this ends the while loop after the current pass, so no
                                // further state runs.
                                terminateSystemThread = true;
                                deviceState = DeviceState.CONNECTED;
                            }
                            else
                            { /* NV10 USB */
                                gotAllUnitInfo = true;
                                terminateSystemThread = true;
                                deviceState = DeviceState.CONNECTED;
                            }
                        }
                    }
                    break;

                    #endregion STATE_GOT_INFO

                    #region STATE_GET_MODULE_INFO

                    case SystemSMstate.GET_MODULES_INFO:
                    {
                        // get module info
                        lock (lockHost)
                        {
                            if (GetModulesInfo(true))
                            {
                                newSystemSMstate = SystemSMstate.SET_INITIAL_ROUTES;
                            }
                            else
                            {
                                // A transport-level failure counts as a command failure and leads
                                // to a resync. An OK reply with a failure result is sorted further
                                // by its first response byte.
                                if (sspDev!.ResponseStatus != SendCommandResult.REPLY_OK)
                                {
                                    commandFailedDetailsString = "Get modules info failed";
                                    newSystemSMstate = SystemSMstate.COMMAND_FAILED;
                                }
                                else
                                {
                                    // A first byte equal to COMMAND_NOT_PROCESSED leaves the state
                                    // at GET_MODULES_INFO, so module info is requested again on
                                    // the next pass with no delay. Any other byte is an
                                    // OTHER_ERROR.
                                    if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_COMMAND_NOT_PROCESSED)
                                    {
                                        otherErrorString = "Get modules info failed";
                                        newSystemSMstate = SystemSMstate.OTHER_ERROR;
                                    }
                                }
                            }
                        }
                    }
                    break;

                    #endregion STATE_GET_MODULE_INFO

                    #region STATE_SET_INITIAL_ROUTES

                    case SystemSMstate.SET_INITIAL_ROUTES:
                    {
                        // now disable all payout

                        lock (lockHost)
                        {
                            if (SetInitialRoutes(true))
                            {
                                newSystemSMstate = SystemSMstate.GET_LEVELS;
                            }
                            else
                            {
                                // Same three-way split as module info: a transport failure leads
                                // to COMMAND_FAILED, a busy reply leads to a retry, and anything
                                // else leads to OTHER_ERROR.
                                if (sspDev!.ResponseStatus != SendCommandResult.REPLY_OK)
                                {
                                    commandFailedDetailsString = "Set routes failed";
                                    newSystemSMstate = SystemSMstate.COMMAND_FAILED;
                                }
                                else
                                {
                                    // Leaving newSystemSMstate at SET_INITIAL_ROUTES makes the
                                    // next pass resend the routes.
                                    if (IsResponseBusy())
                                    {
                                        /****** we just wait until not busy and try again, otherwise other commands will not work...*****/
                                    }
                                    else
                                    {
                                        otherErrorString = "Set routes failed";
                                        newSystemSMstate = SystemSMstate.OTHER_ERROR;
                                    }
                                }
                            }
                        }
                    }
                    break;

                    #endregion STATE_SET_INITIAL_ROUTES

                    #region STATE_GET_LEVELS

                    case SystemSMstate.GET_LEVELS:
                    {
                        lock (lockHost)
                        {
                            // A successful read of all levels is the last setup step for the
                            // route-setting models.
                            if (!GetAllLevels())
                            { // even if successful will have terminated thread was all done, can then set to connected
                                if (sspDev!.ResponseStatus != SendCommandResult.REPLY_OK)
                                {
                                    commandFailedDetailsString = "Get levels failed";
                                    newSystemSMstate = SystemSMstate.COMMAND_FAILED;
                                }
                                else
                                {
                                    // While the device reports busy, the state stays GET_LEVELS
                                    // and the levels are requested again on the next pass.
                                    if (IsResponseBusy())
                                    {
                                        /*****
                                         * we just leave the new_state_machine to GET_LEVELS to try again until not busy
                                         */
                                    }
                                    else
                                    {
                                        otherErrorString = "Get levels failed";
                                        newSystemSMstate = SystemSMstate.OTHER_ERROR;
                                    }
                                }
                            }
                            else
                            {
                                // The device is reported CONNECTED only after every setup step has
                                // succeeded, and the loop then exits.
                                terminateSystemThread = true;
                                deviceState = DeviceState.CONNECTED;
                            }
                        }
                    }
                    break;

                    #endregion STATE_GET_LEVELS

                    #region COMMS_LOST

                    case SystemSMstate.COMMS_LOST:
                    {
                        lock (lockHost)
                        {
                            // A pending host denomination-route request is answered with a false
                            // result before the error is recorded.
                            if (hostSetDenominationRouteRequest)
                            {
                                setDenominationRouteResult(false);
                            }
                            deviceError = DeviceError.COMMS_LOST;
                            deviceState = DeviceState.ERROR;
                        }
                        // when comms is lost reset these flags
                        // this will reload the device side stored levels
                        started = false;
                        // These are reset outside the lock, after the error is published, so the
                        // next successful connection starts from a fresh first poll and a fresh
                        // levels state.
                        firstPollSent = false;
                        incompletePayoutSeen = false;
                        incompleteFloatSeen = false;
                        // Unlike UNSUPPORTED_DEVICE and OTHER_ERROR, lost comms lead to an
                        // immediate resync attempt.
                        newSystemSMstate = SystemSMstate.SYNC;
                        // system_thread will now attempt to resync
                    }
                    break;

                    #endregion COMMS_LOST

                    #region STATE_ERROR

                    case SystemSMstate.UNSUPPORTED_DEVICE:
                    {
                        lock (lockHost)
                        {
                            deviceError = DeviceError.UNSUPPORTED_DEVICE;
                            deviceState = DeviceState.ERROR;
                        }
                        // system_thread hangs on this
                        // cannot continue
                        terminateThreadEvent.WaitOne();
                    }
                    break;

                    #endregion STATE_ERROR

                    #region OTHER_ERROR

                    case SystemSMstate.OTHER_ERROR:
                    {
                        lock (lockHost)
                        {
                            // As with lost comms, a pending denomination-route request is answered
                            // false so it does not stay open while the machine is parked.
                            if (hostSetDenominationRouteRequest)
                            {
                                setDenominationRouteResult(false);
                            }
                            deviceError = DeviceError.UNKNOWN;
                            deviceState = DeviceState.ERROR;
                        }
                        // Same indefinite wait as UNSUPPORTED_DEVICE. deviceError stays UNKNOWN
                        // and deviceState stays ERROR until the wait is released.
                        terminateThreadEvent.WaitOne();
                    }
                    break;

                    #endregion OTHER_ERROR

                    #region COMMAND_FAILED

                    case SystemSMstate.COMMAND_FAILED:
                    {
                        lock (lockHost)
                        {
                            if (hostSetDenominationRouteRequest)
                            {
                                setDenominationRouteResult(false);
                            }
                            // deviceState stays ERROR through the resync until a later pass
                            // reaches a success path and sets CONNECTED.
                            deviceError = DeviceError.COMMAND_FAILED;
                            deviceState = DeviceState.ERROR;
                        }
                        // As in the system thread, a failed setup command is reported and the
                        // loop goes back to SYNC to run the setup again.
                        newSystemSMstate = SystemSMstate.SYNC;
                    }
                    break;

                    #endregion COMMAND_FAILED

                    // A state with no case falls through here unchanged, so the loop would run
                    // again on it without any wait.
                    default:
                        break;
                } /* switch */
            }

            ssp!.LogWrite("##### CashDevice_Connection_Thread TERMINATED #####\r\n");
            // Signalled only after the loop has ended and the exit has been logged, so a waiter on
            // terminatedThreadEvent knows no state step is still running.
            terminatedThreadEvent.Set();
        }

        #endregion system thread
    }
}

/*
 * Drives one SSP cash device over a serial port and turns host calls into work for background
 * threads. Open builds the SSP transport and device record and opens the port at 9600 baud.
 * Connect and startRunning then launch the connection thread and the system thread, which use that
 * transport, so Open has to succeed first. Host requests such as inhibits, dispenses, floats and
 * empties are checked under lockHost, stored in shared fields (inhibit mask, note-count arrays,
 * dispense state, a snapshot of levels) and announced by setting sendCommandToDevice_Event.
 * stopRunning, Close and Disconnect signal termination and wait a bounded time for each thread to
 * report back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELMELIN.Comms;
using MELMELIN.Events;
using MELMELIN.Commands;
using MELMELIN.SmartCurrency;
using System.Threading;

namespace MELMELIN
{
    public partial class CashDevice
    {
        /////////////////////////////////////////////
        // Constants
        /////////////////////////////////////////////
        private const byte SSP_PROTOCOL_VERSION = 7; /*NV200 = 6, NV11 = 6, NV22 = 7*/
                                                     // minimum value can be 5
        private const int POLL_RATE = 200;  /*ms*/
        /// <summary>
        /// Shorter interval than POLL_RATE: 50 ms against 200 ms.
        /// </summary>
        private const int POLL_RATE_NOTE_READ = 50; /*ms*/

        /////////////////////////////////////////////
        // COMMUNICATIONS
        /////////////////////////////////////////////
        /*Serial port is specified in Open*/

        /////////////////////////////////////////////
        // Properties
        /////////////////////////////////////////////
        public string comPort { get; private set; }
        private uint serialNumber;
        public DeviceModel deviceModel { get; private set; }
        public DeviceType deviceType { get; private set; }
        public DeviceError deviceError { get; private set; }
        private bool emptyCommand;
        /// <summary>
        /// Per-channel denomination table. Channel n here is bit n of the inhibits mask (see
        /// SetInhibit). It stays null until filled, so the currencyAssignment getter returns an
        /// empty array and the inhibit setters reject every request until then.
        /// </summary>
        private Denomination[] currAssign;
        /// <summary>
        /// Sorter route table read through sorterRouteAssignment. As with currAssign, null is
        /// reported to callers as an empty array, never as null.
        /// </summary>
        private Sorter[] sorterRouteAssign;
        private DeviceState deviceStatePrevious;
        private bool acceptFromEscrow;
        private bool rejectFromEscrow;
        public bool isOpen { get; private set; }
        public bool isDownloading { get; private set; }
        public string firmware { get; private set; }
        public string extendedFirmware { get; private set; }
        public string dataset { get; private set; }
        public string extendedDataset { get; private set; }

        public uint mainSerialNumber { get; private set; }
        public uint recycler1SerialNumber { get; private set; }
        public uint recycler2SerialNumber { get; private set; }
        public uint recycler3SerialNumber { get; private set; }
        public uint recycler4SerialNumber { get; private set; }
        public uint interfaceSerialNumber { get; private set; }
        public uint dockSerialNumber { get; private set; }
        public uint replenishmentCassetteSerialNumber { get; private set; }
        public uint conveyorSerialNumber { get; private set; }
        public uint coinFeederSerialNumber { get; private set; }
        public uint secondaryHopperSerialNumber { get; private set; }
        public uint payoutModuleSerialNumber { get; private set; }
        public uint coinLifterSerialNumber { get; private set; }
        public bool mainSerialNumberValid { get; private set; }
        public bool recycler1SerialNumberValid { get; private set; }
        public bool recycler2SerialNumberValid { get; private set; }
        public bool recycler3SerialNumberValid { get; private set; }
        public bool recycler4SerialNumberValid { get; private set; }
        public bool interfaceSerialNumberValid { get; private set; }
        public bool dockSerialNumberValid { get; private set; }
        public bool replenishmentCassetteSerialNumberValid { get; private set; }
        public bool conveyorSerialNumberValid { get; private set; }
        public bool coinFeederSerialNumberValid { get; private set; }
        public bool secondaryHopperSerialNumberValid { get; private set; }
        public bool payoutModuleSerialNumberValid { get; private set; }
        public bool coinLifterSerialNumberValid { get; private set; }
        public string buildRevisionString { get; private set; }
        public uint initialMainBuildRevision { get; private set; }
        public string mainBuildRevisionString { get; private set; }
        public string coinFeederBuildRevisionString { get; private set; }
        public string seondaryHopperBuildRevisionString { get; private set; }
        public string coinLifterBuildRevisionString { get; private set; }
        public string payoutModuleRevisionString { get; private set; }
        public string primaryHopperAsciiTypeString { get; private set; }
        public string coinFeederAsciiTypeString { get; private set; }
        public uint majorBuildRevision { get; private set; }
        public uint minorBuildRevision { get; private set; }
        // Protocol version is already a property of class
        public byte reg_0 { get; private set; }
        public byte reg_1 { get; private set; }
        public string reg_0_hex_string { get; private set; }
        public string reg_1_hex_string { get; private set; }
        public byte globalErrorCode_0 { get; private set; }
        public byte globalErrorCode_1 { get; private set; }
        public bool unit_info_retrieved { get; private set; }
        public bool lifterConnected { get; private set; }
        public bool lifterOptoClear { get; private set; }
        public bool lifterJammed { get; private set; }
        public bool lastGetLevelsSuccessful { get; set; }  
        public string service_information_string { get; private set; }
        public byte noPayinCount { get; private set; }
        public string coinAcceptance_string { get; private set; }
        public string counters_string { get; private set; }
        public uint coins_payout_request { get; private set; }
        public uint coins_seen_at_exit_sensor { get; private set; }
        public string real_time_clock_string { get; private set; }
        public string cashbox_levels_string { get; private set; }
        public ushort payout_count { get; private set; }
        public string commandFailedDetailsString { get; private set; }
        public string maintenanceRequiredDetailsString { get; private set; }
        public string lifterEventString { get; private set; }
        public string rejectCategory { get; private set; }
        public string error_during_payout_details_string { get; private set; }
        public string ticketStatus { get; private set; }
        public string barcode_ascii_data { get; private set; }
        public string barCodeHardwareStatus { get; private set; }
        public string readersEnabled { get; private set; }
        public string barCodeFormat { get; private set; }
        public string numberOfCharacters { get; private set; }
        public string barCodeInhibit { get; private set; }
        public bool nv22SpectralDevice { get; private set; }
        public bool nv200SpectralDevice { get; private set; }
        public string enablePayoutDeviceError { get; private set; }
        // NV4000
        public string recyclerCountersString { get; private set; }
        /// <summary>
        /// The constructor starts this in replenish mode. The setter is public, so the host can
        /// switch it directly without taking lockHost.
        /// </summary>
        public ReplenishmentCassetteMode RC_CurrentMode { get; set; }
        public Denomination currentRC_PayoutValue { get; set; }
        /// <summary>
        /// For NV4000 only, the Payout All branch of PayoutByDenomination adds this entry's Stored
        /// count to the recycler count. That happens only when this object's ValueCountryCode is
        /// the very same instance as the table entry's.
        /// </summary>
        public Denomination RC_DenominationForPayout { get; set; }
        // NV4000

        public uint unknown_stored_in_cashbox { get; set; }  

        //ssp host protocol
        private MELMELIN.Comms.SSP ssp;
        //ssp device structure
        private SSPDevice sspDev;
        //thread exit control
        private bool terminateSystemThread;
        //cash device thread
        private Thread cashDeviceThread;
        //connection thread
        private Thread cashDeviceConnectionThread;

        //last added note denomination and country
        private int currentDenominationIndexStacking;
        private uint currentDenominationValue;
        private string currentDenominationCountry;

        //condition for fraud fraud Attempt
        private bool fraudAttempt;

        //inhibits
        private bool inhibitsChanged;

        //changes in denomination levelsKeeper
        private bool sendDenominationLevel;
        /// <summary>
        /// Threshold written by SetDenominationLevel together with the sendDenominationLevel flag.
        /// The two are written under lockHost, so a reader holding the lock sees them as a matching
        /// pair.
        /// </summary>
        private ushort denominationLevel;

        // private common dispense variables
        private DispenseStatePrivate dispenseStatePrivate;
        private uint replenishNumNotes;
        /// <summary>
        /// Module selected by SmartEmpty. For NV4000 logging, 0 is reported as "ALL".
        /// </summary>
        private byte moduleNumberToEmpty;
        /// <summary>
        /// Count for the single-denomination PayoutByDenomination. For a Payout All request this
        /// holds the resolved stored total rather than 0, so it is never 0 once a request has been
        /// accepted.
        /// </summary>
        private uint numNotesToPayout;
        // private object results
        private ValueCountryCode dispenseRequestValue;
        private readonly ValueCountryCode dispensedNoteValue;
        private ValueCountryCode dispensedValue;
        private readonly ValueCountryCode fraud_Attempt_Value_CountryCode;
        private readonly ValueCountryCode calibration_Failed_Value_CountryCode;

        /// <summary>
        /// One instance is reused across transactions. Each dispense-type request clears it with
        /// ClearDispenserTransactionData and then stamps the TransactionType, so it describes only
        /// the latest request.
        /// </summary>
        private readonly DispenserTransactionData dispenserTransactionData;

        /// <summary>
        /// Sized to currAssign.Length by Float. Channels past the end of the caller's array stay
        /// zero.
        /// </summary>
        private uint[] floatNoteCounts;

        /// <summary>
        /// Filled by the array overload of PayoutByDenomination, with the same padding rule as
        /// floatNoteCounts: for example a 6-channel table and input {0,2,1} give {0,2,1,0,0,0}.
        /// </summary>
        private uint[] payoutNoteCounts;

        //currencies in device
        private readonly List<string> Currencies;
        // note in bezel hold 
        private bool noteInBezelHold;
        private bool updateModules;
        private bool started; // used to track whether system thread has run at least once
        // only display message once instead of every poll
        private bool gotAllUnitInfo;
        private bool errorDuringPayout;
        private bool hostSetDenominationRouteRequest;
        private int hostSetRouteRequestIndex;
        private DenominationRoute hostSetRouteRequestRoute;
        // transaction state variables
        private Denomination[] preTransactionLevels;
        // vars for thread control
        private readonly ManualResetEvent terminateThreadEvent;
        /// <summary>
        /// CloseCashDeviceThreads waits on this for up to 1000 ms per running thread. Both thread
        /// starters reset it before starting, so a signal left from an earlier stop does not count.
        /// </summary>
        private readonly ManualResetEvent terminatedThreadEvent;
        /// <summary>
        /// Every accepted host request sets this to cut the poll delay short. Being a
        /// ManualResetEvent, it stays signalled until something resets it, so several requests made
        /// before the next wait all collapse into one wake-up.
        /// </summary>
        private readonly ManualResetEvent sendCommandToDevice_Event;
        // Dispenser flags tracking
        private bool dispenserTransactionCompleted;
        private bool jamRecoveryCompleted; // flag if host has completed collect for jam recovery
        private bool doNotSendCashboxPayoutOperationData;
        // note processing flags
        private bool firstPollSent; // cannot process notes until first message is sent
        // partial payout flags needed due to \ncorrect forced enable history 
        // of noteacceptor failing on incomplete payout with notes already stored
        private bool incompletePayoutSeen;
        private bool incompleteFloatSeen;
        private bool replenishCassetteRemoved;
        // note in escrow flag    
        public bool noteInEscrow { get; private set; }

        //smart currency 
        private bool SmartCurrencyUpdateDatasets;
        private int lastSmartCurrencyStatus;
        public List<SmartCurrencyDataset> SmartCurrencyData { get; private set; }
        public string SmartCurrencyActiveDataset { get; set; }

        //##################
        // delay between polls
        private WaitHandle[] waitHandlesPollDelay;

        //##########################
        // state of machine
        // Inhibits/Enables
        private UInt32 inhibits;
        private EnableState enableState;
        private EnableState refillState;
        //######################
        // device state
        public DispenserTransactionState dispenseState { get; private set; }


        //values to describe response states
        private string otherErrorString;
        /// <summary>
        /// When true, the SingleCurrency helpers refuse their requests. When false, they pair each
        /// value with Currencies[0].
        /// </summary>
        public bool isMultiCurrency { get; private set; }
        // number of channels to process on each poll
        private int number_of_channels;

        // only display message once instead of every poll
        private bool note_bezel_already_displayed;
        private bool note_bezel_already_displayed_first_time;

        /// <summary>
        /// Tells the two PayoutByDenomination overloads apart: false for one denomination with a
        /// note count, true for a per-channel note-count array. It is written before the lock and
        /// before validation.
        /// </summary>
        private bool payoutMultipleDenominations;

        // smart empty variables
        private int enabledDatasetResult;

        private bool initial_smartCurrency_channelInfo_updated;

        // delegate model for sending events to registered subscribers
        public event DeviceStateEventHandler DeviceStateChangedEvent;
        public event DeviceModuleStateEventHandler DeviceModuleStateChangedEvent;
        public event CashEventHandler CashEvent;
        public event ReplenishEventHandler ReplenishEvent;
        public event DispenserTransactionEventHandler DispenserTransactionEvent;

        public event MELMELIN.Events.DownloadStateEventHandler DownloadStateEvent;
        public event MELMELIN.Events.DownloadBlockEventHandler DownloadBlockEvent;

        public event SetDenominationRouteFinishedEventHandler SetDenominationRouteFinishedEvent;
        public event SmartCurrencyStatusEventHandler SmartCurrencyStatusEvent;

        // download status
        public DownloadStatus downloadStatus { get; private set; }

        // extra denomination for cashbox and Payout operation transactions
        uint jammedValue;
        string jammedCurrency = "";

        /// <summary>
        /// Shared by methods that build messages. SetDenominationInhibits replaces both builders
        /// with new ones under lockHost, so text from an earlier call is never carried into its log
        /// line.
        /// </summary>
        StringBuilder bld = new StringBuilder();  // string builder used for formatting
        StringBuilder commandBuilder = new StringBuilder();  // string builder used for formatting

        /// <summary>
        /// Each dispense entry point writes the caller's choice here before taking the lock and
        /// before any check. A rejected request therefore still leaves its value in place.
        /// </summary>
        bool internalDispenseToDefault = true;

        // Cash device modules list
        public CashDeviceModule[] cashDeviceModules { get; private set; }
        // SSP protocol version
        public uint sspProtocolVersion { get; private set; }

        /////////////////////////////////////////////                
        // THREAD SAFETY - THIRD PARTY LOCK OBJECT
        /////////////////////////////////////////////                           
        internal readonly object lockHost = new object();

        /////////////////////////////////////////////
        // Constructor
        /////////////////////////////////////////////
        public CashDevice()
        {
            // initialise state vars
            this.deviceState = DeviceState.NOT_CONNECTED;
            // Starting previous equal to current means the first real transition is seen as a
            // change from NOT_CONNECTED.
            this.deviceStatePrevious = DeviceState.NOT_CONNECTED;
            this.deviceError = DeviceError.NONE;

            this.dispenseStatePrivate = DispenseStatePrivate.IDLE;

            // share variables with the System Controller Thread
            this.terminateSystemThread = false;
            // Both events start unsignalled. The thread starters reset them again on every start,
            // so a second run after a stop begins clean.
            this.terminateThreadEvent = new ManualResetEvent(false);
            this.terminatedThreadEvent = new ManualResetEvent(false);
            this.sendCommandToDevice_Event = new ManualResetEvent(false);

            this.dispenseRequestValue = new ValueCountryCode();

            this.dispensedNoteValue = new ValueCountryCode();
            this.dispensedValue = new ValueCountryCode();

            this.fraud_Attempt_Value_CountryCode = new ValueCountryCode();

            this.calibration_Failed_Value_CountryCode = new ValueCountryCode();

            // Stays null until the first dispense-type request takes a clone of currAssign as the
            // before-levels.
            this.preTransactionLevels = null;
            // by default we start replenish cassette in replenish mode
            this.RC_CurrentMode = ReplenishmentCassetteMode.RC_MODE_REPLENISH;

            this.noteInBezelHold = false;

            this.dispenserTransactionCompleted = false;
            this.jamRecoveryCompleted = false;
            this.doNotSendCashboxPayoutOperationData = false;

            this.firstPollSent = false;
            this.noteInEscrow = false;

            this.updateModules = false;
            this.started = false;
            this.gotAllUnitInfo = false;
            this.errorDuringPayout = false;

            this.incompletePayoutSeen = false;
            this.incompleteFloatSeen = false;

            // All 32 bits set. SetInhibit clears a bit to inhibit a channel, so this starts with
            // every channel enabled in the mask.
            this.inhibits = 0xFFFFFFFF;

            // -1 marks that no note is currently being stacked, since valid channel indices start
            // at 0.
            currentDenominationIndexStacking = -1;

            this.dispenserTransactionData = new DispenserTransactionData();

            this.Currencies = new List<string>();

            // multi download status
            this.downloadStatus = new DownloadStatus();

            // The termination event comes first. A WaitAny over this array returns the lowest
            // signalled index, so a stop request wins over a pending command when both are set.
            waitHandlesPollDelay = new WaitHandle[2] { terminateThreadEvent, sendCommandToDevice_Event };

            this.unknown_stored_in_cashbox = 0;
            this.enabledDatasetResult = 0;
        }

        
        /*************************************************
      * 
      * METHODS
      * 
      * 
      * */
        /*******************************************
         * 
         * CASH DEVICE BASIC SETUP
         * 
         * ******************************************
         * */
        public CashSystemOpenResult Open(string comPort, byte sspAddress = 0, DeviceModel devModel = DeviceModel.NOTE_VALIDATOR, ulong encKey = 0x123456701234567, string logFilePath = null, bool logRawPackets = false)
        {
            // The whole open sequence runs under lockHost, so two concurrent Open calls cannot
            // both build a transport.
            lock(lockHost)
            {
                // A device that is open or downloading refuses a second Open before any new
                // transport replaces the one in use.
                if (this.isOpen || this.isDownloading)
                {
                    this.ssp.LogWrite("CashSystem.Open - failed - already open");
                    return CashSystemOpenResult.ALREADY_OPEN;
                }

                // New Transport layer function
                this.ssp = new MELMELIN.Comms.SSP(logFilePath);
                this.ssp.SSPlogRawPackets = logRawPackets;
                this.sspDev = this.ssp.AddDevice();
                this.sspDev.SSPAddress = sspAddress;
                // Per-device timeout handed to the SSP layer; its unit is whatever that layer
                // defines.
                this.sspDev.Timeout = 500;
                // The encryption key given to Open, 0x123456701234567 unless the caller passes
                // another, is fixed on the device record before the port opens.
                this.sspDev.SetFixedKey(encKey);

                this.comPort = comPort;

                // On failure the transport is disposed and isOpen stays false, so a later Open may
                // try again.
                if (!this.ssp.OpenComPort(comPort, 9600))
                {
                    this.ssp.LogWrite("CashSystem.Open - failed - com port error");
                    this.ssp.Dispose();
                    return CashSystemOpenResult.PORT_ERROR;
                }

                this.ssp.LogWrite("CashSystem.Open - OK");
                // isOpen is set only after the port opened, and it is what later Open calls test.
                this.isOpen = true;
                return CashSystemOpenResult.OK;
            }
        }

        /// <summary>
        /// Closes the port before stopping the threads, so a thread still running briefly finds the
        /// port closed. lockHost is re-entered inside closeComPort, which Monitor allows for the
        /// thread that already holds it.
        /// </summary>
        public void Close()
        {
            lock (this.lockHost)
            {
                closeComPort();
                isOpen = false;
                CloseCashDeviceThreads();
            }
        }

        /// <summary>
        /// Starts a system thread only when none was ever created or the previous one has finished.
        /// Calling it while the thread is alive does nothing.
        /// </summary>
        public void startRunning()
        {
            lock (this.lockHost)
            {
                if (cashDeviceThread == null) // first run
                {
                    Start_CashDevice_Thread();
                    return;
                }

                if (cashDeviceThread.IsAlive == false)
                {
                    Start_CashDevice_Thread();
                }
            }
        }

        /// <summary>
        /// Called only with lockHost held. Both events are reset before Start so a termination
        /// signal left from the last stop does not end the new thread at once. IsBackground lets
        /// the process exit without joining it.
        /// </summary>
        private void Start_CashDevice_Thread()
        {
            // Instantiate Polling Thread
            cashDeviceThread = new Thread(new ThreadStart(this.SystemThread));
            cashDeviceThread.Name = "CashDeviceSystemThread";
            cashDeviceThread.IsBackground = true;

            this.terminateThreadEvent.Reset();
            this.terminatedThreadEvent.Reset();

            this.ssp.LogWrite("##### CashDeviceThread STARTING #####\r\n");
            cashDeviceThread.Start();
            return;
        }

        /// <summary>
        /// Builds a new connection thread on every call without checking for an existing one. The
        /// state moves to CONNECTING right after Start, all under lockHost.
        /// </summary>
        public void Connect()
        {
            lock (this.lockHost)
            {
                // create connection thread
                cashDeviceConnectionThread = new Thread(new ThreadStart(this.SystemThread_Connection));
                cashDeviceConnectionThread.Name = "CashDeviceConnectionThread";
                cashDeviceConnectionThread.IsBackground = true;

                this.terminateThreadEvent.Reset();
                this.terminatedThreadEvent.Reset();

                this.ssp.LogWrite("##### CashDevice_Connection_Thread STARTING #####\r\n");
                cashDeviceConnectionThread.Start();
                // update device state
                this.deviceState = DeviceState.CONNECTING;
            }
        }

        /// <summary>
        /// Stops the threads and then clears the per-run flags, so the next startRunning begins as
        /// if no poll or incomplete payout or float had been seen.
        /// </summary>
        public void stopRunning()
        {
            lock (this.lockHost)
            {
                CloseCashDeviceThreads();
                // there is a need to set firstPollSent to false so one does not attempt to process notes
                // on poll occuring during SetCashboxPayoutLimit command
                started = false;
                firstPollSent = false;
                incompletePayoutSeen = false;
                incompleteFloatSeen = false;
            }
        }

        /// <summary>
        /// Marks the state NOT_CONNECTED before Close runs, so anything reading deviceState during
        /// shutdown already sees the disconnected state.
        /// </summary>
        public void Disconnect()
        {
            lock (this.lockHost)
            {
                this.deviceState = DeviceState.NOT_CONNECTED;
                Close();
            }
        }

        /// <summary>
        /// For each thread still alive, sets the exit flag, signals terminateThreadEvent and waits
        /// up to one second for terminatedThreadEvent. If that time passes it returns anyway;
        /// nothing here joins the threads.
        /// </summary>
        private void CloseCashDeviceThreads()
        {
            if (cashDeviceConnectionThread != null && cashDeviceConnectionThread.IsAlive)
            {
                terminateSystemThread = true;
                terminateThreadEvent.Set();
                terminatedThreadEvent.WaitOne(TimeSpan.FromMilliseconds(1000));
            }

            if (cashDeviceThread != null && cashDeviceThread.IsAlive)
            {
                terminateSystemThread = true;
                terminateThreadEvent.Set();
                terminatedThreadEvent.WaitOne(TimeSpan.FromMilliseconds(1000));
            }
        }
        
        /// <summary>
        /// Only acts when a transport exists. The disposed transport stays referenced in ssp
        /// afterwards.
        /// </summary>
        private void closeComPort()
        {
            lock (lockHost)
            {
                if (ssp != null)
                {
                    this.ssp.CloseComPort();
                    this.ssp.Dispose();
                }
            }
        }

        /***************************
         * 
         * BASIC INFO
         * 
         * **************************/

        // access for denomination values and inhibitions
        public Denomination[] currencyAssignment
        {
            // Returns a copy of the array taken under lockHost, so callers cannot reorder or
            // replace entries in the live table. Array.Clone is shallow: if Denomination is a
            // reference type, the element objects are still shared. Each read makes a fresh copy.
            get
            {
                lock (lockHost)
                {
                    if (currAssign == null)
                    {
                        return new Denomination[0];
                    }
                    return (Denomination[])currAssign.Clone();
                }
            }
        }

        public Sorter[] sorterRouteAssignment
        {
            get
            {
                lock (lockHost)
                {
                    if (sorterRouteAssign == null)
                    {
                        return new Sorter[0];
                    }
                    return (Sorter[])sorterRouteAssign.Clone();
                }
            }
        }

        /****************************
         * 
         * INHIBITION
         * 
         * **************************/
        public bool SetDenominationInhibitsSingleCurrency(List<uint> values, bool inhibit)
        {
            // A null list is rejected here as well as multi-currency mode, since the wrapping loop
            // below would otherwise fail on it.
            if (isMultiCurrency || values == null)
            {
                ssp.LogWrite("Host - " + (inhibit ? "Inhihbit " : "Uninhibit ") + (values == null ? "null" : values.ToString()) + " - single currency request in multi denomination mode - false");
                return false;
            }

            List<ValueCountryCode> valueCountryCode = new List<ValueCountryCode>();

            foreach (uint val in values)
            {
                // Each bare value is paired with the first known currency. {500, 1000} becomes
                // {500 Currencies[0], 1000 Currencies[0]}.
                valueCountryCode.Add(new ValueCountryCode(val, Currencies[0]));
            }

            return SetDenominationInhibits(valueCountryCode, inhibit);
        }

        /// <summary>
        /// Works in two passes: first every entry is checked, then inhibits are applied only if all
        /// passed. One bad entry rejects the whole list, so nothing is changed in part. Example: {5
        /// EUR, 7 EUR} where 7 EUR has no channel logs "Invalid denomination", returns false and
        /// leaves 5 EUR as it was.
        /// </summary>
        public bool SetDenominationInhibits(List<ValueCountryCode> valueCountryCodes, bool inhibit)
        {
            bool validCommand = true;
            int index;
            string messageError = "";
            string messageCommand = "";

            // The same lock guards currAssign and inhibits, which the poll thread reads.
            lock (lockHost)
            {
                // always initialise string builder
                bld = new StringBuilder();
                commandBuilder = new StringBuilder();

                // general checks first
                if (currAssign == null)
                {
                    bld.Append("Null Currency assignment ");
                    validCommand = false;
                }

                if (valueCountryCodes == null)
                {
                    bld.Append("Null Denominations ");
                    validCommand = false;
                }
                else
                {
                    // all specific checks
                    foreach (ValueCountryCode valueCountryCode in valueCountryCodes)
                    {
                        // A null entry fails the request but the loop goes on, so the log lists
                        // every problem in one line.
                        if (valueCountryCode == null)
                        {
                            validCommand = false;
                            commandBuilder.Append("Null ValueCountryCode, ");
                            continue;
                        }

                        // An index outside 0 to Length-1, including a negative not-found result,
                        // counts as invalid.
                        index = GetIndex(valueCountryCode);

                        if (index < 0 || index >= currAssign.Length)
                        {
                            bld.Append("Invalid denomination: " + valueCountryCode.ToString() + " ");
                            validCommand = false;
                        }
                        else
                        {
                            commandBuilder.Append(valueCountryCode.ToString() + ", ");
                        }
                    }
                }

                messageError = bld.ToString();
                messageCommand = commandBuilder.ToString();
                ssp.LogWrite("Host - " + (inhibit ? "Inhihbit " : "Uninhibit ") + messageCommand + (validCommand ? "" : messageError) + " - " + validCommand.ToString());

                // The apply pass repeats the lookup because indices from the first pass were not
                // kept. Duplicate entries just write the same bit twice.
                if (validCommand)
                {
                    foreach (ValueCountryCode valueCountryCode in valueCountryCodes)
                    {
                        SetInhibit((uint)GetIndex(valueCountryCode), inhibit);
                    }

                    // The flag tells the poll thread the mask is out of date, and the event wakes
                    // it to send the new mask.
                    inhibitsChanged = true;
                    sendCommandToDevice_Event.Set();
                }
            }
            return validCommand;
        }

        public bool SetDenominationInhibitSingleCurrency(uint value, bool inhibit)
        {
            if (isMultiCurrency)
            {
                ssp.LogWrite("Host - " + (inhibit ? "Inhihbit " : "Uninhibit ") + value.ToString() + " - single currency request in multi denomination mode - false");
                return false;
            }

            return SetDenominationInhibit(new ValueCountryCode(value, Currencies[0]), inhibit);
        }

        public bool SetDenominationInhibit(ValueCountryCode valueCountryCode, bool inhibit)
        {
            List<ValueCountryCode> valueCountryCodes = new List<ValueCountryCode>();
            valueCountryCodes.Add(valueCountryCode);

            return SetDenominationInhibits(valueCountryCodes, inhibit);
        }

        /// <summary>
        /// Index-based variant: channel index instead of value and currency, with the same log,
        /// mask update and wake-up on success.
        /// </summary>
        public bool SetDenominationInhibit(uint index, bool inhibit)
        {
            bool validCommand = true;
            string messageError = "";

            lock (lockHost)
            {
                // general check first
                if (currAssign == null)
                {
                    messageError = messageError + "Null Currency assignment ";
                    validCommand = false;
                }

                // specific check
                else if (index >= currAssign.Length)
                {
                    messageError = messageError + "Invalid denomination index: " + index.ToString() + " ";
                    validCommand = false;
                }

                // Only when the request is valid is the denomination at that index put in the log
                // line; otherwise the error text is logged.
                ssp.LogWrite("Host - " + (inhibit ? "Inhihbit " : "Uninhibit ") + (validCommand == true ? currAssign[index].ToString() : messageError) + " - " + validCommand.ToString());

                if (validCommand)
                {
                    SetInhibit(index, inhibit);
                    inhibitsChanged = true;
                    sendCommandToDevice_Event.Set();
                }
            }
            return validCommand;
        }

        /// <summary>
        /// Bit n of inhibits mirrors channel n: a cleared bit means inhibited. Example: index 3 on
        /// 0xFFFFFFFF gives 0xFFFFFFF7, and uninhibiting index 3 sets that bit back. The
        /// Denomination entry is kept in step so the two views agree.
        /// </summary>
        private void SetInhibit(uint index, bool inhibit)
        {
            if (inhibit)
            {
                this.inhibits &= ~((uint)1 << (int)index);
            }
            else
            {
                this.inhibits |= ((uint)1 << (int)index);
            }
            currAssign[index].IsInhibited = inhibit;
        }

        //##################
        // Float threshold set up method
        public bool SetDenominationLevel(ushort levelToSet = 0)
        {
            lock (lockHost)
            {
                this.sendDenominationLevel = true;
                this.denominationLevel = levelToSet;
                sendCommandToDevice_Event.Set();
            }
            return true;
        }

        /****************************
         * 
         * USER INITIATED Dispense Disperse Methods
         * 
         * **************************/
        public DispenseTransactionRequestResult DispenseValueSingleCurrency(uint value, bool dispenseToDefault = true)
        {
            if (isMultiCurrency)
            {
                ssp.LogWrite("Host - DispenseValue " + value.ToString() + " - single currency request in multi denomination mode - false");
                return DispenseTransactionRequestResult.MULTI_CURRENCY_MODE;
            }

            return DispenseValue(new ValueCountryCode(value, Currencies[0]), dispenseToDefault);
        }

        /// <summary>
        /// Checks run in order: device state, null currency, a 3-letter currency known to the
        /// dataset, then a non-zero value. The first failure is returned and logged. An accepted
        /// request only records state and wakes the poll thread; the result comes back later
        /// through DispenserTransactionEvent and dispenseState.
        /// </summary>
        public DispenseTransactionRequestResult DispenseValue(ValueCountryCode valueCountryCode, bool dispenseToDefault = true)
        {
            string hostLogMessage = "Host - DispenseValue " + valueCountryCode.ToString() + " ";
            internalDispenseToDefault = dispenseToDefault;

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                // general checks first
                if(checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                // The code must be non-null before its Length is read on the next check.
                if (valueCountryCode.CountryCode == null)
                {
                    ssp.LogWrite(hostLogMessage + "null" + " - " + DispenseTransactionRequestResult.INVALID_INPUT.ToString());
                    return DispenseTransactionRequestResult.INVALID_INPUT;
                }

                if (valueCountryCode.CountryCode.Length != 3 || IsCountryCodeInDataset(valueCountryCode.CountryCode) == false)
                {
                    ssp.LogWrite(hostLogMessage + valueCountryCode.CountryCode + " - " + DispenseTransactionRequestResult.INVALID_INPUT.ToString());
                    return DispenseTransactionRequestResult.INVALID_INPUT;
                }

                hostLogMessage += " - ";
                //specific check
                if (valueCountryCode.Value == 0) 
                {
                    ssp.LogWrite(hostLogMessage + DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT.ToString());
                    return DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT;
                }

                // A copy is kept, so a later request never writes into the caller's object.
                dispenseRequestValue = (ValueCountryCode)valueCountryCode.Clone();

                // Only the currency is seeded here; the dispensed amount is filled in as the
                // payout goes on.
                dispensedValue.CountryCode = valueCountryCode.CountryCode;

                // Clearing comes before the snapshot and the type stamp, so the new transaction's
                // data starts empty.
                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                //transaction result
                dispenserTransactionData.TransactionType = DispenserTransactionType.PAYOUT;

                // start the payout
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;
                // Public state goes to IN_PROGRESS together with the private REQUESTED state, both
                // under the lock, so a reader never sees one without the other.
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                sendCommandToDevice_Event.Set();
                ssp.LogWrite(hostLogMessage + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }
        }

        /// <summary>
        /// A note count of 0 means Payout All: the count becomes everything stored for that
        /// denomination. The checks on value and count run after that total is worked out, so a
        /// Payout All of an empty denomination returns NOT_ENOUGH_VALUE.
        /// </summary>
        public DispenseTransactionRequestResult PayoutByDenomination(ValueCountryCode denomination_to_payout, uint numNotesToPayout, bool dispenseToDefault = true)
        {
            string hostLogMessage = "Host - PayoutByDenomination ";
            uint realNumNotesToPayout = 0;

            payoutMultipleDenominations = false;
            internalDispenseToDefault = dispenseToDefault;

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                // general checks first
                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                // if num notes is set to 0, we have a Payout All command
                if (numNotesToPayout == 0)
                {
                    // Levels are read right after GetAllLevels, so the Stored counts summed below
                    // are the ones it leaves.
                    GetAllLevels();
                    // we are going to empty the cashbox of this denomination
                    for (int i = 0; i < currencyAssignment.Length; ++i)
                    {
                        // Every channel whose value and currency match is added in, so a
                        // denomination held on more than one channel is summed.
                        if (currencyAssignment[i].ValueCountryCode.Equals(denomination_to_payout))
                        {
                            uint additional_amount_stored = 0;
                            // Example on NV4000: 12 notes on the matched channel and a
                            // replenishment cassette entry storing 30, whose ValueCountryCode is
                            // that same instance, give 42 notes to pay.
                            if (deviceModel == DeviceModel.NV4000 && RC_DenominationForPayout != null && ReferenceEquals(currencyAssignment[i].ValueCountryCode,(RC_DenominationForPayout.ValueCountryCode)))
                            {
                                additional_amount_stored = RC_DenominationForPayout.Stored;
                            }
                            realNumNotesToPayout += currencyAssignment[i].Stored + additional_amount_stored;
                        }
                    }
                }
                else
                {
                    realNumNotesToPayout = numNotesToPayout;
                }

                // Zero value is rejected even for an explicit note count.
                if(denomination_to_payout.Value == 0)
                {
                    ssp.LogWrite(hostLogMessage + " command check failed: " + DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT.ToString() + " (" + denomination_to_payout.Value.ToString() + " " + denomination_to_payout.CountryCode + ")");
                    return DispenseTransactionRequestResult.CANNOT_PAY_EXACT_AMOUNT;
                }

                // Can only happen in the Payout All case, because an explicit count is non-zero by
                // then.
                if (realNumNotesToPayout == 0)
                {
                    ssp.LogWrite(hostLogMessage + "Payout All command check failed: No notes found - " + DispenseTransactionRequestResult.NOT_ENOUGH_VALUE.ToString());
                    return DispenseTransactionRequestResult.NOT_ENOUGH_VALUE;
                }

                this.numNotesToPayout = realNumNotesToPayout;

                // Fields are copied into the existing request object, so the caller's object is
                // not held.
                dispenseRequestValue.Value = denomination_to_payout.Value;
                dispenseRequestValue.CountryCode = denomination_to_payout.CountryCode;

                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                dispenserTransactionData.TransactionType = DispenserTransactionType.PAYOUT_BY_DENOMINATION;

                //set next state
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;

                // update device state
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                //inform poll thread
                sendCommandToDevice_Event.Set();
                ssp.LogWrite(hostLogMessage + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }           
        }

        /// <summary>
        /// Per-channel payout: noteCounts[i] notes from channel i. It passes true to NoteCountCheck
        /// where Float passes false.
        /// </summary>
        public DispenseTransactionRequestResult PayoutByDenomination(uint[] noteCounts, bool dispenseToDefault = true)
        {
            string hostLogMessage = "Host - PayoutByDenomination (Multiple Denominations) ";

            payoutMultipleDenominations = true;
            internalDispenseToDefault = dispenseToDefault;

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                // general check first
                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                DispenseTransactionRequestResult noteCountsCheck = NoteCountCheck(noteCounts, hostLogMessage, true);

                if (noteCountsCheck != DispenseTransactionRequestResult.OK)
                {
                    return noteCountsCheck;
                }

                // A fresh array the size of the channel table is built, so later changes to the
                // caller's array do not affect the payout, and missing trailing channels stay
                // zero.
                payoutNoteCounts = new uint[currAssign.Length];

               for (uint i = 0; i < noteCounts.Length; ++i)
                {
                    payoutNoteCounts[i] = noteCounts[i];
                }

                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                dispenserTransactionData.TransactionType = DispenserTransactionType.PAYOUT_BY_DENOMINATION;

                //set next state
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;

                // update device state
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                //inform poll thread
                sendCommandToDevice_Event.Set();
                ssp.LogWrite(hostLogMessage + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }
        }

        /// <summary>
        /// Same flow as the array overload of PayoutByDenomination, with its own counts array,
        /// FLOAT as the transaction type and false passed to NoteCountCheck.
        /// </summary>
        public DispenseTransactionRequestResult Float(uint[] noteCounts)
        {
            string hostLogMessage = "Host - Float ";

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                // general check first
                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                DispenseTransactionRequestResult noteCountsCheck = NoteCountCheck(noteCounts, hostLogMessage, false);
                if (noteCountsCheck != DispenseTransactionRequestResult.OK)
                {
                    return noteCountsCheck;
                }

                // Padded to the full table size, as with payoutNoteCounts.
                floatNoteCounts = new uint[currAssign.Length];

               for (uint i = 0; i < noteCounts.Length; ++i)
                {
                    floatNoteCounts[i] = noteCounts[i];
                }

                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                //transaction result
                dispenserTransactionData.TransactionType = DispenserTransactionType.FLOAT;

                //set next state
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;

                // update device state
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                //inform poll thread
                sendCommandToDevice_Event.Set();
                ssp.LogWrite(hostLogMessage + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }
        }

        /// <summary>
        /// Sends SetCashboxPayoutLimit straight away on the caller's thread under lockHost, then
        /// wakes the poll thread. It does not enter the dispense state machine, and it does not log
        /// on success.
        /// </summary>
        public DispenseTransactionRequestResult SetCashboxPayoutLimit(UInt32[] noteCounts)
        {
            string hostLogMessage = "Host - Set Cashbox Payout Limit ";
            
            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                // general check first
                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                // A null array or one longer than the channel table is rejected. A shorter one is
                // padded with zeros below.
                if (noteCounts == null || noteCounts.Length > currAssign.Length)
                {
                    ssp.LogWrite(hostLogMessage + "null" + " - " + DispenseTransactionRequestResult.INVALID_INPUT.ToString());
                    return DispenseTransactionRequestResult.INVALID_INPUT;
                }

                uint[] setCashboxPayoutLimitCounts = new uint[currAssign.Length];

                for (uint i = 0; i < noteCounts.Length; ++i)
                {
                    setCashboxPayoutLimitCounts[i] = noteCounts[i];
                }

                MELMELIN.Commands.SSPCmd.SetCashboxPayoutLimit(sspDev, setCashboxPayoutLimitCounts, currAssign);
                sendCommandToDevice_Event.Set();
                return DispenseTransactionRequestResult.OK;
            }
        }

        /// <summary>
        /// The log prefix is built only for NV4000. For other models the prefix is empty, so only
        /// the result text is logged.
        /// </summary>
        public DispenseTransactionRequestResult SmartEmpty(byte moduleNumber, bool NV4000 = false)
        {
            string moduleString = "";

            if (NV4000)
            {
                string moduleNumberString;

                // Module 0 is shown as ALL in the log; the number itself is stored unchanged.
                if (moduleNumber == 0)
                {
                    moduleNumberString = "ALL";
                }
                else
                {
                    moduleNumberString = moduleNumber.ToString();
                }

                moduleString = "Host - EmptyRecycler [" + moduleNumberString + "]";
            }

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(moduleString);

                // general check first
                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                // Handed to the poll thread together with the EMPTY type, which tells this request
                // apart from EmptyAll only through emptyCommand.
                moduleNumberToEmpty = moduleNumber;

                dispenserTransactionData.TransactionType = DispenserTransactionType.EMPTY;

                //set next state
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;

                // update device state
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                //inform poll thread
                sendCommandToDevice_Event.Set();
                ssp.LogWrite(moduleString + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }
        }

        /// <summary>
        /// Sets emptyCommand and otherwise follows SmartEmpty's flow with EMPTY as the type. The
        /// log prefix is empty, so only the result is logged.
        /// </summary>
        public DispenseTransactionRequestResult EmptyAll()
        {
            string hostLogMessage = "";

            lock (lockHost)
            {
                DispenseTransactionRequestResult checkResult = DeviceValidityCheck(hostLogMessage);

                if (checkResult != DispenseTransactionRequestResult.OK)
                {
                    return checkResult;
                }

                emptyCommand = true;

                ClearDispenserTransactionData();

                // save values before payout
                preTransactionLevels = (Denomination[])currAssign.Clone();

                dispenserTransactionData.TransactionType = DispenserTransactionType.EMPTY;

                //set next state
                dispenseStatePrivate = DispenseStatePrivate.REQUESTED;

                // update device state
                dispenseState = DispenserTransactionState.IN_PROGRESS;

                //inform poll thread
                sendCommandToDevice_Event.Set();
                ssp.LogWrite( hostLogMessage + DispenseTransactionRequestResult.OK.ToString());
                return DispenseTransactionRequestResult.OK;
            }

        }

        /// <summary>
        /// Single-currency shortcut for routing: refused in multi-currency mode, otherwise the
        /// value is paired with Currencies[0] and passed to SetDenominationRoute.
        /// </summary>
        public SetDenominationRouteRequestResult SetDenominationRouteSingleCurrency(uint value, DenominationRoute route)
        {
            if (isMultiCurrency)
            {
                ssp.LogWrite("Host - route " + value.ToString() + " - to " + route.ToString() + " - single currency request in multi denomination mode - false");
                return SetDenominationRouteRequestResult.MULTI_CURRENCY_MODE;
            }

            return SetDenominationRoute(new ValueCountryCode(value, Currencies[0]), route);
        }   
    }
}

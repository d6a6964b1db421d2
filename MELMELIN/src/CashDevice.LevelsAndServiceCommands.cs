/*
 * Sends SSP commands to the attached device while holding the shared lockHost monitor, checks the
 * status byte in ResponseData[0] against SSP_RESPONSE_OK, and parses the rest of ResponseData into
 * fields of the class. Level and payout replies hold a record count at offset 1 and then nine-byte
 * records from offset 2: a two-byte count, a four-byte value and a three-byte country code.
 * GetIndex maps each record's value and country code to a slot in currAssign, and the parsers
 * store the count in that slot. Service, counter, clock, coin and cashbox commands turn their
 * replies into text fields, built with the shared bld StringBuilder. Most public methods return
 * false when the send fails or the status is not OK, and then stop parsing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using MELMELIN.Comms;
using MELMELIN.Commands;
using System.Linq;

namespace MELMELIN
{
    public partial class CashDevice
    {
        /// <summary>
        /// Sends a route command for each denomination whose AcceptRoute differs from
        /// PreviousAcceptRoute, or for every denomination when force is true. It stops at the first
        /// failure. Entries already sent keep their updated PreviousAcceptRoute, so a later call
        /// without force resends only the entries that did not go through.
        /// </summary>
        private bool SetInitialRoutes(bool force)
        {
            lock (lockHost)
            {
                // The loop reads routes from this clone and passes the clone to
                // SetDenominationRoute. The bookkeeping after each reply is written back to
                // currAssign at the same index.
                Denomination[] denomList = (Denomination[])currAssign.Clone();

                for (int loop = 0; loop < denomList.Length; ++loop)
                {
                    // For example, with force false, AcceptRoute 1 and PreviousAcceptRoute 0 cause
                    // a send. Equal routes are skipped, so a second call right after a successful
                    // one sends nothing.
                    if ((denomList[loop].AcceptRoute != denomList[loop].PreviousAcceptRoute) || force)
                    {
                        if (!SSPCmd.SetDenominationRoute(sspDev, denomList[loop].AcceptRoute, loop, denomList))
                        {
                            return false;
                        }

                        // A command can be delivered and still be refused by the device, so the
                        // status byte is checked on its own.
                        if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                        {
                            return false;
                        }

                        // The route is recorded only after an OK reply, so a refused entry still
                        // differs from PreviousAcceptRoute and is retried on the next call.
                        currAssign[loop].PreviousAcceptRoute = denomList[loop].AcceptRoute;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Builds a five-byte custom packet: a command byte, the first three characters of country,
        /// and a zero byte. country must have at least three characters, or the indexing throws and
        /// nothing here catches it. Each char is cast to byte, so only its low eight bits are sent.
        /// </summary>
        private bool UpdateSmartCurrencyDataSet(string country)
        {
            lock (lockHost)
            {
                byte[] commandPacket = [
                    0x1A,
                    (byte)country[0],
                    (byte)country[1],
                    (byte)country[2],
                    0x00
                ];

                // Success needs both a completed exchange and an OK status byte. Either failing
                // gives false.
                if (SSPCmd.SendCustomCommand(sspDev, commandPacket, (byte)commandPacket.Length) && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Reads the dataset count from the GetSetup reply and then sends one two-byte custom query
        /// per dataset. Each OK reply is parsed into a SmartCurrencyDataset. Failed queries are
        /// skipped, so the list can be shorter than the count. The dataset index passed to each
        /// constructor keeps those gaps. If GetSetup fails, the list is empty.
        /// </summary>
        private List<SmartCurrency.SmartCurrencyDataset> UpdateSmartCurrencyData()
        {
            lock (lockHost)
            {
                List<SmartCurrency.SmartCurrencyDataset> SCcurrencyData = [];

                if (SSPCmd.GetSetup(sspDev))
                {
                    // The count is two bytes at offsets 2 and 3, read in host byte order. On a
                    // little-endian host, bytes 03 00 give three datasets.
                    ushort numDatasets = BitConverter.ToUInt16(sspDev.ResponseData, 2);

                    for (int dataset = 0; dataset < numDatasets; ++dataset)
                    {
                        // The dataset index goes into the second packet byte, cast to byte.
                        byte[] commandPacket = [
                            0x5E,
                            (byte)dataset
                        ];

                        if (SSPCmd.SendCustomCommand(sspDev, commandPacket, (byte)commandPacket.Length) && sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)
                        {
                            // The whole reply buffer is handed over from offset 0, including the
                            // status byte, together with the dataset index.
                            SCcurrencyData.Add(new SmartCurrency.SmartCurrencyDataset(sspDev.ResponseData, 0, dataset));
                        }
                    }
                }

                return SCcurrencyData;
            }
        }

        /// <summary>
        /// Poll the LevelCounts for the attached SMART Payout or SMART Hopper
        /// and save the values received in the Countries 
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetAllLevels()
        {
            // Refreshes the Stored count of each matching currAssign entry from the level records
            // in the reply. Any early return or exception leaves lastGetLevelsSuccessful false.
            lock (lockHost)
            {
                try
                {
                    // The flag is cleared before anything is sent, so it is true only after a call
                    // that parsed every record.
                    lastGetLevelsSuccessful = false; // reset flag

                    if (!SSPCmd.GetAllLevels(sspDev))
                    {
                        return false;
                    }

                    // The command went through but the device refused it, so nothing is parsed.
                    if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        return false; // error detected
                    }

                    // now parse the data
                    if (sspDev.ResponseDataLength > 1)
                    {
                        // ResponseData[1] holds the record count and each record takes nine bytes
                        // from offset 2. For record 1, the count sits at 11, the value at 13 and
                        // the code at 17.
                        for (int indexLevelCounter = 0; indexLevelCounter < sspDev.ResponseData[1]; ++indexLevelCounter)
                        {
                            uint value = BitConverter.ToUInt32(sspDev.ResponseData, 4 + (indexLevelCounter * 9));
                            // The three country code bytes are decoded as UTF-8, which gives a
                            // three-character string for ASCII codes and passes the length test in
                            // GetIndex.
                            string countryCode = System.Text.Encoding.UTF8.GetString(sspDev.ResponseData, 8 + (indexLevelCounter * 9), 3);

                            // A record whose value and code match no currAssign entry ends the
                            // whole call with false. Records parsed before it have already updated
                            // Stored.
                            int currAssignIndex = GetIndex(value, countryCode);

                            if (currAssignIndex >= 0)
                            {
                                // Stored takes the two-byte count at the start of the record, read
                                // in host byte order.
                                currAssign[currAssignIndex].Stored = BitConverter.ToUInt16(sspDev.ResponseData, 2 + (indexLevelCounter * 9));
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                    lastGetLevelsSuccessful = true; // set flag to reflect working success

                    return true;
                }
                catch (Exception)
                {
                    // An exception, for example a reply shorter than its record count implies,
                    // also returns false with the flag still cleared.
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads up to three reports with CashboxPayoutOperationData sub-codes 0, 1 and 2. It
        /// stores per-denomination counts in the dispenserTransactionData arrays, indexed like
        /// currAssign. It takes no lock of its own. Any failure returns false, and arrays filled
        /// before the failure keep their new values.
        /// </summary>
        private bool GetCashboxPayoutOperationData()
        {
            // ind is shared by all three loops. After the replenish loop, the offset read relies
            // on it equalling the record count.
            int ind = 0;
            bool getNotesPaidOut = true;
            bool getReplenishedData = true;

            // NV4000 reads all three reports. SMART_HOPPER_4, SMART_COIN_SYSTEM and
            // TWIN_SMART_COIN_SYSTEM read only sub-code 0. Every other model reads sub-codes 0 and
            // 1. Each branch sets both flags, so the initial values never survive.
            switch (deviceModel)
            {
                case DeviceModel.NV4000:
                    getNotesPaidOut = true;
                    getReplenishedData = true;
                    break;
                case DeviceModel.SMART_HOPPER_4:
                case DeviceModel.SMART_COIN_SYSTEM:
                case DeviceModel.TWIN_SMART_COIN_SYSTEM:
                    getNotesPaidOut = false;
                    getReplenishedData = false;
                    break;
                default:
                    getNotesPaidOut = true;
                    getReplenishedData = false;
                    break;
            }

            // get Notes sent to cashbox
            if (!SSPCmd.CashboxPayoutOperationData(sspDev, 0))
            {
                return false;
            }

            if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
            {
                return false;
            }

            if (sspDev.ResponseDataLength > 1)
            {
                // Uses the same nine-byte record layout as GetAllLevels: the count at +0, the
                // value at +2 and the country code at +6 from 2 + ind*9.
                for (ind = 0; ind < sspDev.ResponseData[1]; ++ind)
                {
                    uint value = BitConverter.ToUInt32(sspDev.ResponseData, 4 + (ind * 9));
                    string countryCode = System.Text.Encoding.UTF8.GetString(sspDev.ResponseData, 8 + (ind * 9), 3);

                    // An unmatched record aborts the method. Sub-codes 1 and 2 are then not
                    // requested.
                    int currAssignInd = GetIndex(value, countryCode);

                    if (currAssignInd >= 0)
                    {
                        dispenserTransactionData.denominationsToCashbox[currAssignInd] = BitConverter.ToUInt16(sspDev.ResponseData, 2 + (ind * 9));
                    }
                    else
                    {
                        return false;
                    }
                }

                // A four-byte count follows the last record. With two records, it is read at
                // offset 2 + 18 = 20.
                dispenserTransactionData.UnknownNotesToCashbox = BitConverter.ToUInt32(sspDev.ResponseData, 2 + (sspDev.ResponseData[1] * 9));
            }

            if (getNotesPaidOut) // Get value notes paid out
            {
                // Sub-code 1 lists counts per denomination in the same record layout, and they go
                // into denominationsPaidOut.
                if (!SSPCmd.CashboxPayoutOperationData(sspDev, 1))
                {
                    return false;
                }

                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }

                if (sspDev.ResponseDataLength > 1) // number of notes paid out
                {
                    for (ind = 0; ind < sspDev.ResponseData[1]; ++ind)
                    {
                        uint value = BitConverter.ToUInt32(sspDev.ResponseData, 4 + (ind * 9));
                        string countryCode = System.Text.Encoding.UTF8.GetString(sspDev.ResponseData, 8 + (ind * 9), 3);

                        int currAssignInd = GetIndex(value, countryCode);

                        if (currAssignInd >= 0)
                        {
                            // The offset is written as (ind * 9) + 2, the same count position as
                            // in the other loops.
                            dispenserTransactionData.denominationsPaidOut[currAssignInd] = BitConverter.ToUInt16(sspDev.ResponseData, (ind * 9) + 2);
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            //Get replenish data
            if (getReplenishedData)
            {
                // Sub-code 2 is only requested for NV4000, as set by the model switch above.
                if (!SSPCmd.CashboxPayoutOperationData(sspDev, 2))
                {
                    return false;
                }

                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }

                if (sspDev.ResponseDataLength > 1)
                {
                    // The starting contents do not matter, because each pass overwrites all nine
                    // bytes with the current record.
                    byte[] record = [0, 1, 2, 3, 4, 5, 6, 7, 8];

                    for (ind = 0; ind < sspDev.ResponseData[1]; ++ind)
                    {
                        // Copying the record to offset 0 puts the count at 0, the value at 2 and
                        // the country code at 6 within record.
                        Buffer.BlockCopy(sspDev.ResponseData, ((ind * 9) + 2), record, 0, 9);
                        uint currValue = BitConverter.ToUInt32(record, 2);
                        string currCountryCode = System.Text.Encoding.UTF8.GetString(record, 6, 3);

                        // Unlike the other loops, value and code are read from the copied record,
                        // so their offsets are relative to its start.
                        int currAssignInd = GetIndex(currValue, currCountryCode);

                        if (currAssignInd >= 0)
                        {
                            // The count is the first two bytes of the copied record.
                            dispenserTransactionData.denominationsReplenished[currAssignInd] = BitConverter.ToUInt16(record, 0);
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // After the loop, ind equals the record count, so this reads the four bytes
                    // right after the last record.
                    dispenserTransactionData.numReplenishRejectNotes = BitConverter.ToUInt32(sspDev.ResponseData, ((ind * 9) + 2));

                    // The offset 2 + count*9 also points just past the last record. With three
                    // records, it is 29.
                    dispenserTransactionData.UnknownNotesToTray = BitConverter.ToUInt32(sspDev.ResponseData, 2 + (sspDev.ResponseData[1] * 9));
                }
            }

            return true;
        }

        private int GetIndex(ValueCountryCode valueCountryCode)
        {
            // Unpacks the pair and uses the same search as the overload below.
            return GetIndex(valueCountryCode.Value, valueCountryCode.CountryCode);
        }

        /// <summary>
        /// Returns the first currAssign index whose Value equals value and whose CountryCode
        /// compares equal to countryCode under culture-sensitive, case-sensitive rules. Otherwise
        /// it returns -1. If value 500 and "EUR" sit at index 2, the result is 2. A null
        /// countryCode throws at the length test.
        /// </summary>
        private int GetIndex(uint value, string countryCode)
        {
            // Codes that are not exactly three characters skip the search and give -1. The parsers
            // then treat the record as unknown and abort.
            if (countryCode.Length == 3) // ignore it if it's invalid
            {
                for (int currLoop = 0; currLoop < currAssign.Length; ++currLoop)
                {
                    if ((currAssign[currLoop].Value == value) && (string.Compare(currAssign[currLoop].CountryCode, countryCode) == 0))
                    {
                        return currLoop;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Searches currencyAssignment rather than currAssign, using the same case-sensitive
        /// comparison as GetIndex. It takes no lock.
        /// </summary>
        private bool IsCountryCodeInDataset(string countryCode)
        {
            foreach (Denomination denomination in currencyAssignment)
            {
                if (string.Compare(denomination.CountryCode, countryCode) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calculates the current value contained in this device for a Country Code. 
        /// </summary>
        /// <param name="countryCode">The 3char Country Code to calculate the value of</param>
        /// <returns>The calculated value</returns>
        public uint GetStoredValue(string countryCode)
        {
            // Sums Value times Stored over every currencyAssignment entry with this country code.
            // Two entries of 10 with 5 stored and 20 with 2 stored give 50 + 40 = 90. An unknown
            // code adds nothing, so the result can be 0.
            lock (lockHost)
            {
                uint retVal = 0;

                foreach (Denomination denomination in currencyAssignment)
                {
                    if (string.Compare(denomination.CountryCode, countryCode) == 0)
                    {
                        // Stored reflects the last GetAllLevels or other level refresh, so this
                        // total is only as current as that refresh.
                        retVal += denomination.Value * denomination.Stored;
                    }
                }

                // In RC_MODE_PAYOUT, module 6 is added to the total without checking its country
                // code against countryCode.
                if (RC_CurrentMode == ReplenishmentCassetteMode.RC_MODE_PAYOUT)
                {
                    // Relies on cashDeviceModules having at least seven entries in this mode.
                    retVal += cashDeviceModules[6].Stored * cashDeviceModules[6].ValueCountryCode.Value;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Resets the per-transaction results before new data is gathered. numReplenishRejectNotes
        /// and UnknownNotesToTray are not reset here and keep their previous values.
        /// </summary>
        private void ClearDispenserTransactionData()
        {
            dispenserTransactionData.ErrorReason = DispenserTransactionErrorReason.NONE;

            dispensedValue.Value = 0;
            // The arrays are zeroed in place, so their lengths stay aligned with currAssign for
            // the index-based writes in GetCashboxPayoutOperationData.
            Array.Clear(dispenserTransactionData.denominationsPaidOut, 0, dispenserTransactionData.denominationsPaidOut.Length);
            Array.Clear(dispenserTransactionData.denominationsToCashbox, 0, dispenserTransactionData.denominationsToCashbox.Length);
            Array.Clear(dispenserTransactionData.denominationsReplenished, 0, dispenserTransactionData.denominationsReplenished.Length);
            dispenserTransactionData.UnknownNotesToCashbox = 0;
            // breakdownByDenominations starts as true and dispensedValueCountryCodes as null for
            // each new transaction.
            dispenserTransactionData.breakdownByDenominations = true;
            dispenserTransactionData.dispensedValueCountryCodes = null;
        }

        /// <summary>
        /// Builds one total per entry in currencies by adding value times count for each index of
        /// denoms whose currencyAssignment entry has that country code. denoms is indexed in
        /// parallel with currencyAssignment, which must be at least as long. For example, "EUR"
        /// with entries 5 EUR and 10 EUR and denoms [2, 1] gives 5*2 + 10*1 = 20.
        /// </summary>
        internal static ValueCountryCode[] GetValueCountryCodesFromIndexArray(Denomination[] currencyAssignment, List<string> currencies, uint[] denoms)
        {
            ValueCountryCode[] dispensedValue = new ValueCountryCode[currencies.Count];

            for (int ind = 0; ind < currencies.Count; ++ind)
            {
                // Each total starts at zero. A currency with no matching entries stays at zero,
                // and a duplicate currency gets its own identical total.
                dispensedValue[ind] = new ValueCountryCode(0, currencies[ind]);

                for (int ind2 = 0; ind2 < denoms.Length; ++ind2)
                {
                    if (string.Compare(currencyAssignment[ind2].ValueCountryCode.CountryCode, dispensedValue[ind].CountryCode) == 0)
                    {
                        // The product is uint arithmetic, so the total is in the same units as the
                        // denomination values.
                        dispensedValue[ind].Value += (currencyAssignment[ind2].ValueCountryCode.Value * denoms[ind2]);
                    }
                }
            }

            return dispensedValue;
        }

        /// <summary>
        /// Returns the hopper options (register values) from the device.
        /// Only valid in coin acceptor mode.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetHopperOptions()
        {
            // Reads the two register bytes into reg_0 and reg_1 and keeps a two-digit uppercase
            // hex copy of each, so 0x0A becomes "0A".
            lock (lockHost)
            {
                if (!SSPCmd.GetHopperOptions(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                // The reply must hold the status byte plus two register bytes. Shorter replies
                // leave the fields unchanged.
                if (sspDev.ResponseDataLength < 3)
                {
                    return false;
                }

                // now parse the data
                reg_0 = sspDev.ResponseData[1];
                reg_1 = sspDev.ResponseData[2];
                reg_0_hex_string = reg_0.ToString("X2");
                reg_1_hex_string = reg_1.ToString("X2");
                return true;
            }
        }

        /// <summary>
        /// Sets the hopper options (register values) of the device.
        /// Only valid in coin acceptor mode.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool SetHopperOptions(byte reg_0, byte reg_1)
        {
            // The reg_0 and reg_1 parameters hide the fields of the same name, so the stored
            // register fields are not updated here. GetHopperOptions reads them back.
            lock (lockHost)
            {
                if (!SSPCmd.SetHopperOptions(sspDev, reg_0, reg_1))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// This allows to get the index of the dataset containing the current (country & value) denominations
        /// </summary>
        private int GetCurrentDenominationIndexStacking(string currency, uint value)
        {
            // Returns the first currAssign index matching value and the country code, or -1.
            // ToLower makes the code match case-insensitively, so "eur" finds "EUR", unlike
            // GetIndex.
            int newIndexStacking = -1;
            for (int newLoopIndexStacking = 0; newLoopIndexStacking < currAssign.Length; ++newLoopIndexStacking)
            {
                if (currAssign[newLoopIndexStacking].CountryCode.ToLower() == currency.ToLower() && currAssign[newLoopIndexStacking].Value == value)
                {
                    newIndexStacking = newLoopIndexStacking;
                    break;
                }
            }
            return newIndexStacking;
        }

        /// <summary>
        /// Turns on or off Raw Data logging (low level)
        /// </summary>
        public void logRawPackets(bool rawPacketsOptionSelected = true)
        {
            // Check if consumer wants to LOG raw packets from low level communication.
            // With this flag initialized with a FALSE value at first, VERY USEFUL and recommended when 
            // serial ports keep crashing or some unexpected problem arises in serial communication. 
            // If you are sure everything is going fine in serial communication it's recommended to not
            // set up this flag to TRUE due to the possible speed implications in very verbose scenarios.
            lock (lockHost)
            {
                // The flag is set on the ssp object while lockHost is held, the same lock every
                // command method here takes.
                ssp.SSPlogRawPackets = rawPacketsOptionSelected;
            }
        }

        /// <summary>
        /// Returns the global error code.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetGlobalErrorCode()
        {
            // Stores the two error bytes from a reply that is exactly three bytes long.
            lock (lockHost)
            {
                if (!SSPCmd.GetGlobalErrorCode(sspDev))
                {
                    return false;
                }
                // The length is tested before the status byte, so any reply that is not exactly
                // status plus two bytes gives false, whatever its status.
                if (sspDev.ResponseDataLength != 3)
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                }
                // now parse the data
                globalErrorCode_0 = sspDev.ResponseData[1];
                globalErrorCode_1 = sspDev.ResponseData[2];
                return true;
            }
        }

        /// <summary>
        /// Returns the service information.
        /// The returned string will show the relevant information.
        /// </summary>
        /// <param name="subCommand">The sub command.</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetServiceInformation(byte subCommand)
        {
            // Formats the reply to a service sub-command into service_information_string. The try
            // block turns any parse exception into a logged false.
            lock (lockHost)
            {
                try
                {
                    if (!SSPCmd.GetServiceInformation(sspDev, subCommand))
                    {
                        return false;
                    }
                    if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                    {
                        return false;
                    } // error detected
                    // bld is a shared field and is replaced on each call, so text from an earlier
                    // command does not carry over.
                    bld = new StringBuilder();
                    service_information_string = "";
                    int informationToBeDisplayed;
                    // Sub-commands 0 and 4 dump the raw bytes. Sub-commands 1 to 3 read 32-bit
                    // counters at offsets 1, 5, 9 and 13 in host byte order. Any other value
                    // appends nothing, so the result is an empty string with true.
                    switch (subCommand)
                    {
                        case 0x00:
                            bld.Append(" (Date Information) \r\n");
                            // Every byte after the status is written as two hex digits and a
                            // space, so bytes 01 2A become "01 2A ".
                            for (int ind = 1; ind < sspDev.ResponseDataLength; ++ind)
                            {
                                bld.AppendFormat("{0:X2} ", sspDev.ResponseData[ind]);
                            }
                            bld.Append("\r\n");
                            break;

                        case 0x01:
                            bld.Append(" (Note Information) \r\n");
                            // A reply shorter than the counters it should hold makes BitConverter
                            // throw. The catch below handles it.
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 1);
                            bld.Append("Notes Since Maintenance Reset: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 5);
                            bld.Append("Notes Since Last Download: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 9);
                            bld.Append("Notes Since Power On: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 13);
                            bld.Append("Notes Since Last Jam: " + informationToBeDisplayed + "\n");
                            break;

                        case 0x02:
                            bld.Append(" (Accept Note Information) \r\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 1);
                            bld.Append("Accepted Notes Since Maintenance Reset: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 5);
                            bld.Append("Accepted Notes Since Last Download: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 9);
                            bld.Append("Accepted Notes Since Power On: " + informationToBeDisplayed + "\n");
                            break;

                        case 0x03:
                            bld.Append(" (Jam Information) \r\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 1);
                            bld.Append("Number of jams since Maintenance Reset: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 5);
                            bld.Append("Number of jams since Last Download: " + informationToBeDisplayed + "\n");
                            informationToBeDisplayed = BitConverter.ToInt32(sspDev.ResponseData, 9);
                            bld.Append("Number of jams in last 1000 Notes: " + informationToBeDisplayed + "\n");
                            break;

                        case 0x04:
                            bld.Append(" (Service Flags) \r\n");
                            for (int ind = 1; ind < sspDev.ResponseDataLength; ++ind)
                            {
                                bld.AppendFormat("{0:X2} ", sspDev.ResponseData[ind]);
                            }
                            bld.Append("\r\n");
                            break;
                    }

                    service_information_string = bld.ToString();
                    return true;
                }
                catch (Exception ex)
                {
                    // The string was already reset to empty, so a failed parse leaves no partial
                    // text in service_information_string.
                    ssp.LogWrite("GetServiceInformation Error: " + ex); // log exception or error and continue operation as is.
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the service information.
        /// The returned string will show the relevant information.
        /// </summary>
        /// <param name="module">The device.</param>
        /// <param name="subCommand">The sub command.</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetServiceInformation(byte module, byte subCommand)
        {
            // Formats the reply for a module and sub-command into service_information_string.
            // Module 5 is checked first, then sub-command 5, then the other sub-commands. There is
            // no try block here, so a short reply throws to the caller.
            lock (lockHost)
            {
                if (!SSPCmd.GetServiceInformation(sspDev, module, subCommand))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false;
                } // error detected
                service_information_string = "";
                bld = new StringBuilder();
                BitArray bit;
                int info;
                int serviceLevelValue;
                string serviceTypeRequired;
                bool serviceRequired;
                // Lifetime Counts
                byte[] lifetimeCyclesReverse;
                // For module 5, three 32-bit counters are read at offsets 1, 5 and 9 in host byte
                // order, whatever the sub-command.
                if (module == 5)
                {
                    bld.Append(" (Lifetime Counts) \r\n");
                    info = BitConverter.ToInt32(sspDev.ResponseData, 1);
                    bld.Append("Total cycles: " + info + "\r\n");
                    info = BitConverter.ToInt32(sspDev.ResponseData, 5);
                    bld.Append("Power on count: " + info + "\r\n");
                    info = BitConverter.ToInt32(sspDev.ResponseData, 9);
                    bld.Append("Power on time: " + info + "\r\n");
                }
                else if (subCommand == 5)
                {
                    bld.Append(" (Lifetime Counts) \r\n");
                    // The four bytes are copied and reversed on big-endian hosts, so they are
                    // always read as little-endian. Bytes 10 00 00 00 give 16.
                    lifetimeCyclesReverse = [sspDev.ResponseData[1], sspDev.ResponseData[2], sspDev.ResponseData[3], sspDev.ResponseData[4]];

                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(lifetimeCyclesReverse);
                    }

                    info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                    bld.Append("\nLifetime count of cycles : " + info + "\r\n");
                }
                else
                {
                    switch (subCommand)
                    {
                        // Get the service status.
                        case 0x00:
                            bld.Append(" (Service Status) ");

                            // BitArray enumerates the byte from the least significant bit, so the
                            // loop counter is the bit position from 0 to 7.
                            bit = new BitArray(new byte[] { sspDev.ResponseData[1] });

                            serviceLevelValue = 0;
                            serviceTypeRequired = "";
                            serviceRequired = false;
                            // Modules 0 and 2 share one list of service texts, module 1 has its
                            // own, and module 3 names only the first level. Other modules get only
                            // the header.
                            switch (module)
                            {
                                case 0x00: // Recycle
                                case 0x02: // Hopper
                                    bld.Append("\r\n");
                                    foreach (var bitObject in bit)
                                    {
                                        // A BitArray element formats as "True" or "False", so this
                                        // test is true for set bits.
                                        if (string.Format("{0}", bitObject).ToLower() != "false")
                                        {
                                            serviceRequired = true;
                                            // serviceLevelValue is the bit position, so bit 3 alone
                                            // is reported as level 4.
                                            bld.Append("Service Level: " + (serviceLevelValue + 1) + "\r\n  ");
                                            // Bits 5 to 7 have no entry and are reported as "N/A".
                                            // For example, 0x05 sets bits 0 and 2 and reports
                                            // levels 1 and 3.
                                            switch (serviceLevelValue)
                                            {
                                                case 0:
                                                    serviceTypeRequired = "Clean hopper bowl, check belt, clean light pipes and solenoids";
                                                    break;
                                                case 1:
                                                    serviceTypeRequired = "Replace disk";
                                                    break;
                                                case 2:
                                                    serviceTypeRequired = "Both Service Levels 1 and 2 are due";
                                                    break;
                                                case 3:
                                                    serviceTypeRequired = "Full Service";
                                                    break;
                                                case 4:
                                                    serviceTypeRequired = "EOL";
                                                    break;
                                                default:
                                                    serviceTypeRequired = "N/A";
                                                    break;
                                            }
                                            bld.Append("Service Type Required: " + serviceTypeRequired + " \r\n");
                                        }

                                        ++serviceLevelValue;
                                    }

                                    // serviceRequired stays false only when all eight bits are
                                    // clear.
                                    if (!serviceRequired)
                                    {
                                        bld.Append("\r\nNo Service required\r\n");
                                    }

                                    break;
                                // Same bit walk as for recycle and hopper, with the validator
                                // texts. serviceLevelValue started at 0 before the module switch,
                                // so the count runs from bit 0 here too.
                                case 0x01: // Validator
                                    bld.Append("\r\n");
                                    foreach (var bitObject in bit)
                                    {
                                        if (string.Format("{0}", bitObject).ToLower() != "false")
                                        {
                                            serviceRequired = true;
                                            bld.Append("Service Level: " + (serviceLevelValue + 1) + "\r\n  ");
                                            switch (serviceLevelValue)
                                            {
                                                case 0:
                                                    serviceTypeRequired = "Silicon spray & clean";
                                                    break;
                                                case 1:
                                                    serviceTypeRequired = "Replace disk and wear piece";
                                                    break;
                                                case 2:
                                                    serviceTypeRequired = "Both Service Levels 1 and 2 are due";
                                                    break;
                                                case 3:
                                                    serviceTypeRequired = "Full Service";
                                                    break;
                                                case 4:
                                                    serviceTypeRequired = "EOL";
                                                    break;
                                                default:
                                                    serviceTypeRequired = "N/A";
                                                    break;
                                            }
                                            bld.Append("Service Type Required: " + serviceTypeRequired + " \r\n");
                                        }

                                        ++serviceLevelValue;
                                    }

                                    if (!serviceRequired)
                                    {
                                        bld.Append("\r\nNo Service required");
                                    }

                                    break;
                                // Only bit 0 has a named service, and every other set bit reports
                                // "N/A".
                                case 0x03: // Comp Payout
                                    bld.Append("\r\n");
                                    foreach (var bitObject in bit)
                                    {
                                        if (string.Format("{0}", bitObject).ToLower() != "false")
                                        {
                                            serviceRequired = true;
                                            bld.Append("Service Level: " + (serviceLevelValue + 1) + "\r\n  ");
                                            if (serviceLevelValue == 0)
                                            {
                                                serviceTypeRequired = "Clean";
                                            }
                                            else
                                            {
                                                serviceTypeRequired = "N/A";
                                            }
                                            bld.Append("Service Type Required: " + serviceTypeRequired + " \r\n");
                                        }

                                        ++serviceLevelValue;
                                    }

                                    if (!serviceRequired)
                                    {
                                        bld.Append("\r\n(No Service required)");
                                    }

                                    break;

                                default:
                                    break;
                            }
                            break;

                        // Get the status of the current and next service.
                        case 0x01:
                            bld.Append(" (Next Service Due) ");
                            // Get the status of the next service level 1.
                            bld.Append("\r\nService Level 1:\r\n");
                            // The level 1 count is four bytes from offset 2, and byte 1 is
                            // skipped. They are reversed on big-endian hosts so they are always
                            // read little-endian.
                            lifetimeCyclesReverse = [sspDev.ResponseData[2], sspDev.ResponseData[3], sspDev.ResponseData[4], sspDev.ResponseData[5]];

                            if (!BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(lifetimeCyclesReverse);
                            }

                            info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                            bld.Append("  Number of Cycles until the next Service Level 1 is required. : " + info + "\r\n");

                            // Get the status of the next service level 2.
                            if (module <= 0x02)
                            {
                                // Only modules 0 to 2 get a second count, four bytes from offset
                                // 7, with byte 6 skipped.
                                bld.Append("Service Level 2:\r\n");
                                lifetimeCyclesReverse = [sspDev.ResponseData[7], sspDev.ResponseData[8], sspDev.ResponseData[9], sspDev.ResponseData[10]];

                                if (!BitConverter.IsLittleEndian)
                                {
                                    Array.Reverse(lifetimeCyclesReverse);
                                }

                                info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                                bld.Append("  Number of Cycles until the next Service Level 2 is required. : " + info + "\r\n");
                            }
                            break;

                        // Get the last service information.
                        case 0x02:
                            // The reply holds three groups of three bytes: a service type, then
                            // two bytes printed as mm/yy. Each of those is padded to two digits,
                            // so 3 becomes 03.
                            bld.Append(" (Last Service Information) ");
                            bld.Append("\r\nDate Format: mm/yy");
                            bld.Append("\r\nService Type " + sspDev.ResponseData[1] + ":");
                            bld.Append("\r\n  Date:  " + sspDev.ResponseData[2].ToString("D2") + "/" + sspDev.ResponseData[3].ToString("D2"));
                            bld.Append("\r\nService Type " + sspDev.ResponseData[4] + ":");
                            bld.Append("\r\n  Date:  " + sspDev.ResponseData[5].ToString("D2") + "/" + sspDev.ResponseData[6].ToString("D2"));
                            bld.Append("\r\nService Type " + sspDev.ResponseData[7] + ":");
                            bld.Append("\r\n  Date:  " + sspDev.ResponseData[8].ToString("D2") + "/" + sspDev.ResponseData[9].ToString("D2") + "\r\n");
                            break;

                        // Get the LifeTime Cycles.
                        // case 0x05: handled above
                        // Get the performance.
                        case 0x04:
                            bld.Append(" (Performance Since Last Service) ");
                            // Coins processed, jams and calibration failures are four-byte
                            // little-endian counts at offsets 1, 6 and 10. Offset 5 holds a
                            // one-byte acceptance percentage printed as is.
                            lifetimeCyclesReverse = [sspDev.ResponseData[1], sspDev.ResponseData[2], sspDev.ResponseData[3], sspDev.ResponseData[4]];

                            if (!BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(lifetimeCyclesReverse);
                            }

                            info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                            bld.Append("\r\nNumber of coins processed since last service:  " + info);
                            bld.Append("\r\nAcceptance percentage since last service:  " + sspDev.ResponseData[5]);
                            lifetimeCyclesReverse = [sspDev.ResponseData[6], sspDev.ResponseData[7], sspDev.ResponseData[8], sspDev.ResponseData[9]];

                            if (!BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(lifetimeCyclesReverse);
                            }

                            info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                            bld.Append("\r\nNumber of jams since last service: " + info);
                            lifetimeCyclesReverse = [sspDev.ResponseData[10], sspDev.ResponseData[11], sspDev.ResponseData[12], sspDev.ResponseData[13]];

                            if (!BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(lifetimeCyclesReverse);
                            }

                            info = BitConverter.ToInt32(lifetimeCyclesReverse, 0);
                            bld.Append("\r\n Number of calibration failures since last service : " + info + "\r\n");
                            break;

                        // Unknown sub-commands still return true and dump the raw reply bytes
                        // after the status as hex.
                        default:
                            for (int ind = 1; ind < sspDev.ResponseDataLength; ++ind)
                            {
                                bld.AppendFormat("{0:X2} ", sspDev.ResponseData[ind]);
                            }
                            break;
                    }
                }
                service_information_string = bld.ToString();
                return true;
            }
        }

        /// <summary>
        /// Sets the service information.
        /// Allows certain service information to be written to the device.
        /// </summary>
        /// <param name="module">The device to target.</param>
        /// <param name="serviceType">The service type for that module.</param>
        /// <param name="month">The month as a byte.</param>
        /// <param name="year">The year as a byte.</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool SetServiceInformation(byte module, byte serviceType, byte month, byte year)
        {
            // Passes the module, service type, month and year bytes through unchanged and reports
            // only whether the device answered OK.
            lock (lockHost)
            {
                if (!SSPCmd.SetServiceInformation(sspDev, module, serviceType, month, year))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Sets the maintenance information.
        /// Use this command to reset the maintenance information in device.
        /// </summary>
        /// <param name="weekNumber1_ascii_byte">The first byte of the week number as ASCII byte:"weekNumber / 10" as invariant char.</param>
        /// <param name="weekNumber2_ascii_byte">The second byte of the week number as ASCII byte:"weekNumber % 10" as invariant char.</param>
        /// <param name="yearNumber1_ascii_byte">The first byte of the year number as ASCII byte:"(year / 10) % 10" as invariant char.</param>
        /// <param name="yearNumber2_ascii_byte">The second byte of the year number as ASCII byte:"year % 10" as invariant char.</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool SetServiceInformation_MaintenanceReset(byte weekNumber1_ascii_byte, byte weekNumber2_ascii_byte, byte yearNumber1_ascii_byte, byte yearNumber2_ascii_byte)
        {
            // The four ASCII digit bytes are sent as given. For week 7, the caller passes '0' and
            // '7'.
            lock (lockHost)
            {
                if (!SSPCmd.SetServiceInformation_MaintenanceReset(sspDev, weekNumber1_ascii_byte, weekNumber2_ascii_byte, yearNumber1_ascii_byte, yearNumber2_ascii_byte))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Set the No Payin setting in the device.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool SetNoPayinCount(byte count)
        {
            // Sends the requested count and then stores the byte at offset 1 of the reply in
            // noPayinCount. The field holds the device's answer, not the argument.
            lock (lockHost)
            {
                if (!SSPCmd.SetNoPayinCount(sspDev, count))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                noPayinCount = sspDev.ResponseData[1];
                return true;
            }
        }

        /// <summary>
        /// Purge opertation, ensure the SSP device is in enabled
        /// and no payin is allowed before the opertation can perform
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool Purge()
        {
            // Purges with no target argument. Only the send result and status byte decide the
            // result.
            lock (lockHost)
            {
                if (!SSPCmd.Purge(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Purge a device, ensure the SSP device is in enabled
        /// and no payin is allowed before the opertation can perform
        /// </summary>
        /// <param name="device">The device to purge</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool Purge(byte device)
        {
            // Same exchange as the plain Purge, with the device byte passed through.
            lock (lockHost)
            {
                if (!SSPCmd.Purge(sspDev, device))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Purge a hopper, ensure the SSP device is in enabled
        /// and no payin is allowed before the opertation can perform
        /// </summary>
        /// <param name="device">The device to purge</param>
        /// <param name="hopper">The hopper device to purge</param>
        /// <returns>True if the command sent and Response received</returns>
        public bool Purge(byte device, byte hopper)
        {
            // Same exchange again, with both device and hopper bytes passed through.
            lock (lockHost)
            {
                if (!SSPCmd.Purge(sspDev, device, hopper))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the coin acceptance data for a device.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetCoinAcceptance(byte device)
        {
            // Turns the coin acceptance reply into a hex dump in coinAcceptance_string. A refused
            // or failed command leaves the previous string in place.
            lock (lockHost)
            {
                if (!SSPCmd.GetCoinAcceptance(sspDev, device))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }

                // now parse the data
                coinAcceptance_string = "";
                bld = new StringBuilder();
                // Each byte after the status becomes two hex digits and a space.
                for (int ind = 1; ind < sspDev.ResponseDataLength; ++ind)
                {
                    bld.AppendFormat("{0:X2} ", sspDev.ResponseData[ind]);
                }
                coinAcceptance_string = bld.ToString();
                return true;
            }
        }

        /// <summary>
        /// Returns the global counter set.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool GetCounters()
        {
            // Formats the counter set into counters_string using a layout chosen by deviceModel. A
            // model not listed produces an empty string. A parse exception sets "Error", logs it
            // and still returns true.
            lock (lockHost)
            {
                if (!SSPCmd.GetCounters(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }

                // now parse the data
                counters_string = "";
                bld = new StringBuilder();
                byte counterNumber;
                int counterValue;
                try
                {
                    switch (deviceModel)
                    {
                        case DeviceModel.SMART_HOPPER_4:
                        case DeviceModel.SMART_COIN_SYSTEM:
                        case DeviceModel.TWIN_SMART_COIN_SYSTEM:
                            // The coin models hold a count byte at offset 1, then nine 32-bit
                            // counters at offsets 2 + 4k in host byte order. The fourth, hopper
                            // jams, is at 14.
                            counterNumber = sspDev.ResponseData[1];
                            bld.Append("Number of counters in set: " + counterNumber + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 2);
                            bld.Append("Coins paid out, including to cashbox: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 6);
                            bld.Append("Coins paid in: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 10);
                            bld.Append("Feeder rejects: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 14);
                            bld.Append("Hopper jams: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 18);
                            bld.Append("Feeder jams: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 22);
                            bld.Append("Fraud attempts: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 26);
                            bld.Append("Calibration Fails: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 30);
                            bld.Append("Resets: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 34);
                            bld.Append("Coins sent to cashbox: " + counterValue + "\n");
                            break;
                        case DeviceModel.NOTE_VALIDATOR:
                        case DeviceModel.SPECTRAL_DEVICE:
                        case DeviceModel.NV4000:
                        case DeviceModel.SMART_CURRENCY_SYSTEM:
                            // The note models use the same layout with five counters, from offset
                            // 2 to offset 18.
                            counterNumber = sspDev.ResponseData[1];
                            bld.Append("Number of counters in set: " + counterNumber + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 2);
                            bld.Append("Stacked: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 6);
                            bld.Append("Stored: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 10);
                            bld.Append("Dispensed: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 14);
                            bld.Append("Transferred to stack: " + counterValue + "\n");
                            counterValue = BitConverter.ToInt32(sspDev.ResponseData, 18);
                            bld.Append("Rejected: " + counterValue + "\n");
                            break;
                    }
                    counters_string = bld.ToString();
                }
                catch (Exception ex)
                {
                    // The method still returns true after this, so callers must check for "Error"
                    // in counters_string.
                    counters_string = "Error";
                    ssp.LogWrite("GetCountersSCS Error: " + ex); // log exception or error and continue operation as is.
                }
                return true;
            }
        }

        /// <summary>
        /// Sends the coin stir command for the given number of seconds.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool CoinStir(byte seconds)
        {
            // Sends the stir time in seconds and reports only whether the device answered OK.
            lock (lockHost)
            {
                if (!SSPCmd.CoinStir(sspDev, seconds))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <summary>
        /// Sends the coin stir command for the given number of seconds and mode.
        /// </summary>
        /// <returns>True if the command sent and Response received</returns>
        public bool CoinStir(byte seconds, byte modeByte)
        {
            // Same as the one-argument CoinStir, with a mode byte passed through.
            lock (lockHost)
            {
                if (!SSPCmd.CoinStir(sspDev, seconds, modeByte))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool GetCoinsExit()
        {
            // Stores two 16-bit counts, read in host byte order: the payout request at offset 1
            // and the coins seen at the exit sensor at offset 3.
            lock (lockHost)
            {
                if (!SSPCmd.GetCoinsExit(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }

                // now parse the data
                coins_payout_request = BitConverter.ToUInt16(sspDev.ResponseData, 1);
                coins_seen_at_exit_sensor = BitConverter.ToUInt16(sspDev.ResponseData, 3);

                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool SetRealTimeClock(byte day, byte month, byte year, byte hour, byte minute, byte second)
        {
            // Passes the six clock bytes in the order day, month, year, hour, minute, second, and
            // reports only the OK status.
            lock (lockHost)
            {
                if (!SSPCmd.SetRealTimeClock(sspDev, day, month, year, hour, minute, second))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool GetRealTimeClock()
        {
            // Formats the clock reply into real_time_clock_string. It expects day, month,
            // two-digit year, hour, minute and second in bytes 1 to 6. Bytes after 6 are ignored.
            lock (lockHost)
            {
                if (!SSPCmd.GetRealTimeClock(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }

                // now parse the data
                real_time_clock_string = "";
                bld = new StringBuilder();
                for (int ind = 1; ind < sspDev.ResponseDataLength; ++ind)
                {
                    // Each position is formatted by its index. Hour 9, minute 7 and second 2 give
                    // "09:07:02 ".
                    switch (ind)
                    {
                        case 1: //DD
                            bld.Append($"{sspDev.ResponseData[ind]} ");
                            break;
                        case 2: //MM
                            // The month byte is one-based and the Month enum is indexed from zero,
                            // hence the subtraction. A byte outside the enum's range prints as a
                            // number.
                            Month month = (Month)(sspDev.ResponseData[ind] - 1);
                            string monthName = month.ToString() + " ";
                            bld.Append(monthName);
                            break;
                        case 3: //YY
                            // The year byte is padded to two digits after a literal "20".
                            bld.Append($"20{sspDev.ResponseData[ind]:D2} ");
                            break;
                        case 4: //HH
                            bld.Append($"{sspDev.ResponseData[ind]:D2}:");
                            break;
                        case 5: //MM
                            bld.Append($"{sspDev.ResponseData[ind]:D2}:");
                            break;
                        case 6: //SS
                            bld.Append($"{sspDev.ResponseData[ind]:D2} ");
                            break;
                        default:
                            break;
                    }
                }
                real_time_clock_string = bld.ToString();
                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool SetCashboxLevels(ushort numCoinsToAdd, uint denomination, string countryCode)
        {
            // Sends a count to add for one denomination value and country code, and reports only
            // the OK status.
            lock (lockHost)
            {
                if (!SSPCmd.SetCashboxLevels(sspDev, numCoinsToAdd, denomination, countryCode))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool ClearCashboxLevels()
        {
            // Sends the clear command with no arguments and reports only the OK status.
            lock (lockHost)
            {
                if (!SSPCmd.ClearCashboxLevels(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }
                return true;
            }
        }

        /// <returns>True if the command sent and Response received</returns>
        public bool GetCashboxLevels()
        {
            // Formats the cashbox levels into cashbox_levels_string. The string is cleared before
            // sending, so any false result leaves it empty or holding the error text.
            lock (lockHost)
            {
                cashbox_levels_string = "";
                if (!SSPCmd.GetCashboxLevels(sspDev))
                {
                    return false;
                }
                if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK)
                {
                    return false; // error detected
                }

                // now parse the data
                bld = new StringBuilder();
                byte numDenoms;
                int count;
                string countryCode;
                int offset;

                try
                {
                    numDenoms = sspDev.ResponseData[1];
                    bld.Append("Number of denominations in device: " + numDenoms + "\n");

                    offset = 2;

                    // Each of the numDenoms records takes nine bytes from offset 2: a two-byte
                    // count, a four-byte value and a three-byte code.
                    for (int currLoop = 0; currLoop < numDenoms; ++currLoop)
                    {

                        count = BitConverter.ToUInt16(sspDev.ResponseData, offset);
                        bld.Append(count + " x ");
                        // The value field is read as a signed 32-bit number into the same variable
                        // used for the count.
                        count = BitConverter.ToInt32(sspDev.ResponseData, offset + 2);
                        bld.Append(count + " ");
                        countryCode = Encoding.UTF8.GetString(sspDev.ResponseData, offset + 6, 3);
                        bld.Append(countryCode + "\n");

                        offset += 9;
                    }
                    // Unknown coins follow the last record. With two records, they are read at
                    // offset 2 + 18 = 20.
                    count = BitConverter.ToInt32(sspDev.ResponseData, offset);
                    bld.Append("Quantity of unknown coins: " + count + "\n");
                    cashbox_levels_string = bld.ToString();
                }

                catch (Exception ex)
                {
                    // A reply shorter than its records implies lands here. The exception text is
                    // kept in the string and the method returns false.
                    cashbox_levels_string = $"Error:\n{ex}\n";
                    ssp.LogWrite("GetCashboxLevels Error: " + ex); // log exception or error and continue operation as is.
                    return false;
                }

                return true;
            }
        }
    }
}

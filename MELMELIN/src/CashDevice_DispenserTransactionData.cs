using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MELMELIN.Comms;
using System.IO.Ports;
using System.Net.Sockets;
using MELMELIN.Events;
using MELMELIN.SmartCurrency;
using System.Resources;

namespace MELMELIN
{
    /// <summary>
    /// A simplified version of DispenserTransactionData, which does not support multiple currency (multiple Country Codes)
    /// </summary>
    public class DispenserTransactionDataSingleCurrency : ICloneable
    {
        /// <summary>
        /// Denomination table shared with the source object; each position here lines up with the
        /// same position in the three count arrays below.
        /// </summary>
        internal Denomination[] currencyAssignment;
        internal List<string> Currencies;

        /// <summary>
        /// Create a single currency copy of the supplied dispense transaction data
        /// </summary>
        public DispenserTransactionDataSingleCurrency(DispenserTransactionData dispenserTransactionData)
        {
            // Array and list assignments copy references only, so this object and its source share
            // the same denomination table, currency list and count arrays. A later change to the
            // counts in either object shows in both.
            currencyAssignment = dispenserTransactionData.currencyAssignment;
            Currencies = dispenserTransactionData.Currencies;

            TransactionType = dispenserTransactionData.TransactionType;
            ErrorReason = dispenserTransactionData.ErrorReason;

            // Each count array is indexed like currencyAssignment: entry i is the number of notes
            // of currencyAssignment[i].
            denominationsPaidOut = dispenserTransactionData.denominationsPaidOut;
            denominationsToCashbox = dispenserTransactionData.denominationsToCashbox;
            denominationsReplenished = dispenserTransactionData.denominationsReplenished;

            UnknownNotesToCashbox = dispenserTransactionData.UnknownNotesToCashbox;
            numReplenishRejectNotes = dispenserTransactionData.numReplenishRejectNotes;
            UnknownNotesToTray = dispenserTransactionData.UnknownNotesToTray;
        }

        /// <summary>
        /// The dispense transaction conducted
        /// </summary>
        public DispenserTransactionType TransactionType { get; internal set; }
        /// <summary>
        /// Indicates why the dispense transaction failed
        /// </summary>
        public DispenserTransactionErrorReason ErrorReason { get; internal set; }

        /// <summary>
        /// Number of notes that could not be identified during the dispense transaction, and sent to cashbox
        /// </summary>
        public uint UnknownNotesToCashbox { get; internal set; }
        /// <summary>
        /// Number of notes that could not be identified during the dispense transaction, and remain in dispenser tray
        /// </summary>
        public uint UnknownNotesToTray { get; internal set; }
        /// <summary>
        /// Total number of notes returned during the Replenishing Reject process, sent to the dispenser's tray. Useful for unpaired notes in the Replenishing Reject Slot
        /// </summary>
        public uint numReplenishRejectNotes { get; internal set; }

        /// <summary>
        /// The value dispensed in Payout or LowLevelPayout
        /// </summary>
        public uint DispensedValue => CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsPaidOut)[0].Value;

        /// <summary>
        /// The value of notes sent to the CashBox
        /// </summary>
        public uint CashboxValue => CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsToCashbox)[0].Value;

        /// <summary>
        /// The value of notes sent to the Replenishing Reject tray
        /// </summary>
        public uint ReplenishedValue => CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsReplenished)[0].Value;

        /// <summary>
        /// The string description of values dispensed, replenished or sent to the CashBox
        /// </summary>
        public override string ToString()
        {
            // Sections are built in a fixed order: status, paid out, to cashbox, replenished, then
            // replenish reject. Each section is wrapped in "[total : counts]".
            string dataString = "";

            uint _DispensedValue = DispensedValue;
            uint _CashboxValue = CashboxValue;
            uint _ReplenishedValue = ReplenishedValue;
            uint _numReplenishRejectNotes = numReplenishRejectNotes;

            if (ErrorReason != DispenserTransactionErrorReason.NONE)
            {
                dataString += "Did not complete : " + ErrorReason.ToString() + " ";
            }
            // Only the error branch above writes to the string, so this test acts as its else
            // branch.
            if (dataString == "")
            {
                dataString += "Completed ";
            }
            dataString += "- ";

            bool commaNeeded = false;

            dataString += "\n\r\tPaid out\t\t\t[" + _DispensedValue.ToString();
            // The per-denomination breakdown is written only when the section total is non-zero.
            // With a zero total the section reads "[0]".
            if (_DispensedValue > 0)
            {
                dataString += " : ";
                commaNeeded = false;

                // Only denominations with a non-zero count are listed. Example: counts {0,2,1}
                // over values {5,10,20} gives "2 x 10, 1 x 20".
                for (uint i = 0; i < denominationsPaidOut.Length; i++)
                {
                    if (denominationsPaidOut[i] > 0)
                    {
                        if (commaNeeded)
                        {
                            dataString += ", ";    // Only separate entries by comma
                        }

                        dataString += denominationsPaidOut[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                        commaNeeded = true;
                    }
                }
            }
            dataString += "]";

            commaNeeded = false;
            dataString += $"\n\r\tTo Cashbox\t\t[{_CashboxValue}";
            if (_CashboxValue > 0)
            {
                dataString += " : ";
                commaNeeded = false;

                for (uint i = 0; i < denominationsToCashbox.Length; i++)
                {
                    if (denominationsToCashbox[i] > 0)
                    {
                        if (commaNeeded)
                        {
                            dataString += ", ";    // Only separate entries by comma
                        }

                        dataString += denominationsToCashbox[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                        commaNeeded = true;
                    }
                }
                // Unknown notes have no denomination, so they are added after the known ones with
                // the label "unknown". They appear only when the cashbox value is non-zero.
                if (UnknownNotesToCashbox > 0)
                {
                    if (commaNeeded)
                    {
                        dataString += ", ";    // Only separate entries by comma
                    }

                    dataString += UnknownNotesToCashbox.ToString() + " x unknown";
                    commaNeeded = true;
                }
            }
            dataString += "]";

            commaNeeded = false;
            dataString += $"\n\r\tReplenished\t\t[{_ReplenishedValue}";
            if (_ReplenishedValue > 0)
            {
                dataString += " : ";
                commaNeeded = false;

                for (uint i = 0; i < denominationsReplenished.Length; i++)
                {
                    if (denominationsReplenished[i] > 0)
                    {
                        if (commaNeeded)
                        {
                            dataString += ", ";    // Only separate entries by comma
                        }

                        dataString += denominationsReplenished[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                        commaNeeded = true;
                    }
                }
                // Unknown notes left in the tray are reported under Replenished, inside the same
                // non-zero check.
                if (UnknownNotesToTray > 0)
                {
                    if (commaNeeded)
                    {
                        dataString += ", ";    // Only separate entries by comma
                    }

                    dataString += UnknownNotesToTray.ToString() + " x unknown";
                    commaNeeded = true;
                }
            }
            dataString += "]";

            dataString += $"\n\r\tReplenished Reject\t[{_numReplenishRejectNotes} Notes]";

            return TransactionType.ToString() + " " + dataString;
        }

        /// <summary>
        /// These arrays are parallel to currencyAssignment. They are shared with the multi-currency
        /// object this was built from.
        /// </summary>
        internal uint[] denominationsPaidOut;
        internal uint[] denominationsToCashbox;
        internal uint[] denominationsReplenished;


        /// <summary>
        /// Produces a string that describes the dispense transaction operation and the values of denominations paid out, sent to the CashBox, or Replenished
        /// </summary>
        public string OperationDataString(bool displayPayoutData = true, bool displayReplenishData = true)
        {
            string dataString = "";

            uint _DispensedValue = DispensedValue;
            uint _CashboxValue = CashboxValue;
            uint _ReplenishedValue = ReplenishedValue;
            uint _numReplenishRejectNotes = numReplenishRejectNotes;

            if (ErrorReason != DispenserTransactionErrorReason.NONE)
            {
                dataString += "Did not complete : " + ErrorReason.ToString() + " ";
            }
            if (dataString == "")
            {
                dataString += "Completed ";
            }
            dataString += "- ";

            bool commaNeeded = false;

            if (displayPayoutData)
            {
                dataString += "\n\r\tPaid out\t\t\t[" + _DispensedValue.ToString();
                if (_DispensedValue > 0)
                {
                    dataString += " : ";
                    commaNeeded = false;

                    for (uint i = 0; i < denominationsPaidOut.Length; i++)
                    {
                        if (denominationsPaidOut[i] > 0)
                        {
                            if (commaNeeded)
                            {
                                dataString += ", ";    // Only separate entries by comma
                            }

                            dataString += denominationsPaidOut[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                            commaNeeded = true;
                        }
                    }
                }
                dataString += "]";
            }
            // Reset here so a separator left over from the paid-out loop does not lead the cashbox
            // list.
            commaNeeded = false;

            dataString += $"\n\r\tTo Cashbox\t\t[{_CashboxValue}";
            if (_CashboxValue > 0)
            {
                dataString += " : ";
                commaNeeded = false;

                for (uint i = 0; i < denominationsToCashbox.Length; i++)
                {
                    if (denominationsToCashbox[i] > 0)
                    {
                        if (commaNeeded)
                        {
                            dataString += ", ";    // Only separate entries by comma
                        }

                        dataString += denominationsToCashbox[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                        commaNeeded = true;
                    }
                }
                if (UnknownNotesToCashbox > 0)
                {
                    if (commaNeeded)
                    {
                        dataString += ", ";    // Only separate entries by comma
                    }

                    dataString += UnknownNotesToCashbox.ToString() + " x unknown";
                    commaNeeded = true;
                }
            }
            dataString += "]";

            // When replenish data is hidden, the replenish reject count is hidden with it.
            if (displayReplenishData)
            {
                commaNeeded = false;
                dataString += $"\n\r\tReplenished\t\t[{_ReplenishedValue}";
                if (_ReplenishedValue > 0)
                {
                    dataString += " : ";
                    commaNeeded = false;

                    for (uint i = 0; i < denominationsReplenished.Length; i++)
                    {
                        if (denominationsReplenished[i] > 0)
                        {
                            if (commaNeeded)
                            {
                                dataString += ", ";    // Only separate entries by comma
                            }

                            dataString += denominationsReplenished[i].ToString() + " x " + currencyAssignment[i].Value.ToString();
                            commaNeeded = true;
                        }
                    }
                    // As in ToString, unknown notes left in the tray are reported here.
                    if (UnknownNotesToTray > 0)
                    {
                        if (commaNeeded)
                        {
                            dataString += ", ";    // Only separate entries by comma
                        }

                        dataString += UnknownNotesToTray.ToString() + " x unknown";
                        commaNeeded = true;
                    }
                }
                dataString += "]";

                dataString += $"\n\r\tReplenished Reject\t[{_numReplenishRejectNotes} Notes]";
            }
            
            return TransactionType.ToString() + " " + dataString;
        }

        /// <summary>
        /// Create a copy of this object
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }


    /// <summary>
    /// DispenserTransactionData is used when reporting dispenser state change events (Dispensing, Replenishing, CashboxRemove).
    /// </summary>
    public class DispenserTransactionData : ICloneable
    {
        internal Denomination[] currencyAssignment;
        internal List<string> Currencies;
        /// <summary>
        /// When true, ToSingleCurrency returns null.
        /// </summary>
        internal bool IsMultiCurrency;

        /// <summary>
        /// The dispense transaction conducted
        /// </summary>
        public DispenserTransactionType TransactionType { get; internal set; }

        /// <summary>
        /// Indicates why the dispense transaction failed
        /// </summary>
        public DispenserTransactionErrorReason ErrorReason { get; internal set; }

        /// <summary>
        /// Number of notes that could not be identified during the dispense transaction, and sent to cashbox
        /// </summary>
        public uint UnknownNotesToCashbox { get; internal set; }

        /// <summary>
        /// Number of notes that could not be identified during the dispense transaction, and remain in dispenser tray
        /// </summary>
        public uint UnknownNotesToTray { get; internal set; }

        internal uint[] denominationsPaidOut;
        internal uint[] denominationsToCashbox;
        internal uint[] denominationsReplenished;
        internal uint numReplenishRejectNotes;

        /// <summary>
        /// True if the quantities of notes to be dispensed, replenished or sent to the CashBox are requested by denominaton. 
        /// </summary>
        public bool breakdownByDenominations { get; internal set; }

        /// <summary>
        /// Stored totals used only when breakdownByDenominations is false. Otherwise the getter
        /// builds a new grouping from denominationsPaidOut on every read.
        /// </summary>
        internal ValueCountryCode[] dispensedValueCountryCodes;

        /// <summary>
        /// The value dispensed in Payout or LowLevelPayout, grouped by value and Country Code.
        /// 
        /// If the check option BreakdownByDenomination was true, the returned array is regenerated dynamically. 
        /// Otherwise, the values dispensed are determined by the DispenserOptions Dispense method or LowLevelPayout and returned.
        /// </summary>
        public ValueCountryCode[] DispensedValueCountryCodes
        {
            get
            {
                // Each read in this branch computes a fresh array, so callers that need it more
                // than once should keep a local copy.
                if (breakdownByDenominations)
                {
                    return CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsPaidOut);
                }
                else
                {
                    return dispensedValueCountryCodes;
                }
            }
        }

        /// <summary>
        /// The value of notes sent to the CashBox, grouped by value and Country Code
        /// </summary>
        public ValueCountryCode[] CashboxValueCountryCodes => CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsToCashbox);

        /// <summary>
        /// The value of notes sent to the Replenishing Reject tray, grouped by value and Country Code
        /// </summary>
        public ValueCountryCode[] ReplenishedValueCountryCodes => CashDevice.GetValueCountryCodesFromIndexArray(currencyAssignment, Currencies, denominationsReplenished);
        
        /// <summary>
        /// Create a single Currency version of the DispenserTransactionData.
        /// Returns null if the device has more than one currency assigned
        /// </summary>
        public DispenserTransactionDataSingleCurrency ToSingleCurrency()
        {
            // A single-currency view would keep only the first currency's totals, so it is refused
            // here and null is returned. Callers must handle that null.
            if (IsMultiCurrency)
            {
                return null;
            }
            return new DispenserTransactionDataSingleCurrency(this);
        }


        /// <summary>
        /// Produces a string that describes the dispense transaction operation and the values of denominations paid out, sent to the CashBox, or Replenished
        /// </summary>
        public string OperationDataString(bool displayPayoutData = true, bool displayReplenishData = true)
        {
            string dataString = "\r\n\t";

            // This writes to the field itself. In breakdown mode it caches the freshly built
            // grouping; otherwise it assigns the field to itself.
            dispensedValueCountryCodes = DispensedValueCountryCodes;
            ValueCountryCode[] CashboxValueCountryCodes = this.CashboxValueCountryCodes;
            ValueCountryCode[] ReplenishedValueCountryCodes = this.ReplenishedValueCountryCodes;
            if (ErrorReason != DispenserTransactionErrorReason.NONE)
            {
                dataString += "Did not Complete : " + ErrorReason.ToString() + " ";
            }
            else
            {
                dataString += "Completed ";
            }
            dataString += "- ";
            bool commaNeeded = false;

            if (displayPayoutData)
            {
                dataString += "\n\r\tPaid Out: (";
                for (uint i = 0; i < dispensedValueCountryCodes.Length; i++)
                {
                    if (commaNeeded) dataString += ", "; // Only separate entries by comma
                    dataString += dispensedValueCountryCodes[i].ToString();
                    commaNeeded = true;
                }
            }
            // Without a per-denomination breakdown, only the paid-out totals are printed. The
            // cashbox and replenished sections are written only in breakdown mode.
            if (!breakdownByDenominations)
            {
                if (displayPayoutData)
                    dataString += ") ";
            }
            else
            {
                // breakdownByDenominations was true
                bool somethingToDispense = false;
                // Set before it is read in the cashbox loop below.
                bool somethingToCashbox;

                if (displayPayoutData)
                {
                    dataString += ": ";
                    commaNeeded = false;
                    somethingToDispense = false;

                    for (uint i = 0; i < denominationsPaidOut.Length; i++)
                    {
                        if (denominationsPaidOut[i] > 0)
                        {
                            if (commaNeeded) dataString += ", ";    // Only separate entries by comma
                            dataString += $"{denominationsPaidOut[i].ToString()}x {currencyAssignment[i].ToString()}";
                            commaNeeded = true;
                            somethingToDispense = true;
                        }
                    }
                    // A "-" marks an empty section, so an empty list never shows as bare
                    // separators.
                    if (!somethingToDispense) dataString += "- ";
                    dataString += ") ";
                }

                commaNeeded = false;
                dataString += "\n\r\tCashbox: (";
                for (uint i = 0; i < CashboxValueCountryCodes.Length; i++)
                {
                    if (commaNeeded) dataString += ", ";
                    dataString += CashboxValueCountryCodes[i].ToString();
                    commaNeeded = true;
                }
                // Totals by Country Code come first, then after the colon the per-denomination
                // counts, including unknown notes.
                dataString += ": ";
                somethingToCashbox = false;
                commaNeeded = false;

                for (uint i = 0; i < denominationsToCashbox.Length; i++)
                {
                    if (denominationsToCashbox[i] > 0)
                    {
                        if (commaNeeded) dataString += ", ";    // Only separate entries by comma
                        dataString += $"{denominationsToCashbox[i].ToString()}x {currencyAssignment[i].ToString()}";
                        commaNeeded = true;
                        somethingToCashbox = true;
                    }
                }
                if (UnknownNotesToCashbox > 0)
                {
                    if (commaNeeded) dataString += ", ";    // Only separate entries by comma
                    dataString += $"{UnknownNotesToCashbox.ToString()}x unknown";
                    commaNeeded = true;
                    somethingToCashbox = true;
                }
                if (!somethingToCashbox) dataString += "- ";
                dataString += ") ";

                if (displayReplenishData)
                {
                    commaNeeded = false;
                    dataString += "\n\r\tReplenished: (";
                    for (uint i = 0; i < ReplenishedValueCountryCodes.Length; i++)
                    {
                        if (commaNeeded) dataString += ", ";
                        dataString += ReplenishedValueCountryCodes[i].ToString();
                        commaNeeded = true;
                    }
                    dataString += ": ";
                    bool somethingToReplenish = false;
                    commaNeeded = false;

                    for (uint i = 0; i < denominationsReplenished.Length; i++)
                    {
                        if (denominationsReplenished[i] > 0)
                        {
                            if (commaNeeded) dataString += ", ";    // Only separate entries by comma
                            dataString += $"{denominationsReplenished[i].ToString()}x {currencyAssignment[i].ToString()}";
                            commaNeeded = true;
                            somethingToReplenish = true;
                        }
                    }
                    if (UnknownNotesToTray > 0)
                    {
                        if (commaNeeded) dataString += ", ";    // Only separate entries by comma
                        dataString += $"{UnknownNotesToTray.ToString()} x unknown";
                        commaNeeded = true;
                        somethingToReplenish = true;
                    }
                    if (!somethingToReplenish) dataString += "- ";
                    dataString += ") ";
                }

                // The closing newline is added only in breakdown mode.
                dataString += "\n";
            }

            return TransactionType.ToString() + " " + dataString;
        }

        /// <summary>
        /// Create a copy of this object
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}

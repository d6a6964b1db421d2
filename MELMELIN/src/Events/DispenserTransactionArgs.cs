namespace MELMELIN.Events
{
    using System;

    /// <summary>
    /// Receipt for a Dispenser State transaction event.
    /// This class is provided in the cashDevice_OnDispenserTransaction event receipt.
    /// This provides CashDevice consumers with information about the results of a payout/Low Level Payout attempt and the values of notes
    /// paid out, sent to cashbox, or replenished.
    /// </summary>
    public class DispenserTransactionArgs : EventArgs
    {
        /// <summary>
        /// The nature of the dispense transaction state change event.
        /// </summary>
        public DispenserTransactionState State { get; private set; }
        /// <summary>
        /// Data on the transaction conducted
        /// </summary>
        public DispenserTransactionData Data { get; private set; }
        /// <summary>
        /// True if event string should include denominations paid Out (if IsPaidOut event)
        /// </summary>
        public bool DisplayPayoutData { get; private set; }
        /// <summary>
        /// True if event string should include denominations to be replenished (if IsReplenished event)
        /// </summary>
        public bool DisplayReplenishData { get; private set; }

        /// <summary>
        /// Data is kept by reference, not copied.
        /// </summary>
        internal DispenserTransactionArgs(DispenserTransactionState state, DispenserTransactionData data, bool displayPayoutData = true, bool displayReplenishData = true)
        {
            State = state;
            Data = data;
            DisplayPayoutData = displayPayoutData;
            DisplayReplenishData = displayReplenishData;
        }

        /// <summary>
        /// Create a version of this event for a single currency device, which does not report Country Codes
        /// </summary>
        public DispenserTransactionSingleCurrencyArgs ToSingleCurrency()
        {
            // Data.ToSingleCurrency returns null for a multi-currency device, so the result then
            // holds a null Data.
            return new DispenserTransactionSingleCurrencyArgs(State, Data.ToSingleCurrency(), DisplayPayoutData, DisplayReplenishData);
        }

        /// <summary>
        /// Produces a string that describes the cash device state change and relates to the dispense or replenish attempt that has been made.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Dispenser Transaction Event : {0} - {1}", State, Data.OperationDataString(DisplayPayoutData, DisplayReplenishData));
        }
    }

    /// <summary>
    /// Receipt for a Dispenser State transaction event, from a device with a single currency.
    /// This class is provided in the cashDevice_OnDispenserTransaction event receipt.
    /// This provides CashDevice consumers with information about the results of a payout/Low Level Payout attempt and the values of notes
    /// paid out, sent to cashbox, or replenished.
    /// </summary>
    public class DispenserTransactionSingleCurrencyArgs : EventArgs
    {
        /// <summary>
        /// The nature of the dispense transaction state change event.
        /// </summary>
        public DispenserTransactionState State { get; private set; }
        /// <summary>
        /// Data on the transaction conducted
        /// </summary>
        public DispenserTransactionDataSingleCurrency Data { get; private set; }
        /// <summary>
        /// True if event string should include denominations paid Out (if IsPaidOut event)
        /// </summary>
        public bool DisplayPayoutData { get; private set; }
        /// <summary>
        /// True if event string should include denominations to be replenished (if IsReplenished event)
        /// </summary>
        public bool DisplayReplenishData { get; private set; }

        /// <summary>
        /// This overload leaves both display flags false, so GetOperationDataString then omits the
        /// payout and replenish sections.
        /// </summary>
        internal DispenserTransactionSingleCurrencyArgs(DispenserTransactionState state, DispenserTransactionDataSingleCurrency data)
        {
            State = state;
            Data = data;
        }
        internal DispenserTransactionSingleCurrencyArgs(DispenserTransactionState state, DispenserTransactionDataSingleCurrency data, bool displayPayoutData, bool displayReplenishData)
        {
            State = state;
            Data = data;
            DisplayPayoutData = displayPayoutData;
            DisplayReplenishData = displayReplenishData;
        }

        /// <summary>
        /// Produces a string that describes the cash device state change and relates to the dispense or replenish attempt that has been made.
        /// </summary>
        public override string ToString()
        {
            // Throws NullReferenceException when Data is null, as it is for events converted from
            // a multi-currency device.
            return string.Format("Dispenser Transaction [Single Currency] Event : {0} - {1}", State, Data.ToString());

        }


        /// <summary>
        /// Produces a string that describes the dispense transaction operation and the values of denominations paid out, sent to the CashBox, or Replenished.
        /// </summary>
        public string GetOperationDataString()
        {

            // Any exception, including a null Data, is turned into an error string instead of
            // being thrown to the caller.
            try
            {

                return string.Format("Dispenser Transaction [Single Currency] Event : {0} - {1}", State, Data.OperationDataString(DisplayPayoutData, DisplayReplenishData));
            }
            catch (Exception ex)
            {
                return $"Dispenser Transaction [Single Currency] Event Error:  {ex}";
            }
            
        }
    }
}

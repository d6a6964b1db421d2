using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// Event that represents a necessary action for cash devices in the event of a fraud, status change, reject etc
    /// </summary>
    public class CashEventArgs : EventArgs
    {
        /// <summary>
        /// The type of event provided
        /// </summary>
        public CashEvent EventType { get; private set; }

        /// <summary>
        /// The value associated with the event
        /// </summary>
        public uint Value { get; private set; }
        /// <summary>
        /// The value of the subsequent event
        /// </summary>
        public uint Value2 { get; private set; }
        /// <summary>
        /// The Country Code associated with the value
        /// </summary>
        public string CountryCode { get; private set; }

        /// <summary>
        /// With this constructor, Value2 keeps its default of zero.
        /// </summary>
        internal CashEventArgs(CashEvent cashEvent, uint value, string countryCode)
        {
            EventType = cashEvent;
            Value = value;
            CountryCode = countryCode;
        }

        internal CashEventArgs(CashEvent cashEvent, uint value1, uint value2, string countryCode)
        {
            EventType = cashEvent;
            Value = value1;
            Value2 = value2;
            CountryCode = countryCode;
        }

        /// <summary>
        /// Create a SingleCurrency version of this cash event. Enables string output without Country Code
        /// </summary>
        public CashEventSingleCurrencyArgs ToSingleCurrency()
        {
            // Only Value is carried over, so Value2 is dropped. Use the incomplete-event version
            // when Value2 matters.
            return new CashEventSingleCurrencyArgs(EventType, Value);
        }

        /// <summary>
        /// Create a SingleCurrency version of this cash event. Enables string output without Country Code
        /// </summary>
        public CashEventSingleCurrencyArgs ToSingleCurrency_Incomplete_Event()
        {
            return new CashEventSingleCurrencyArgs(EventType, Value, Value2);
        }


        /// <summary>
        /// Description of the event including Country Code
        /// </summary>
        public override string ToString()
        {
            return string.Format("Cash Event :: {0} - {1} {2}", EventType, Value, CountryCode);
        }
        /// <summary>
        /// Description of the event for incomplete payout/float events
        /// </summary>
        public string Incomplete_Event_String(string eventSource = "payout")
        {
            if (eventSource.ToLower() == "float")
                return $"Cash Event :: {EventType} - value floated: {Value} {CountryCode}  value to remain in validator: {Value2} {CountryCode}";
            else
                return $"Cash Event :: {EventType} - {Value} {CountryCode} out of {Value2} {CountryCode}";
        }
    }

    /// <summary>
    /// Event that represents a necessary action cash devices in the event of a fraud, status change, reject etc. No Country Code is supplied.
    /// </summary>
    public class CashEventSingleCurrencyArgs : EventArgs
    {

        /// <summary>
        /// The type of event provided
        /// </summary>
        public CashEvent EventType { get; private set; }

        /// <summary>
        /// The value associated with the event
        /// </summary>
        public uint Value { get; private set; }
        /// <summary>
        /// The value of the subsequent event
        /// </summary>
        public uint Value2 { get; private set; }

        /// <summary>
        /// Value2 stays zero here.
        /// </summary>
        internal CashEventSingleCurrencyArgs(CashEvent cashEvent, uint value)
        {
            EventType = cashEvent;
            Value = value;
        }


        internal CashEventSingleCurrencyArgs(CashEvent cashEvent, uint value1, uint value2)
        {
            EventType = cashEvent;
            Value = value1;
            Value2 = value2;
        }


        /// <summary>
        /// Description of the event not including Country Code
        /// </summary>
        public override string ToString()
        {
            return string.Format("Cash Event : {0} - {1}", EventType, Value);
        }

        /// <summary>
        /// Description of the event for incomplete payout/float events
        /// </summary>
        public string Incomplete_Event_String(string eventSource = "payout")
        {
            if (eventSource.ToLower() == "float")
                return $"Cash Event :: {EventType} - value floated: {Value}  value to remain in validator: {Value2}";
            else
                return $"Cash Event :: {EventType} - {Value} out of {Value2}";
        }
    }
}

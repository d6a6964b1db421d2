using System;
using MELMELIN.Comms;
using System.IO.Ports;
using System.Net.Sockets;
using MELMELIN.Events;
using MELMELIN.SmartCurrency;
using System.Resources;

namespace MELMELIN
{
    /// <summary>
    /// The currency possibilities assigned to a denomination
    /// </summary>
    public class Denomination : ICloneable
    {
        /// <summary>
        /// The index within the currency assignment array (one of 16). !0 indicates that this denomination is present in the current currency assignment.
        /// </summary>
        internal uint Index { get; set; }

        /// <summary>
        /// The Denomination type (Note or Coin)
        /// </summary>
        public DenominationType Type { get; internal set; }

        /// <summary>
        /// ValueCountryCode object containing the value and Country Code of the denomination. Accessor for convenience.
        /// </summary>
        public ValueCountryCode ValueCountryCode { get; internal set; }

        /// <summary>
        /// The value of the denomination
        /// </summary>
        public uint Value => ValueCountryCode.Value;

        /// <summary>
        /// The Country Code of the denomination
        /// </summary>
        public string CountryCode => ValueCountryCode.CountryCode;
        /// <summary>
        /// Indicates whether the reported denomination is currently inhibited.
        /// </summary>
        public bool IsInhibited { get; internal set; }
        /// <summary>
        /// Indicates whether the reported denomination can be sent to a recyclable storage unit.
        /// </summary>
        public bool IsRecyclable { get; internal set; }

        /// <summary>
        /// Indicates the route that the denomination is accepted and stored in.
        /// </summary>
        public DenominationRoute AcceptRoute { get; internal set; }

        /// <summary>
        /// Internal value to keep track of the previous route that the denomination is accepted into.
        /// </summary>
        internal DenominationRoute PreviousAcceptRoute { get; set; }

        /// <summary>
        /// The number of this denomination presently stored in the storage unit.
        /// </summary>
        public uint Stored { get; internal set; }

        /// <summary>
        /// The number of denominations to be dispensed for this denomination
        /// </summary>
        internal uint Split { get; set; }

        /// <summary>
        /// The number of notes of this denomination that have been sent to the cashbox
        /// </summary>
        public uint StoredInCashbox { get; set; }

        /// <summary>
        /// The channel assigned to this denomination.
        /// </summary>
        public uint Channel { get; internal set; }

        /// <summary>
        /// Create a new Denomnation
        /// </summary>
        public Denomination()
        {
            // Created here so that Value, CountryCode and ToString never see a null
            // ValueCountryCode on a new instance.
            ValueCountryCode = new ValueCountryCode();
        }

        /// <summary>
        /// The denomination's description in ValueCountryCode form
        /// </summary>
        public override string ToString()
        {
            return ValueCountryCode.ToString();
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

using MELMELIN.Comms;
using System.IO.Ports;
using System.Net.Sockets;
using MELMELIN.Events;
using MELMELIN.SmartCurrency;
using System.Resources;

namespace MELMELIN
{
    /// <summary>
    /// Recycler storage information
    /// </summary>
    public class RecyclerInfo
    {
        /// <summary>
        /// Code defining the type of storage (notes or coins)
        /// </summary>
        public byte Code { get; set; }
        /// <summary>
        /// The status of the storage unit
        /// </summary>
        public RecyclerStatus Status { get; set; }
        /// <summary>
        /// The number of banknotes or coins stored
        /// </summary>
        public uint Count { get; set; }
        /// <summary>
        /// ValueCountryCode object containing the value and Country Code associated with the recycler storage unit. Accessor for convenience.
        /// </summary>
        public ValueCountryCode ValueCountryCode { get; internal set; }
        /// <summary>
        /// The Country Code of the denomination
        /// </summary>
        public string CountryCode => ValueCountryCode.CountryCode;

        /// <summary>
        /// Creates ValueCountryCode up front so that CountryCode can be read without a null check.
        /// </summary>
        public RecyclerInfo()
        {
            // Without this, reading CountryCode on a new instance would throw
            // NullReferenceException.
            ValueCountryCode = new ValueCountryCode();
        }
    }
}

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
    /// The current routing and accepting state of the sorter and storage units attached.
    /// </summary>
    public class Sorter : ICloneable
    {
        /// <summary>
        /// The current sorter route.
        /// If there is no Divert, the note is routed to the cash box.
        /// </summary>
        public SorterRoute CurrentSorterRoute { get; internal set; }

        /// <summary>
        /// Internal value to keep track of the previous sorter route.
        /// </summary>
        internal SorterRoute PreviousSorterRoute { get; set; }

        /// <summary>
        /// Create a copy of this object
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}

using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// Smart Currency Status event
    /// </summary>
    public class SmartCurrencyStatus : EventArgs
    {
        /// <summary>
        /// The device's raw code is passed through unchanged; nothing here checks its range.
        /// </summary>
        public int Status { get; private set; }

        internal SmartCurrencyStatus(int result)
        {
            Status = result;
        }
    }
}

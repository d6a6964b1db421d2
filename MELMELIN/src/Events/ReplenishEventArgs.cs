using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// Receipt for a replenish state change event. Used when banknotes are accepted and divert to a recyclable storage slot.
    /// </summary>
    public class ReplenishEventArgs : EventArgs
    {

        /// <summary>
        /// The type of replenish event
        /// </summary>
        public ReplenishEvent EventType { get; private set; }
        /// <summary>
        /// The recycling channel that the denomination was routed to
        /// </summary>
        public byte StoredChannel { get; private set; }

        internal ReplenishEventArgs(ReplenishEvent replenishEvent, byte storedChannel)
        {
            EventType = replenishEvent;
            StoredChannel = storedChannel;
        }

        /// <summary>
        /// Description of the channel routed to if applicable. 
        /// </summary>
        public override string ToString()
        {
            string output = $"Replenish Event : {EventType}";
            if (EventType == ReplenishEvent.REPLENISH_STORED)
            {
                output += $", Channel : {StoredChannel}";
            }
            return output;
        }
    }
}

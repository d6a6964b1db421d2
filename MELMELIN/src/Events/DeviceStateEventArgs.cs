using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// Device state receipt.
    /// </summary>
    public class DeviceStateEventArgs : EventArgs
    {
        /// <summary>
        /// The state change description of the event
        /// </summary>
        public DeviceState State { get; private set; }

        /// <summary>
        /// ToString writes the State enum name.
        /// </summary>
        internal DeviceStateEventArgs(DeviceState state)
        {
            State = state;
        }

        /// <summary>
        /// Message indicating Device State.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Device State Change Event : {0}", State);
        }
    }
}

using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// A download block received event with a download block counter
    /// </summary>
    public class DownloadBlockEventArgs : EventArgs
    {
        /// <summary>
        /// The number of the block requested from the host
        /// </summary>
        public uint Block { get; private set; }

        /// <summary>
        /// Block is the number the device requested, as passed in when the event was raised.
        /// </summary>
        internal DownloadBlockEventArgs(uint block)
        {
            Block = block;
        }
    }
}

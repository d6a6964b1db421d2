using System;

namespace MELMELIN.Events
{
    /// <summary>
    /// A data download state change receipt
    /// </summary>
    public class DownloadStateEventArgs : EventArgs
    {
        /// <summary>
        /// The current status of the data download
        /// </summary>
        public DownloadState State { get; private set; }

        /// <summary>
        /// Only the library creates these; consumers read State.
        /// </summary>
        internal DownloadStateEventArgs(DownloadState state)
        {
            State = state;
        }
    }
}

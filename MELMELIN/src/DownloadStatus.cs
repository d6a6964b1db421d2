using MELMELIN.Comms;
using System.IO.Ports;
using System.Net.Sockets;
using MELMELIN.Events;
using MELMELIN.SmartCurrency;
using System.Resources;

namespace MELMELIN
{
    /// <summary>
    /// The status of the data download
    /// </summary>
    public class DownloadStatus
    {
        /// <summary>
        /// The status of the data download
        /// </summary>
        public DownloadState State { get; internal set; }

        /// <summary>
        /// The current RAM block, whilst the download is occurring
        /// </summary>
        public uint CurrentRamBlock { get; internal set; }

        /// <summary>
        /// The total number of RAM blocks required for the download
        /// </summary>
        public uint TotalRamBlocks { get; internal set; }

        /// <summary>
        /// The current download block being downloaded, during the process in progress
        /// </summary>
        public uint CurrentDownloadBlock { get; internal set; }

        /// <summary>
        /// The total number of download blocks to download
        /// </summary>
        public uint TotalDownloadBlocks { get; internal set; }

        /// <summary>
        /// Create a new download status object
        /// </summary>
        public DownloadStatus()
        {
            // A new status starts idle with all block counters at zero, meaning no download is in
            // progress.
            State = DownloadState.IDLE;
            CurrentRamBlock = 0;
            TotalRamBlocks = 0;
            CurrentDownloadBlock = 0;
            TotalDownloadBlocks = 0;
        }
    }
}

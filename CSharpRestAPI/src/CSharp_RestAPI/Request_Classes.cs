namespace CSharp_RestAPI
{
    /// <summary>
    /// Routes coins of the denomination given by Value and CountryCode to the sorter path in
    /// SorterRoute.
    /// </summary>
    public class SetSorterRouteRequest
    {
        public uint Value { get; set; }
        public byte SorterRoute { get; set; }
        public string CountryCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds NumCoinsToAdd to the stored level of one denomination, identified by Value and
    /// CountryCode.
    /// </summary>
    public class SetDenominationLevelRequest
    {
        public uint Value { get; set; }
        public uint NumCoinsToAdd { get; set; }
        public string CountryCode { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Defaults to a packet download at 115200 baud unless the caller overrides them.
    /// </summary>
    public class DownloadRequest
    {
        public string? DownloadFileName { get; set; } // Name of the file to download
        public bool PacketDownload { get; set; } = true; // Flag indicating whether this is a packet download
        public string? ComPort { get; set; } // COM port number
        public int BaudRate { get; set; } = 115200; // Baud rate
        public byte SSPAddress { get; set; } // SSP address
        public bool IgnoreFileChecksum { get; set; } // Flag indicating whether to ignore the file checksum
    }

    /// <summary>
    /// Progress can be shown as CurrentDownloadBlock out of TotalDownloadBlock, e.g. 40 of 160 is
    /// 25%.
    /// </summary>
    public class DownloadProgress
    {
        public string? State { get; set; } // Current

        public uint CurrentDownloadBlock { get; set; } // Current download file block count
        public uint TotalDownloadBlock { get; set; } // Total download file block count
        public bool Success { get; set; } // Flag indicating if the operation was successful
    }
}

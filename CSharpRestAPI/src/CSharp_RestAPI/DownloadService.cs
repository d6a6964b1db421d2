/*
 * Sets up the SSP protocol object for firmware downloads. The constructor creates a timestamped
 * log file under "Download Logs" in the application base directory, builds SSP with that path, and
 * registers one device exposed as SspDev.
 */
using MELMELIN.Comms;
using System.Diagnostics;

namespace CSharp_RestAPI
{
    public class DownloadService
    {
        // GENERAL FUNCTIONS START
        public SSP Ssp { get; }
        public SSPDevice SspDev { get; }

        public DownloadService()
        {
            var baseDir = AppContext.BaseDirectory;
            var downloadLogsPath = Path.Combine(baseDir, "Download Logs");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(downloadLogsPath);

            // The timestamp has one-second resolution, so two services built within the same
            // second get the same file name.
            string timestamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            string fileName = $"Download_Log_{timestamp}.log";
            string fullLogFilePath = Path.Combine(downloadLogsPath, fileName);
            var hyphenLine = new string('-', 80);

            Trace.WriteLine(hyphenLine);
            Trace.WriteLine($"Download log initialised. Log file path: {fullLogFilePath}");
            Trace.WriteLine(hyphenLine);

            Ssp = new SSP(fullLogFilePath); // Initialise SSP protocol util
            SspDev = Ssp.AddDevice();
        }

        // GENERAL FUNCTIONS END
    }
}

using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using MELMELIN.Comms;
using Microsoft.AspNetCore.Authorization;
using CSharp_RestAPI;
using static MELMELIN.Comms.SSPDevice;
using System.Diagnostics;

namespace CashDeviceAPIServer.Controllers
{
    /// <summary>
    /// The class-level Authorize makes every endpoint here need a bearer token.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class DownloadController : ControllerBase
    {
        private readonly IServiceProvider serviceProvider; // Service provider for dependency injection
        private readonly DownloadStatusManager statusManager; // Manages the status of downloads

        /// <summary>
        /// Constructor for DownloadController. Sets up the service provider for resolving dependencies such as DownloadService.
        /// </summary>
        /// <param name="serviceProvider">The service provider to resolve required dependencies.</param>
        public DownloadController(IServiceProvider serviceProvider, DownloadStatusManager statusManager)
        {
            this.serviceProvider = serviceProvider;
            this.statusManager = statusManager;
        }

        /// <summary>
        /// Initiates a firmware download to a device on the given COM port.
        /// </summary>
        /// <param name="request">The request containing the download file name and COM port.</param>
        /// <returns>An IActionResult indicating the success or failure of the initiation process.</returns>
        [Authorize]
        [HttpPost("StartDownload")]
        public IActionResult StartDownload([FromBody] DownloadRequest request)
        {
            var methodName = "StartDownload";
            Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {methodName}");

            try
            {
                // Check for valid parameters: ensure DownloadFileName and ComPort are not null or empty
                if (string.IsNullOrWhiteSpace(request.DownloadFileName) || string.IsNullOrWhiteSpace(request.ComPort))
                {
                    Trace.WriteLine($"<------ {DateTime.Now} Status Code: 400 Response: Invalid parameters. Please provide a valid file name and COM port.");
                    return BadRequest("Invalid parameters. Please provide a valid file name and COM port.");
                }

                // Resolve the DownloadService from the service provider
                var downloadService = serviceProvider.GetRequiredService<DownloadService>();

                // Initiate the firmware download via the SSP handle
                var result = downloadService.Ssp.DownloadFirmware(request.ComPort, downloadService.SspDev,
                    request.DownloadFileName, request.IgnoreFileChecksum, request.PacketDownload, request.BaudRate,
                    (sender, e) => {
                        // On a state change, the block number is taken from the device and no
                        // total is passed. UpdateStatus therefore keeps the last known total
                        // rather than resetting it.
                        statusManager.UpdateStatus(e.State, downloadService.SspDev.DownloadStatus.CurrentDownloadBlock);
                    },
                    (sender, e) =>
                    {
                        // On a block update, the state and total are read from the device, so the
                        // three values are reported together.
                        statusManager.UpdateStatus(downloadService.SspDev.DownloadStatus.State,
                                                    e.Block,
                                                    downloadService.SspDev.DownloadStatus.TotalDownloadBlocks);
                    });

                // Handle the result of the initiation process
                if (!result)
                {
                    // The device was never reached or rejected the start, so no progress callbacks
                    // are expected.
                    Trace.WriteLine($"<------ {DateTime.Now} Status Code: 500 Response: Failed to initiate download.");
                    return StatusCode(500, "Failed to initiate download.");
                }

                // The status shows this download from now on, not the end of the one before
                statusManager.UpdateStatus(downloadService.SspDev.DownloadStatus.State, 0, downloadService.SspDev.DownloadStatus.TotalDownloadBlocks);

                // Still initiating, check progress with status endpoint
                Trace.WriteLine($"<------ {DateTime.Now} Status Code: 200 Response: Download initiated. Check progress with /GetDownloadStatus.");
                return Ok("Download initiated. Check progress with /GetDownloadStatus.");
            }
            catch (Exception ex)
            {
                // Handle unexpected exceptions and return a 500 error
                Trace.WriteLine($"<------ {DateTime.Now} Status Code: 500 Response: An unexpected error occurred - {ex.Message}.");
                // The exception message is passed through to the client as part of the 500 body.
                return StatusCode(500, "An unexpected error occurred: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Retrieves the status of an ongoing or completed firmware download.
        /// </summary>
        /// <returns>An IActionResult containing the current download status.</returns>
        [Authorize]
        [HttpGet("GetDownloadStatus")]
        public ActionResult<DownloadProgress> GetDownloadStatus()
        {
            var methodName = "GetDownloadStatus";
            Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {methodName}");

            try
            {
                // Get status
                var progress = statusManager.GetStatus();

                Trace.WriteLine($"<------ {DateTime.Now} Status Code: 200 Response: " +
                    $"\nStatus = {JsonSerializer.Serialize(progress)}.");

                // Return the current status with a 200 OK status code
                return Ok(progress);
            }
            catch (Exception ex)
            {
                // Handle unexpected exceptions and return a 500 error
                Trace.WriteLine($"<------ {DateTime.Now} Status Code: 500 Response: Unexpected exception in GetDownloadStatus - {ex.Message}.");
                return StatusCode(500, "An unexpected error occurred: " + ex.Message + ".");
            }
        }
    }

    // ====================================================
    // END OF DOWNLOAD CONTROLLER
    // ====================================================

    // ====================================================
    // BEGIN: POCO CLASSES
    // ====================================================
    public class DownloadStatusManager
    {
        // Track download progress
        private DownloadState state;
        /// <summary>
        /// Written by the download callbacks and read by GetDownloadStatus. It holds only the most
        /// recent download.
        /// </summary>
        private uint currentDownloadBlock;
        private uint totalDownloadBlocks;

        // Update status
        public void UpdateStatus(DownloadState newState, uint currentBlock = 0, uint totalBlocks = 0)
        {
            state = newState;
            currentDownloadBlock = currentBlock;

            // A total of 0 means "not supplied" and keeps the previous total. The current block is
            // always overwritten, so a caller that omits it resets the block to 0.
            if (totalBlocks > 0)
            {
                totalDownloadBlocks = totalBlocks;
            }
        }

        // Get status
        public DownloadProgress GetStatus()
        {
            // Success is true only in COMPLETE. For example, block 120 of 480 still in progress
            // gives Success false. State is sent as the enum name.
            return new DownloadProgress
            {
                State = state.ToString(),
                CurrentDownloadBlock = currentDownloadBlock,
                TotalDownloadBlock = totalDownloadBlocks,
                Success = state == DownloadState.COMPLETE
            };
        }
    }
    // ====================================================
    // END: POCO CLASSES
    // ====================================================
}

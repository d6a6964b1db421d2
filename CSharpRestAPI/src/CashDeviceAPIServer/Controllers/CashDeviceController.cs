using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using CSharp_RestAPI;
using MELMELIN;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CashDeviceAPIServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public partial class CashDeviceController : ControllerBase
    {

        /// <summary>
        /// This is an example of an interface for accessing device status and cash events from a Queue.
        /// This interface is an example of a strategy for capturing device changes and events, any
        /// other strategy could be used.
        /// </summary>
        public class DeviceStatusQueue
        {
            /// <summary>
            /// Lock-free FIFO queue. Any number of threads may enqueue and dequeue at once, and
            /// items leave in the order they arrived.
            /// </summary>
            private readonly ConcurrentQueue<IEventResponse> queue = new ConcurrentQueue<IEventResponse>();

            public void Enqueue(IEventResponse item)
            {
                queue.Enqueue(item);
            }

            /// <summary>
            /// Returns false and leaves item null when the queue is empty. It never blocks waiting
            /// for an item to arrive.
            /// </summary>
            public bool TryDequeue(out IEventResponse item)
            {
                return queue.TryDequeue(out item);
            }

            /// <summary>
            /// Returns a copy taken at one moment, so a caller can walk it while producers keep
            /// adding. Nothing is removed from the queue.
            /// </summary>
            public IEnumerable<IEventResponse> GetAllItems()
            {
                return queue.ToArray();
            }

            public void Clear()
            {
                // Drains item by item and keeps the same queue object. An item enqueued while the
                // loop runs may be removed with the rest or may remain.
                while (queue.TryDequeue(out _)) { }
            }
        }

        private readonly ICashDeviceService cashDeviceService;
        /// <summary>
        /// Event queues kept per device ID. GetDeviceStatus drains them, while the payout wait only
        /// reads them and never removes anything.
        /// </summary>
        private readonly IDeviceStatusQueueService statusQueue;
        // A controller lasts one request, so the poll times and their one timer are shared by all
        private static readonly ConcurrentDictionary<string, DateTime> deviceLastPollTimes = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// The first controller creates this timer, but only StartDevice starts it. Until then no
        /// timeout check runs for any device.
        /// </summary>
        private static System.Timers.Timer deviceTimeoutTimer;
        /// <summary>
        /// These settings shape only the strings built here: trace lines and
        /// GetCompleteCashDevice's body. Objects handed to Ok go through the framework's own
        /// formatter instead. Enums print as names, nulls are kept, and a reference loop is skipped
        /// rather than thrown.
        /// </summary>
        private readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = new List<JsonConverter> { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Module number of the replenishment cassette. It serves as the index into
        /// cashDeviceModules and as the SmartEmpty module that the trace labels "REPLENISHMENT
        /// CASSETTE". It must stay a const because SmartEmpty uses it as a switch pattern.
        /// </summary>
        private const int REPLENISHMENT_CASSETE = 6;


        /// <summary>
        /// Runs once per request. Besides storing the two services, only the very first call ever
        /// creates the shared timeout timer.
        /// </summary>
        public CashDeviceController(ICashDeviceService cashDeviceService, IDeviceStatusQueueService statusQueue)
        {
            this.cashDeviceService = cashDeviceService;
            this.statusQueue = statusQueue;
            // Locks so that two first requests arriving together cannot each create a timer, which
            // would attach the handler twice.
            lock (deviceLastPollTimes)
            {
                // The first controller's check serves every request; the services it uses are singletons
                if (deviceTimeoutTimer == null)
                {
                    // The timer ticks every 5 s. A device whose last poll is more than 120 s old
                    // is therefore dropped between 120 and 125 s after that poll.
                    deviceTimeoutTimer = new System.Timers.Timer(5000); // Using fully qualified names here
                    // The handler is an instance method of this first controller, so that
                    // controller object stays alive as long as the timer does.
                    deviceTimeoutTimer.Elapsed += CheckDeviceTimeouts;
                    // Keeps firing every 5 s until stopped. CheckDeviceTimeouts and StopDevice
                    // stop it.
                    deviceTimeoutTimer.AutoReset = true;
                }
            }
        }

        /// <summary>
        /// <para>Summary: Logs the request endpoint and device ID to the debug trace.</para>
        /// <para>Parameters: endpoint - the name of the API endpoint being invoked,</para>
        /// <para>deviceID - the identifier of the cash device involved in the request.</para>
        /// <para>Returns: none</para>
        /// <para>Outputs: a formatted string written to the debug trace containing the current timestamp, the endpoint name, and the device ID.</para>
        /// </summary>
        private static void LogHttpRequest(string endpoint, string deviceID)
        {
            // The leading newline sets each request apart in the trace from the response line that
            // follows it.
            Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {endpoint}, Device ID: {deviceID}");
        }

        /// <summary>
        /// <para>Summary: Logs the HTTP response status code and message to the debug trace.</para>
        /// <para>Parameters: statusCode - the HTTP status code to log, message - the message or response content to log.</para>
        /// <para>Returns: none</para>
        /// <para>Outputs: a formatted string written to the debug trace containing the current timestamp, the HTTP status code, and the message.</para>
        /// </summary>
        private static void LogHttpResponse(int statusCode, string message)
        {
            Trace.WriteLine($"<------ {DateTime.Now} Status Code: {statusCode} Response: {message}");
        }

        /// <summary>
        /// <para>Retrieves the complete cash device details for the specified device ID.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device to retrieve.</para>
        /// <para>Returns: IActionResult containing the cash device details if found, or error information.</para>
        /// <para>Outputs: writes the device details as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetCompleteCashDevice")]
        public IActionResult GetCompleteCashDevice(string deviceID)
        {
            string endpoint = "GetCompleteCashDevice";
            var device = cashDeviceService.GetCashDevice(deviceID);
            LogHttpRequest(endpoint, deviceID);

            try
            {
                if (device == null)
                {
                    LogHttpResponse(404, "Cash device not found.");
                    return NotFound($"{deviceID}: Cash device not found.");
                }

                // Serializing inside the try means a device that fails to serialize gives a 500
                // instead of escaping. ReferenceLoopHandling.Ignore lets back-references in the
                // device graph pass.
                string deviceJson = JsonConvert.SerializeObject(device, JsonSettings);
                LogHttpResponse(200, deviceJson);
                // The body is text, not a JSON object: the ID, a colon, then the indented JSON, as
                // in "SPECTRAL_PAYOUT-COM3: {...}". A client must strip the prefix before parsing.
                return Ok($"{deviceID}: " + deviceJson);
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving complete cash device details");
            }
        }

        /// <summary>
        /// <para>Checks for timeouts on cash devices based on their last poll times and removes them if they have timed out.</para>
        /// <para>Parameters: sender - the source of the event, e - the event data.</para>
        /// <para>Returns: none.</para>
        /// <para>Outputs: removes timed-out cash devices from the service and stops the device timeout timer.</para>
        /// </summary>
        private void CheckDeviceTimeouts(object sender, ElapsedEventArgs e)
        {
            // Must be UtcNow to match the stamps written by GetDeviceStatus. Mixing in local time
            // would shift every age by the UTC offset.
            DateTime now = DateTime.UtcNow;
            // IDs are gathered first and removed in a second pass. Each removal then works from a
            // fixed list while requests keep writing new stamps.
            List<string> devicesToRemove = new List<string>();

            foreach (var kvp in deviceLastPollTimes)
            {
                // The test is strictly over 120 s. A device last polled exactly 120.0 s ago
                // survives this tick and goes on the next one, 5 s later.
                if ((now - kvp.Value).TotalSeconds > 120)
                {
                    devicesToRemove.Add(kvp.Key);
                }
            }

            foreach (var deviceID in devicesToRemove)
            {
                // Remove cash device from cash device service.
                cashDeviceService.RemoveCashDevice(deviceID);
                // The stamp is dropped only after the service call returns, so an ID whose removal
                // throws keeps its stamp for a later tick.
                deviceLastPollTimes.TryRemove(deviceID, out _);
                // Stops once no polled device is left to watch
                if (deviceLastPollTimes.IsEmpty)
                {
                    // Once stopped, only StartDevice restarts the timer. A device polled after
                    // this point is not timed out until then.
                    deviceTimeoutTimer.Stop();
                }
            }
        }

        /// <summary>
        /// <para>GetDeviceStatus Summary: Retrieves the current device status and events from the queue.
        /// Logs the request and response, handling errors and returning the retrieved events.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device to retrieve status for.</para>
        /// <para>Returns: ActionResult containing an enumerable of device status and event responses, or error information.</para>
        /// <para>Outputs: writes the device status and events as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetDeviceStatus")]
        public ActionResult<IEnumerable<IEventResponse>> GetDeviceStatus(string deviceID)
        {
            string endpoint = "GetDeviceStatus";
            LogHttpRequest(endpoint, deviceID);

            try
            {
                // Stamped before draining and for whatever ID is asked about, so every poll
                // restarts that ID's 120 s countdown, even one that returns nothing. An ID that is
                // never polled is never timed out.
                deviceLastPollTimes[deviceID] = DateTime.UtcNow;

                // Takes the items one by one, so an event queued meanwhile waits for the next poll
                var status = new List<IEventResponse>();
                // Dequeuing removes the events, so each one is returned to exactly one poll. A
                // second client polling the same ID does not see them.
                while (statusQueue.TryDequeue(deviceID, out var item))
                {
                    status.Add(item);
                }

                if (status.Any())
                {
                    LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(status, JsonSettings));
                    return Ok(status);
                }

                // No events still gives a 200 with an empty array, not a 404 or 204.
                LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(Enumerable.Empty<IEventResponse>()));
                return Ok(Enumerable.Empty<IEventResponse>());
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem(deviceID + ": Failed to retrieve device status: " + ex.Message, null, null, "Error retrieving device status");
            }
        }

        /// <summary>
        /// <para>GetAllLevels Summary: Retrieves all denomination levels for a cash device.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: LevelsResult object or null if the device is not found.</para>
        /// <para>Outputs: none</para>
        /// </summary>
        private LevelsResult GetAllLevelsCall(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            if (device == null)
            {
                // Null means only "no such device". Every other outcome returns a result, possibly
                // with Success false.
                return null;
            }

            // Asked of the device before currencyAssignment is read below, as OpenConnection also
            // does.
            device.GetAllLevels();
            var result = new LevelsResult
            {
                Success = true,
                Message = "Successfully retrieved all levels."
            };

            try
            {
                var currencyAssignments = device.currencyAssignment;
                // Null and empty both count as failure, which GetAllLevels turns into a 500.
                if (currencyAssignments == null || !currencyAssignments.Any())
                {
                    result.Success = false;
                    result.Message = "No currency assignments found.";
                    return result;
                }

                foreach (var denom in currencyAssignments)
                {
                    // Copies only the code, value and stored count of each assignment, in the
                    // device's order.
                    result.Levels.Add(new LevelInfo
                    {
                        CountryCode = denom.CountryCode,
                        Value = denom.Value,
                        Stored = denom.Stored
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception keeps any levels already added, but with Success false the caller
                // does not return them.
                result.Success = false;
                result.Message = "Exception occurred: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// <para>Retrieves all denomination levels for a cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: ActionResult containing the LevelsResult with the levels data.</para>
        /// <para>Outputs: writes the levels information as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetAllLevels")]
        public ActionResult<LevelsResult> GetAllLevels(string deviceID)
        {
            string endpoint = "GetAllLevels";
            LogHttpRequest(endpoint, deviceID);

            var response = GetAllLevelsCall(deviceID);

            // Null is the not-found case from GetAllLevelsCall and must be tested before Success
            // is read.
            if (response == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            if (response.Success)
            {
                LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(response, JsonSettings));
                return Ok(response);
            }

            LogHttpResponse(500, "Error retrieving all levels");
            // The Problem detail carries only the device ID, not result.Message.
            return Problem(deviceID, null, null, "Error retrieving all levels");
        }

        /// <summary>
        /// <para>SetDenominationInhibitSingleCurrency Summary: Sets inhibit status for a denomination in single currency mode.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the denomination value and inhibit status, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationInhibitSingleCurrency")]
        public IActionResult SetDenominationInhibitSingleCurrency([FromBody] DenominationInhibitSingleCurrencyRequest request, string deviceID)
        {
            string endpoint = "SetDenominationInhibitSingleCurrency";
            LogHttpRequest(endpoint, deviceID);

            var device = cashDeviceService.GetCashDevice(deviceID);
            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");

                return NotFound($"{deviceID}: Cash device not found.");
            }


            try
            {
                // False covers every refusal from the device, multi-currency mode among them, and
                // maps to 400. Only an exception gives a 500.
                var result = device.SetDenominationInhibitSingleCurrency(request.Value, request.Inhibit);
                if (!result)
                {
                    LogHttpResponse(400, $"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination {request.Value} due to multi-currency mode restriction or other issues.");
                    return BadRequest($"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination {request.Value} due to multi-currency mode restriction or other issues.");
                }

                LogHttpResponse(200, $"Denomination {request.Value} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
                return Ok($"{deviceID}: " + $"Denomination {request.Value} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, $"Error {(request.Inhibit ? "inhibiting" : "uninhibiting")} denomination");
            }
        }

        /// <summary>
        /// <para>SetDenominationInhibitsSingleCurrency Summary: Sets inhibit status for multiple denominations in single currency mode.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing denominations and inhibit status, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationInhibitsSingleCurrency")]
        public IActionResult SetDenominationInhibitsSingleCurrency([FromBody] SetDenominationInhibitsSingleCurrencyRequest request,
            string deviceID)
        {
            string endpoint = "SetDenominationInhibitsSingleCurrency";
            LogHttpRequest(endpoint, deviceID);

            var device = cashDeviceService.GetCashDevice(deviceID);
            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");

                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // One call covers the whole list. A false result does not say which value was
                // refused.
                bool result = device.SetDenominationInhibitsSingleCurrency(request.Values, request.Inhibit);
                if (result)
                {
                    LogHttpResponse(200, "Denomination inhibits set successfully.");
                    return Ok("Denomination inhibits set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set denomination inhibits.");
                    return BadRequest("Failed to set denomination inhibits.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting denomination inhibits");
            }
        }

        /// <summary>
        /// <para>SetDenominationInhibits Summary: Sets inhibit status for multiple denominations based on value and country code.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing denomination value, country code, and inhibit status, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationInhibits")]
        public IActionResult SetDenominationInhibits([FromBody] InhibitsRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationInhibits";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var valueCountryCodes = new List<ValueCountryCode>();

                // Every entry is parsed before the device is touched. One bad entry rejects the
                // whole request, and no inhibit changes.
                foreach (var vcc in request.ValueCountryCodes)
                {
                    // The format is "<value> <code>" with a single space, so "500 EUR" gives Value
                    // 500 and CountryCode "EUR". A double or trailing space makes more than two
                    // parts and fails.
                    var parts = vcc.Split(' ');
                    if (parts.Length != 2)
                    {
                        LogHttpResponse(400, "Invalid ValueCountryCode format.");
                        return BadRequest("Invalid ValueCountryCode format.");
                    }

                    // uint.TryParse rejects negatives, decimals and anything above 4294967295.
                    if (!uint.TryParse(parts[0], out uint value))
                    {
                        LogHttpResponse(400, "Invalid value in ValueCountryCode.");
                        return BadRequest("Invalid value in ValueCountryCode.");
                    }

                    // The code part is not checked here. Any text is passed to the device as it
                    // stands.
                    string countryCode = parts[1];
                    valueCountryCodes.Add(new ValueCountryCode { Value = value, CountryCode = countryCode });
                }

                // An empty list also reaches this point and is sent to the device as an empty
                // list.
                bool result = device.SetDenominationInhibits(valueCountryCodes, request.Inhibit);
                if (!result)
                {
                    LogHttpResponse(400, "Failed to set denomination inhibits.");
                    return BadRequest("Failed to set denomination inhibits.");
                }

                LogHttpResponse(200, "Denomination inhibits set successfully.");
                return Ok(deviceID + ": Denomination inhibits set successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting denomination inhibits");
            }
        }

        /// <summary>
        /// <para>SetDenominationInhibitByIndex Summary: Sets inhibit status for denomination by index.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the index and inhibit status, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationInhibitByIndex")]
        public IActionResult SetDenominationInhibitByIndex([FromBody] DenominationInhibitByIndexRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationInhibitByIndex";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Takes an index rather than a value and code. The index is passed on without a
                // range check here.
                bool result = device.SetDenominationInhibit(request.Index, request.Inhibit);
                if (!result)
                {
                    LogHttpResponse(400, $"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination at index {request.Index}.");
                    return BadRequest($"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination at index {request.Index}.");
                }

                LogHttpResponse(200, $"Denomination at index {request.Index} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
                return Ok($"{deviceID}: " + $"Denomination at index {request.Index} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, $"Error {(request.Inhibit ? "inhibiting" : "uninhibiting")} denomination at index");
            }
        }

        /// <summary>
        /// <para>SetDenominationInhibit Summary: Sets inhibit status for a specific denomination based on value and country code.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing denomination value, country code, and inhibit status, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationInhibit")]
        public IActionResult SetDenominationInhibit([FromBody] DenominationInhibitRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationInhibits";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Value and code come as separate body fields, not parsed from one string as in
                // SetDenominationInhibits.
                var denomination = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
                bool result = device.SetDenominationInhibit(denomination, request.Inhibit);
                if (!result)
                {
                    LogHttpResponse(400, $"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination {request.Value} for country {request.CountryCode}.");
                    return BadRequest($"Failed to {(request.Inhibit ? "inhibit" : "uninhibit")} denomination {request.Value} for country {request.CountryCode}.");
                }

                LogHttpResponse(200, $"Denomination {request.Value} for country {request.CountryCode} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
                return Ok($"{deviceID}: " + $"Denomination {request.Value} for country {request.CountryCode} successfully {(request.Inhibit ? "inhibited" : "uninhibited")}.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, $"Error {(request.Inhibit ? "inhibiting" : "uninhibiting")} denomination");
            }
        }




        /***************** Payout Functions *******************/

        /// <summary>
        /// <para>DispenseValueSingleCurrency Summary: Dispenses a specified value in single currency mode.
        /// Logs the request, handles dispensing operation, and returns the result.</para>
        /// <para>Parameters: value - the value to be dispensed, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("DispenseValueSingleCurrency")]
        public IActionResult DispenseValueSingleCurrency([FromBody] uint value, string deviceID)
        {
            string endpoint = "DispenseValueSingleCurrency";
            LogHttpRequest(endpoint, deviceID);

            // The device is looked up again inside the operation. HandlePayoutOperation tests the
            // ID for null first, so the lambda runs only for a known device.
            return HandlePayoutOperation(deviceID, () =>
            {
                var device = cashDeviceService.GetCashDevice(deviceID);
                return device.DispenseValueSingleCurrency(value, true);
            }, endpoint
            );
        }

        /// <summary>
        /// <para>DispenseValue Summary: Dispenses a specified value with optional country code.
        /// Logs the request, handles dispensing operation, and returns the result.</para>
        /// <para>Parameters: request - the payout request containing the value and optional country code, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("DispenseValue")]
        public IActionResult DispenseValue([FromBody] PayoutRequest request, string deviceID)
        {
            string endpoint = "DispenseValue";
            LogHttpRequest(endpoint, deviceID);

            // CountryCode is passed through unchanged, null included.
            var valueCountryCode = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
            return HandlePayoutOperation(deviceID, () =>
            {
                var device = cashDeviceService.GetCashDevice(deviceID);
                return device.DispenseValue(valueCountryCode, true);
            }, endpoint);
        }

        /// <summary>
        /// <para>PayoutByDenomination Summary: Dispenses a specified value with optional country code.
        /// Logs the request, handles dispensing operation, and returns the result.</para>
        /// <para>Parameters: request - the payout request containing the value and optional country code, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("PayoutByDenomination")]
        public IActionResult PayoutByDenomination(string deviceID, [FromBody] PayoutRequest request)
        {
            string endpoint = "PayoutByDenomination";
            LogHttpRequest(endpoint, deviceID);

            var valueCountryCode = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
            return HandlePayoutOperation(deviceID, () =>
            {
                var device = cashDeviceService.GetCashDevice(deviceID);
                // Unlike DispenseValue, this call also sends NumNotes.
                return device.PayoutByDenomination(valueCountryCode, request.NumNotes, true);
            }, endpoint);
        }

        /// <summary>
        /// <para>PayoutMultipleDenominations Summary: Dispenses multiple denominations based on an array of note counts.
        /// Logs the request, handles dispensing operation, and returns the result.</para>
        /// <para>Parameters: noteCounts - an array of general byte values representing the counts for each denomination, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("PayoutMultipleDenominations")]
        public IActionResult PayoutMultipleDenominations([FromBody] uint[] noteCounts, string deviceID)
        {
            string endpoint = "PayoutMultipleDenominations";
            LogHttpRequest(endpoint, deviceID);

            return HandlePayoutOperation(deviceID, () =>
            {
                var device = cashDeviceService.GetCashDevice(deviceID);
                // Overload taking one count per entry instead of a single denomination; the counts
                // are passed as given.
                return device.PayoutByDenomination(noteCounts, true);
            }, endpoint);
        }

        /// <summary>
        /// <para>HandlePayoutOperation Summary: Handles the payout operation, waits for dispenser transaction (payout, float, smart empty), and returns the result.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, payoutOperation - the payout operation to be executed,
        /// end_point - parameter used for logging to distinguish payout, float, or smart empty,
        /// dispenseType - the type of dispensing operation to be performed.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success, error, or timeout message in the response body.</para>
        /// </summary>
        private IActionResult HandlePayoutOperation(string deviceID, Func<DispenseTransactionRequestResult> payoutOperation, string end_point, string dispenseType = "PAYOUT")
        {
            // Tested here, so every payout lambda can assume the ID exists. The 404 body is an
            // object, unlike the plain strings of the other endpoints.
            var device = cashDeviceService.GetCashDevice(deviceID);
            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound(new { Error = "ERROR", Reason = "Cash Device Not Found" });
            }

            try
            {
                // The snapshot is taken before the operation starts. Transaction events left over
                // from earlier payouts are then not mistaken for this one's result.
                var initialQueue = statusQueue.GetAllItems(deviceID).OfType<DispenserTransactionEventResponse>().ToList();
                // The operation only starts the transaction. Its result says whether the device
                // took the request; the outcome arrives later as events.
                var result = payoutOperation();

                // A refusal returns 400 at once, without waiting for any event.
                if (result != DispenseTransactionRequestResult.OK)
                {
                    LogHttpResponse(400, $"Failed to initiate {dispenseType} operation: {result}");
                    return BadRequest(new { Error = "ERROR", Reason = result.ToString() });
                }

                // Blocks this request thread for up to 120 s while the device works. A client must
                // allow at least that long to see the outcome.
                var transactionResult = WaitForNewDispenserTransaction(deviceID, initialQueue, TimeSpan.FromSeconds(120));

                if (transactionResult.transactionFinalState == DispenserTransactionState.COMPLETED)
                {
                    LogHttpResponse(200, $"{dispenseType} completed successfully.");
                    return Ok(new { Status = "COMPLETED" });
                }
                else if (transactionResult.transactionFinalState == DispenserTransactionState.ERROR)
                {
                    LogHttpResponse(400, $"Failed to dispense - {transactionResult.transactionData?.ErrorReason}.");
                    // ErrorReason comes from the last new event seen. The ?. yields null when that
                    // event carried no data.
                    return BadRequest(new { Error = "ERROR", Reason = transactionResult.transactionData?.ErrorReason.ToString() });
                }
                else
                {
                    // Anything else, in practice IN_PROGRESS after 120 s, becomes 408. The reason
                    // is null when no new event arrived at all.
                    LogHttpResponse(408, $"{dispenseType} operation timed out.");
                    return StatusCode(408, new { Error = "TIME OUT", Reason = transactionResult.transactionData?.ErrorReason.ToString() });
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem(ex.Message, null, null, $"Error during {dispenseType} operation");
            }
        }

        /// <summary>
        /// <para>WaitForNewDispenserTransaction Summary: Waits for a new dispenser transaction to occur, either PAYOUT or FLOAT, or until the specified timeout expires.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, initialQueue - the transaction events queued before the operation,
        /// timeout - the maximum amount of time to way for a transaction to complete where it eventually compares the time each loop,</para>
        /// <para>Returns: a tuple containing the final dispenser transaction state and the dispenser transaction data.</para>
        /// <para>Outputs: none</para>
        /// </summary>
        private (DispenserTransactionState transactionFinalState, DispenserTransactionData transactionData) WaitForNewDispenserTransaction(string deviceID, List<DispenserTransactionEventResponse> initialQueue, TimeSpan timeout)
        {
            // Measuring with UtcNow differences means a local clock change cannot shorten or
            // stretch the wait.
            var startTime = DateTime.UtcNow;
            DispenserTransactionData transactionData = null;

            // The timeout is checked once per pass, so the wait can overrun by one pass: a 20 ms
            // sleep plus one scan of the queue.
            while (DateTime.UtcNow - startTime < timeout)
            {
                // Only events queued since the start count; a poll may have taken the earlier ones
                var currentQueue = statusQueue.GetAllItems(deviceID).OfType<DispenserTransactionEventResponse>().Except(initialQueue).ToList();
                // Except compares by reference, since DispenserTransactionEventResponse overrides
                // no Equals. An event counts as new only if it is an object absent from the
                // snapshot.
                if (currentQueue.Count > 0)
                {
                    // Only the latest new event decides. An earlier COMPLETED followed by a later
                    // non-final event reads as still running.
                    var newItem = currentQueue.Last();
                    // Kept across passes, so a timeout still reports the data of the last event
                    // seen.
                    transactionData = newItem.Data;

                    if (newItem.State == DispenserTransactionState.COMPLETED ||
                        newItem.State == DispenserTransactionState.ERROR)
                    {
                        return (newItem.State, transactionData);
                    }
                }

                // Waits a little between looks, so the wait does not take a core from the device thread
                System.Threading.Thread.Sleep(20);
            }

            // IN_PROGRESS here only means no final state arrived within the timeout. The device
            // may still finish afterwards.
            return (DispenserTransactionState.IN_PROGRESS, transactionData);
        }





        /* -----------------------------------------------------------------------  */

        /// <summary>
        /// <para>Opens a connection to the cash device using the provided request parameters.</para>
        /// <para>Logs the request and response, handling errors and returning appropriate HTTP status codes.</para>
        /// </summary>
        /// <param name="request">The request containing the necessary parameters to open the connection.</param>
        /// <returns>ActionResult containing the OpenConnectionResult with details of the opened connection.</returns>
        [HttpPost("OpenConnection")]
        public async Task<ActionResult<OpenConnectionResult>> OpenConnection([FromBody] OpenConnectionRequest request)
        {
            // Log the HTTP request details.
            string endpoint = "OpenConnection";
            // Only the endpoint is logged, because there is no device ID until the device has
            // reported its model.
            System.Diagnostics.Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {endpoint}");

            string deviceID = string.Empty;
            // A fresh CashDevice is made for every call. The service owns it only once
            // InitialiseDevice has run.
            CashDevice cashDevice = new CashDevice();
            OpenConnectionResult response = new OpenConnectionResult();
            string deviceModel = string.Empty;
            try
            {
                // Open the device with the provided parameters.
                var openStatus = cashDevice.Open(request.ComPort, request.SspAddress, DeviceModel.SPECTRAL_DEVICE, request.EncKey, request.LogFilePath, false);
                // Nothing is registered on a refused open, so deviceID is still empty in the reply
                // body.
                if (openStatus != CashSystemOpenResult.OK)
                {
                    string errorMessage = "Failed to open device.";
                    LogHttpResponse(400, errorMessage);
                    return BadRequest(new { deviceID, Status = openStatus.ToString(), errorMessage });
                }

                response.IsOpen = true;

                // Both calls run before deviceModel is read below. The model every later branch
                // uses is the one held after GetUnitInfo, which may differ from the
                // SPECTRAL_DEVICE passed to Open.
                cashDevice.KeyExchangelimit32bit();
                cashDevice.GetUnitInfo();

                // Parsing device model name
                deviceModel = cashDevice.deviceModel.ToString();
                // Parsing device model to CPP/Python naming convention
                if (deviceModel == "SPECTRAL_DEVICE")
                {
                    // Only this string is renamed. The enum on the device keeps SPECTRAL_DEVICE,
                    // which ParseDeviceInfoSpectralPayout still tests.
                    deviceModel = "SPECTRAL_PAYOUT";
                }

                // For a ComPort of "COM3" and a SPECTRAL_DEVICE this gives "SPECTRAL_PAYOUT-COM3".
                // Every later endpoint takes an ID built from model and port alone.
                string deviceIdentifier = deviceModel + "-" + request.ComPort;
                // Registered before connecting. SetAutoAccept, which finds the device through the
                // service, relies on this during setup.
                cashDeviceService.InitialiseDevice(deviceIdentifier, cashDevice);
                // Set only after registration. The catch below removes the device through the
                // service once it owns it, and closes the bare device before that point.
                deviceID = deviceIdentifier;

                cashDevice.Connect();
                // Adjust delay for NV4000
                var delay = deviceModel == "NV4000" ? 3000 : 1000;
                // Task.Delay frees the request thread during the wait. An NV4000 gets 3 s before
                // startRunning, and every other model gets 1 s.
                await Task.Delay(delay);

                cashDevice.startRunning();

                // Notes are refused from here on. ConfigureAcceptorAndPayout turns the acceptor
                // back on at the end, and only if the request asks for it.
                if (!IsCoinDevice(cashDevice.deviceModel))
                {
                    // Disable acceptor for non-coin devices
                    cashDevice.DisableAcceptor();
                }

                response.DeviceID = deviceID;

                response.DeviceModel = deviceModel;
                response.sspProtocolVersion = cashDevice.sspProtocolVersion;
                response.DeviceError = cashDevice.deviceError.ToString();
                response.Firmware = cashDevice.firmware;
                response.Dataset = cashDevice.dataset;

                // Parsing Device info by model
                ParseDeviceInfoSpectralPayout(cashDevice, response);

                // Counters stays unset when the device does not return them, and the open carries
                // on.
                bool counterResult = cashDevice.GetCounters();
                if (counterResult)
                {
                    response.Counters = cashDevice.counters_string;
                }

                // Do initial functions which all devices have
                SetInitialRTClock(cashDevice, response);

                SetInitialInhibits(cashDevice, request, response);

                // Do initial functions specific to coin devices
                bool isCoinDevice = IsCoinDevice(cashDevice.deviceModel);

                // Coin set-up runs before SetInitialRoutes. Coin inhibits, hopper options, twin
                // mode and feeder routes are all in place before any denomination route is set.
                if (isCoinDevice)
                {
                    await PerformCoinOperationsAsync(cashDevice, request, response);
                }

                // Each well-formed route waits 700 ms, so this step adds 0.7 s per route to the
                // response time; 5 routes add 3.5 s.
                await SetInitialRoutes(cashDevice, request, response);

                // Get and set payout levels
                cashDevice.GetAllLevels();
                // Read after GetAllLevels and before SetInitialCashBoxPayoutLimit, which labels
                // each limit with these same assignments. The levels step must stay ahead of it.
                var currencyAssignments = cashDevice.currencyAssignment;
                foreach (var denom in currencyAssignments)
                {
                    // AllLevels lists every assignment in device order, with its stored count.
                    response.AllLevels.Add(new LevelInfo
                    {
                        CountryCode = denom.CountryCode,
                        Value = denom.Value,
                        Stored = denom.Stored
                    });
                }

                // Set initial cashbox payout limit
                SetInitialCashBoxPayoutLimit(cashDevice, request, response);

                // Configure the bill acceptor settings based on the request
                ConfigureAcceptorAndPayout(cashDevice, request, response, deviceID);

                // Parsing Device info by model
                ParseDeviceInfoNV4000(cashDevice, deviceModel, response);

                // Coin devices report null for both flags, even if ConfigureAcceptorAndPayout has
                // just set them to true.
                if (isCoinDevice)
                {
                    response.AutoAcceptEscrowEnabled = null;
                    response.PayoutEnabled = null;
                }

                // Log the response and return success with details
                LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(response, JsonSettings));
                return Ok(response);
            }
            catch (Exception ex)
            {
                string errorMessage = "Error opening cash device: " + ex.Message;
                // A device that failed part way lets go of its port and threads, and of its place in the service
                if (deviceID != string.Empty)
                {
                    cashDeviceService.RemoveCashDevice(deviceID);
                }
                else
                {
                    cashDevice.Close();
                }
                LogHttpResponse(500, ex.Message);
                // No OpenConnectionResult comes back on failure. Partial results, such as inhibits
                // already applied, are not reported.
                return StatusCode(500, new { errorMessage });
            }
        }

        // Method to parse device information for .SPECTRAL_DEVICE, .SMART_PAYOUT models
        private static void ParseDeviceInfoSpectralPayout(CashDevice cashDevice, OpenConnectionResult response)
        {
            // Any other model leaves the four fields unset.
            if (cashDevice.deviceModel == DeviceModel.SPECTRAL_DEVICE)
            {
                response.ValidatorSerialNumber = cashDevice.mainSerialNumber.ToString();
                response.PayoutModuleSerialNumber = cashDevice.payoutModuleSerialNumber.ToString();
                response.ValidatorRevision = cashDevice.mainBuildRevisionString;
                response.PayoutModuleRevision = cashDevice.payoutModuleRevisionString;
            }
        }

        // Method to parse device information for .NV4000 model
        private static void ParseDeviceInfoNV4000(CashDevice cashDevice, string deviceModel, OpenConnectionResult response)
        {
            // Tests the model name string rather than the enum. It relies on OpenConnection
            // renaming only SPECTRAL_DEVICE.
            if (deviceModel == "NV4000")
            {
                response.MainSerialNumber = cashDevice.mainSerialNumber.ToString();
                // NV4000Fields stays null for every other model.
                response.NV4000Fields = new NV4000();
                // NV4000 Serial Numbers
                response.NV4000Fields.Recycler1SerialNumber = cashDevice.recycler1SerialNumber;
                response.NV4000Fields.Recycler2SerialNumber = cashDevice.recycler2SerialNumber;
                response.NV4000Fields.Recycler3SerialNumber = cashDevice.recycler3SerialNumber;
                response.NV4000Fields.Recycler4SerialNumber = cashDevice.recycler4SerialNumber;
                response.NV4000Fields.InterfaceSerialNumber = cashDevice.interfaceSerialNumber;
                response.NV4000Fields.DockSerialNumber = cashDevice.dockSerialNumber;
                response.NV4000Fields.ReplenishmentCassetteSerialNumber = cashDevice.replenishmentCassetteSerialNumber;
                response.NV4000Fields.ConveyorSerialNumber = cashDevice.conveyorSerialNumber;

                // RCCurrentMode is read only after GetRCMode succeeds; on failure it stays unset.
                if (cashDevice.GetRCMode())
                {
                    response.NV4000Fields.RCCurrentMode = cashDevice.RC_CurrentMode.ToString();
                }

                cashDevice.GetModulesInfo();

                // Read after GetModulesInfo. The null checks leave both RC fields unset when the
                // module list or the module's code is missing.
                var rcModule = cashDevice.cashDeviceModules?[REPLENISHMENT_CASSETE];
                if (rcModule?.ValueCountryCode != null)
                {
                    response.NV4000Fields.CurrentRC_PayoutValue = rcModule.ValueCountryCode.Value;
                    response.NV4000Fields.RCNoteCount = rcModule.Stored;
                }
            }

        }

        // Method to set initial RT (Real-Time) clock
        private static void SetInitialRTClock(CashDevice cashDevice, OpenConnectionResult response)
        {
            // NV4000 / SMART_PAYOUT/ SMART_HOPPER suggested format: day month year hour minute second
            DateTime now = DateTime.Now;
            // Local time is read once, so all six fields come from the same instant. Day, month,
            // hour, minute and second all fit in a byte unchanged.
            byte day = (byte)now.Day;
            byte month = (byte)now.Month;
            // Only the year within its century is sent, 0 to 99.
            byte year = (byte)(now.Year % 100);
            byte hour = (byte)now.Hour;
            byte minute = (byte)now.Minute;
            byte second = (byte)now.Second;

            bool result = cashDevice.SetRealTimeClock(day, month, year, hour, minute, second);
            if (result)
            {
                // Reports the local time that was sent, formatted by the server's current culture.
                response.RealTimeClock = $"Successfully set real time clock to {now}.";
            }
            else
            {
                response.RealTimeClock = "Failed to set real-time clock.";
            }
        }

        // Method to set initial inhibits
        private static void SetInitialInhibits(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Set initial inhibits
            if (request.SetInhibits != null)
            {

                // Null SetInhibits leaves Inhibits unset. An empty list sets it to an empty
                // string.
                var denominationResults = new List<string>();

                // Each entry succeeds or fails on its own, so a bad entry does not stop the rest.
                foreach (var inhibitRequest in request.SetInhibits)
                {
                    // Process each inhibit request
                    string denominationResultMessage = ProcessInhibitRequest(cashDevice, inhibitRequest);
                    denominationResults.Add(denominationResultMessage);

                }
                // Gives one line per entry in request order, such as a "SUCCESS: ... INHIBITED."
                // line followed by "FAILED: Invalid ValueCountryCode format.".
                response.Inhibits = string.Join("\n", denominationResults);
            }
        }

        // Method to process each inhibit request
        private static string ProcessInhibitRequest(CashDevice cashDevice, SetInhibitRequest inhibitRequest)
        {
            // Parse denomination and return early if parsing fails
            if (!TryParseValueCountryCode(inhibitRequest.Denomination, out var valueCountryCode, out var errorMessage))
            {
                // A parse failure returns without touching the device.
                return "FAILED: " + errorMessage;
            }

            // Perform the operation to inhibit/uninhibit the denomination
            bool inhibitResult = cashDevice.SetDenominationInhibit(valueCountryCode, inhibitRequest.Inhibit);

            // Return a message for this specific denomination operation
            return GenerateInhibitResultMessage(valueCountryCode, inhibitRequest.Inhibit, inhibitResult);
        }

        // Helper method to parse Denomination into ValueCountryCode
        private static bool TryParseValueCountryCode(string denomination, out ValueCountryCode valueCountryCode, out string errorMessage)
        {
            // Both outs are assigned up front because C# requires it on every return path. Callers
            // get null on failure.
            valueCountryCode = null;
            errorMessage = null;
            // Same "<value> <code>" format as SetDenominationInhibits: "500 EUR" parses, while
            // "500EUR" and "500  EUR" do not.
            var parts = denomination.Split(' ');
            if (parts.Length != 2)
            {
                errorMessage = "Invalid ValueCountryCode format.";
                return false;
            }

            if (!uint.TryParse(parts[0], out uint value))
            {
                errorMessage = "Invalid value in ValueCountryCode.";
                return false;
            }

            // The code part is taken as it stands, with no length or case check.
            valueCountryCode = new ValueCountryCode { Value = value, CountryCode = parts[1] };
            return true;
        }

        // Helper method to generate the result message for inhibit/uninhibit operation
        private static string GenerateInhibitResultMessage(ValueCountryCode valueCountryCode, bool inhibit, bool result)
        {
            // Uninhibiting is reported as "ENABLED".
            string actionMessage = inhibit ? "INHIBITED" : "ENABLED";
            string resultMessage = result ? "SUCCESS" : "FAILED";

            // The denomination text is ValueCountryCode's ToString.
            return $"{resultMessage}: {valueCountryCode} {actionMessage}.";
        }

        // Method to set initial routes
        private static async Task SetInitialRoutes(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Null or empty SetRoutes leaves Routes unset.
            if (request.SetRoutes != null && request.SetRoutes.Count > 0)
            {
                var routesResult = new StringBuilder();
                foreach (var routeInfo in request.SetRoutes)
                {
                    // Parse the denomination into value and country code immediately.
                    var denominationParts = routeInfo.Denomination.Split(' ');
                    // Bad entries are reported and skipped without the 700 ms wait, and the
                    // remaining entries still run.
                    if (denominationParts.Length != 2)
                    {
                        routesResult.AppendLine($"FAILED: Invalid denomination format for {routeInfo.Denomination}.");
                        continue; // Skip to the next iteration
                    }

                    if (!uint.TryParse(denominationParts[0], out uint value))
                    {
                        routesResult.AppendLine($"FAILED: Invalid value for denomination {routeInfo.Denomination}.");
                        continue; // Skip to the next iteration
                    }

                    string countryCode = denominationParts[1];
                    var valueCountryCode = new ValueCountryCode { Value = value, CountryCode = countryCode };

                    // Wait for 700ms as a workaround to avoid immediate sequential insertion failures.
                    await Task.Delay(700);

                    // Set the denomination route
                    var deviceRoute = (DenominationRoute)routeInfo.Route;
                    // (DenominationRoute)routeInfo.Route does not range-check. A number with no
                    // DenominationRoute name goes to the device as that number.
                    var routeResult = cashDevice.SetDenominationRoute(valueCountryCode, deviceRoute);

                    if (routeResult != SetDenominationRouteRequestResult.OK)
                    {
                        routesResult.AppendLine($"FAILED: Set route for {valueCountryCode.Value} {valueCountryCode.CountryCode} to {deviceRoute}.");
                    }
                    else
                    {
                        routesResult.AppendLine($"SUCCESS: Set route for {valueCountryCode.Value} {valueCountryCode.CountryCode} to {deviceRoute}.");
                    }
                }
                // One line per entry, in request order.
                response.Routes = routesResult.ToString();
            }
        }

        // Method to configure acceptor and payout settings
        private void ConfigureAcceptorAndPayout(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response, string deviceID)
        {
            // Enable acceptor and set result if requested
            if (request.EnableAcceptor)
            {
                // A false flag leaves things as they are. For non-coin devices that means the
                // acceptor disabled at startup stays off.
                cashDevice.EnableAcceptor();
                response.AcceptorEnabled = true;
            }

            // Enable auto-accept escrow and set result if requested
            if (request.EnableAutoAcceptEscrow)
            {
                // Goes through the public action, which looks the device up by ID, so this must
                // run after InitialiseDevice. Its ActionResult is discarded.
                SetAutoAccept(deviceID, request.EnableAutoAcceptEscrow);
                response.AutoAcceptEscrowEnabled = true;
            }

            // Enable payout and set result if requested
            if (request.EnablePayout)
            {
                cashDevice.EnablePayout();
                response.PayoutEnabled = true;
            }
        }

        // Helper Method to determine if device model is a coin device
        private static bool IsCoinDevice(DeviceModel deviceModel)
        {
            // If you need to check multiple device models is coin device or not.
            return deviceModel == DeviceModel.SMART_HOPPER_4 ||
                   deviceModel == DeviceModel.NOTE_FLOAT ||
                   deviceModel == DeviceModel.SMART_COIN_SYSTEM ||
                   deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM;
        }

        // Method to perform coin-specific operations
        private static async Task PerformCoinOperationsAsync(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Check for specific device models that include hoppers and coin feeders
            if (cashDevice.deviceModel == DeviceModel.SMART_COIN_SYSTEM ||
                cashDevice.deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
            {
                // Only the two coin-system models fill the hopper and feeder fields. The other
                // coin models go straight to the settings below.
                response.PrimaryHopperSerialNumber = cashDevice.mainSerialNumber.ToString();
                response.CoinFeederSerialNumber = cashDevice.coinFeederSerialNumber.ToString();

                response.PrimaryHopperBuildRevision = cashDevice.mainBuildRevisionString;
                response.CoinFeederBuildRevision = cashDevice.coinFeederBuildRevisionString;
            }

            // Devices with secondary hoppers
            if (cashDevice.deviceModel == DeviceModel.TWIN_SMART_COIN_SYSTEM)
            {
                // The twin system also fills the fields above, because it passes the first test
                // too.
                response.SecondaryHopperBuildRevision = cashDevice.seondaryHopperBuildRevisionString;
                response.SecondaryHopperSerialNumber = cashDevice.secondaryHopperSerialNumber.ToString();
            }

            // Coin lifter check
            if (cashDevice.lifterConnected)
            {
                // Independent of model, so any coin device with a lifter reports the lifter
                // details.
                response.CoinLifterBuildRevision = cashDevice.coinLifterBuildRevisionString;
                response.CoinLifterSerialNumber = cashDevice.coinLifterSerialNumber.ToString();
            }

            // Set initial coin mech inhibits
            SetInitialCoinMechInhibits(cashDevice, request, response);

            // Set initial hopper options
            SetInitialHopperOptions(cashDevice, request, response);

            // Set twin mode
            SetTwinMode(cashDevice, request, response);

            // Set feeder routes
            await SetFeederRoutesAsync(cashDevice, request, response);
        }

        // Method to set initial coin mech inhibits
        private static void SetInitialCoinMechInhibits(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Null SetCoinMechInhibits leaves CoinMechInhibits unset. An empty list keeps the
            // success text.
            if (request.SetCoinMechInhibits != null)
            {
                // Starts as success and is overwritten by a failure.
                string coinMechInhibitsResult = "Successfully set coin mech inhibits.";

                foreach (var vcc in request.SetCoinMechInhibits.ValueCountryCodes)
                {
                    var parts = vcc.Split(' ');
                    // A parse error ends the loop. Entries before it were already sent; the rest
                    // are not.
                    if (parts.Length != 2)
                    {
                        coinMechInhibitsResult = "FAILED: Invalid ValueCountryCode format.";
                        break; // Break the loop in case of a parsing error
                    }

                    if (!uint.TryParse(parts[0], out uint value))
                    {
                        coinMechInhibitsResult = "FAILED: Invalid value in ValueCountryCode.";
                        break; // Break the loop in case of a parsing error
                    }

                    string countryCode = parts[1];
                    var valueCountryCode = new ValueCountryCode { Value = value, CountryCode = countryCode };

                    // A device refusal writes a message that does not begin with "FAILED", since
                    // StartsWith is case-sensitive. Later entries are therefore still sent, and
                    // that message remains as the result.
                    PerformCoinMechInhibits(ref coinMechInhibitsResult, cashDevice, valueCountryCode, request);
                }

                response.CoinMechInhibits = coinMechInhibitsResult;
            }
        }

        /// <summary>
        /// Takes the message by ref, so a failure written here reaches the caller's response.
        /// </summary>
        private static void PerformCoinMechInhibits(ref string coinMechInhibitsResult, CashDevice cashDevice, ValueCountryCode valueCountryCode, OpenConnectionRequest request)
        {
            // Perform the inhibit/uninhibit operation if not already failed
            if (!coinMechInhibitsResult.StartsWith("FAILED"))
            {
                //NOTE - Raw packet must be enabled to send custom packets.
                bool inhibitResult = SetCoinMechInhibit(cashDevice, valueCountryCode, request.SetCoinMechInhibits.Inhibit);
                // Only a false result changes the message; success leaves it as it was.
                if (!inhibitResult)
                {
                    coinMechInhibitsResult = "Failed to set denomination inhibits.";
                }
            }
        }

        // Method to set initial hopper options
        private static void SetInitialHopperOptions(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            if (request.SetHopperOptions != null)
            {
                // Reg0 and Reg1 go to the device as given, and only the overall result is
                // reported.
                bool result = cashDevice.SetHopperOptions(request.SetHopperOptions.Reg0, request.SetHopperOptions.Reg1);
                if (result)
                {
                    response.HopperOptions = "Successfully set hopper options.";
                }
                else
                {
                    response.HopperOptions = "Failed to set hopper options.";
                }
            }
        }

        // Method to set initial cashbox payout limit
        private static void SetInitialCashBoxPayoutLimit(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Set initial cash box payout limit
            if (request.SetCashBoxPayoutLimit != null)
            {
                var setCashBoxPayoutLimitResultBuilder = new StringBuilder();
                // AppendLine puts "Cashbox Payout Limit: " on a line of its own, with one limit
                // per line after it.
                setCashBoxPayoutLimitResultBuilder.AppendLine("Cashbox Payout Limit: ");
                var cashBoxPayoutLimitResult = cashDevice.SetCashboxPayoutLimit(request.SetCashBoxPayoutLimit);
                if (cashBoxPayoutLimitResult == DispenseTransactionRequestResult.OK)
                {
                    var currencyAssignments = cashDevice.currencyAssignment;
                    // Pairs the i-th currency assignment with the i-th requested limit. The
                    // request must list limits in currencyAssignment order, with at least as many
                    // entries.
                    for (int i = 0; i < currencyAssignments.Length; i++)
                    {
                        setCashBoxPayoutLimitResultBuilder.AppendLine($"{currencyAssignments[i].ValueCountryCode} : {request.SetCashBoxPayoutLimit[i]}");
                    }
                    response.CashBoxPayoutLimit = setCashBoxPayoutLimitResultBuilder.ToString();
                }
                else
                {
                    // On refusal the field holds just the result name, such as "BUSY".
                    response.CashBoxPayoutLimit = cashBoxPayoutLimitResult.ToString();
                }
            }
        }

        // Method to set twin mode
        private static void SetTwinMode(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            if (request.SetTwinMode != null)
            {
                // SetTwinMode is a nullable byte, and Value cannot throw here after the null test.
                byte modeByte = request.SetTwinMode.Value;
                // The byte is sent before it is named. An unknown mode still reaches the device
                // and is only labelled "Unknown mode".
                bool result = cashDevice.SetTwInMode(modeByte);

                string modeString;
                switch (modeByte)
                {
                    case 0x00:
                        modeString = "Normal Smart Coin System";
                        break;
                    case 0x01:
                        modeString = "Twin Smart Coin System";
                        break;
                    case 0x02:
                        modeString = "Twin Single Smart Coin System";
                        break;
                    case 0x03:
                        modeString = "Twin 1ec Balanced Mode";
                        break;
                    default:
                        modeString = "Unknown mode";
                        break;
                }

                response.TwinMode = result ? $"Successfully set twin mode to {modeString}." : $"Failed to set twin mode to {modeString}.";
            }
        }

        // Method to set feeder routes asynchronously
        private static async Task SetFeederRoutesAsync(CashDevice cashDevice, OpenConnectionRequest request, OpenConnectionResult response)
        {
            // Null SetFeederRoutes leaves FeederRoutes unset.
            if (request.SetFeederRoutes != null)
            {
                var setFeederRoutesResult = new StringBuilder();
                // Routes run one after another, each followed by a 500 ms wait, so 4 routes add
                // about 2 s.
                foreach (var feederRoute in request.SetFeederRoutes)
                {
                    var routeResultMessage = await ProcessFeederRoute(cashDevice, feederRoute);
                    setFeederRoutesResult.AppendLine(routeResultMessage);
                }
                response.FeederRoutes = setFeederRoutesResult.ToString();
            }
        }

        // Helper method to process each feeder route
        private static async Task<string> ProcessFeederRoute(CashDevice cashDevice, FeederRouteRequest feederRoute)
        {
            // Same "<value> <code>" format as the other denomination strings. A failure returns
            // before anything is sent.
            var parts = feederRoute.Denomination.Split(' ');
            if (parts.Length != 2)
            {
                return $"FAILED: Invalid denomination format for {feederRoute.Denomination}.";
            }

            if (!uint.TryParse(parts[0], out uint value))
            {
                return $"FAILED: Invalid value for denomination {feederRoute.Denomination}.";
            }

            string countryCode = parts[1];
            var valueCountryCode = new ValueCountryCode { Value = value, CountryCode = countryCode };
            // The label names only 0 and 1. Other numbers are still sent, with "UNKNOWN ROUTE" in
            // the message.
            string routeToString = feederRoute.Route switch
            {
                0 => "MASTER ROUTE",
                1 => "SLAVE ROUTE",
                _ => "UNKNOWN ROUTE"
            };

            SetSorterRouteRequestResult commandResponse = cashDevice.SetSorterRoute(valueCountryCode, feederRoute.Route);

            // Delay 500ms to give device chance to respond
            await Task.Delay(500);

            // The wait comes before the result is reported, so it also spaces out consecutive
            // routes.
            return commandResponse == SetSorterRouteRequestResult.OK
                ? $"SUCCESS: Set feeder route for {feederRoute.Denomination} to {routeToString}."
                : $"FAILED: Set feeder route for {feederRoute.Denomination} to {routeToString}.";
        }

        /// <summary>
        /// Builds one custom packet per denomination: the leading command byte, then 0 to inhibit
        /// or 1 to enable, then the value in two bytes, then the code in ASCII.
        /// </summary>
        private static bool SetCoinMechInhibit(CashDevice cashDevice, ValueCountryCode coinDenom, bool inhibit = true)
        {
            // Create a list of byte
            List<byte> bytes = new List<byte>();

            // Create packet
            byte[] packet;
            // Values above 65535 are cut to their low 16 bits, so 65536 becomes 0 and 65636
            // becomes 100.
            UInt16 value = (UInt16)coinDenom.Value;
            // BitConverter uses the machine's byte order, low byte first on the usual x86 and ARM
            // hosts, so 200 gives C8 00.
            var valueBytes = BitConverter.GetBytes(value);
            bytes.Add(0x40);
            bytes.Add((byte)(inhibit ? 0 : 1));
            bytes.AddRange(valueBytes);
            // Characters outside ASCII become '?', and a null CountryCode throws.
            var countryCodeBytes = Encoding.ASCII.GetBytes(coinDenom.CountryCode);
            bytes.AddRange(countryCodeBytes);

            // For 200 "EUR" with inhibit true, the packet is 40 00 C8 00 45 55 52, which is 7
            // bytes.
            packet = bytes.ToArray();

            // Send Packet
            byte[] data_buf = new byte[255];
            // The packet is copied into a 255-byte buffer and sent with its own length. Bytes past
            // the packet stay zero, and a packet over 255 bytes would throw here.
            Array.Copy(packet, data_buf, packet.Length);
            return cashDevice.SendCustomCommand(data_buf, (byte)packet.Length);
        }

        /// <summary>
        /// <para>StopDevice Summary: Stops the cash device by stopping its operation.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("StopDevice")]
        public IActionResult StopDevice(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "StopDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                device.stopRunning();
                // The timer is shared. Stopping it here also pauses the timeout check for every
                // other polled device until StartDevice starts it again.
                deviceTimeoutTimer.Stop();
                LogHttpResponse(200, "Device stopped successfully.");
                return Ok($"{deviceID}: " + "Device stopped successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error stopping cash device");
            }
        }

        /// <summary>
        /// <para>ConnectDevice Summary: Initiates a connection to the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("ConnectDevice")]
        public IActionResult ConnectDevice(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ConnectDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                device.Connect();
                // Connect only begins connecting. A 200 means the call returned, as the message
                // says, not that the device is ready.
                LogHttpResponse(200, "Device is connecting.");
                return Ok($"{deviceID}: " + "Device is connecting.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error connecting to cash device");
            }
        }

        /// <summary>
        /// <para>StartDevice Summary: Starts the cash device and its timeout timer.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("StartDevice")]
        public IActionResult StartDevice(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "StartDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                device.startRunning();
                // Start on a running timer changes nothing. With nothing polled, a tick finds
                // nothing to remove and the timer keeps running, because only a removal that
                // empties the dictionary stops it.
                deviceTimeoutTimer.Start();
                LogHttpResponse(200, "Device started successfully.");
                return Ok($"{deviceID}: " + "Device started successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error starting cash device");
            }
        }

        /// <summary>
        /// <para>DisconnectDevice Summary: Disconnects the cash device and performs cleanup.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("DisconnectDevice")]
        public IActionResult DisconnectDevice(string deviceID)
        {
            string endpoint = "DisconnectDevice";
            LogHttpRequest(endpoint, deviceID);

            try
            {
                // Tested with DeviceExists rather than a null lookup. This endpoint does not
                // remove the device from the service, so its ID still resolves after Disconnect.
                if (!cashDeviceService.DeviceExists(deviceID))
                {
                    LogHttpResponse(404, "Cash device not found.");
                    return NotFound($"Device with ID {deviceID} not found.");
                }

                var device = cashDeviceService.GetCashDevice(deviceID);

                // Disconnect!
                device.Disconnect();

                LogHttpResponse(200, "Device disconnected and cleaned up successfully.");
                return Ok($"{deviceID}: " + "Device disconnected and cleaned up successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error disconnecting cash device");
            }
        }

        /// <summary>
        /// <para>CloseDevice Summary: Closes the cash device and its log file if configured.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("CloseDevice")]
        public IActionResult CloseDevice(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "CloseDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // The device is not removed from the service, so its ID still resolves after
                // Close.
                device.Close();
                LogHttpResponse(200, "Device closed successfully.");
                return Ok($"{deviceID}: " + "Device closed successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error closing cash device");
            }
        }

        /// <summary>
        /// <para>SetAutoAccept Summary: Sets the auto-accept status for the device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, enable - whether to enable auto-accept.</para>
        /// <para>Returns: ActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetAutoAccept")]
        public ActionResult SetAutoAccept(string deviceID, [FromBody] bool enable)
        {
            // Unlike the other endpoints, nothing is traced here. OpenConnection also calls this
            // method directly, and the body must be a bare JSON true or false.
            if (!cashDeviceService.DeviceExists(deviceID))
            {
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Kept by the service under the ID, not set on the CashDevice here.
                cashDeviceService.SetAutoAccept(deviceID, enable);
                return Ok($"{deviceID}: Auto-accept set to {enable}");
            }
            catch (Exception ex)
            {
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting auto-accept");
            }

        }

        /// <summary>
        /// <para>GetAutoAccept Summary: Retrieves the current auto-accept status for the device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: ActionResult containing the auto-accept status.</para>
        /// <para>Outputs: writes the auto-accept status in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetAutoAccept")]
        public ActionResult<bool> GetAutoAccept(string deviceID)
        {
            string endpoint = "GetAutoAccept";
            LogHttpRequest(endpoint, deviceID);

            if (!cashDeviceService.DeviceExists(deviceID))
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var autoAcceptStatus = cashDeviceService.GetAutoAccept(deviceID);
                LogHttpResponse(200, $"Auto-accept is {autoAcceptStatus}");
                return Ok(autoAcceptStatus);
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving auto-accept setting");
            }
        }

        /// <summary>
        /// <para>AcceptFromEscrow Summary: Accepts a note from escrow if a "CASHBOX PAYOUT OPERATION" event has been received.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: ActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("AcceptFromEscrow")]
        public ActionResult AcceptFromEscrow(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "AcceptFromEscrow";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // A false result from the device gives 400, and the body does not say why.
                bool success = device.AcceptFromEscrow();
                if (success)
                {
                    LogHttpResponse(200, "Note accepted from escrow");
                    return Ok($"{deviceID}: Note accepted from escrow.");
                }
                else
                {
                    LogHttpResponse(400, "Error accepting note from escrow");
                    return BadRequest($"{deviceID}: Error accepting note from escrow");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error accepting note from escrow");
            }
        }

        /// <summary>
        /// <para>ReturnFromEscrow Summary: Returns a note from escrow if a "CASHBOX PAYOUT OPERATION" event has been received.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: ActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("ReturnFromEscrow")]
        public ActionResult ReturnFromEscrow(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ReturnFromEscrow";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool success = device.ReturnFromEscrow();
                if (success)
                {
                    LogHttpResponse(200, "Note returned from escrow.");
                    return Ok($"{deviceID}: Note returned from escrow.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to process request");
                    return BadRequest($"{deviceID}: Error returning note from escrow");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error returning note from escrow");
            }
        }

        /// <summary>
        /// <para>Float Summary: Floats the device with a specified note count, opening the payout until the device reports back that the cashbox is full.
        /// The note channels will then fill up with notes all the way up to their float level, setting the cashbox float amount.
        /// Logs the request, handles dispensing operation, and returns the result.</para>
        /// <para>Parameters: noteCounts - an array of general byte values representing the counts for each denomination, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("Float")]
        public IActionResult Float([FromBody] uint[] noteCounts, string deviceID)
        {
            // Looked up before HandlePayoutOperation, which returns 404 for null before the lambda
            // could use it.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "Float";
            LogHttpRequest(endpoint, deviceID);

            return HandlePayoutOperation(deviceID, () =>
            {
                // Float goes through the same 120 s wait as a payout, labelled FLOAT in the trace
                // and messages.
                return device.Float(noteCounts);
            }, endpoint, "FLOAT");
        }

        /// <summary>
        /// <para>SetCashboxPayoutLimit Summary: Sets the cashbox payout limit.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: noteCounts - an array of general byte values representing the counts for each denomination, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetCashboxPayoutLimit")]
        public IActionResult SetCashboxPayoutLimit([FromBody] uint[] noteCounts, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetCashboxPayoutLimit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var result = device.SetCashboxPayoutLimit(noteCounts);
                // Only BUSY maps to 409 Conflict. NOT_SUPPORTED, INVALID_INPUT and any other
                // refusal give 400, and the limits are not echoed back.
                switch (result)
                {
                    case DispenseTransactionRequestResult.OK:
                        LogHttpResponse(200, "Cashbox payout limit set successfully.");
                        return Ok($"{deviceID}: Cashbox payout limit set successfully.");

                    case DispenseTransactionRequestResult.NOT_SUPPORTED:
                        LogHttpResponse(400, "Setting cashbox payout limit is not supported on this device model.");
                        return BadRequest("Setting cashbox payout limit is not supported on this device model.");

                    case DispenseTransactionRequestResult.BUSY:
                        LogHttpResponse(409, "Device is busy.");
                        return Conflict("Device is busy.");

                    case DispenseTransactionRequestResult.INVALID_INPUT:
                        LogHttpResponse(400, "Invalid input for setting cashbox payout limit.");
                        return BadRequest("Invalid input for setting cashbox payout limit.");

                    default:
                        LogHttpResponse(400, "Setting cashbox payout limit failed.");
                        return BadRequest("Setting cashbox payout limit failed.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting cashbox payout limit");
            }
        }


        /// <summary>
        /// <para>Retrieves the current RC (Replenishment Cassette) mode of the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the RC mode if successful, or error information.</para>
        /// <para>Outputs: writes the RC mode as a string in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetRCMode")]
        public IActionResult GetRCMode(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetRCMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the GetRCMode command
                var result = device.GetRCMode();
                // RC_CurrentMode is read only after GetRCMode returns true.
                if (result)
                {
                    var rcMode = device.RC_CurrentMode; // Convert enum to string
                    LogHttpResponse(200, JsonConvert.SerializeObject(rcMode.ToString(), JsonSettings));
                    return Ok(rcMode.ToString());
                }
                else
                {
                    LogHttpResponse(500, "Failed to get RC Mode.");
                    return StatusCode(500, $"{deviceID}: Failed to get RC Mode.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting RC Mode");
            }
        }

        /// <summary>
        /// <para>Retrieves the stored value for a specific country code from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: countryCode - the ISO 3166-2 country code, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the stored value if found, or error information.</para>
        /// <para>Outputs: writes the stored value as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetStoredValue")]
        public IActionResult GetStoredValue([FromBody] string countryCode, string deviceID)
        {
            // The country code comes from the JSON body even on this GET, so the body must be a
            // JSON string such as "EUR". deviceID comes from the query.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetStoredValue";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the GetStoredValue command
                var storedValue = device.GetStoredValue(countryCode);

                LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(new { CountryCode = countryCode, StoredValue = storedValue }, JsonSettings));
                // Unlike most endpoints here, the reply is a JSON object rather than prefixed
                // text.
                return Ok(new { CountryCode = countryCode, StoredValue = storedValue });
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting stored value");
            }
        }

        /// <summary>
        /// <para>Retrieves the barcode data from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the barcode ticket status and data if successful, or error information.</para>
        /// <para>Outputs: writes the ticket status and barcode data as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetBarcodeData")]
        public IActionResult GetBarcodeData(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetBarcodeData";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var barcodeResult = device.GetBarcodeData();
                if (barcodeResult)
                {
                    // Both fields are read from the device object only after GetBarcodeData
                    // returns true.
                    string ticketStatus = device.ticketStatus;
                    string barcodeData = device.barcode_ascii_data;

                    LogHttpResponse(200, "\n" + JsonConvert.SerializeObject(new { TicketStatus = ticketStatus, BarcodeData = barcodeData }, JsonSettings));
                    return Ok(new { TicketStatus = ticketStatus, BarcodeData = barcodeData });
                }
                else
                {
                    LogHttpResponse(500, "Failed to get barcode data.");
                    return StatusCode(500, $"{deviceID}: Failed to get barcode data.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting barcode data");
            }
        }

        /// <summary>
        /// <para>Sets the configuration for the barcode reader on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, config - the barcode reader configuration request containing enable readers,
        /// barcode format and number of characters.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetBarcodeReaderConfiguration")]
        public IActionResult SetBarcodeReaderConfiguration(string deviceID, [FromBody] SetBarcodeReaderConfigurationRequest config)
        {
            var endPoint = "SetBarcodeReaderConfiguration";
            CashDevice cashDevice = cashDeviceService.GetCashDevice(deviceID);

            LogHttpRequest(endPoint, deviceID);

            if (cashDevice == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Device not found.");
            }

            try
            {
                // All three settings go in one call. False gives 500 here, where most setters give
                // 400.
                bool result = cashDevice.SetBarcodeReaderConfiguration(config.EnableReaders, config.BarCodeFormat, config.NumberOfCharacters);
                if (result)
                {
                    LogHttpResponse(200, "Barcode reader configuration updated successfully.");
                    return Ok("Barcode reader configuration updated successfully.");
                }
                else
                {
                    LogHttpResponse(500, "Unable to update barcode reader configuration.");
                    return StatusCode(500, "Unable to update barcode reader configuration.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error during barcode reader configuration");
            }
        }

        /// <summary>
        /// <para>Retrieves the barcode reader configuration from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the barcode reader configuration if successful, or error information.</para>
        /// <para>Outputs: writes the configuration data as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetBarcodeReaderConfiguration")]
        public IActionResult GetBarcodeReaderConfiguration(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetBarcodeReaderConfiguration";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var configurationResult = device.GetBarcodeReaderConfiguration();
                if (configurationResult)
                {
                    string barCodeHardwareStatus = device.barCodeHardwareStatus;
                    string readerEnabled = device.readersEnabled;
                    string barCodeFormat = device.barCodeFormat;
                    string numberOfCharacters = device.numberOfCharacters;

                    LogHttpResponse(200,
                        "\n" + JsonConvert.SerializeObject(new { BarCodeHardwareStatus = barCodeHardwareStatus, ReaderEnabled = readerEnabled, BarCodeFormat = barCodeFormat, NumberOfCharacters = numberOfCharacters }, JsonSettings));
                    return Ok(new { BarCodeHardwareStatus = barCodeHardwareStatus, ReaderEnabled = readerEnabled, BarCodeFormat = barCodeFormat, NumberOfCharacters = numberOfCharacters });
                }
                else
                {
                    LogHttpResponse(500, "Failed to get barcode reader configuration.");
                    return StatusCode(500, "Failed to get barcode reader configuration.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting barcode reader configuration");
            }
        }

        /// <summary>
        /// <para>Sets the barcode inhibit status on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, inhibitByte - the inhibit byte to set.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetBarcodeInhibit")]
        public IActionResult SetBarcodeInhibit(string deviceID, byte inhibitByte)
        {
            // inhibitByte has no [FromBody], so it binds from the query string. Values outside 0
            // to 255 fail binding.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetBarcodeInhibit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.SetBarcodeInhibit(inhibitByte);
                if (result)
                {
                    LogHttpResponse(200, "Barcode inhibit set successfully.");
                    return Ok($"{deviceID}: Barcode inhibit set successfully.");
                }
                else
                {
                    LogHttpResponse(500, "Failed to set barcode inhibit.");
                    return StatusCode(500, $"{deviceID}: Failed to set barcode inhibit.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting barcode inhibit");
            }
        }

        /// <summary>
        /// <para>Retrieves the barcode inhibit status from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the barcode inhibit status if successful, or error information.</para>
        /// <para>Outputs: writes the barcode inhibit status as JSON in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetBarcodeInhibit")]
        public IActionResult GetBarcodeInhibit(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetBarcodeInhibit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetBarcodeInhibit();
                if (result)
                {
                    string barCodeInhibit = device.barCodeInhibit;
                    // The trace shows the anonymous type's ToString, such as "{ DeviceID = ...,
                    // BarcodeInhibit = ... }", while the client gets a JSON object.
                    LogHttpResponse(200, $"Barcode Inhibit Status = {new { DeviceID = deviceID, BarcodeInhibit = barCodeInhibit }}");
                    return Ok(new { DeviceID = deviceID, BarcodeInhibit = barCodeInhibit });
                }
                else
                {
                    LogHttpResponse(500, "Failed to get barcode inhibit status.");
                    return StatusCode(500, $"{deviceID}: Failed to get barcode inhibit status.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting barcode inhibit status");
            }
        }

        /// <summary>
        /// <para>EnablePayoutDevice Summary: Enables the payout device with an optional enable byte.
        /// Logs the request and returns the result, handling device-related operations and error messages.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, enableByte - an optional byte to specify the enable operation.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("EnablePayoutDevice")]
        public IActionResult EnablePayoutDevice(string deviceID, byte? enableByte)
        {
            // enableByte binds from the query. Leaving it out calls the overload without a byte.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "EnablePayoutDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = enableByte.HasValue ? device.EnablePayoutDevice(enableByte.Value) : device.EnablePayoutDevice();
                return ProcessResult(result, deviceID, device);
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error enabling payout device");
            }
        }

        private IActionResult ProcessResult(bool result, string deviceID, CashDevice cashDevice)
        {
            if (result)
            {
                LogHttpResponse(200, "Payout device enabled successfully.");
                return Ok($"{deviceID}: Payout device enabled successfully.");
            }
            else
            {
                // The device's own error text goes into both the trace and the reply.
                var errorMessage = cashDevice.enablePayoutDeviceError;
                LogHttpResponse(500, errorMessage);
                return StatusCode(500, $"{deviceID}: Failed to enable payout device. Error: {errorMessage}");
            }
        }

        /// <summary>
        /// <para>Retrieves the recycler counters from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult containing the recycler counters if successful, or error information.</para>
        /// <para>Outputs: writes the recycler counters as a string in the response body if successful, or writes an error message.</para>
        /// </summary>
        [HttpGet("GetRecyclerCounters")]
        public IActionResult GetRecyclerCounters(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetRecyclerCounters";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetRecyclerCounters();
                if (result)
                {
                    var recyclerCounters = device.recyclerCountersString;
                    // The trace uses the anonymous type's ToString, while the reply is formatted
                    // as a JSON object.
                    LogHttpResponse(200, $"\n{new { DeviceID = deviceID, RecyclerCounters = recyclerCounters }}");
                    return Ok(new { DeviceID = deviceID, RecyclerCounters = recyclerCounters });
                }
                else
                {
                    LogHttpResponse(500, "Failed to get recycler counters.");
                    return StatusCode(500, $"{deviceID}: Failed to get recycler counters.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error getting recycler counters");
            }
        }

        /// <summary>
        /// <para>Executes the smart empty command on the cash device.</para>
        /// <para>Logs the request, checks if the device model is NV4000, determines the recycler details if applicable,
        /// and handles the payout operation to execute the smart empty command.</para>
        /// <para>Finally, logs the response and returns the result.</para>
        /// </summary>
        /// <param name="deviceID">The unique identifier of the cash device.</param>
        /// <param name="request">The request containing the module number for the empty operation.</param>
        /// <returns>IActionResult indicating the result of the operation.</returns>
        [HttpPost("SmartEmpty")]
        public IActionResult SmartEmpty(string deviceID, [FromBody] SmartEmptyRequest request)
        {
            const string endpoint = "SmartEmpty";
            LogHttpRequest(endpoint, deviceID);

            string result = string.Empty;

            // Fetch the cash device and check for null
            var device = cashDeviceService.GetCashDevice(deviceID);
            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            // Determine the type of empty operation based on the device model
            bool isNV4000 = device.deviceModel == DeviceModel.NV4000;

            if (isNV4000)
            {
                // The name only labels the trace and messages. ModuleNumber goes to the device
                // unchanged, even when it maps to "UNKNOWN".
                result = request.ModuleNumber switch
                {
                    0 => "ALL",
                    1 => "RECYCLER 1",
                    2 => "RECYCLER 2",
                    3 => "RECYCLER 3",
                    4 => "RECYCLER 4",
                    REPLENISHMENT_CASSETE => "REPLENISHMENT CASSETTE",
                    _ => "UNKNOWN"
                };

                // Same 120 s wait as a payout, so the client sees COMPLETED or ERROR, or 408 on
                // timeout.
                return HandlePayoutOperation(deviceID, () =>
                {
                    return device.SmartEmpty(request.ModuleNumber, isNV4000);
                }, endpoint, $"SMART EMPTY {result}");
            }
            else
                return HandlePayoutOperation(deviceID, () =>
                {
                    // Other models get the same call with isNV4000 false and no module label.
                    return device.SmartEmpty(request.ModuleNumber, isNV4000);
                }, endpoint, "SMART EMPTY");

        }


        /// <summary>
        /// <para>Enables the acceptor on the cash device.</para>
        /// <para>Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("EnableAcceptor")]
        public IActionResult EnableAcceptor(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "EnableAcceptor";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                device.EnableAcceptor();
                LogHttpResponse(200, "Acceptor enabled successfully.");
                return Ok($"{deviceID}: Acceptor enabled successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error enabling acceptor");
            }
        }

        /// <summary>
        /// <para>Disables the acceptor on the cash device.</para>
        /// <para>Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("DisableAcceptor")]
        public IActionResult DisableAcceptor(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "DisableAcceptor";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                device.DisableAcceptor();
                LogHttpResponse(200, "Acceptor disabled successfully.");
                return Ok($"{deviceID}: Acceptor disabled successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error disabling acceptor");
            }
        }


        /// <summary>
        /// <para>Sends a custom command to the cash device.</para>
        /// <para>Logs the request and response, handling not found, bad request, and error scenarios.
        /// Converts the custom command data to a byte array before sending.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device,
        /// request - the request containing the custom command data.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SendCustomCommand")]
        public IActionResult SendCustomCommand(string deviceID, [FromBody] CustomCommandRequest request)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SendCustomCommand";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Fills CustomCommandData from the request. It must run before the data is read
                // below.
                request.ConvertStringToByteArray();
                // Convert.ToByte throws for 256 bytes or more, and the catch turns that into a
                // 500. The whole array is sent.
                bool result = device.SendCustomCommand(request.CustomCommandData, Convert.ToByte(request.CustomCommandData.Length));
                if (result)
                {
                    LogHttpResponse(200, "Custom command sent successfully.");
                    return Ok("Custom command sent successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to send custom command.");
                    return BadRequest("Failed to send custom command.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error sending custom command");
            }
        }

        /// <summary>
        /// <para>Enables payout on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("EnablePayout")]
        public IActionResult EnablePayout(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "EnablePayout";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the EnablePayout command
                bool result = device.EnablePayout();
                if (result)
                {
                    LogHttpResponse(200, "Payout enabled successfully.");
                    return Ok("Payout enabled successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to enable payout.");
                    return BadRequest("Failed to enable payout.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error enabling payout");
            }
        }

        /// <summary>
        /// <para>Enable or disables the Coin mech/Feeder on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("EnableCoinMechOrFeeder")]
        public IActionResult EnableCoinMechOrFeeder(string deviceID, [FromBody] bool enable)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "EnableCoinMechOrFeeder";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.EnableCoinMechOrFeeder(enable);
                if (result)
                {
                    LogHttpResponse(200, $"Coin mech/feeder {(enable ? "enabled" : "disabled")} successfully.");
                    return Ok($"Coin mech/feeder {(enable ? "enabled" : "disabled")} successfully.");
                }
                else
                {
                    LogHttpResponse(400, $"Failed to {(enable ? "enable" : "disable")} coin mech/feeder.");
                    return BadRequest($"Failed to {(enable ? "enable" : "disable")} coin mech/feeder.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, $"Error {(enable ? "enabling" : "disabling")} coin mech/feeder");
            }
        }

        /// <summary>
        /// <para>Disables payout on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("DisablePayout")]
        public IActionResult DisablePayout(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "DisablePayout";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.DisablePayout();
                if (result)
                {
                    LogHttpResponse(200, "Payout disabled successfully.");
                    return Ok("Payout disabled successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to disable payout.");
                    return BadRequest("Failed to disable payout.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error disabling payout");
            }
        }

        /// <summary>
        /// <para>Resets the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("ResetDevice")]
        public IActionResult ResetDevice(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ResetDevice";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the ResetDevice command
                bool result = device.ResetDevice();
                if (result)
                {
                    LogHttpResponse(200, "Device reset successfully.");
                    // Disconnected only after a successful reset and after the trace line. A
                    // throwing Disconnect therefore leaves "Device reset successfully." in the
                    // trace next to the 500. The device stays registered.
                    device.Disconnect();
                    return Ok("Device reset successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to reset device.");
                    return BadRequest("Failed to reset device.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error resetting device");
            }
        }

        /// <summary>
        /// <para>Halts payout on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("HaltPayout")]
        public IActionResult HaltPayout(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "HaltPayout";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the HaltPayout command
                bool result = device.HaltPayout();
                if (result)
                {
                    LogHttpResponse(200, "Payout halted successfully.");
                    return Ok("Payout halted successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to halt payout.");
                    return BadRequest("Failed to halt payout.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error halting payout");
            }
        }

        /// <summary>
        /// <para>Replenishes the cassette with the specified number of items.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: NumberToReplenish - the number of items to replenish, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("Replenish")]
        public IActionResult Replenish([FromBody] uint NumberToReplenish, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "Replenish";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Execute the Replenish command
                var result = device.Replenish(NumberToReplenish);
                // Unlike payouts, this returns as soon as the device answers the request. No wait
                // for a transaction event follows.
                if (result == DispenseTransactionRequestResult.OK)
                {
                    LogHttpResponse(200, "Replenishment completed successfully.");
                    return Ok("Replenishment completed successfully.");
                }
                else
                {
                    LogHttpResponse(400, $"Replenishment failed with status: {result}");
                    return BadRequest($"Replenishment failed with status: {result}");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error during replenishment");
            }
        }

        /// <summary>
        /// <para>Sets the refill mode for the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: enable - whether to enable or disable refill mode, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("RefillMode")]
        public IActionResult RefillMode([FromBody] bool enable, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "RefillMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // No result is read, so 200 here means only that nothing threw.
                device.RefillMode(enable);
                var action = enable ? "enabled" : "disabled";
                LogHttpResponse(200, $"Refill mode {action} successfully.");
                return Ok($"{deviceID}: " + $"Refill mode {action} successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, $"Error {(enable ? "enabling" : "disabling")} refill mode");
            }
        }

        /// <summary>
        /// <para>Sets the key exchange limit to 32-bit encryption on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("KeyExchangeLimit32bit")]
        public IActionResult KeyExchangeLimit32bit(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "KeyExchangeLimit32bit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // This is the same call OpenConnection makes before GetUnitInfo.
                bool result = device.KeyExchangelimit32bit();
                if (result)
                {
                    LogHttpResponse(200, "Key exchange limit set to 32-bit successfully.");
                    return Ok("Key exchange limit set to 32-bit successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set key exchange limit to 32-bit.");
                    return BadRequest("Failed to set key exchange limit to 32-bit.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting key exchange limit to 32-bit");
            }
        }


        /// <summary>
        /// <para>Gets unit information from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpGet("GetUnitInfo")]
        public IActionResult GetUnitInfo(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetUnitInfo";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetUnitInfo();
                if (result)
                {
                    LogHttpResponse(200, "Unit information retrieved successfully.");
                    // Only the outcome is returned. The unit details stay on the device object,
                    // where OpenConnection reads them.
                    return Ok("Unit information retrieved successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve unit information.");
                    return BadRequest("Failed to retrieve unit information.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving unit information");
            }
        }

        /// <summary>
        /// <para>Gets modules information from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpGet("GetModulesInfo")]
        public IActionResult GetModulesInfo(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetModulesInfo";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetModulesInfo();
                if (result)
                {
                    LogHttpResponse(200, "Modules information retrieved successfully.");
                    // The module data is not in the reply. ParseDeviceInfoNV4000 reads it from
                    // cashDeviceModules.
                    return Ok("Modules information retrieved successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve modules information.");
                    return BadRequest("Failed to retrieve modules information.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving modules information");
            }
        }

        /// <summary>
        /// <para>Retrieves the hopper options from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the hopper options in hexadecimal format as a response body.</para>
        /// </summary>
        [HttpGet("GetHopperOptions")]
        public IActionResult GetHopperOptions(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetHopperOptions";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetHopperOptions();
                if (result)
                {
                    var responseBody = new { Reg0 = device.reg_0_hex_string, Reg1 = device.reg_1_hex_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    // The body is text: the ID, a colon, then the anonymous type's ToString, as in
                    // "{ Reg0 = ..., Reg1 = ... }". It is not JSON.
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve hopper options.");
                    return BadRequest("Failed to retrieve hopper options.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving hopper options");
            }
        }

        /// <summary>
        /// <para>Sets the hopper options on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the hopper options request containing Reg0 and Reg1, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetHopperOptions")]
        public IActionResult SetHopperOptions([FromBody] HopperOptionsRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetHopperOptions";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.SetHopperOptions(request.Reg0, request.Reg1);
                if (result)
                {
                    LogHttpResponse(200, "Hopper options set successfully.");
                    return Ok("Hopper options set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set hopper options.");
                    return BadRequest("Failed to set hopper options.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting hopper options");
            }
        }

        /// <summary>
        /// <para>Enables or disables raw packet logging on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, rawPacketsOptionSelected - whether to enable or disable raw packet logging.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("LogRawPackets")]
        public IActionResult LogRawPackets(string deviceID, [FromBody] bool rawPacketsOptionSelected = true)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "LogRawPackets";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            // There is no try here, so an exception from the device is not turned into a Problem
            // response.
            device.logRawPackets(rawPacketsOptionSelected);
            LogHttpResponse(200, $"Raw packet logging has been {(rawPacketsOptionSelected ? "enabled" : "disabled")}.");
            return Ok($"{deviceID}: " + $"Raw packet logging has been {(rawPacketsOptionSelected ? "enabled" : "disabled")}.");
        }


        /// <summary>
        /// <para>Retrieves the global error code from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the global error codes in hexadecimal format as a response body.</para>
        /// </summary>
        [HttpGet("GetGlobalErrorCode")]
        public IActionResult GetGlobalErrorCode(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetGlobalErrorCode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetGlobalErrorCode();
                if (result)
                {
                    // Each byte becomes two upper-case hex digits, so 10 gives "0A" and 255 gives
                    // "FF".
                    var hexBytes = new[] { device.globalErrorCode_0, device.globalErrorCode_1 }.Select(b => Convert.ToHexString(new[] { b })).ToArray();
                    var responseBody = new { Reg0 = hexBytes[0], Reg1 = hexBytes[1] };
                    LogHttpResponse(200, $"\n{responseBody}");
                    // The reply text looks like "SPECTRAL_PAYOUT-COM3: { Reg0 = 0A, Reg1 = 00 }".
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve global error code.");
                    return BadRequest("Failed to retrieve global error code.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving global error code");
            }
        }

        /// <summary>
        /// <para>Retrieves the service information from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, subCommand - the sub-command to specify which service information to retrieve.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the service information as a response body.</para>
        /// </summary>
        [HttpGet("GetServiceInformation")]
        public IActionResult GetServiceInformation([FromBody] byte subCommand, string deviceID)
        {
            // subCommand comes from the body on this GET, as a bare number from 0 to 255.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetServiceInformation";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetServiceInformation(subCommand);
                if (result)
                {
                    var responseBody = new { ServiceInformation = device.service_information_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve service information.");
                    return BadRequest("Failed to retrieve service information.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving service information");
            }
        }

        /// <summary>
        /// <para>Retrieves the service information for a specific module from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, request - the request containing the module number and sub-command.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the service information for the specified module as a response body.</para>
        /// </summary>
        [HttpGet("GetServiceInformationForModule")]
        public IActionResult GetServiceInformationForModule(string deviceID, [FromBody] ServiceInformationForModuleRequest request)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetServiceInformationForModule";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Same device method as GetServiceInformation, with the module passed first.
                bool result = device.GetServiceInformation(request.Module, request.SubCommand);
                if (result)
                {
                    var responseBody = new { ServiceInformation = device.service_information_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve service information for module.");
                    return BadRequest("Failed to retrieve service information for module.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving service information for module");
            }
        }

        /// <summary>
        /// <para>Sets the maintenance reset information in the cash device's service information.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device, request - the request containing the maintenance reset information.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the maintenance reset information is set successfully.</para>
        /// </summary>
        [HttpPost("SetServiceInformationMaintenanceReset")]
        public IActionResult SetServiceInformationMaintenanceReset(string deviceID, [FromBody] ServiceInformationMaintenanceResetRequest request)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetServiceInformationMaintenanceReset";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // The four bytes go in the order the request names them: week digit 1, week digit
                // 2, year digit 1, year digit 2.
                bool result = device.SetServiceInformation_MaintenanceReset(
                    request.WeekNumber1AsciiByte, request.WeekNumber2AsciiByte, request.YearNumber1AsciiByte, request.YearNumber2AsciiByte);
                if (result)
                {
                    LogHttpResponse(200, "Maintenance reset information set successfully");
                    return Ok($"{deviceID}: " + "Maintenance reset information set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set maintenance reset information.");
                    return BadRequest("Failed to set maintenance reset information.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting maintenance reset information");
            }
        }

        /// <summary>
        /// <para>Sets the no payin count for coin lift attempts on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: count - the number of coin lift attempts to set, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the no payin count in the response body if successful.</para>
        /// </summary>
        [HttpPost("SetNoPayinCount")]
        public IActionResult SetNoPayinCount([FromBody] byte count, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetNoPayinCount";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.SetNoPayinCount(count);
                if (result)
                {
                    // Echoes the count read back from the device object after the set, not the
                    // value sent.
                    var responseBody = new { NoPayinCount = device.noPayinCount };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to set no-payin count.");
                    return BadRequest("Failed to set no-payin count.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting no-payin count");
            }
        }

        /// <summary>
        /// <para>Executes the purge command on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the purge command is executed successfully.</para>
        /// </summary>
        [HttpPost("Purge")]
        public IActionResult Purge(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "Purge";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.Purge();
                if (result)
                {
                    LogHttpResponse(200, "Purge executed successfully.");
                    return Ok($"{deviceID}: Purge executed successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to execute purge.");
                    return BadRequest("Failed to execute purge.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error executing purge");
            }
        }

        /// <summary>
        /// <para>Executes the purge command on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: device - the specific device to purge, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the purge command is executed successfully.</para>
        /// </summary>
        [HttpPost("PurgeDevice")]
        public IActionResult PurgeDevice([FromBody] byte device, string deviceID)
        {
            // The body byte is passed to Purge, and myDevice holds the CashDevice.
            var myDevice = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "PurgeDevice";
            LogHttpRequest(endpoint, deviceID);

            if (myDevice == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = myDevice.Purge(device);
                if (result)
                {
                    LogHttpResponse(200, "Purge executed successfully.");
                    return Ok($"{deviceID}: Purge executed successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to execute purge.");
                    return BadRequest("Failed to execute purge.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error executing purge.");
            }
        }

        /// <summary>
        /// <para>Executes the purge command on the cash device for a specific device and hopper.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the device and hopper, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the purge command is executed successfully.</para>
        /// </summary>
        [HttpPost("PurgeDeviceHopper")]
        public IActionResult PurgeDeviceHopper([FromBody] PurgeDeviceHopperRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "PurgeDeviceHopper";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.Purge(request.Device, request.Hopper);
                if (result)
                {
                    LogHttpResponse(200, "Purge executed successfully.");
                    return Ok($"{deviceID}: Purge executed successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to execute purge.");
                    return BadRequest("Failed to execute purge.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error executing purge on specified device and hopper");
            }
        }

        /// <summary>
        /// <para>Executes the coin stir command with specified mode on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing seconds and mode byte, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the coin stir command is executed successfully.</para>
        /// </summary>
        [HttpPost("CoinStirWithMode")]
        public IActionResult CoinStirWithMode([FromBody] CoinStirWithModeRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "CoinStirWithMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.CoinStir(request.Seconds, request.ModeByte);
                if (result)
                {
                    LogHttpResponse(200, "Coin stir executed successfully.");
                    return Ok($"{deviceID}: Coin stir executed successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to execute coin stir with specified mode.");
                    return BadRequest("Failed to execute coin stir with specified mode.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error executing coin stir with specified mode");
            }
        }

        /// <summary>
        /// <para>Executes the coin stir command on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: seconds - the number of seconds for the coin stir, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success message if the coin stir command is executed successfully.</para>
        /// </summary>
        [HttpPost("CoinStir")]
        public IActionResult CoinStir([FromBody] byte seconds, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "CoinStir";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.CoinStir(seconds);
                if (result)
                {
                    LogHttpResponse(200, "Coin stir executed successfully.");
                    return Ok($"{deviceID}: Coin stir executed successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to execute coin stir.");
                    return BadRequest("Failed to execute coin stir.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error executing coin stir");
            }
        }

        /// <summary>
        /// <para>Retrieves the coin acceptance data for the specified device from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: device - the specific device to retrieve coin acceptance data for, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the coin acceptance data as a response body if successful.</para>
        /// </summary>
        [HttpGet("GetCoinAcceptance")]
        public IActionResult GetCoinAcceptance([FromBody] byte device, string deviceID)
        {
            // device is a body byte on this GET, and myDevice holds the CashDevice.
            var myDevice = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetCoinAcceptance";
            LogHttpRequest(endpoint, deviceID);

            if (myDevice == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = myDevice.GetCoinAcceptance(device);
                if (result)
                {
                    var responseBody = new { CoinAcceptanceDevice0 = myDevice.coinAcceptance_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve coin acceptance data.");
                    return BadRequest("Failed to retrieve coin acceptance data.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving coin acceptance data");
            }
        }

        /// <summary>
        /// <para>Retrieves the counters for the specified device from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the counters data as a response body if successful.</para>
        /// </summary>
        [HttpGet("GetCounters")]
        public IActionResult GetCounters(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetCounters";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetCounters();
                if (result)
                {
                    // This is the same counters_string that OpenConnection copies into its reply.
                    var responseBody = new { Counters = device.counters_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve counters data.");
                    return BadRequest("Failed to retrieve counters data.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving counters data");
            }
        }

        /// <summary>
        /// <para>Retrieves the coins exit information from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the coins exit data as a response body if successful.</para>
        /// </summary>
        [HttpGet("GetCoinsExit")]
        public IActionResult GetCoinsExit(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetCoinsExit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetCoinsExit();
                if (result)
                {
                    var responseBody = new { CoinsPayoutRequest = device.coins_payout_request, CoinsSeenAtExitSensor = device.coins_seen_at_exit_sensor };
                    LogHttpResponse(200, $"{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve coins exit information.");
                    return BadRequest("Failed to retrieve coins exit information.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving coins exit information");
            }
        }

        /// <summary>
        /// <para>Sets the real-time clock on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the date, month, year, hour, minute, and second to set the real-time clock,
        /// deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetRealTimeClock")]
        public IActionResult SetRealTimeClock([FromBody] SetRealTimeClockRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetRealTimeClock";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Passed in the same positions SetInitialRTClock fills: day, month, year 0 to 99,
                // hour, minute, second.
                bool result = device.SetRealTimeClock(request.Byte1, request.Byte2, request.Byte3, request.Byte4, request.Byte5, request.Byte6);
                if (result)
                {
                    LogHttpResponse(200, "Real-time clock set successfully.");
                    return Ok($"{deviceID}: Real-time clock set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set real-time clock.");
                    return BadRequest("Failed to set real-time clock.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting real-time clock");
            }
        }

        /// <summary>
        /// <para>Retrieves the real-time clock from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the real-time clock data as a response body if successful.</para>
        /// </summary>
        [HttpGet("GetRealTimeClock")]
        public IActionResult GetRealTimeClock(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetRealTimeClock";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetRealTimeClock();
                if (result)
                {
                    var responseBody = new { RealTimeClock = device.real_time_clock_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve real-time clock.");
                    return BadRequest("Failed to retrieve real-time clock.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving real-time clock");
            }
        }

        /// <summary>
        /// <para>Sets the cashbox levels for specific denominations on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the number of coins to add, denomination country code
        /// and value, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetCashboxLevels")]
        public IActionResult SetCashboxLevels([FromBody] SetCashboxLevelsRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetCashboxLevels";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.SetCashboxLevels(request.NumCoinsToAdd, request.Denomination, request.CountryCode);
                if (result)
                {
                    LogHttpResponse(200, "Cashbox levels set successfully.");
                    return Ok($"{deviceID}: Cashbox levels set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set cashbox levels.");
                    return BadRequest("Failed to set cashbox levels.");
                }

            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting cashbox levels");
            }
        }

        /// <summary>
        /// <para>Sets the denomination route for a single currency on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the denomination value and route,
        /// deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationRouteSingleCurrency")]
        public IActionResult SetDenominationRouteSingleCurrency([FromBody] SetDenominationRouteSingleCurrencyRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationRouteSingleCurrency";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {

                // Any result other than OK is named in the 400 body.
                var result = device.SetDenominationRouteSingleCurrency(request.Value, request.Route);
                if (result != SetDenominationRouteRequestResult.OK)
                {
                    LogHttpResponse(400, $"Failed to set single currency denomination route. Reason: {result}");
                    return BadRequest($"Failed to set single currency denomination route. Reason: {result}");
                }
                LogHttpResponse(200, "Single currency denomination route set successfully.");
                return Ok($"{deviceID}: Single currency denomination route set successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting single currency denomination route");
            }
        }

        /// <summary>
        /// <para>Clears the cashbox levels on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("ClearCashboxLevels")]
        public IActionResult ClearCashboxLevels(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ClearCashboxLevels";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.ClearCashboxLevels();
                if (result)
                {
                    LogHttpResponse(200, "Cashbox levels cleared successfully.");
                    return Ok($"{deviceID}: Cashbox levels cleared successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to clear cashbox levels.");
                    return BadRequest("Failed to clear cashbox levels.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error clearing cashbox levels");
            }
        }

        /// <summary>
        /// <para>Retrieves the cashbox levels from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the cashbox levels as a response if the retrieval is successful.</para>
        /// </summary>
        [HttpGet("GetCashboxLevels")]
        public IActionResult GetCashboxLevels(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetCashboxLevels";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetCashboxLevels();
                if (result)
                {
                    var responseBody = new { CashboxLevels = device.cashbox_levels_string };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve cashbox levels.");
                    return BadRequest("Failed to retrieve cashbox levels.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving cashbox levels");
            }
        }

        /// <summary>
        /// <para>Sets the sorter route for the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the value, country code, and sorter route to set,
        /// deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetSorterRoute")]
        public IActionResult SetSorterRoute([FromBody] SetSorterRouteRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetSorterRoute";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var valueCountryCode = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
                var result = device.SetSorterRoute(valueCountryCode, request.SorterRoute);
                if (result != SetSorterRouteRequestResult.OK)
                {
                    LogHttpResponse(400, $"Failed to set sorter route: {result}");
                    return BadRequest($"Failed to set sorter route: {result}");
                }
                LogHttpResponse(200, "Sorter route set successfully.");
                return Ok($"{deviceID}: Sorter route set successfully.");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting sorter route");
            }
        }

        /// <summary>
        /// <para>Sets the payout limit for the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: value - the payout limit to set, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetPayoutLimit")]
        public IActionResult SetPayoutLimit([FromBody] ushort value, string deviceID)
        {
            // value is a ushort, so a body above 65535 or below 0 fails binding before this runs.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetPayoutLimit";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.SetPayoutLimit(value);
                if (result)
                {
                    LogHttpResponse(200, "Payout limit set successfully.");
                    return Ok($"{deviceID}: Payout limit set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set payout limit.");
                    return BadRequest("Failed to set payout limit.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting payout limit");
            }
        }

        /// <summary>
        /// <para>Retrieves the payout count from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the payout count as a response if the retrieval is successful.</para>
        /// </summary>
        [HttpGet("GetPayoutCount")]
        public IActionResult GetPayoutCount(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetPayoutCount";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetPayoutCount();
                if (result)
                {
                    var responseBody = new { PayoutCount = device.payout_count };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve payout count.");
                    return BadRequest("Failed to retrieve payout count.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving payout count");
            }
        }

        /// <summary>
        /// <para>Sets the twin mode for the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: twinMode - the twin mode to set, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetTwInMode")]
        public IActionResult SetTwInMode([FromBody] byte twinMode, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetTwInMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                // Unlike OpenConnection's twin mode step, the mode is not named in the reply.
                bool result = device.SetTwInMode(twinMode);
                if (result)
                {
                    LogHttpResponse(200, "Twin mode set successfully.");
                    return Ok($"{deviceID}: Twin mode set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set twin mode.");
                    return BadRequest("Failed to set twin mode.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting twin mode");
            }
        }

        /// <summary>
        /// <para>ExtendedGetDatasetVersion Summary: Retrieves the extended dataset version from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the extended dataset version as a response body.</para>
        /// </summary>
        [HttpGet("ExtendedGetDatasetVersion")]
        public IActionResult ExtendedGetDatasetVersion(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ExtendedGetDatasetVersion";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.ExtendedGetDatasetVersion();
                if (result)
                {
                    var responseBody = new { ExtendedDataset = device.extendedDataset };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve extended dataset version.");
                    return BadRequest("Failed to retrieve extended dataset version.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving extended dataset version");
            }
        }

        /// <summary>
        /// <para>ExtendeDGetFirmwareVersion Summary: Retrieves the extended firmware version from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the extended firmware version as a response body.</para>
        /// </summary>
        [HttpGet("ExtendeDGetFirmwareVersion")]
        public IActionResult ExtendeDGetFirmwareVersion(string deviceID)
        {
            // Route and trace name keep this exact spelling, so callers must use it as written.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "ExtendeDGetFirmwareVersion";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.ExtendedGetFirmwareVersion();
                if (result)
                {
                    var responseBody = new { ExtendedFirmware = device.extendedFirmware };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve extended firmware version.");
                    return BadRequest("Failed to retrieve extended firmware version.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving extended firmware version");
            }
        }

        /// <summary>
        /// <para>comPortReadError Summary: Checks for COM port read errors on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a response indicating whether a COM port read error was detected.</para>
        /// </summary>
        [HttpGet("comPortReadError")]
        public IActionResult comPortReadError(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "comPortReadError";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            // There is no try here. The reply is 200 either way, with the flag in the text.
            bool result = device.comPortReadError();
            var responseBody = new { ComPortReadError = result };
            LogHttpResponse(200, $"{responseBody}");
            return Ok($"{deviceID}: " + responseBody);
        }

        /// <summary>
        /// <para>DeviceState_StartupReady Summary: Checks if the device state is ready for startup.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceStateToCheck - the device state to check, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a response indicating whether the device state is ready for startup.</para>
        /// </summary>
        [HttpPost("DeviceState_StartupReady")]
        public IActionResult DeviceState_StartupReady([FromBody] DeviceState deviceStateToCheck, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "DeviceState_StartupReady";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            bool result = device.DeviceState_StartupReady(deviceStateToCheck);
            var responseBody = new { DeviceState_StartupReady = result };
            LogHttpResponse(200, $"\n{responseBody}");
            return Ok($"{deviceID}: " + responseBody);
        }

        /// <summary>
        /// <para>GetLifterStatus Summary: Retrieves the lifter status from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the lifter status as a response body.</para>
        /// </summary>
        [HttpGet("GetLifterStatus")]
        public IActionResult GetLifterStatus(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetLifterStatus";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.Get_Lifter_Status();
                if (result)
                {
                    var responseBody = new { LifterConnected = device.lifterConnected, LifterOptoClear = device.lifterOptoClear, LifterJammed = device.lifterJammed };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve lifter status.");
                    return BadRequest("Failed to retrieve lifter status.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving lifter status");
            }
        }

        /// <summary>
        /// <para>GetLastRejectCode Summary: Retrieves the last reject code from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the last reject code as a response body.</para>
        /// </summary>
        [HttpGet("GetLastRejectCode")]
        public IActionResult GetLastRejectCode(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetLastRejectCode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                bool result = device.GetLastRejectCode();
                if (result)
                {
                    var responseBody = new { RejectCategory = device.rejectCategory };
                    LogHttpResponse(200, $"\n{responseBody}");
                    return Ok($"{deviceID}: " + responseBody);
                }
                else
                {
                    LogHttpResponse(400, "Failed to retrieve the last reject code.");
                    return BadRequest("Failed to retrieve the last reject code.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving the last reject code");
            }
        }

        /// <summary>
        /// <para>SetDenominationLevel Summary: Sets the denomination level on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message in the response body.</para>
        /// </summary>
        [HttpPost("SetDenominationLevel")]
        public IActionResult SetDenominationLevel([FromBody] SetDenominationLevelRequest request, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationLevel";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            var denomination = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
            try
            {
                bool result = device.Set_Denomination_Level(denomination, request.NumCoinsToAdd);
                if (result)
                {
                    LogHttpResponse(200, "Denomination level set successfully.");
                    return Ok($"{deviceID}: Denomination level set successfully.");
                }
                else
                {
                    LogHttpResponse(400, "Failed to set denomination level.");
                    return BadRequest("Failed to set denomination level.");
                }
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting denomination level");
            }
        }

        /// <summary>
        /// <para>DeviceErrorLimpMode Summary: Checks if the device is in error limp mode based on the specified device error.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceErrorToCheck - the device error to check, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a response indicating the error limp mode status.</para>
        /// </summary>
        [HttpPost("DeviceErrorLimpMode")]
        public IActionResult DeviceErrorLimpMode([FromBody] DeviceError deviceErrorToCheck, string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "DeviceErrorLimpMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            bool result = device.DeviceError_LimpMode(deviceErrorToCheck);
            var responseBody = new { DeviceLimpMode = result };
            LogHttpResponse(200, $"\n{responseBody}");
            return Ok($"{deviceID}: " + responseBody);
        }

        /// <summary>
        /// <para>DeviceStateLimpMode Summary: Checks if the device is in limp mode based on the specified device state.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceStateToCheck - the device state to check, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a response indicating the device limp mode status.</para>
        /// </summary>
        [HttpPost("DeviceStateLimpMode")]
        public IActionResult DeviceStateLimpMode(DeviceState deviceStateToCheck, string deviceID)
        {
            // deviceStateToCheck has no [FromBody]. An enum is a simple type, so it binds from the
            // query string, unlike DeviceErrorLimpMode and DeviceState_StartupReady.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "DeviceStateLimpMode";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            bool result = device.DeviceState_LimpMode(deviceStateToCheck);
            var responseBody = new { DeviceLimpMode = result };
            LogHttpResponse(200, $"{responseBody}");
            return Ok($"{deviceID}: " + responseBody);
        }

        /// <summary>
        /// <para>GetCurrencyAssignment Summary: Retrieves the currency assignments from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the currency assignments as a JSON response body.</para>
        /// </summary>
        [HttpGet("GetCurrencyAssignment")]
        public IActionResult GetCurrencyAssignment(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetCurrencyAssignment";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var currencyAssignment = device.currencyAssignment;
                // Null gives 404, while an empty array is returned as a 200.
                if (currencyAssignment == null)
                {
                    LogHttpResponse(404, "No currency assignments found.");
                    return NotFound($"{deviceID}: No currency assignments found.");
                }

                LogHttpResponse(200, "Currency Assignment = " + JsonConvert.SerializeObject(currencyAssignment, JsonSettings));
                // Passed as an object, so the framework formats it rather than JsonSettings.
                return Ok(currencyAssignment);
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving currency assignments");
            }
        }

        /// <summary>
        /// <para>GetSorterRouteAssignment Summary: Retrieves the sorter route assignments from the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes the sorter route assignments as a JSON response body.</para>
        /// </summary>
        [HttpGet("GetSorterRouteAssignment")]
        public IActionResult GetSorterRouteAssignment(string deviceID)
        {
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "GetSorterRouteAssignment";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var sortRouteAssignment = device.sorterRouteAssignment;
                if (sortRouteAssignment == null)
                {
                    LogHttpResponse(404, "No sorter route assignments found.");
                    return NotFound($"{deviceID}: No sorter route assignments found.");
                }

                LogHttpResponse(200, "Sorter Route Assignment = " + JsonConvert.SerializeObject(sortRouteAssignment, JsonSettings));
                return Ok(sortRouteAssignment);
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error retrieving sorter route assignments");
            }
        }

        /// <summary>
        /// <para>SetDenominationRoutes Summary: Sets the denomination routes on the cash device.
        /// Logs the request and response, handling not found and error scenarios.</para>
        /// <para>Parameters: request - the request containing the value, country code, and route to set, deviceID - the unique identifier of the cash device.</para>
        /// <para>Returns: IActionResult indicating the result of the operation.</para>
        /// <para>Outputs: writes a success or error message as a plain text response body.</para>
        /// </summary>
        [HttpPost("SetDenominationRoute")]
        public IActionResult SetDenominationRoutes([FromBody] SetDenomRoutesRequest request, string deviceID)
        {
            // Served at the singular route SetDenominationRoute, while the method and trace name
            // are plural.
            var device = cashDeviceService.GetCashDevice(deviceID);
            string endpoint = "SetDenominationRoutes";
            LogHttpRequest(endpoint, deviceID);

            if (device == null)
            {
                LogHttpResponse(404, "Cash device not found.");
                return NotFound($"{deviceID}: Cash device not found.");
            }

            try
            {
                var denomination = new ValueCountryCode { Value = request.Value, CountryCode = request.CountryCode };
                var result = device.SetDenominationRoute(denomination, request.Route);
                if (result != SetDenominationRouteRequestResult.OK)
                {
                    // The denomination prints through ValueCountryCode's ToString.
                    LogHttpResponse(400, $"Failed to set {denomination} route to {request.Route}.");
                    return BadRequest($"Failed to set {denomination} route to {request.Route}.");
                }

                LogHttpResponse(200, $"Set {denomination} route to {request.Route} successfully!");
                return Ok($"{deviceID}: " + $"Set {denomination} route to {request.Route} successfully!");
            }
            catch (Exception ex)
            {
                LogHttpResponse(500, ex.Message);
                return Problem($"{deviceID}: " + ex.Message, null, null, "Error setting denomination route");
            }
        }
    }
}

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CashDeviceStandIn;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// The server's device threads and the stand-in share two cores: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CashDeviceTests
{
    // The real Program, started once for all tests, and a client signed in as the seeded admin
    public static class Server
    {
        public static WebApplicationFactory<Program> Factory { get; } = new();

        /// <summary>
        /// Lazy, so the sign-in runs only once, on the first use of Client, and its calls block on
        /// .Result. The token is read from the reply's data property, so a failed sign-in throws
        /// here, inside whichever test touches Client first.
        /// </summary>
        private static readonly Lazy<HttpClient> client = new(() =>
        {
            HttpClient http = Factory.CreateClient();
            var reply = http.PostAsJsonAsync("/api/Users/Authenticate", new { username = "admin", password = "password" }).Result;
            string token = JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.GetProperty("data").GetString()!;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        });

        public static HttpClient Client => client.Value;
    }

    // A stand-in of one unit type on its own pseudo-terminal, opened through OpenConnection
    public sealed class Device : IDisposable
    {
        public StandIn StandIn { get; } = new();
        /// <summary>
        /// A new GUID for each instance lets one test hold two devices, such as a note unit and a
        /// coin unit, on different link paths.
        /// </summary>
        public string Port { get; } = Path.Combine(Path.GetTempPath(), $"ssp-{Guid.NewGuid():N}");
        public string DeviceID { get; private set; } = "";
        public JsonElement Opened { get; private set; }

        public static async Task<Device> Open(byte unitType, object? request = null)
        {
            var device = new Device();
            device.StandIn.Start(device.Port, unitType);
            // The request, of any anonymous shape, is round-tripped into a dictionary so that
            // ComPort can be added. ComPort overwrites any ComPort the caller gave, and a null
            // request sends ComPort alone.
            var body = JsonSerializer.SerializeToElement(request ?? new { });
            var fields = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body.GetRawText())!;
            fields["ComPort"] = device.Port;
            var reply = await Server.Client.PostAsJsonAsync("/api/CashDevice/OpenConnection", fields);
            string text = await reply.Content.ReadAsStringAsync();
            // The reply body is used as the assertion message, so a failed open shows the server's
            // reason.
            Assert.True(reply.IsSuccessStatusCode, text);
            device.Opened = JsonDocument.Parse(text).RootElement;
            device.DeviceID = device.Opened.GetProperty("deviceID").GetString()!;
            return device;
        }

        public async Task<(int Status, string Body)> Get(string endpoint, string query = "")
        {
            // query is appended as given after deviceID, so callers must start it with an
            // ampersand.
            var reply = await Server.Client.GetAsync($"/api/CashDevice/{endpoint}?deviceID={Uri.EscapeDataString(DeviceID)}{query}");
            return ((int)reply.StatusCode, await reply.Content.ReadAsStringAsync());
        }

        // A GET whose arguments go in the body, as some endpoints take them
        public async Task<(int Status, string Body)> GetWithBody(string endpoint, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"/api/CashDevice/{endpoint}?deviceID={Uri.EscapeDataString(DeviceID)}")
            {
                Content = JsonContent.Create(body),
            };
            var reply = await Server.Client.SendAsync(request);
            return ((int)reply.StatusCode, await reply.Content.ReadAsStringAsync());
        }

        public async Task<(int Status, string Body)> Post(string endpoint, object? body = null, string query = "")
        {
            var reply = await Server.Client.PostAsJsonAsync($"/api/CashDevice/{endpoint}?deviceID={Uri.EscapeDataString(DeviceID)}{query}", body ?? new { });
            return ((int)reply.StatusCode, await reply.Content.ReadAsStringAsync());
        }

        // Reads GetDeviceStatus until an item whose text holds every word arrives; returns all
        // items read so far
        public async Task<string> WaitForStatus(params string[] words)
        {
            // seen keeps every body for the failure message. At 100 polls 200 ms apart, the wait
            // lasts about 20 seconds plus request time.
            string seen = "";
            for (int i = 0; i < 100; i++)
            {
                var (_, body) = await Get("GetDeviceStatus");
                seen += body;
                foreach (JsonElement item in JsonDocument.Parse(body).RootElement.EnumerateArray())
                {
                    // Words are matched against the raw JSON of each item, so they can be property
                    // names or fragments such as "value":0.
                    string text = item.GetRawText();
                    if (Array.TrueForAll(words, w => text.Contains(w)))
                    {
                        return seen;
                    }
                }
                Thread.Sleep(200);
            }
            throw new Xunit.Sdk.XunitException($"no status with {string.Join(", ", words)} in {seen}");
        }

        public void Dispose()
        {
            Server.Client.PostAsync($"/api/CashDevice/CloseDevice?deviceID={Uri.EscapeDataString(DeviceID)}", null).Wait();
            StandIn.Dispose();
        }
    }
}

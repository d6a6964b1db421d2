/*
 * Exercises the users API of the shared test server: sign-in, credential changes and the user
 * list. Server.Client carries a token, while clients made by Server.Factory carry none, and both
 * reach users.json in the test output directory. Tests that change credentials or the file put
 * them back in a finally, so admin/password keeps working for the other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 1 to 3: sign in, change credentials, list users
    public class UsersTests
    {
        /// <summary>
        /// The users file next to the test binaries, which the tests read and rewrite directly.
        /// </summary>
        private static readonly string UsersFile = Path.Combine(AppContext.BaseDirectory, "users.json");

        private static async Task<(HttpStatusCode Status, JsonElement Body)> Authenticate(string username, string password)
        {
            var reply = await Server.Client.PostAsJsonAsync("/api/Users/Authenticate", new { username, password });
            // The body is parsed as JSON whatever the status, so error replies are expected to
            // carry JSON as well.
            return (reply.StatusCode, JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement);
        }

        [Fact]
        public async Task SignInGivesATokenOnlyForTheRightPassword()
        {
            var (status, body) = await Authenticate("admin", "password");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(body.GetProperty("success").GetBoolean());
            // The token must have three dot-separated parts, the shape of a JSON Web Token.
            Assert.Equal(3, body.GetProperty("data").GetString()!.Split('.').Length);

            (status, body) = await Authenticate("admin", "wrong");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.False(body.GetProperty("success").GetBoolean());
            Assert.Equal("Username or password is incorrect", body.GetProperty("errorMessage").GetString());
        }

        [Fact]
        public async Task CredentialsChangeAndTheOldOnesStopWorking()
        {
            // Renames admin to operator. The finally renames it back to admin/password so that
            // later tests can still sign in.
            var reply = await Server.Client.PostAsJsonAsync("/api/Users/UpdateCredentials",
                new { currentUsername = "admin", currentPassword = "password", newUsername = "operator", newPassword = "secret" });
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await Authenticate("operator", "secret")).Status);
                Assert.Equal(HttpStatusCode.BadRequest, (await Authenticate("admin", "password")).Status);

                // The file keeps no hash that one HMAC pass over the password gives again
                var stored = JsonNode.Parse(File.ReadAllText(UsersFile))!.AsArray().Single(u => (string?)u!["Username"] == "operator")!;
                using var hmac = new HMACSHA512(Convert.FromBase64String((string)stored["PasswordSalt"]!));
                Assert.NotEqual(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("secret"))), (string?)stored["PasswordHash"]);

                reply = await Server.Client.PostAsJsonAsync("/api/Users/UpdateCredentials",
                    new { currentUsername = "operator", currentPassword = "wrong", newUsername = "x", newPassword = "y" });
                // The wrong current password is refused and changes nothing, which is what lets
                // the finally restore the credentials from operator/secret.
                Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
            }
            finally
            {
                reply = await Server.Client.PostAsJsonAsync("/api/Users/UpdateCredentials",
                    new { currentUsername = "operator", currentPassword = "secret", newUsername = "admin", newPassword = "password" });
                Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            }
        }

        [Fact]
        public async Task ANameAnotherUserHasIsNotTaken()
        {
            // A server started on a file that holds a second user, clerk
            _ = Server.Client;
            // The saved text is written back in the finally, so the shared file ends as it began.
            string saved = File.ReadAllText(UsersFile);
            var users = JsonNode.Parse(saved)!.AsArray();
            // clerk is added to the file before the new factory starts, so that server sees two
            // users.
            users.Add(new JsonObject { ["Username"] = "clerk", ["PasswordHash"] = "", ["PasswordSalt"] = "" });
            File.WriteAllText(UsersFile, users.ToJsonString());
            // A second WebApplicationFactory builds its own server from the changed file, and its
            // client reuses the shared client's authorization header.
            using var factory = new WebApplicationFactory<Program>();
            try
            {
                var http = factory.CreateClient();
                http.DefaultRequestHeaders.Authorization = Server.Client.DefaultRequestHeaders.Authorization;
                var reply = await http.PostAsJsonAsync("/api/Users/UpdateCredentials",
                    new { currentUsername = "admin", currentPassword = "password", newUsername = "clerk", newPassword = "password" });
                // Taking clerk's name is refused. Admin's sign-in still works afterwards, showing
                // nothing was changed.
                Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
                reply = await http.PostAsJsonAsync("/api/Users/Authenticate", new { username = "admin", password = "password" });
                Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            }
            finally
            {
                File.WriteAllText(UsersFile, saved);
            }
        }

        [Fact]
        public async Task UsersAreListedOnlyWithAToken()
        {
            var users = JsonDocument.Parse(await Server.Client.GetStringAsync("/api/Users")).RootElement;
            Assert.Contains(users.EnumerateArray(), u => u.GetProperty("username").GetString() == "admin");

            // A client from the factory carries no token, so the list is refused with 401.
            var anonymous = await Server.Factory.CreateClient().GetAsync("/api/Users");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }
    }
}

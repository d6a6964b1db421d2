using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace CashDeviceTests
{
    // Jobs 1 to 3: sign in, change credentials, list users
    public class UsersTests
    {
        private static async Task<(HttpStatusCode Status, JsonElement Body)> Authenticate(string username, string password)
        {
            var reply = await Server.Client.PostAsJsonAsync("/api/Users/Authenticate", new { username, password });
            return (reply.StatusCode, JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement);
        }

        [Fact]
        public async Task SignInGivesATokenOnlyForTheRightPassword()
        {
            var (status, body) = await Authenticate("admin", "password");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(body.GetProperty("success").GetBoolean());
            Assert.Equal(3, body.GetProperty("data").GetString()!.Split('.').Length);

            (status, body) = await Authenticate("admin", "wrong");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.False(body.GetProperty("success").GetBoolean());
            Assert.Equal("Username or password is incorrect", body.GetProperty("errorMessage").GetString());
        }

        [Fact]
        public async Task CredentialsChangeAndTheOldOnesStopWorking()
        {
            var reply = await Server.Client.PostAsJsonAsync("/api/Users/UpdateCredentials",
                new { currentUsername = "admin", currentPassword = "password", newUsername = "operator", newPassword = "secret" });
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await Authenticate("operator", "secret")).Status);
                Assert.Equal(HttpStatusCode.BadRequest, (await Authenticate("admin", "password")).Status);

                reply = await Server.Client.PostAsJsonAsync("/api/Users/UpdateCredentials",
                    new { currentUsername = "operator", currentPassword = "wrong", newUsername = "x", newPassword = "y" });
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
        public async Task UsersAreListedOnlyWithAToken()
        {
            var users = JsonDocument.Parse(await Server.Client.GetStringAsync("/api/Users")).RootElement;
            Assert.Contains(users.EnumerateArray(), u => u.GetProperty("username").GetString() == "admin");

            var anonymous = await Server.Factory.CreateClient().GetAsync("/api/Users");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }
    }
}

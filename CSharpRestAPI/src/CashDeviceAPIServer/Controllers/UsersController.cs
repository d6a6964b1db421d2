using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System.Diagnostics;
using CSharp_RestAPI;

namespace CashDeviceAPIServer.Controllers
{
    // ====================================================
    // BEGIN: General API Controllers - NOT CASH DEVICE SPECIFIC
    // ====================================================

    [ApiController]
    [Route("api/[controller]")]
    public class UsersController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly IConfiguration _config;

        public UsersController(IUserService userService, IConfiguration config)
        {
            _userService = userService;
            _config = config;
        }

        /// <summary>
        /// Authenticates a user based on provided username and password.
        /// </summary>
        /// <remarks>
        /// <strong>Endpoint:</strong> POST /api/Users/Authenticate
        ///
        /// <strong>Description:</strong>
        /// This endpoint allows users to authenticate by providing a valid username and password.
        /// Upon successful authentication, it returns a JWT (JSON Web Token) that can be used
        /// for accessing protected endpoints in the API.
        /// 
        /// <para>
        /// <strong>Authentication Process:</strong>
        /// </para>
        /// <list type="number">
        /// <item><description>The client sends a POST request to <c>/api/Users/Authenticate</c> with the username and password.</description></item>
        /// <item><description>The server validates the credentials against the stored records.</description></item>
        /// <item><description>If the credentials are valid, the server generates a JWT token with an expiration date 7 days from the issue date.</description></item>
        /// <item><description>The JWT token is returned to the client in a structured JSON format.</description></item>
        /// </list>
        /// 
        /// <para>
        /// <strong>Request Example:</strong>
        /// </para>
        /// <code>
        /// {
        ///   "username": "example_user",
        ///   "password": "example_password"
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Response Example (Success):</strong>
        /// </para>
        /// <code>
        /// {
        ///   "success": true,
        ///   "data": "eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9..."
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Response Example (Failure):</strong>
        /// </para>
        /// <code>
        /// {
        ///   "success": false,
        ///   "errorMessage": "Username or password is incorrect"
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Usage Notes:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description>The JWT token should be stored securely by the client (e.g., in memory or secure storage).</description></item>
        /// <item><description>Include the token in the Authorization header as a Bearer token for accessing protected endpoints:</description>
        /// <code>Authorization: Bearer YOUR_TOKEN</code></item>
        /// <item><description>If authentication fails, handle the error by prompting the user to re-enter their credentials.</description></item>
        /// </list>
        /// 
        /// <para>
        /// <strong>Possible Errors:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description><c>400 Bad Request:</c> If the provided username or password is incorrect.</description></item>
        /// <item><description><c>500 Internal Server Error:</c> If there is a server-side issue.</description></item>
        /// </list>
        /// </remarks>
        /// <param name="model">An <c>AuthenticateModel</c> containing the username and password.</param>
        /// <returns>
        /// If authentication succeeds:
        /// <list type="bullet">
        /// <item><description><c>200 OK:</c> Returns a JWT token in a structured JSON format.</description></item>
        /// </list>
        /// If authentication fails:
        /// <list type="bullet">
        /// <item><description><c>400 Bad Request:</c> Returns an error message indicating invalid credentials.</description></item>
        /// </list>
        /// </returns>
        [AllowAnonymous]
        [HttpPost("Authenticate")]
        public IActionResult Authenticate([FromBody] AuthenticateModel model)
        {
            var methodName = "Authenticate";
            Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {methodName}");

            // A null result means the credentials did not match. Unknown user and wrong password
            // both get the same 400 message.
            var user = _userService.Authenticate(model.Username, model.Password);

            if (user == null)
            {
                return BadRequest(new FailAPIResult<string>("Username or password is incorrect"));
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // Retrieve JWT key from configuration.
            var key = Encoding.ASCII.GetBytes(_config["Jwt:Key"]);
            // Audience and Issuer are both taken from Jwt:Issuer, so validation must expect that
            // one value for both. The only claim is the user name, and expiry is 7 days from now
            // in UTC.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, user.Username)
                }),
                Expires = DateTime.UtcNow.AddDays(7),
                Audience = _config["Jwt:Issuer"],
                Issuer = _config["Jwt:Issuer"],
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(key),
                    SecurityAlgorithms.HmacSha256Signature
                )
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            var tokenString = tokenHandler.WriteToken(token);

            // Only the expiry is logged, never the token itself.
            Trace.WriteLine($"<------ {DateTime.Now} Status Code: 200 \nToken Expires: {tokenDescriptor.Expires}");
            return Ok(new SuccessAPIResult<string>(tokenString));
        }

        /// <summary>
        /// Updates the username and/or password of the currently authenticated user.
        /// </summary>
        /// <remarks>
        /// <strong>Endpoint:</strong> POST /api/Users/UpdateCredentials
        /// 
        /// <strong>Description:</strong>
        /// This endpoint allows an authenticated user to change their username and/or password.
        /// The current username and password must be provided to verify the user's identity.
        /// 
        /// <para>
        /// <strong>Workflow:</strong>
        /// </para>
        /// <list type="number">
        /// <item><description>The client sends a POST request to <c>/api/Users/UpdateCredentials</c> with the new and current credentials.</description></item>
        /// <item><description>The server verifies the current credentials and updates them if they are valid.</description></item>
        /// <item><description>A success message is returned if the operation is successful.</description></item>
        /// </list>
        /// 
        /// <para>
        /// <strong>Request Example:</strong>
        /// </para>
        /// <code>
        /// {
        ///   "currentUsername": "current_user",
        ///   "currentPassword": "current_password",
        ///   "newUsername": "new_user",
        ///   "newPassword": "new_password"
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Response Example (Success):</strong>
        /// </para>
        /// <code>
        /// {
        ///   "success": true,
        ///   "data": "Credentials updated successfully!"
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Response Example (Failure):</strong>
        /// </para>
        /// <code>
        /// {
        ///   "success": false,
        ///   "errorMessage": "Incorrect current username or password!"
        /// }
        /// </code>
        /// 
        /// <para>
        /// <strong>Usage Notes:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description>Ensure the provided current credentials are valid; otherwise, the API will return an error.</description></item>
        /// <item><description>New credentials cannot match the current credentials.</description></item>
        /// <item><description>The client should store the new credentials securely, if applicable.</description></item>
        /// </list>
        /// 
        /// <para>
        /// <strong>Possible Errors:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description><c>400 Bad Request:</c> The current username or password is incorrect, or the new credentials are invalid.</description></item>
        /// <item><description><c>403 Forbidden:</c> The user does not have permission to perform this operation.</description></item>
        /// <item><description><c>500 Internal Server Error:</c> An unexpected server error occurred.</description></item>
        /// </list>
        /// </remarks>
        /// <param name="model">
        /// A <c>UpdateCredentialsModel</c> object containing the current and new credentials.
        /// </param>
        /// <returns>
        /// If the operation succeeds:
        /// <list type="bullet">
        /// <item><description><c>200 OK:</c> Returns a success message indicating the credentials were updated.</description></item>
        /// </list>
        /// If the operation fails:
        /// <list type="bullet">
        /// <item><description><c>400 Bad Request:</c> Returns an error message if the current credentials are invalid or the update cannot proceed.</description></item>
        /// </list>
        /// </returns>
        [HttpPost("UpdateCredentials")]
        [Authorize]
        public IActionResult UpdateCredentials([FromBody] UpdateCredentialsModel model)
        {
            var methodName = "UpdateCredentials";
            Trace.WriteLine($"\n------> {DateTime.Now} Endpoint: {methodName}");
            // Only ApplicationException is caught and turned into a 400. Any other exception
            // propagates out of this action.
            try
            {
                // A false result returns a plain string body. An ApplicationException instead
                // returns a FailAPIResult, so clients may see either shape on a 400.
                var isValid = _userService.UpdateCredentials(
                    model.CurrentUsername,
                    model.CurrentPassword,
                    model.NewUsername,
                    model.NewPassword);
                if (!isValid)
                {
                    Trace.WriteLine($"<------ {DateTime.Now} Status Code: 400 Response: Incorrect current username or password!");
                    return BadRequest("Incorrect current username or password!");
                }
                return Ok(new SuccessAPIResult<string>("Credentials updated successfully!"));
            }
            catch (ApplicationException ex)
            {
                Trace.WriteLine($"<------ {DateTime.Now} Status Code: 400 Response: \n\t{ex.Message}");
                return BadRequest(new FailAPIResult<string>(ex.Message));
            }
        }

        /// <summary>
        /// Retrieves a list of all registered users.
        /// </summary>
        /// <remarks>
        /// <strong>Endpoint:</strong> GET /api/Users
        /// 
        /// <strong>Description:</strong>
        /// This endpoint returns a collection of all users in the system.
        /// 
        /// <para>
        /// <strong>Response Example:</strong>
        /// </para>
        /// <code>
        /// [
        ///   {
        ///     "username": "user1",
        ///     "password": "password1"
        ///   },
        ///   {
        ///     "username": "user2",
        ///     "password": "password2"
        ///   }
        /// ]
        /// </code>
        /// 
        /// <para>
        /// <strong>Usage Notes:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description>The response contains all registered user details, including usernames and passwords.</description></item>
        /// <item><description>This endpoint requires authentication using a valid JWT token.</description></item>
        /// </list>
        /// 
        /// <para>
        /// <strong>Possible Errors:</strong>
        /// </para>
        /// <list type="bullet">
        /// <item><description><c>401 Unauthorized:</c> The request lacks valid authentication credentials.</description></item>
        /// <item><description><c>500 Internal Server Error:</c> An unexpected server error occurred.</description></item>
        /// </list>
        /// </remarks>
        /// <returns>
        /// If successful:
        /// <list type="bullet">
        /// <item><description><c>200 OK:</c> Returns an array of user objects.</description></item>
        /// </list>
        /// If an error occurs:
        /// <list type="bullet">
        /// <item><description><c>500 Internal Server Error:</c> Returns an error message indicating a failure to retrieve users.</description></item>
        /// </list>
        /// </returns>
        [HttpGet]
        [Authorize]
        public IActionResult GetAll()
        {
            // The service's user objects are returned as they are, with no mapping.
            var users = _userService.GetAll();
            return Ok(users);
        }
    }
    // ====================================================
    // END: General API Controllers - NOT CASH DEVICE SPECIFIC
    // ====================================================
}

using System.Text;
using CSharp_RestAPI;
using CashDeviceAPIServer.Controllers;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

// The serial port's replies arrive on pool threads while requests hold pool threads waiting for
// the device; on two cores the minimum is two, and a reply would wait for the pool to grow past
// the transport's timeout
ThreadPool.GetMinThreads(out int workers, out int ports);
ThreadPool.SetMinThreads(workers + 8, ports);

var builder = WebApplication.CreateBuilder(args);

// The request models mark their optional members without '?', so they are not implicitly required
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

// Open devices, their event queues and the download status outlive a request
builder.Services.AddSingleton<IUserService, UserService>();
builder.Services.AddSingleton<IDeviceStatusQueueService, DeviceStatusQueueService>();
builder.Services.AddSingleton<ICashDeviceService, CashDeviceService>();
builder.Services.AddSingleton<DownloadService>();
builder.Services.AddSingleton<DownloadStatusManager>();

// Validates the tokens that UsersController.Authenticate writes
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = builder.Configuration["Jwt:Issuer"],
            ValidAudience = builder.Configuration["Jwt:Issuer"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(builder.Configuration["Jwt:Key"]!))
        };
    });
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

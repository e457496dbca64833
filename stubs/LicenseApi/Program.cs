// Stand-in for the maker's licence API server, which can't be had here. It records no device and
// holds no licence: every device is told that it has none, and every trial is refused.
using Safir.Shared;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/devices/register", (DeviceRegistrationRequest request) => Results.Ok());

app.MapPost("/api/licenses/verify", (DeviceRegistrationRequest request) =>
    new LicenseVerificationResponse(false, false, "", null, $"{request.DeviceId} cihazı için lisans bulunamadı."));

app.MapPost("/api/licenses", (CreateLicenseRequest request) => Results.StatusCode(StatusCodes.Status403Forbidden));

app.Run();

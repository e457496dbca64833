// Stand-in for the maker's shared contracts (Safir.Shared), which can't be had here: the record
// base class of the clinic data and the licence API's request and response shapes.
namespace Safir.Shared;

public abstract class SoftRecord
{
    public int Id { get; set; }
    public string CreatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
}

public sealed record DeviceRegistrationRequest(
    string DeviceId,
    string AppName,
    string AppVersion,
    string MachineName,
    string OsDescription,
    string DeviceIdScheme
);

public sealed record CreateLicenseRequest(
    string CustomerId,
    string FullName,
    string Email,
    string Phone,
    string DeviceId,
    int MaxDevices,
    int DurationDays,
    string LicenseModel
);

public sealed record LicenseVerificationResponse(
    bool LicenseActive,
    bool RemoteDisabled,
    string LicenseModel,
    string? ExpiresAt,
    string Status
);

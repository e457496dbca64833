/*
 * Talks to a licensing web API to register this device, check its license, start a trial or
 * activate a key, and keeps the local license state in step through SafirLicense.
 * RegisterAndVerifyAsync is the shared step: the other two public methods change the local state
 * first or alongside and then call it. Every call goes through one static HttpClient with a
 * 4-second timeout. Network failures never throw out of these methods; they come back as a result
 * with Connected false. The server address is read once per instance from an optional JSON file
 * beside the program.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Safir.Shared;
using SafirLicenseCore;

namespace RenmeVio;

public sealed record SafirApiPingResult(
    bool Connected,
    string DeviceId,
    string Status,
    bool LicenseActive = false
);

public sealed class RenmeVioApiClient
{
    /// <summary>
    /// Shared by all instances; a request that takes longer than 4 seconds throws, and the catch
    /// blocks below turn that into an offline result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private readonly string _baseUrl;

    public RenmeVioApiClient()
    {
        _baseUrl = LoadBaseUrl();
    }

    public async Task<SafirApiPingResult> RegisterAndVerifyAsync(string appVersion)
    {
        var deviceId = SafirLicense.GetDeviceId();
        var request = new DeviceRegistrationRequest(
            deviceId,
            "RenmeVio",
            appVersion,
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            "SAFIR_DEVICE_ID_V1");

        try
        {
            // The device is registered before its license is checked, and both posts send the same
            // request body.
            using var registerResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/devices/register", request);
            if (!registerResponse.IsSuccessStatusCode)
            {
                return new SafirApiPingResult(false, deviceId, "API cihaz kaydı başarısız.");
            }

            using var verifyResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses/verify", request);
            if (!verifyResponse.IsSuccessStatusCode)
            {
                return new SafirApiPingResult(false, deviceId, "API lisans kontrolü başarısız.");
            }

            var result = await verifyResponse.Content.ReadFromJsonAsync<LicenseVerificationResponse>();
            var licenseActive = result?.LicenseActive ?? false;
            // A remote disable removes the local activation, and HasUsableLicense in
            // ActivateKeyAsync reads that state afterwards.
            if (result?.RemoteDisabled == true)
            {
                SafirLicense.ClearLocalActivation("RenmeVio");
            }
            else if (licenseActive)
            {
                SafirLicense.SyncDashboardLicense("RenmeVio", result!.LicenseModel, result.ExpiresAt);
            }

            // Connected stays true even when the license is not active; only the status text and
            // LicenseActive show the outcome.
            var status = result == null
                ? "API cevabı boş."
                : licenseActive
                    ? "API: lisans aktif, lokal cihaz kaydı senkron"
                    : "API: " + result.Status;

            return new SafirApiPingResult(true, deviceId, status, licenseActive);
        }
        catch
        {
            return new SafirApiPingResult(false, deviceId, "API: çevrim dışı, lokal mod");
        }
    }

    public async Task<SafirApiPingResult> StartTrialAsync(string fullName, string email, string phone, string appVersion)
    {
        var deviceId = SafirLicense.GetDeviceId();
        var request = new CreateLicenseRequest(
            string.IsNullOrWhiteSpace(email) ? deviceId : email.Trim().ToLowerInvariant(),
            fullName.Trim(),
            email.Trim().ToLowerInvariant(),
            phone.Trim(),
            deviceId,
            1,
            15,
            "TRIAL_15_DAYS");

        try
        {
            // The server license is created first, and the local trial starts only when this post
            // succeeds or throws, not when the server rejects it.
            using var response = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses", request);
            if (!response.IsSuccessStatusCode)
            {
                return new SafirApiPingResult(false, deviceId, "API deneme lisansı oluşturulamadı.");
            }

            var localOk = SafirLicense.StartTrialLocal(fullName, email, phone, "RenmeVio");
            var verified = await RegisterAndVerifyAsync(appVersion);
            // The license counts as active if either the server or the local trial says so, and
            // the status is replaced only when the local trial is the sole reason.
            return verified with
            {
                LicenseActive = verified.LicenseActive || localOk,
                Status = localOk && !verified.LicenseActive ? "15 gün deneme başladı, API eşleşmesi bekliyor." : verified.Status
            };
        }
        catch
        {
            // Any exception from the create request, such as a timeout, falls back to a local-only
            // trial.
            var localOk = SafirLicense.StartTrialLocal(fullName, email, phone, "RenmeVio");
            return new SafirApiPingResult(localOk, deviceId, localOk ? "Lokal 15 gün deneme başladı." : "Kayıt bilgileri geçersiz.", localOk);
        }
    }

    public async Task<SafirApiPingResult> ActivateKeyAsync(string licenseKey, string appVersion)
    {
        var deviceId = SafirLicense.GetDeviceId();
        // A key refused locally returns at once with no network call.
        if (!SafirLicense.ActivateLocal(licenseKey, "RenmeVio"))
        {
            return new SafirApiPingResult(false, deviceId, "Lisans anahtarı geçersiz.");
        }

        var verified = await RegisterAndVerifyAsync(appVersion);
        // Read after verification, because a remote disable in RegisterAndVerifyAsync has already
        // cleared the local activation by then.
        var localActive = SafirLicense.HasUsableLicense("RenmeVio");
        if (!verified.Connected)
        {
            // Offline activation is reported as connected and active, because the key passed the
            // local check.
            return new SafirApiPingResult(true, deviceId, "Lokal lisans aktif, API çevrim dışı.", true);
        }

        return verified with
        {
            LicenseActive = verified.LicenseActive || localActive,
            Status = localActive && !verified.LicenseActive ? "Lokal lisans aktif, API eşleşmesi bekliyor." : verified.Status
        };
    }

    private static string LoadBaseUrl()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "safir-api.json");
        if (File.Exists(configPath))
        {
            try
            {
                var config = JsonSerializer.Deserialize<ApiConfig>(File.ReadAllText(configPath));
                if (!string.IsNullOrWhiteSpace(config?.BaseUrl))
                {
                    return config.BaseUrl.TrimEnd('/');
                }
            }
            catch
            {
            }
        }

        return "http://127.0.0.1:5088";
    }

    private sealed class ApiConfig
    {
        public string BaseUrl { get; set; } = "";
    }
}

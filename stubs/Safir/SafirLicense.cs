// Stand-in for the maker's licence library (SafirLicenseCore), which can't be had here. It holds
// no licence and makes none: every activation and trial is refused, so the program stays locked,
// as an unlicensed install does.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SafirLicenseCore;

public static class SafirLicense
{
    /// <summary>
    /// A stable id of this machine: a hash of its name, architecture and processor count.
    /// </summary>
    public static string GetDeviceId()
    {
        var machine = $"{Environment.MachineName}|{RuntimeInformation.OSArchitecture}|{Environment.ProcessorCount}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)))[..32];
    }

    public static bool HasUsableLicense(string appName) => false;

    public static bool ActivateLocal(string licenseKey, string appName) => false;

    public static bool StartTrialLocal(string fullName, string email, string phone, string appName) => false;

    /// <summary>
    /// No local activation is ever stored, so there is nothing to clear.
    /// </summary>
    public static void ClearLocalActivation(string appName)
    {
    }

    /// <summary>
    /// No local licence record is kept, so there is nothing to sync.
    /// </summary>
    public static void SyncDashboardLicense(string appName, string licenseModel, string? expiresAt)
    {
    }
}

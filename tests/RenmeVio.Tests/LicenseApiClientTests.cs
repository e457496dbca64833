/*
 * Runs the licence API client against a locally started LicenseApi.dll process, and against a port
 * with nothing listening, checking the connection flag, licence flag and status text each call
 * returns. LicenseApiServer is the class fixture: it picks a port through FreeLoopbackUrl,
 * launches the server through the dotnet host, and waits until a TCP connection succeeds. Each
 * test then writes safir-api.json with its base URL before creating a client. When the fixture is
 * disposed, the server process and its child processes are killed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SafirLicenseCore;
using Xunit;

namespace RenmeVio.Tests;

/// <summary>
/// Starts the licence API stand-in on a free loopback port for the tests, and stops it after them.
/// </summary>
public sealed class LicenseApiServer : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// Chosen once and passed as --urls, so the server and the tests agree on the address.
    /// </summary>
    public string BaseUrl { get; } = LicenseApiClientTests.FreeLoopbackUrl();

    public LicenseApiServer()
    {
        // If DOTNET_HOST_PATH is unset, "dotnet" is resolved from PATH; the None log level keeps
        // server logging out of the test output.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "LicenseApi.dll"), "--urls", BaseUrl },
            Environment = { ["Logging__LogLevel__Default"] = "None" }
        };
        _process = Process.Start(start)!;
        var port = new Uri(BaseUrl).Port;
        // Polls every 100 ms for up to 30 seconds, so about 300 connection attempts in all.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
        {
            // Checked before probing, so a crashed server fails at once instead of after the whole
            // 30 seconds.
            if (_process.HasExited)
                throw new InvalidOperationException("The licence API stand-in stopped at start.");
            try
            {
                using var probe = new TcpClient();
                // A refused connection throws SocketException, which is swallowed so the loop
                // tries again; a successful one means the server is listening.
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
            }
        }

        // The process is killed here because a constructor that throws leaves no instance for
        // anyone else to dispose.
        Dispose();
        throw new TimeoutException("The licence API stand-in did not start listening.");
    }

    public void Dispose()
    {
        // Passing true ends the whole process tree, not just the host process.
        _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// The client reads safir-api.json from the test output folder, so these tests share that file and
/// stay in one class, which xunit runs one test at a time.
/// </summary>
public sealed class LicenseApiClientTests(LicenseApiServer server) : IClassFixture<LicenseApiServer>
{
    private const string AppVersion = "2.6.2";

    /// <summary>
    /// An address on a loopback port that nothing listens on when it is handed out.
    /// </summary>
    public static string FreeLoopbackUrl()
    {
        // Port 0 lets the operating system pick a free port, and stopping the listener releases it
        // for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    private static RenmeVioApiClient ClientFor(string baseUrl)
    {
        // Overwrites the previous test's URL and is written before the client is created.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "safir-api.json"), JsonSerializer.Serialize(new { BaseUrl = baseUrl }));
        return new RenmeVioApiClient();
    }

    [Fact]
    public async Task ApiCheck_AgainstStandIn_ConnectsAndReportsNoLicence()
    {
        var result = await ClientFor(server.BaseUrl).RegisterAndVerifyAsync(AppVersion);

        var deviceId = SafirLicense.GetDeviceId();
        Assert.True(result.Connected);
        Assert.False(result.LicenseActive);
        Assert.Equal(deviceId, result.DeviceId);
        Assert.Equal($"API: {deviceId} cihazı için lisans bulunamadı.", result.Status);
    }

    [Fact]
    public async Task ApiCheck_WithNothingListening_FallsBackToLocalMode()
    {
        var result = await ClientFor(FreeLoopbackUrl()).RegisterAndVerifyAsync(AppVersion);

        Assert.False(result.Connected);
        Assert.Equal("API: çevrim dışı, lokal mod", result.Status);
    }

    [Fact]
    public async Task ApiCheck_WhenRegistrationFails_StopsBeforeVerification()
    {
        // The server does not serve this path, so registration fails and the result shows the
        // registration failure, not a verification status.
        var result = await ClientFor(server.BaseUrl + "/unserved").RegisterAndVerifyAsync(AppVersion);

        Assert.False(result.Connected);
        Assert.Equal("API cihaz kaydı başarısız.", result.Status);
    }

    [Fact]
    public async Task Trial_AgainstStandIn_IsRefused()
    {
        var result = await ClientFor(server.BaseUrl).StartTrialAsync("Ayşe Yılmaz", "ayse@example.com", "0500 000 00 00", AppVersion);

        Assert.False(result.LicenseActive);
        Assert.Equal("API deneme lisansı oluşturulamadı.", result.Status);
    }

    [Fact]
    public async Task Trial_WithNothingListening_LocalFallbackIsRefused()
    {
        // A fresh unused port makes the API unreachable, so the test expects the local fallback to
        // refuse these details.
        var result = await ClientFor(FreeLoopbackUrl()).StartTrialAsync("Ayşe Yılmaz", "ayse@example.com", "0500 000 00 00", AppVersion);

        Assert.False(result.LicenseActive);
        Assert.Equal("Kayıt bilgileri geçersiz.", result.Status);
    }

    [Fact]
    public async Task KeyActivation_IsRefused()
    {
        var result = await ClientFor(server.BaseUrl).ActivateKeyAsync("RNMV-0000-0000-0000", AppVersion);

        Assert.False(result.LicenseActive);
        Assert.Equal("Lisans anahtarı geçersiz.", result.Status);
    }
}

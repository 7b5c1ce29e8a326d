// Stand-in for the time clocks (REP devices): serves one clock on one loopback HTTPS port.
// Each family adds its endpoints in its own file through a partial Map... method.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Devices;

public static partial class DeviceHost
{
    static partial void MapInnerRep(WebApplication app, Clock clock);
    static partial void MapInnerRepService(WebApplication app, Clock clock);
    static partial void MapIdClass(WebApplication app, Clock clock);
    static partial void MapIdX(WebApplication app, Clock clock);
    static partial void MapIPointLine(WebApplication app, Clock clock);

    /// <summary>Starts a clock on 127.0.0.1 (port 0 = a free port); clock.Port holds the port</summary>
    public static async Task<WebApplication> StartAsync(Clock clock, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(Certificate())));
        var app = builder.Build();

        // Tester endpoints: register a punch and read the clock's state
        app.MapPost("/tester/punch", (PunchRequest request) => Results.Ok(new { line = clock.Punch(request.identifier) }));
        app.MapGet("/tester/state", () => Results.Ok(clock));

        MapInnerRep(app, clock);
        MapInnerRepService(app, clock);
        MapIdClass(app, clock);
        MapIdX(app, clock);
        MapIPointLine(app, clock);

        await app.StartAsync();
        clock.Port = new Uri(app.Urls.First()).Port;
        return app;
    }

    public record PunchRequest(string identifier);

    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

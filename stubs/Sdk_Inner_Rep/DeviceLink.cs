// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): how the SDK classes reach a clock of
// the clock stand-in (stubs/Devices) at the address and port given to them: JSON over loopback HTTPS
// (self-signed certificate accepted), one synchronous call per SDK request, answered as an SDK result code.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sdk_Inner_Rep;

/// <summary>One clock of stubs/Devices at https://{ip}:{port}; the password travels in the X-Rep-Password header</summary>
internal sealed class DeviceLink
{
    /// <summary>Result code: the clock answered and did what was asked</summary>
    internal const int Ok = 0;
    /// <summary>Result code: the clock answered with an error (a wrong password answers 401 and becomes this)</summary>
    internal const int Error = 1;
    /// <summary>Result code: the clock did not answer (no connection, wrong address or port, or timeout)</summary>
    internal const int Timeout = 2;
    /// <summary>Result code: the clock is busy with another operation (it answered 423); send again</summary>
    internal const int Busy = 4;

    // One client for every clock; certificates are self-signed, so any is accepted
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    })
    { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _password;

    /// <summary>Base address of the clock, https://{ip}:{port}/</summary>
    internal Uri BaseAddress { get; }

    /// <summary>A link to the clock at ip:port that sends the clock password with every call</summary>
    internal DeviceLink(string ip, int port, string password)
    {
        BaseAddress = new UriBuilder(Uri.UriSchemeHttps, ip, port).Uri;
        _password = password;
    }

    /// <summary>GET path; on Ok, reply holds the JSON body read as T (camelCase names)</summary>
    internal int Get<T>(string path, out T? reply) => Send(HttpMethod.Get, path, null, out reply);

    /// <summary>POST body as JSON to path; on Ok, reply holds the JSON body read as T</summary>
    internal int Post<T>(string path, object body, out T? reply) => Send(HttpMethod.Post, path, body, out reply);

    /// <summary>POST body as JSON to path, ignoring the reply's body</summary>
    internal int Post(string path, object body) => Send<JsonElement>(HttpMethod.Post, path, body, out _);

    private int Send<T>(HttpMethod method, string path, object? body, out T? reply)
    {
        reply = default;
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(BaseAddress, path.TrimStart('/')));
            request.Headers.Add("X-Rep-Password", _password);
            if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = Http.Send(request);
            if (response.StatusCode == HttpStatusCode.Locked) return Busy;
            if (!response.IsSuccessStatusCode) return Error;
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            if (text.Length > 0) reply = JsonSerializer.Deserialize<T>(text, Json);
            return Ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return Timeout;
        }
    }
}

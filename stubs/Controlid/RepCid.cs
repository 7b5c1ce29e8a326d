// Stand-in for the vendor SDK object RepCid of the ID_X clocks: only the members the project
// calls, talking to the clock stand-in (stubs/Devices).
// One RepCid is one session on one clock: Connect logs in at https://{host}:{port} with the clock's
// password (loopback HTTPS, self-signed certificate accepted) and every later call carries the
// session the clock gave back. Calls are synchronous; the caller queues them per clock.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Controlid;

public partial class RepCid
{
    // One client for every clock; certificates are self-signed, so any is accepted
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    })
    { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private Uri? _address;
    private string _session = "";

    /// <summary>Logs in on the clock; false when the clock refuses the password (no answer throws)</summary>
    public bool Connect(string host, int port, string password)
    {
        _address = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri;
        using var response = Send(HttpMethod.Post, "idx/login", new { password });
        if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
        _session = Read<JsonElement>(response).GetProperty("session").GetString() ?? "";
        return true;
    }

    /// <summary>Whether the clock still knows this session (false too when it does not answer)</summary>
    public bool IsConnected()
    {
        try
        {
            using var response = Send(HttpMethod.Get, "idx/session", null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public RepCidInformation GetInformation() => Call<RepCidInformation>(HttpMethod.Get, "idx/information");

    public RepCidHardware GetHardware() => Call<RepCidHardware>(HttpMethod.Get, "idx/hardware");

    public RepCidUserTotals GetUserTotals() => Call<RepCidUserTotals>(HttpMethod.Get, "idx/totals");

    public DateTime GetDateTime() => Call<JsonElement>(HttpMethod.Get, "idx/datetime").GetProperty("value").GetDateTime();

    public void SetDateTime(DateTime value) => Call<JsonElement>(HttpMethod.Post, "idx/datetime", new { value });

    public RepCidDst GetDst() => Call<RepCidDst>(HttpMethod.Get, "idx/dst");

    public void SetDst(DateTime? start, DateTime? end) => Call<JsonElement>(HttpMethod.Post, "idx/dst", new RepCidDst { Start = start, End = end });

    public void SetEmployer(string name, string address, int documentType, long document, long? cei) =>
        Call<JsonElement>(HttpMethod.Post, "idx/employer", new { name, address, documentType, document, cei });

    /// <summary>The clock's users, all or only those of the given PIS; templates only when asked</summary>
    public List<RepCidUser> GetUsers(bool templates, List<long>? pis = null) =>
        Call<List<RepCidUser>>(HttpMethod.Get, "idx/users?templates=" + templates + (pis == null ? "" : "&pis=" + string.Join(",", pis)));

    /// <summary>Adds new users; the clock refuses a PIS it already has</summary>
    public void AddUsers(List<RepCidUser> users) => Call<JsonElement>(HttpMethod.Post, "idx/users", users);

    /// <summary>Rewrites users kept by PIS; templates kept unless new ones come or RemoveTemplates is set</summary>
    public void UpdateUsers(List<RepCidUser> users) => Call<JsonElement>(HttpMethod.Put, "idx/users", users);

    public void RemoveUsers(List<long> pis) => Call<JsonElement>(HttpMethod.Post, "idx/users/remove", pis);

    /// <summary>AFD lines from an NSR on</summary>
    public List<string> GetAfd(int initialNsr) => Call<List<string>>(HttpMethod.Get, "idx/afd?nsr=" + initialNsr);

    private T Call<T>(HttpMethod method, string path, object? body = null)
    {
        using var response = Send(method, path, body);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("RepCid: o equipamento respondeu " + (int)response.StatusCode + " em " + path);
        }
        return Read<T>(response);
    }

    private HttpResponseMessage Send(HttpMethod method, string path, object? body)
    {
        if (_address == null) throw new InvalidOperationException("RepCid: não conectado");
        using var request = new HttpRequestMessage(method, new Uri(_address, path));
        request.Headers.Add("X-Session", _session);
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return Http.Send(request);
    }

    private static T Read<T>(HttpResponseMessage response)
    {
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var text = reader.ReadToEnd();
        return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }
}

public class RepCidInformation
{
    /// <summary>Seconds since the clock started</summary>
    public int Uptime { get; set; }
    /// <summary>Paper used from the coil, in mm</summary>
    public int AccumulatedPaper { get; set; }
    /// <summary>Receipts cut (one per punch)</summary>
    public int Cuts { get; set; }
    /// <summary>Paper left on the coil, in mm</summary>
    public int CoilPaper { get; set; }
    /// <summary>Paper of a full coil, in mm</summary>
    public int TotalPaper { get; set; }
    public int LastNsr { get; set; }
    public bool PaperOk { get; set; }
}

public class RepCidHardware
{
    public string SerialNumber { get; set; } = "";
    public string Firmware { get; set; } = "";
    public string MrpVersion { get; set; } = "";
}

/// <summary>How many users the clock holds, and how many of them have each credential</summary>
public class RepCidUserTotals
{
    public int Total { get; set; }
    public int Admin { get; set; }
    public int Password { get; set; }
    public int Rfid { get; set; }
    public int Barcode { get; set; }
    /// <summary>Fingerprint templates held</summary>
    public int Digital { get; set; }
}

public class RepCidDst
{
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

public class RepCidUser
{
    public long Pis { get; set; }
    public string Name { get; set; } = "";
    public long Rfid { get; set; }
    public string Bars { get; set; } = "";
    public long Code { get; set; }
    public string Password { get; set; } = "";
    public bool Admin { get; set; }
    /// <summary>Null when read without templates</summary>
    public List<string>? Templates { get; set; }
    public int TotalTemplates { get; set; }
    /// <summary>On update: drop the user's templates</summary>
    public bool RemoveTemplates { get; set; }
}

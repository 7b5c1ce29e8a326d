/*
 * Setup stores the address and credentials that every request is built from. Each call goes
 * through ExecuteRequestQueued: it enqueues a fresh Guid under the host+port key, polls until the
 * shared queue lets that Guid run, sends, and releases the slot in finally, so a failed request
 * still frees the slot. A status outside 200–299 is logged and raised as MachineRuntimeException.
 * A successful body is deserialized with the web JSON defaults.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZenneLia.Communicators.IPointLine.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.IPointLine;

/// <summary>
/// JSON over HTTPS to an iPointLine clock, shared by the V1 and V2 communicators: each request
/// carries the CPF and password (Basic authentication) and waits its turn in the shared queue.
/// The clock's certificate is self-signed, so any certificate is accepted.
/// </summary>
public class IPointLineClient
{
    /// <summary>
    /// The web defaults give camelCase property names and case-insensitive matching, both for
    /// request bodies and for answers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ILogger _logger;
    private readonly IIPointLineQueue _queue;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// These stay empty until Setup runs, and both the URL and the queue key are built from them,
    /// so Setup must come before any request.
    /// </summary>
    private string _host = "";
    private string _port = "";
    private string _cpf = "";
    private string _password = "";

    public IPointLineClient(ILogger logger, IIPointLineQueue queue)
    {
        _logger = logger;
        _queue = queue;

        var handler = new HttpClientHandler()
        {
            ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) => true
        };

        // Each instance has its own HttpClient, with a timeout of Worker.MachineApiTimeout
        // milliseconds. An expired timeout surfaces from SendAsync as an exception, not as a
        // MachineRuntimeException.
        _httpClient = new HttpClient(handler: handler)
        {
            Timeout = TimeSpan.FromMilliseconds(Configuration.Worker.MachineApiTimeout),
        };
    }

    public void Setup(string host, string port, string cpf, string password)
    {
        _host = host;
        _port = port;
        _cpf = cpf;
        _password = password;

        _logger.AppDebug("[IPointLine Comm] Configurado equipamento [" + GetConnectionIdentifier() + "]");
    }

    public void ResetQueue()
    {
        _queue.Reset(GetConnectionIdentifier());
    }

    public Task<T> ExecuteRequestQueued<T>(HttpMethod method, string endpoint, object? payload = null)
    {
        // The ready payload is wrapped in a lambda so both overloads share one path; the object
        // itself was already built by the caller.
        return ExecuteRequestQueued<T>(method, endpoint, () => payload);
    }

    /// <summary>Builds the payload when the request's turn comes (the clock's time, say), not when it is queued</summary>
    public async Task<T> ExecuteRequestQueued<T>(HttpMethod method, string endpoint, Func<object?> payload)
    {
        // A fresh Guid per call marks this request's place in the queue under this host+port key.
        var guid = Guid.NewGuid();
        var identifier = GetConnectionIdentifier();
        _queue.Queue(identifier, guid);

        // This loop polls at the queue's Interval until CanRun admits this Guid, and it sets no
        // time limit of its own.
        while (!_queue.CanRun(identifier, guid))
        {
            await Task.Delay(_queue.Interval, _queue.StoppingToken).SafeDelay();
        }

        try
        {
            return await ExecuteRequest<T>(method, endpoint, payload());
        }
        finally
        {
            // The slot is released in finally, so a request that throws or times out still lets
            // the next one run.
            _queue.Dispose(identifier, guid);
        }
    }

    private async Task<T> ExecuteRequest<T>(HttpMethod method, string endpoint, object? payload)
    {
        _logger.AppDebug("[IPointLine Comm] Requisitando " + method + " " + endpoint + " no equipamento [" + GetConnectionIdentifier() + "]");

        var request = new HttpRequestMessage(method, "https://" + _host + ":" + _port + endpoint);
        // Basic credentials are cpf:password, UTF-8 encoded and then Base64 encoded; for example,
        // cpf 123 and password ab encode "123:ab" as MTIzOmFi.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_cpf + ":" + _password)));

        // Calls without a payload, such as the GETs, are sent with no body.
        if (payload != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
        }

        var response = await _httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();

        // The body is read before this check, so the log and the exception message both carry it,
        // as in "401: <body>".
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("[IPointLine Comm] Falha na requisição {endpoint} com o equipamento [{identifier}]: {status} - {content}", endpoint, GetConnectionIdentifier(), (int)response.StatusCode, responseContent);
            throw new MachineRuntimeException((int)response.StatusCode + ": " + responseContent);
        }

        // Callers that ignore the answer ask for JsonElement, which accepts any JSON value. An
        // empty body makes Deserialize throw.
        return JsonSerializer.Deserialize<T>(responseContent, JsonOptions)!;
    }

    private string GetConnectionIdentifier()
    {
        return _host + _port;
    }
}

/*
 * Talks to an access-control device through its HTTPS JSON endpoints (the .fcgi paths). It logs in
 * with configured credentials, caches the session token, and reads or writes users, clock,
 * daylight-saving, company and AFD record data. Setup must run before any call: host and port form
 * both the base address and the key used for the shared session cache and the per-device queue.
 * Every request goes through ExecuteRequestQueued, which waits for its turn in IIdClassQueue and
 * then lets ExecuteRequest post the body. Public methods first get a token from GetSessionAsync,
 * which itself makes one or two queued requests, and then queue their own request with that token
 * in the query string.
 */
using System.Net;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ZenneLia.Communicators.IdClass.Request;
using ZenneLia.Communicators.IdClass.Response;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Exceptions;
using System.Collections.Generic;
using ZenneLia.Communicators.IdClass.Interfaces;

namespace ZenneLia.Communicators.IdClass;

public class IdClassCommunicator : IIdClassCommunicator
{
    /// <summary>
    /// Set once per instance and exposed as UniqueId, so log lines from different communicator
    /// instances can be told apart.
    /// </summary>
    private readonly Guid _uniqueId;
    private string _host = "";
    private string _port = "";
    private string _user = "";
    private string _password = "";
    /// <summary>
    /// When true, several endpoints get "&amp;mode=671" appended, and the clock update also sends
    /// the local UTC offset.
    /// </summary>
    private bool _is671Version = false;
    private readonly ILogger<IdClassCommunicator> _logger;
    private readonly IIdClassQueue _queue;
    /// <summary>
    /// Both clients are built over the same handler and differ only in timeout; the fast one gets a
    /// third of the configured value, so 30000 ms becomes 10000 ms.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly HttpClient _fastHttpClient;

    /// <summary>
    /// If building the handler or clients throws, the error is only logged and the clients stay
    /// null, so later requests would fail when they try to post.
    /// </summary>
    public IdClassCommunicator(ILogger<IdClassCommunicator> logger, IIdClassQueue queue)
    {
        _uniqueId = Guid.NewGuid();
        _logger = logger;
        _queue = queue;
        
        try
        {
            var handler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, cetChain, policyErrors) =>
                    {
                        return true;
                    }
            };

            _httpClient = new HttpClient(handler: handler)
            {
                Timeout = TimeSpan.FromMilliseconds(value: Configuration.Worker.MachineApiTimeout),
            };
            
            _fastHttpClient = new HttpClient(handler: handler)
            {
                Timeout = TimeSpan.FromMilliseconds(value: Configuration.Worker.MachineApiTimeout / 3),
            };
        }
        catch (Exception e)
        {
            _logger.LogError("[IDClass Comm] Não foi possível iniciar IDClassCommunicator [" + GetConnectionIdentifier() + "]: {message}", e.Message);
            _logger.LogError(e.StackTrace);
        }
    }

    public Guid UniqueId => _uniqueId;

    /// <summary>
    /// Copies the connection settings into the instance; call it before any request, since every
    /// address and queue key is built from these fields.
    /// </summary>
    public void Setup(IdClassCommunicatorSettings settings)
    {
        _host = settings.Host;
        _port = settings.Port;
        _user = settings.User;
        _password = settings.Password;
        _is671Version = settings.Is671Version;
        
        _logger.AppDebug("[IDClass Comm] Configurado instância " + _uniqueId + " [" + GetConnectionIdentifier() + "]");
    }

    /// <summary>
    /// Returns a cached token if the device still confirms it, otherwise logs in again. The
    /// validity check uses the fast client, so a slow device fails over to a fresh login sooner. If
    /// the check or the first login throws, the catch clears the cached token and tries one more
    /// login; a second failure propagates to the caller.
    /// </summary>
    public async Task<string> GetSessionAsync()
    {
        var lastValidSession = GetLastValidSession();

        try
        {
            if (lastValidSession != null)
            {
                var isValid = await CheckSessionIsValidAsync(session: lastValidSession, true);

                if (isValid)
                {
                    return lastValidSession;
                }
            }

            return await GetFreshSessionAsync();
        }
        catch (Exception e)
        {
            // Remove a sessão inválida da memória
            if (GetLastValidSession() is {} newestSession && newestSession.Equals(lastValidSession))
            {
                try
                {
                    IdClassSession.LastValidSession.TryRemove(GetConnectionIdentifier(), out _);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            
            _logger.LogError("[IdClassCommunicator] Erro ao validar sessão no equipamento [" + GetConnectionIdentifier() + "] (Segundo tentativa enfileirada...): " + e.Message);
            _logger.LogError(e.StackTrace);

            // The login queues itself; holding a slot here too would leave it waiting behind this one
            return await GetFreshSessionAsync();
        }
    }

    /// <summary>
    /// Posts the credentials to login.fcgi, stores the returned token in the cache shared across
    /// instances under the connection identifier, and returns it. A response that deserializes to
    /// null is turned into an exception; every failure is logged and rethrown.
    /// </summary>
    public async Task<string> GetFreshSessionAsync(bool fastResponse = false)
    {
        try
        {
            var payload = new LoginRequest()
            {
                login = _user,
                password =  _password
            };

            // The endpoint name "/login.fcgi" is what makes ExecuteRequest log this payload as
            // "***" instead of the credentials.
            var result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/login.fcgi", payload: JsonSerializer.Serialize(value: payload), faster: fastResponse);
        
            var response = JsonSerializer.Deserialize<LoginResponse>(json: result);
            if (response != null)
            {
                var current = response.session;
                IdClassSession.LastValidSession.AddOrUpdate(GetConnectionIdentifier(), current);
            
                return current;
            }

            throw new Exception("Não foi possível validar usuário e senha");
        }
        catch (Exception e)
        {
            _logger.LogError("[IdClassCommunicator] Erro ao logar no equipamento [" + GetConnectionIdentifier() + "]:" + e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// True only when the body parses and session_is_valid is true; a missing field or false gives
    /// false. A non-200 status throws from ExecuteRequest instead of returning false.
    /// </summary>
    public async Task<bool> CheckSessionIsValidAsync(string session, bool fastResponse = false)
    {
        var result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/session_is_valid.fcgi?session=" + session, payload: "", faster: fastResponse);
        var response = JsonSerializer.Deserialize<ValidateSessionResponse>(json: result);

        return response is {session_is_valid: true};
    }

    /// <summary>
    /// Drops the queued entries held under this device's identifier, letting waiting requests be
    /// released or discarded depending on the queue implementation.
    /// </summary>
    public void ResetQueue()
    {
        _queue.Reset(identifier: GetConnectionIdentifier());
    }

    public async Task<MachineInformationResponse> GetMachineInformationAsync()
    {
        var session = await GetSessionAsync();
        var result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/get_system_information.fcgi?session=" + session, "");
        
        return JsonSerializer.Deserialize<MachineInformationResponse>(json: result);
    }
    
    public async Task<MachineHardwareInformationResponse> GetMachineHardwareInformationAsync()
    {
        var session = await GetSessionAsync();
        var result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/get_about.fcgi?session=" + session, "");
        
        return JsonSerializer.Deserialize<MachineHardwareInformationResponse>(json: result);
    }

    public async Task<MachineDatetimeResponse> GetMachineDatetimeAsync()
    {
        var session = await GetSessionAsync();
        var url = GetMachineAddress() + "/get_system_date_time.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }
        var result = await ExecuteRequestQueued(endpoint: url, "");
        
        return JsonSerializer.Deserialize<MachineDatetimeResponse>(json: result);
    }

    /// <summary>
    /// Sends the host's local wall-clock time split into fields. On 671 devices it adds the UTC
    /// offset as TimeSpan text, e.g. "-03:00:00"; otherwise timezone serializes as null. It returns
    /// the values it sent, not the device's reply.
    /// </summary>
    public async Task<MachineDatetimeResponse> UpdateMachineDatetimeAsync()
    {
        var session = await GetSessionAsync();
        
        var now = DateTime.Now;
        string? timezone = null;
        if (_is671Version)
        {
            var timeZone = TimeZoneInfo.Local;
            timezone = timeZone.GetUtcOffset(now).ToString();
        }
        
        var payload = new MachineDatetimeResponse()
        {
             day =  now.Day,
             month =  now.Month,
             year =  now.Year,
             hour =  now.Hour,
             minute =  now.Minute,
             second =  now.Second,
             timezone = timezone
        };
        
        _logger.LogWarning("[IDClass Comm] Atualizando data e hora do equipamento [" + GetConnectionIdentifier() + "]: {date} {time}", now.ToLongDateString(), now.ToLongTimeString());
        
        var url = GetMachineAddress() + "/set_system_date_time.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }
        await ExecuteRequestQueued(endpoint: url, payload: JsonSerializer.Serialize(value: payload));

        return payload;
    }
    
    public async Task<MachineDstResponse> GetMachineDstAsync()
    {
        var session = await GetSessionAsync();
        var result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/get_system_daylight_saving_time.fcgi?session=" + session, payload: "");
        
        return JsonSerializer.Deserialize<MachineDstResponse>(json: result);
    }
    
    /// <summary>
    /// The return value is the request payload read back as a response object; the device's reply
    /// body is discarded.
    /// </summary>
    public async Task<MachineDstResponse> UpdateMachineDstAsync(UpdateMachineDstRequest payload)
    {
        var session = await GetSessionAsync();
        
        var parsedPayload = JsonSerializer.Serialize(value: payload);
        await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/set_system_daylight_saving_time.fcgi?session=" + session, payload: parsedPayload);

        return JsonSerializer.Deserialize<MachineDstResponse>(json: parsedPayload);
    }
    
    /// <summary>
    /// Like the DST update, this echoes the serialized request back as the result instead of
    /// parsing the device's answer.
    /// </summary>
    public async Task<EmployerResponse> UpdateEmployerAsync(UpdateEmployerRequest payload)
    {
        var session = await GetSessionAsync();
            
        var parsedPayload = JsonSerializer.Serialize(value: payload);
        await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/edit_company.fcgi?session=" + session, payload: parsedPayload);

        return JsonSerializer.Deserialize<EmployerResponse>(json: parsedPayload);
    }

    public async Task<EmployeeResponse> GetEmployeesAsync(bool retrieveTemplates)
    {
        return await GetAllEmployees(limit: 100, offset: 0, retrieveTemplates: retrieveTemplates);
    }

    /// <summary>
    /// Loads one page and recurses with offset + limit while the reported count exceeds both limit
    /// and offset, then merges the pages and sets count to the merged size. With count 250 and
    /// limit 100, requests go out at offsets 0, 100, 200 and 300, and the page at offset 300 stops
    /// the chain.
    /// </summary>
    private async Task<EmployeeResponse> GetAllEmployees(int limit, int offset, bool retrieveTemplates)
    {
        var session = await GetSessionAsync();
        var payload = JsonSerializer.Serialize(new
        {
            limit = limit,
            offset = offset,
            // Default value is true according to the protocol, however there was a substantial degradation in performance during retrieving templates
            retrieve_templates = retrieveTemplates
        });

        var url = GetMachineAddress() + "/load_users.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }

        var response = await ExecuteRequestQueued(endpoint: url, payload: payload);
        
        var data = JsonSerializer.Deserialize<EmployeeResponse>(json: response);
        if (data.count > limit && data.count > offset)
        {
            var innerData = await GetAllEmployees(limit: limit, offset: offset + limit, retrieveTemplates: retrieveTemplates);
            
            // ReSharper disable once UseObjectOrCollectionInitializer
            var allUsers = data.users.Concat(innerData.users).ToList();
            data.users = allUsers;
            data.count = allUsers.Count;
        }
        
        return data;
    }
    
    /// <summary>
    /// Splits the ids into groups of 100 and sends one load_users request per group, fetching or
    /// validating the session each time. For 250 ids that makes three requests of 100, 100 and 50.
    /// An empty list sends nothing and returns count 0 with an empty list.
    /// </summary>
    public async Task<EmployeeResponse> GetEmployeesByIdentifierAsync(List<long> identifier, bool retrieveTemplates)
    {
        var chunkedIdentifiers = identifier.Chunk(100);
        var data = new EmployeeResponse() { count = 0, users = new List<EmployeeUser>() };
        
        foreach (var identifiers in chunkedIdentifiers)
        {
            var session = await GetSessionAsync();
            var url = GetMachineAddress() + "/load_users.fcgi?session=" + session;
            if (_is671Version)
            {
                url += "&mode=671";
            }

            var response = await ExecuteRequestQueued(endpoint: url, payload: JsonSerializer.Serialize(
                _is671Version
                    ? new
                    {
                        // Default value is true according to the protocol, however there was a substantial degradation in performance during retrieving templates
                        retrieve_templates = retrieveTemplates,
                        where = new
                        {
                            users = new
                            {
                                id = identifiers
                            }
                        }
                    }
                    : new
                    {
                        // Default value is true according to the protocol, however there was a substantial degradation in performance during retrieving templates
                        retrieve_templates = retrieveTemplates,
                        where = new
                        {
                            users = new
                            {
                                id = identifiers
                            }
                        }
                    }));
            
            var innerData = JsonSerializer.Deserialize<EmployeeResponse>(json: response);
                    
            // ReSharper disable once UseObjectOrCollectionInitializer
            var allUsers = data.users.Concat(innerData.users).ToList();
            data.users = allUsers;
            data.count = allUsers.Count;
        }
        
        return data;
    }

    public async Task AddMachineEmployeeAsync(AddEmployeeRequest payload)
    {
        var session = await GetSessionAsync();
            
        var parsedPayload = JsonSerializer.Serialize(value: payload);

        var url = GetMachineAddress() + "/add_users.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }
        
        await ExecuteRequestQueued(endpoint: url, payload: parsedPayload);
    }
    
    /// <summary>
    /// WhenWritingNull leaves null properties out of the body, so only the fields set on the
    /// request are sent to the device.
    /// </summary>
    public async Task UpdateMachineEmployeeAsync(UpdateEmployeeRequest payload)
    {
        var session = await GetSessionAsync();
            
        var parsedPayload = JsonSerializer.Serialize(value: payload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
        
        var url = GetMachineAddress() + "/update_users.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }
        
        await ExecuteRequestQueued(endpoint: url, payload: parsedPayload);
    }
    
    public async Task RemoveMachineEmployeeAsync(RemoveEmployeeRequest payload)
    {
        var session = await GetSessionAsync();
            
        var parsedPayload = JsonSerializer.Serialize(value: payload);

        var url = GetMachineAddress() + "/remove_users.fcgi?session=" + session;
        if (_is671Version)
        {
            url += "&mode=671";
        }
        
        await ExecuteRequestQueued(endpoint: url, payload: parsedPayload);
    }
    
    /// <summary>
    /// Reads AFD lines from the given NSR and drops null or empty lines. It then takes the last
    /// remaining line; if it is longer than 10 characters, the JSubstring(0, 9) slice is parsed as
    /// the NSR reported in lastNsr. int.Parse throws if that slice is not a number.
    /// </summary>
    public async Task<GetAfdResponse> GetAfdAsync(int initialNsr)
    {
        var payload = new GetAfdRequest()
        {
            initial_nsr = initialNsr
        };

        var result = await GetAfdFromRep(payload: payload, 3);
        var dataList = result.Where(x => x != null && x != string.Empty).ToList();

        var firstNsr = 0;
        if (dataList.Count > 0)
        {
            var first = dataList.Last();
            if (first != null && first.Length > 10)
            {
                firstNsr = int.Parse(first.JSubstring(0, 9));
            }
        }

        // When no NSR could be read, lastNsr falls back to one below the requested start: 50 gives
        // 49, and 0 stays 0.
        if (firstNsr == 0)
        {
            firstNsr = initialNsr == 0 ? 0 : initialNsr - 1;
        }

        return new GetAfdResponse()
        {
            lastNsr = firstNsr,
            items = dataList
        };
    }

    /// <summary>
    /// Fetches the AFD text and returns it as a list of lines. A failure is retried only when the
    /// exception's type is exactly MachineRuntimeException and its message contains both "Invalid
    /// session" and "401". Each retry waits 500 ms and takes a fresh session, so attempts = 3
    /// allows up to four requests. Any other failure is rethrown.
    /// </summary>
    private async Task<List<string>> GetAfdFromRep(GetAfdRequest payload, int attempts)
    {
        var session = await GetSessionAsync();
            
        string? result;
        try
        {
            result = await ExecuteRequestQueued(endpoint: GetMachineAddress() + "/get_afd.fcgi?session=" + session, payload: JsonSerializer.Serialize(value: payload));
        }
        catch (Exception e)
        {
            // Exact type comparison, so subclasses of MachineRuntimeException skip the retry
            // branch and are rethrown without this method's log line.
            if (e.GetType() == typeof(MachineRuntimeException))
            {
                if (e.Message.Contains("Invalid session") && e.Message.Contains("401"))
                {
                    _logger.LogError("[IdClassCommunicator] Não foi possível recuperar AFD do equipamento");
                  
                    if (attempts > 0)
                    {
                        _logger.LogWarning("[IdClassCommunicator] Uma nova tentativa de recuperação será feita (Tentativas faltantes " + attempts + ")...");
                        
                        await Task.Delay(500).SafeDelay();
                        attempts -= 1;
                        return await GetAfdFromRep(payload: payload, attempts: attempts);
                    }
                }
            }
            else
            {
                _logger.LogError("[IdClassCommunicator] Erro ao recuperar AFD do equipamento " + e.Message);
            }
                
            throw;
        }

        var data = new List<string>();
        if (result != null)
        {
            try
            {
                // Reads the first line before the loop and adds the previous line on each pass
                // where more text remains, so a line is stored only when Peek shows characters
                // after it.
                using var reader = new StringReader(result);
                string? afd = reader.ReadLine();
                while (reader.Peek() >= 0)
                {
                    data.Add(afd);
                    afd = reader.ReadLine();
                }

                reader.Close();
            }
            catch (Exception e)
            {
                _logger.LogError("[] Erro ao iterar sobre dados retornados do equipamento " + e.Message);
                _logger.LogError(e.StackTrace);
            }
        }

        return data;
    }

    /// <summary>
    /// Registers a unique stamp under this device's identifier with a 35000 expiration, then polls
    /// CanRun at the queue's interval until this stamp may proceed. This serializes requests per
    /// device across all instances sharing the queue. The finally block releases the slot even when
    /// the request throws, so later requests are not stuck waiting.
    /// </summary>
    private async Task<string> ExecuteRequestQueued(string endpoint, string payload, bool faster = false)
    {
        var stamp = Guid.NewGuid();
        var identifier = GetConnectionIdentifier();
        _queue.Queue(identifier: identifier, guid: stamp, expiration: 35000);
                
        while (!_queue.CanRun(identifier: identifier, guid: stamp))
        {
            // The delay uses the queue's stopping token, so shutdown cancels the wait; the loop
            // then depends on SafeDelay and CanRun to stop polling.
            await Task.Delay(millisecondsDelay: _queue.Interval, cancellationToken: _queue.StoppingToken)
                .SafeDelay();
        }

        try
        {
            return await ExecuteRequest(endpoint: endpoint, payload: payload, faster: faster);
        }
        finally
        {
            _queue.Dispose(identifier: identifier, guid: stamp);
        }
    }
    
    /// <summary>
    /// Posts the payload as UTF-8 JSON, choosing the fast or normal client. It returns the body
    /// only for status 200 exactly, so other 2xx codes such as 204 also end in
    /// MachineRuntimeException carrying the body. Every exception is logged with the endpoint and
    /// device identifier and then rethrown unchanged.
    /// </summary>
    private async Task<string> ExecuteRequest(string endpoint, string payload, bool faster = false)
    {
        try
        {
            // Login bodies hold the password, so the logged copy is masked for that endpoint only;
            // the error log below uses the same masked value.
            var loggedPayload = endpoint.Contains("/login.fcgi") ? "***" : payload;

            _logger.AppDebug("[IDClass Comm] Requisitando " + endpoint + " no equipamento [" + GetConnectionIdentifier() + "]");
            // GET-like calls pass an empty payload, so nothing is logged for them, but they are
            // still sent as POST with an empty JSON body.
            if (payload != string.Empty)
            {
                _logger.AppDebug("[IDClass Comm] Payload: " + loggedPayload);
            }

            var httpContent = new StringContent(content: payload, encoding: Encoding.UTF8, mediaType: "application/json");
            HttpResponseMessage response;
            if (faster)
            {
                response = await _fastHttpClient.PostAsync(requestUri: endpoint, content: httpContent);
            }
            else
            {
                response = await _httpClient.PostAsync(requestUri: endpoint, content: httpContent);
            }

            var responseContent = response.Content.ReadAsStringAsync().Result;
            
            if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
            {
                _logger.AppDebug("[IDClass Comm] Requisição " + endpoint + " concluída [" + GetConnectionIdentifier() + "]");
                return responseContent;
            }

            _logger.LogError("[IDClass Comm] Falha na requisição com o equipamento [" + GetConnectionIdentifier() + "]: " + endpoint + " - " + responseContent + " - " + loggedPayload);
            
            throw new MachineRuntimeException(error: responseContent);
        }
        catch(System.InvalidOperationException e) {
            _logger.LogError("[IDClass Comm] Falha ao executar a requisição " + endpoint + " [" + GetConnectionIdentifier() + "]: " + e.Message);
            throw;
        }
        catch(HttpRequestException e) {
            _logger.LogError("[IDClass Comm] Falha ao executar a requisição " + endpoint + " [" + GetConnectionIdentifier() + "]: " + e.Message);
            throw;
        }
        catch(TaskCanceledException e) {
            _logger.LogError("[IDClass Comm] Falha ao executar a requisição " + endpoint + " [" + GetConnectionIdentifier() + "]: " + e.Message);
            throw;
        }
        catch (Exception e) {
            _logger.LogError("[IDClass Comm] Falha ao executar a requisição " + endpoint + " [" + GetConnectionIdentifier() + "]: " + e.Message);
            throw;
        }
    }

    private string GetMachineAddress()
    {
        return "https://" + _host + ":" + _port;
    }

    /// <summary>
    /// Reads the token cached by any instance for the same identifier, or null if none is stored.
    /// </summary>
    private string? GetLastValidSession()
    {
        return IdClassSession.LastValidSession.GetValueSafely(key: GetConnectionIdentifier());
    }

    private string GetConnectionIdentifier()
    {
        return _host + _port;
    }
}

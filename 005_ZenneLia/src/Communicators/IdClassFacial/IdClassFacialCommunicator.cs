/*
 * Every device call except login and the session check first obtains a session through
 * GetSessionAsync. That method reuses the host+port's cached session if a quick validity check
 * passes, and logs in otherwise. The cache is the static IdClassFacialSession.LastValidSession, so
 * instances on the same host and port share it. Each POST then waits its turn in the shared queue
 * under the same key and releases it in finally. Answers other than 200 become a
 * MachineRuntimeException carrying the body.
 */
using System.Net;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Communicators.IdClassFacial.Request;
using ZenneLia.Communicators.IdClassFacial.Response;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Exceptions;

namespace ZenneLia.Communicators.IdClassFacial;

/// <summary>
/// The IdClass protocol (POST of JSON to https://host:port/name.fcgi?session=...) for the facial
/// clocks: faces and images instead of templates, plus the two image calls by cpf.
/// </summary>
public class IdClassFacialCommunicator : IIdClassFacialCommunicator {
	/// <summary>
	/// Used only to tag this instance in logs and through UniqueId; it is not part of the queue or
	/// session keys.
	/// </summary>
	private readonly Guid _uniqueId;
	private string _host = "";
	private string _port = "";
	private string _user = "";
	private string _password = "";
	private readonly ILogger<IdClassFacialCommunicator> _logger;
	private readonly IIdClassFacialQueue _queue;
	private readonly HttpClient _httpClient;
	private readonly HttpClient _fastHttpClient;

	public IdClassFacialCommunicator(ILogger<IdClassFacialCommunicator> logger, IIdClassFacialQueue queue) {
		_uniqueId = Guid.NewGuid();
		_logger = logger;
		_queue = queue;

		// The clocks answer with self-signed certificates, so any certificate is accepted.
		var handler = new HttpClientHandler() {
			ClientCertificateOptions = ClientCertificateOption.Manual,
			ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) => true
		};

		// Both clients share one handler, and with it the certificate rule and the connection
		// pool; only their timeouts differ.
		_httpClient = new HttpClient(handler) {
			Timeout = TimeSpan.FromMilliseconds(Configuration.Worker.MachineApiTimeout),
		};

		// This client's timeout is a third of MachineApiTimeout by integer division; for example,
		// 10000 ms gives 3333 ms, so a quick check fails sooner than a normal request.
		_fastHttpClient = new HttpClient(handler) {
			Timeout = TimeSpan.FromMilliseconds(Configuration.Worker.MachineApiTimeout / 3),
		};
	}

	public Guid UniqueId => _uniqueId;

	public void Setup(IdClassFacialCommunicatorSettings settings) {
		_host = settings.Host;
		_port = settings.Port;
		_user = settings.User;
		_password = settings.Password;

		_logger.AppDebug("[IDClassFacial Comm] Configurado instância " + _uniqueId + " [" + GetConnectionIdentifier() + "]");
	}

	public async Task<string> GetSessionAsync() {
		var lastValidSession = GetLastValidSession();

		try {
			// The check uses the fast client. A session reported invalid falls through to a fresh
			// login, which overwrites the cache entry.
			if (lastValidSession != null && await CheckSessionIsValidAsync(lastValidSession, true)) {
				return lastValidSession;
			}

			return await GetFreshSessionAsync();
		} catch (Exception e) {
			// Remove a sessão inválida da memória
			if (GetLastValidSession() is {} newestSession && newestSession.Equals(lastValidSession)) {
				// The session is evicted only if the cache still holds the one that failed, so a
				// newer session stored meanwhile for the same key survives.
				IdClassFacialSession.LastValidSession.TryRemove(GetConnectionIdentifier(), out _);
			}

			// The retry login below is not wrapped, so if it fails too, its exception reaches the
			// caller of the session request.
			_logger.LogError("[IDClassFacial Comm] Erro ao validar sessão no equipamento [" + GetConnectionIdentifier() + "] (Segunda tentativa enfileirada...): {message}", e.Message);

			// The login queues itself, so the second attempt takes no slot of its own here.
			return await GetFreshSessionAsync();
		}
	}

	/// <summary>
	/// fastResponse defaults to false, and GetSessionAsync passes nothing, so its logins use the
	/// normal-timeout client.
	/// </summary>
	public async Task<string> GetFreshSessionAsync(bool fastResponse = false) {
		try {
			var payload = new LoginRequest() { login = _user, password = _password };

			var result = await ExecuteRequestQueued(GetMachineAddress() + "/login.fcgi", JsonSerializer.Serialize(payload), fastResponse);

			// A body of literal JSON null reaches the throw below, and malformed JSON throws from
			// Deserialize; both are logged and rethrown.
			var response = JsonSerializer.Deserialize<LoginResponse>(result);
			if (response != null) {
				// The session is stored in the static cache under host+port, so later instances
				// for the same device start from it.
				IdClassFacialSession.LastValidSession.AddOrUpdate(GetConnectionIdentifier(), response.session);
				return response.session;
			}

			throw new Exception("Não foi possível validar usuário e senha");
		} catch (Exception e) {
			_logger.LogError("[IDClassFacial Comm] Erro ao logar no equipamento [" + GetConnectionIdentifier() + "]: {message}", e.Message);
			throw;
		}
	}

	public async Task<bool> CheckSessionIsValidAsync(string session, bool fastResponse = false) {
		// The session goes in the query string and the body is empty; fastResponse selects the
		// shorter-timeout client.
		var result = await ExecuteRequestQueued(GetMachineAddress() + "/session_is_valid.fcgi?session=" + session, "", fastResponse);
		var response = JsonSerializer.Deserialize<ValidateSessionResponse>(result);

		// Only an explicit session_is_valid of true counts; a null answer or a false field means
		// the session is invalid.
		return response is {session_is_valid: true};
	}

	public void ResetQueue() {
		_queue.Reset(GetConnectionIdentifier());
	}

	public async Task<MachineInformationResponse> GetMachineInformationAsync() {
		return JsonSerializer.Deserialize<MachineInformationResponse>(await ExecuteSessionRequest("get_system_information", ""));
	}

	public async Task<MachineHardwareInformationResponse> GetMachineHardwareInformationAsync() {
		return JsonSerializer.Deserialize<MachineHardwareInformationResponse>(await ExecuteSessionRequest("get_about", ""));
	}

	public async Task<MachineDatetimeResponse> GetMachineDatetimeAsync() {
		return JsonSerializer.Deserialize<MachineDatetimeResponse>(await ExecuteSessionRequest("get_system_date_time", ""));
	}

	public async Task<MachineDatetimeResponse> UpdateMachineDatetimeAsync() {
		// The local time is taken once, before the session lookup and the queue wait. The same
		// object that was sent is what gets returned.
		var now = DateTime.Now;
		var payload = new MachineDatetimeResponse() {
			day = now.Day,
			month = now.Month,
			year = now.Year,
			hour = now.Hour,
			minute = now.Minute,
			second = now.Second,
		};

		_logger.LogWarning("[IDClassFacial Comm] Atualizando data e hora do equipamento [" + GetConnectionIdentifier() + "]: {date} {time}", now.ToLongDateString(), now.ToLongTimeString());

		await ExecuteSessionRequest("set_system_date_time", JsonSerializer.Serialize(payload));

		return payload;
	}

	public async Task<MachineDstResponse> GetMachineDstAsync() {
		return JsonSerializer.Deserialize<MachineDstResponse>(await ExecuteSessionRequest("get_system_daylight_saving_time", ""));
	}

	public async Task<MachineDstResponse> UpdateMachineDstAsync(UpdateMachineDstRequest payload) {
		var parsedPayload = JsonSerializer.Serialize(payload);
		await ExecuteSessionRequest("set_system_daylight_saving_time", parsedPayload);

		// The device's answer is discarded. The result is the request's own JSON read back as
		// MachineDstResponse, so only properties with matching JSON names carry over.
		return JsonSerializer.Deserialize<MachineDstResponse>(parsedPayload);
	}

	public async Task<EmployerResponse> UpdateEmployerAsync(UpdateEmployerRequest payload) {
		var parsedPayload = JsonSerializer.Serialize(payload);
		await ExecuteSessionRequest("edit_company", parsedPayload);

		// Likewise, this returns the request re-read as EmployerResponse rather than the device's
		// reply.
		return JsonSerializer.Deserialize<EmployerResponse>(parsedPayload);
	}

	public async Task<EmployeeResponse> GetEmployeesAsync(bool retrieveFace) {
		// Paging starts at offset 0 with pages of 100 users.
		return await GetAllEmployees(100, 0, retrieveFace);
	}

	private async Task<EmployeeResponse> GetAllEmployees(int limit, int offset, bool retrieveFace) {
		var payload = JsonSerializer.Serialize(new {
			limit = limit,
			offset = offset,
			retrieve_faces = retrieveFace
		});

		var data = JsonSerializer.Deserialize<EmployeeResponse>(await ExecuteSessionRequest("load_users", payload));
		// count is the device's total, so the next page is requested while it is beyond this one.
		if (data.count > limit && data.count > offset) {
			// With a total of 250, pages are requested at offsets 0, 100, 200 and 300. The last
			// request still happens because 250 > 200, and it stops at 300 because 250 > 300
			// fails; unwinding gathers all 250 users.
			var innerData = await GetAllEmployees(limit, offset + limit, retrieveFace);

			data.users = data.users.Concat(innerData.users).ToList();
			// count is overwritten with the number of users actually collected, so the top-level
			// result reports the gathered total.
			data.count = data.users.Count;
		}

		return data;
	}

	public async Task<EmployeeResponse> GetEmployeesByIdentifierAsync(List<long> pis, bool retrieveFace) {
		var data = new EmployeeResponse() { count = 0, users = new List<EmployeeUser>() };

		// Chunk splits the ids into batches of at most 100; for example, 230 ids make three
		// load_users calls of 100, 100 and 30. An empty list makes no call and returns zero users.
		foreach (var identifiers in pis.Chunk(100)) {
			var payload = JsonSerializer.Serialize(new {
				retrieve_faces = retrieveFace,
				where = new { users = new { id = identifiers } }
			});

			var innerData = JsonSerializer.Deserialize<EmployeeResponse>(await ExecuteSessionRequest("load_users", payload));

			data.users = data.users.Concat(innerData.users).ToList();
			data.count = data.users.Count;
		}

		return data;
	}

	public async Task AddMachineEmployeeAsync(AddEmployeeRequest payload) {
		await ExecuteSessionRequest("add_users", JsonSerializer.Serialize(payload));
	}

	public async Task UpdateMachineEmployeeAsync(UpdateEmployeeRequest payload) {
		// Properties left null are omitted from the JSON sent to update_users.
		var parsedPayload = JsonSerializer.Serialize(payload, new JsonSerializerOptions {
			DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
		});

		await ExecuteSessionRequest("update_users", parsedPayload);
	}

	public async Task RemoveMachineEmployeeAsync(RemoveEmployeeRequest payload) {
		await ExecuteSessionRequest("remove_users", JsonSerializer.Serialize(payload));
	}

	public async Task<string> GetMachineEmployeeImageAsync(long cpf) {
		var result = await ExecuteSessionRequest("get_user_image", JsonSerializer.Serialize(new { cpf = cpf }));

		// Returns null when the body is JSON null; otherwise it returns the image string as the
		// device sent it.
		return JsonSerializer.Deserialize<EmployeeUser>(result)?.image;
	}

	public async Task RemoveMachineEmployeeImageAsync(long cpf) {
		await ExecuteSessionRequest("remove_user_image", JsonSerializer.Serialize(new { cpf = cpf }));
	}

	public async Task<GetAfdResponse> GetAfdAsync(int initialNsr) {
		var payload = new GetAfdRequest() { initial_nsr = initialNsr };

		// Blank lines are dropped before the last NSR is read from the remaining lines.
		var dataList = (await GetAfdFromRep(payload, 3)).Where(x => !string.IsNullOrEmpty(x)).ToList();

		var lastNsr = 0;
		// The NSR is taken from the first nine characters of the last line, and only when that
		// line is longer than ten characters; for example, a line starting "000000123" gives 123.
		// A non-numeric prefix makes int.Parse throw.
		if (dataList.Count > 0 && dataList.Last().Length > 10) {
			lastNsr = int.Parse(dataList.Last().JSubstring(0, 9));
		}

		// With no usable line, the NSR falls back to one before the requested start: initialNsr 50
		// gives 49, while 0 stays 0.
		if (lastNsr == 0) {
			lastNsr = initialNsr == 0 ? 0 : initialNsr - 1;
		}

		return new GetAfdResponse() { lastNsr = lastNsr, items = dataList };
	}

	private async Task<List<string>> GetAfdFromRep(GetAfdRequest payload, int attempts) {
		string result;
		// The filter retries only a MachineRuntimeException whose message contains both "Invalid
		// session" and "401", and only while attempts remain. Each retry waits 500 ms and fetches
		// a session again, so starting from 3 gives at most four get_afd calls.
		try {
			result = await ExecuteSessionRequest("get_afd", JsonSerializer.Serialize(payload));
		} catch (MachineRuntimeException e) when (e.Message.Contains("Invalid session") && e.Message.Contains("401") && attempts > 0) {
			_logger.LogWarning("[IDClassFacial Comm] Uma nova tentativa de recuperação será feita (Tentativas faltantes {attempts})...", attempts);

			await Task.Delay(500).SafeDelay();
			return await GetAfdFromRep(payload, attempts - 1);
		}

		// The last line of the answer is the AFD trailer, which is left out.
		var data = new List<string>();
		using var reader = new StringReader(result);
		// A line is added only once more characters are known to follow it, so the final line is
		// not kept; for example, "A\nB\nT" yields A and B, and an empty body yields nothing.
		string? afd = reader.ReadLine();
		while (reader.Peek() >= 0) {
			data.Add(afd);
			afd = reader.ReadLine();
		}

		return data;
	}

	/// <summary>
	/// Takes a session first, then requests name.fcgi with it.
	/// </summary>
	private async Task<string> ExecuteSessionRequest(string name, string payload) {
		// Each call spends two separate queue turns: one for the validity check or login, and one
		// for the request itself.
		var session = await GetSessionAsync();
		return await ExecuteRequestQueued(GetMachineAddress() + "/" + name + ".fcgi?session=" + session, payload);
	}

	private async Task<string> ExecuteRequestQueued(string endpoint, string payload, bool faster = false) {
		var stamp = Guid.NewGuid();
		var identifier = GetConnectionIdentifier();
		// 35000 ms is passed to the queue as this item's expiration, together with the host+port
		// key and the stamp.
		_queue.Queue(identifier: identifier, guid: stamp, expiration: 35000);

		while (!_queue.CanRun(identifier: identifier, guid: stamp)) {
			await Task.Delay(_queue.Interval, _queue.StoppingToken).SafeDelay();
		}

		try {
			return await ExecuteRequest(endpoint, payload, faster);
		} finally {
			// Releasing the slot in finally means a POST that throws or times out does not hold up
			// the next caller for this host and port.
			_queue.Dispose(identifier: identifier, guid: stamp);
		}
	}

	private async Task<string> ExecuteRequest(string endpoint, string payload, bool faster = false) {
		// Login bodies carry the password, so any endpoint containing /login.fcgi is logged with
		// *** in place of its payload.
		var loggedPayload = endpoint.Contains("/login.fcgi") ? "***" : payload;

		try {
			_logger.AppDebug("[IDClassFacial Comm] Requisitando " + endpoint + " no equipamento [" + GetConnectionIdentifier() + "]");
			// Empty payloads, such as the session check's, are not logged but are still posted as
			// an empty body typed as JSON.
			if (payload != string.Empty) {
				_logger.AppDebug("[IDClassFacial Comm] Payload: " + loggedPayload);
			}

			var httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
			// The fast client is used only when faster is set, as GetSessionAsync does for its
			// validity check.
			var response = await (faster ? _fastHttpClient : _httpClient).PostAsync(endpoint, httpContent);
			var responseContent = await response.Content.ReadAsStringAsync();

			// Only HTTP 200 counts as success.
			if (response.StatusCode == HttpStatusCode.OK) {
				_logger.AppDebug("[IDClassFacial Comm] Requisição " + endpoint + " concluída [" + GetConnectionIdentifier() + "]");
				return responseContent;
			}

			_logger.LogError("[IDClassFacial Comm] Falha na requisição com o equipamento [" + GetConnectionIdentifier() + "]: " + endpoint + " - " + responseContent + " - " + loggedPayload);

			throw new MachineRuntimeException(responseContent);
		} catch (Exception e) when (e is not MachineRuntimeException) {
			// Transport failures and timeouts are logged here and rethrown as they are. The filter
			// keeps the MachineRuntimeException thrown just above from being logged a second time.
			_logger.LogError("[IDClassFacial Comm] Falha ao executar a requisição " + endpoint + " [" + GetConnectionIdentifier() + "]: {message}", e.Message);
			throw;
		}
	}

	private string GetMachineAddress() {
		return "https://" + _host + ":" + _port;
	}

	private string? GetLastValidSession() {
		// The lookup uses the same host+port key that a successful login stores its session under.
		return IdClassFacialSession.LastValidSession.GetValueSafely(GetConnectionIdentifier());
	}

	private string GetConnectionIdentifier() {
		return _host + _port;
	}
}

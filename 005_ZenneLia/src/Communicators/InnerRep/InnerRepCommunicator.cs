/*
 * Drives one Inner Rep clock, addressed by host and port and logged in with the CPF and password
 * from Setup, through the InnerRepPlusSDK object. Each public ...Queued method runs inside
 * RunQueued, which waits for this connection's turn in the injected queue and releases it in a
 * finally block. There, GetSessionAsync reuses the session cached in
 * InnerRepSession.LastValidSession for host:port, or opens and checks a new one. Most operations
 * are a request call followed by Ler... reads, with each result passed to Check along with its
 * failure message; list operations fill an SDK-side list first and then send it.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Sdk_Inner_Rep;
using ZenneLia.Communicators.InnerRep.Interfaces;
using ZenneLia.Communicators.InnerRep.Request;
using ZenneLia.Communicators.InnerRep.Response;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.ExtensionMethods;
using static ZenneLia.Communicators.InnerRep.InnerRepSdkHelper;

namespace ZenneLia.Communicators.InnerRep
{
    /// <summary>
    /// Talks to an Inner Rep clock (employees keyed by PIS) through the InnerRepPlusSDK session, one
    /// call at a time per clock through the queue.
    /// </summary>
    public class InnerRepCommunicator : IInnerRepCommunicator
    {
        /// <summary>
        /// Date and time form of the SDK's clock and daylight-saving members.
        /// </summary>

        private readonly Guid _uniqueId;
        private readonly ILogger<InnerRepCommunicator> _logger;
        private readonly IInnerRepQueue _queue;
        /// <summary>
        /// Empty until Setup runs; with an empty port, int.Parse in GetFreshSessionAsync throws
        /// FormatException before the SDK is touched, and nothing here catches it.
        /// </summary>
        private string _host = "";
        private string _port = "";
        private string _cpf = "";
        private string _password = "";

        public InnerRepCommunicator(ILogger<InnerRepCommunicator> logger, IInnerRepQueue queue)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _queue = queue;
        }

        /// <summary>
        /// Must run before any queued call, because the queue key, the cache key and the connection
        /// all come from these four values.
        /// </summary>
        public void Setup(InnerRepCommunicatorSettings settings)
        {
            _host = settings.Host;
            _port = settings.Port;
            _cpf = settings.Cpf;
            _password = settings.Password;

            _logger.AppDebug("[InnerRepCommunicator] Configurado instância " + _uniqueId + " [" + GetConnectionIdentifier() + "]");
        }

        /// <summary>
        /// Reuses the clock's cached session while the clock still answers through it; otherwise opens
        /// a fresh one.
        /// </summary>
        public async Task<InnerRepPlusSDK> GetSessionAsync()
        {
            var lastValidSession = InnerRepSession.LastValidSession.GetValueSafely(GetConnectionIdentifier());
            // Checking the cached session costs one clock read on every call; a non-zero answer
            // drops it for a fresh session, which then replaces the cache entry.
            if (lastValidSession != null && lastValidSession.SolicitarRelogio() == 0)
            {
                return lastValidSession;
            }

            return await GetFreshSessionAsync();
        }

        /// <summary>
        /// Makes the same lookup but waits for this clock's turn in the queue first.
        /// </summary>
        public Task<InnerRepPlusSDK> GetSessionQueued() => RunQueued(GetSessionAsync);

        /// <summary>
        /// Port and parameters are only set on the SDK object. A result of 3 from the port setter
        /// or 6 from the parameter setter is raised at once, and any other result goes on to the
        /// clock read.
        /// </summary>
        public async Task<InnerRepPlusSDK> GetFreshSessionAsync(bool? retry = null)
        {
            var session = new InnerRepPlusSDK();
            if (session.DefinirPortaComunicacao(int.Parse(_port)) == 3)
            {
                throw new Exception("Não foi possível definir a porta de comunicação " + _port);
            }

            if (session.DefinirParametrosComunicacao(_cpf, _host, _password) == 6)
            {
                throw new Exception($"CPF informado ({_cpf}) é inválido");
            }

            // The SDK only keeps the parameters; reading the clock proves the clock answers.
            var result = session.SolicitarRelogio();
            // On failure the error is logged and thrown with the text from CommunicationError, and
            // the new session is not cached, so the next call starts from scratch.
            if (result != 0)
            {
                _logger.LogError("[InnerRepCommunicator] Erro ao conectar no equipamento [" + GetConnectionIdentifier() + "]: {result}", CommunicationError(result));
                throw new Exception("Não foi possível conectar ao equipamento [" + GetConnectionIdentifier() + "]. Resultado: " + CommunicationError(result));
            }

            // Stored only after the clock has answered, replacing any older session for host:port.
            InnerRepSession.LastValidSession.AddOrUpdate(GetConnectionIdentifier(), session);
            return session;
        }

        public Task<int> GetMachineLastNsrQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            try
            {
                // Requesting NSR 1 opens a read session, which carries the last NSR.
                Check(session.SolicitarRegistroNsr(1), "Falha ao recuperar último NSR no equipamento");
                // LerResultadoColeta is called only after WaitCollectStatus completes; the status
                // it returns is not used here.
                await WaitCollectStatus(session);
                Check(session.LerResultadoColeta(), "Falha ao recuperar último NSR no equipamento");
                // The last NSR arrives as a string; int.Parse throws FormatException when it is
                // not a number.
                return int.Parse(session.LerNumUltimoNsr());
            }
            finally
            {
                // Runs even when Check or int.Parse throws, so the read session opened by
                // SolicitarRegistroNsr is always ended.
                session.FinalizarLeitura();
            }
        });

        public Task<MachinePaperStatusResponse> GetMachinePaperStatusQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.SolicitarStatusRep(), "Falha ao ler o status do equipamento");
            // PaperStatus maps the code; for example, 2 gives IsOk false and "Sem papel".
            return PaperStatus(session.LerStatusPapel());
        });

        public Task<MachineUserTotalResponse> GetMachineUserTotalQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.SolicitarStatusRep(), "Falha ao ler o status do equipamento");
            // Only the employee total and the fingerprint count are filled from the status
            // request.
            return new MachineUserTotalResponse
            {
                total = session.LerQuantidadeEmpregados(),
                digital = session.LerQuantidadeDigitais(),
            };
        });

        public Task<MachineHardwareInformationResponse> GetMachineHardwareInformationQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.SolicitarInformacoesRep(), "Falha ao ler as informações do equipamento");
            // As elsewhere in this class, the reader model is read after SolicitarInformacoesRep
            // and the paper status after SolicitarStatusRep, so both requests come before the
            // reads.
            Check(session.SolicitarStatusRep(), "Falha ao ler o status do equipamento");
            return new MachineHardwareInformationResponse
            {
                SerialNumber = session.LerNumeroSerie(),
                FrameworkVersion = session.LerVersaoFirmware(),
                BiometricReaderModel = session.LerModeloBiometrico(),
                RepStatus = PaperStatus(session.LerStatusPapel()).StatusMessage,
            };
        });

        public Task<MachineDatetimeResponse> GetMachineDatetimeQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.SolicitarRelogio(), "Falha ao ler data e hora do equipamento");
            // ParseSdkDate returns a nullable date; when it yields null, .Value throws
            // InvalidOperationException.
            return new MachineDatetimeResponse { DateTime = ParseSdkDate(session.LerRelogio())!.Value };
        });

        /// <summary>
        /// Sets the clock to this computer's present time and returns the time sent.
        /// </summary>
        public Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            var now = DateTime.Now;
            _logger.LogWarning("[InnerRepCommunicator] Atualizando data e hora do equipamento [" + GetConnectionIdentifier() + "]: {date} {time}", now.ToLongDateString(), now.ToLongTimeString());
            // SdkDateFormat with the invariant culture keeps the sent text independent of this
            // computer's regional settings; DateTime.Now is local time.
            Check(session.EnviarRelogio(now.ToString(SdkDateFormat, CultureInfo.InvariantCulture)), "Falha ao atualizar data e hora do equipamento");
            return new MachineDatetimeResponse { DateTime = now };
        });

        /// <summary>
        /// Shares GetMachineDst with the update, which uses it to read the period back after
        /// writing.
        /// </summary>
        public Task<MachineDstResponse> GetMachineDstQueued() => RunQueued(async () => GetMachineDst(await GetSessionAsync()));

        /// <summary>
        /// Start and end come as the server's split date and time (day, month, year, hour, minute,
        /// second); year 0 or no value clears that end. Answers the period the clock holds afterwards.
        /// </summary>
        public Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.EnviarHorarioVerao(ToSdkDate(payload.StartDateTime), ToSdkDate(payload.EndDateTime)), "Falha ao atualizar horário de verão do equipamento");
            return GetMachineDst(session);
        });

        public Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // DefinirLocal and DefinirEmpregador only stage values in the SDK, as their messages
            // say, and EnviarEmpregador sends them to the clock. A null address is sent as an
            // empty string.
            Check(session.DefinirLocal(payload.Address ?? ""), "Falha ao configurar local na DLL", true);
            // Document type 1 is a CNPJ (14 digits), 2 a CPF (11 digits); the number lost its leading zeros.
            var document = payload.NationalIdentity.ToString(payload.DocumentationType == 1 ? "D14" : "D11");
            // Example: NationalIdentity 1234567 with DocumentationType 2 gives "00001234567". A
            // null name or CEI is sent as an empty string.
            Check(session.DefinirEmpregador(payload.Name ?? "", document, payload.Cei?.ToString() ?? "", payload.DocumentationType), "Falha ao configurar empregador na DLL", true);
            Check(session.EnviarEmpregador(), "Falha ao salvar empregador no equipamento");

            // Echoes the payload; nothing is read back from the clock.
            return new EmployerResponse
            {
                Name = payload.Name,
                Address = payload.Address,
                DocumentationType = payload.DocumentationType,
                NationalIdentity = payload.NationalIdentity,
                Cei = payload.Cei,
            };
        });

        public Task<EmployeeResponse> GetEmployeesQueued(bool retrieveTemplates) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            Check(session.SolicitarListaEmpregados(), "Falha ao ler os funcionários do equipamento");

            // Templates go back with the reader model's prefix, as the server sends them.
            var prefix = "";
            if (retrieveTemplates)
            {
                Check(session.SolicitarInformacoesRep(), "Não foi possível ler o modelo biométrico");
                prefix = TemplatePrefix(session.LerModeloBiometrico());
            }

            var response = new EmployeeResponse();
            // The count is read from the SDK on every pass. Each line needs at least six fields,
            // or the indexing below throws IndexOutOfRangeException.
            for (var i = 0; i < session.LerQtdeListaEmpregados(); i++)
            {
                // nome;pis;barras;rfid;code;senha[;template...]
                var fields = session.LerEmpregadoLista(i).Split(';');
                // Example: with retrieveTemplates true and seven fields, Template1 is the prefix
                // plus field 6 and Template2 stays null.
                response.Employees.Add(new EmployeeUser
                {
                    Name = fields[0],
                    Pis = fields[1],
                    Bars = fields[2],
                    Rfid = fields[3],
                    Code = fields[4],
                    Password = fields[5],
                    Template1 = retrieveTemplates && fields.Length > 6 ? prefix + fields[6] : null,
                    Template2 = retrieveTemplates && fields.Length > 7 ? prefix + fields[7] : null,
                });
            }

            // Count is taken from the list built above, so it always matches Employees.
            response.Count = response.Employees.Count;
            return response;
        });

        /// <summary>
        /// Sends the employees, then the templates of those that have any for the clock's reader
        /// model (prefixed "LC_", "LM_" or "Nitgen_"; templates of other readers are skipped).
        /// </summary>
        public Task SyncMachineEmployeeQueued(SyncEmployeeRequest payload) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();

            // The employee list is started afresh, filled with every employee, then sent as one
            // batch.
            session.InicializarListaEmpregados();
            foreach (var employee in payload.Employees)
            {
                Check(session.IncluirEmpregadosLista(employee.Name, employee.Pis, employee.Bars, employee.Rfid, employee.Code, employee.Name, employee.Password, false),
                    "Falha ao incluir funcionário " + employee.Pis + " na DLL", true);
            }

            // After the batch is sent, each result index is checked; a throw there ends the method
            // before any biometrics are staged.
            Check(session.EnviarListaIndividualEmpregados(), "Falha ao incluir funcionários no equipamento");
            for (var i = 0; i < session.LerQuantidade(); i++)
            {
                // 0 included, 1 updated, 3 no change: anything else stops at that employee.
                if (session.LerResultado(i) == 0 && session.LerStatus() is not (0 or 1 or 3))
                {
                    throw new Exception("Erro na inclusão de funcionário. PIS: " + session.LerPis() + " - Status: " + session.LerStatus());
                }
            }

            Check(session.SolicitarInformacoesRep(), "Não foi possível ler o modelo biométrico");
            // The model is upper-cased before TemplatePrefix and the switch, so a model reported
            // as "lm" still matches "LM".
            var model = session.LerModeloBiometrico().ToUpper();
            var prefix = TemplatePrefix(model);

            session.InicializarListaBio();
            foreach (var employee in payload.Employees)
            {
                // Only templates with this reader's prefix are kept, with the prefix removed, and
                // a null list counts as empty. Example: with prefix "LM_", ["LM_a", "LC_b",
                // "LM_c"] becomes ["a", "c"].
                var templates = (employee.Templates ?? new List<string>()).Where(x => x.StartsWith(prefix)).Select(x => x.Substring(prefix.Length)).ToList();
                if (templates.Count == 0)
                {
                    continue;
                }

                // One template picks the model's single-finger call; two or more pick the
                // two-finger call, which uses only the first two. Models other than LC and LM use
                // the generic calls.
                var result = (model, templates.Count) switch
                {
                    ("LC", 1) => session.IncluirEmpregadoListaBioLC(employee.Pis, templates[0]),
                    ("LC", _) => session.IncluirEmpregadoListaBioLCDuasDigitais(employee.Pis, templates[0], templates[1]),
                    ("LM", 1) => session.IncluirEmpregadoListaBioLM(employee.Pis, templates[0]),
                    ("LM", _) => session.IncluirEmpregadoListaBioLMDuasDigitais(employee.Pis, templates[0], templates[1]),
                    (_, 1) => session.IncluirEmpregadoListaBio(employee.Pis, templates[0]),
                    _ => session.IncluirEmpregadoListaBioDuasDigitais(employee.Pis, templates[0], templates[1]),
                };
                Check(result, "Não foi possível incluir a biometria do funcionário " + employee.Pis + " na DLL", true);
            }

            // The biometric list goes through SendWhileBusy only when at least one employee added
            // templates.
            if (session.LerQtdeListaBio() > 0)
            {
                Check(await SendWhileBusy(session.EnviarListaBioEmpregados), "Falha ao enviar as biometrias ao equipamento");
            }

            // RunQueued needs a result type, so true is returned, and callers see a plain Task.
            return true;
        });

        public Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // A null list removes nothing; each PIS is sent as decimal text, one SDK call per
            // employee.
            foreach (var pis in payload.Employees ?? new List<long>())
            {
                Check(session.ExcluirEmpregado(pis.ToString()), "Falha ao remover o funcionário " + pis + " do equipamento");
            }

            return true;
        });

        public Task RemoveMachineEmployeeBiometricsQueued(RemoveEmployeeBiometricsRequest payload) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // All PIS go into one exclusion list, which is sent even when none were added.
            session.InicializarListaBio();
            foreach (var pis in payload.Employees ?? new List<long>())
            {
                Check(session.IncluirPisEmpregadoListaBio(pis.ToString()), "Não foi possível incluir a biometria para exclusão na DLL", true);
            }

            Check(await SendWhileBusy(session.EnviarListaBioExclusao), "Falha ao remover as biometrias do equipamento");
            return true;
        });

        /// <summary>
        /// Reads the AFD lines from initialNsr to the clock's last one; LastNsr is the NSR of the last
        /// line read (initialNsr - 1 when there is none).
        /// </summary>
        public Task<GetAfdResponse> GetAfdQueued(int initialNsr) => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            var items = new List<string>();
            try
            {
                // The loop has no bound and ends only on status 3 or 4 or when a step throws.
                // Status 2 or 3 with a non-empty line adds that line; any other status moves on to
                // the next NSR without adding anything.
                for (var nsr = initialNsr; ; nsr++)
                {
                    Check(session.SolicitarRegistroNsr(nsr), "Não foi possível solicitar o registro " + nsr);
                    var status = await WaitCollectStatus(session);
                    if (status is 2 or 3 && session.LerRegistroLinha() is { Length: > 0 } line)
                    {
                        items.Add(line);
                    }

                    if (status is 3 or 4)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Ends the read session even when a request or the wait throws.
                session.FinalizarLeitura();
            }

            return new GetAfdResponse
            {
                Items = items,
                LastNsr = items.Count > 0 ? int.Parse(items.Last().Substring(0, 9)) : initialNsr - 1,
            };
        });

        public void ResetQueue()
        {
            // Hands the host:port key to the queue's Reset.
            _queue.Reset(GetConnectionIdentifier());
        }

        /// <summary>
        /// Either end may come back null from ParseSdkDate and stays null in the response.
        /// </summary>
        private MachineDstResponse GetMachineDst(InnerRepPlusSDK session)
        {
            Check(session.SolicitarHorarioVerao(), "Falha ao ler horário de verão do equipamento");
            return new MachineDstResponse
            {
                StartDateTime = ParseSdkDate(session.LerInicioHorarioVerao()),
                EndDateTime = ParseSdkDate(session.LerFimHorarioVerao()),
            };
        }

        /// <summary>
        /// Waits its turn in the clock's queue, runs the call and leaves the queue.
        /// </summary>
        private async Task<T> RunQueued<T>(Func<Task<T>> call)
        {
            // A new Guid for each call marks its place in this clock's queue.
            var stamp = Guid.NewGuid();
            var identifier = GetConnectionIdentifier();
            _queue.Queue(identifier, stamp);

            // Polls every Interval until the queue lets this stamp run; the delay is given the
            // queue's stopping token.
            while (!_queue.CanRun(identifier, stamp))
            {
                await Task.Delay(_queue.Interval, _queue.StoppingToken).SafeDelay();
            }

            try
            {
                return await call();
            }
            finally
            {
                // Releases the stamp even when the call throws.
                _queue.Dispose(identifier, stamp);
            }
        }

        private static MachinePaperStatusResponse PaperStatus(int status)
        {
            // Only 0 counts as OK, and any code outside 0 to 2 reads "Desconhecido".
            return new MachinePaperStatusResponse
            {
                Status = status,
                IsOk = status == 0,
                StatusMessage = status switch { 0 => "Papel OK", 1 => "Pouco papel", 2 => "Sem papel", _ => "Desconhecido" },
            };
        }

        private string GetConnectionIdentifier()
        {
            // Joins host and port with a colon; this string keys both the session cache and the
            // queue.
            return _host + ":" + _port;
        }
    }
}

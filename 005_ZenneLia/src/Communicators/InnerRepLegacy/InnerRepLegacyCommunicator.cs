/*
 * Drives an older Inner Rep clock, sending every public call through RunQueued so that calls for
 * the same host and port wait their turn in the injected IInnerRepLegacyQueue. Last NSR, serial
 * number, date and time and the AFD come from the external MiraVex process, whose standard output
 * is cut between fixed markers. Paper status, user totals, the date update and the employee list
 * use a new InnerRepSdk session, which is opened by setting port and parameters and then checked
 * by reading the clock. Setup must run first, because host, port and password stay empty until
 * then and an empty port fails int.Parse. Every failure surfaces as an exception carrying the SDK
 * result code or MiraVex's own error text.
 */
using System.Globalization;
using System.Text.Json;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Sdk_Inner_Rep;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;
using ZenneLia.Communicators.InnerRepLegacy.Response;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.InnerRepLegacy
{
    /// <summary>
    /// Talks to an older Inner Rep clock: last NSR, serial number, date and time and the AFD through
    /// the MiraVex driver (-mode legacy, at Worker.MiraVexExePath, at most Worker.MachineApiTimeout
    /// ms per run); the rest through the InnerRepSdk session. One call at a time per clock.
    /// </summary>
    public class InnerRepLegacyCommunicator : IInnerRepLegacyCommunicator
    {
        /// <summary>
        /// Used both to parse MiraVex's GET_DATETIME reply and to format the time sent with
        /// EnviaRelogio. The format is day first with a 24-hour clock, and the invariant culture
        /// keeps the separators fixed whatever the machine's locale.
        /// </summary>
        private const string SdkDateFormat = "dd/MM/yyyy HH:mm:ss";

        /// <summary>
        /// Appears only in the Setup log line, where it tells instances apart.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<InnerRepLegacyCommunicator> _logger;
        private readonly IInnerRepLegacyQueue _queue;
        /// <summary>
        /// Host, port and password stay empty until Setup; the port is kept as text and parsed
        /// again each time a session opens.
        /// </summary>
        private string _host = "";
        private string _port = "";
        private string _password = "";

        public InnerRepLegacyCommunicator(ILogger<InnerRepLegacyCommunicator> logger, IInnerRepLegacyQueue queue)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _queue = queue;
        }

        public void Setup(InnerRepLegacyCommunicatorSettings settings)
        {
            // Setup can be called again to point the instance at another clock. Host and port also
            // form the queue identifier, so later calls join that clock's queue.
            _host = settings.Host;
            _port = settings.Port;
            _password = settings.Password;

            _logger.AppDebug("[InnerRepLegacyCommunicator] Configurado instância " + _uniqueId + " [" + GetConnectionIdentifier() + "]");
        }

        /// <summary>
        /// This SDK keeps no connection, so every session is a fresh one.
        /// </summary>
        public Task<InnerRepSdk> GetSessionAsync() => GetFreshSessionAsync();

        /// <summary>
        /// Opens a session only after this clock's queue lets the call run.
        /// </summary>
        public Task<InnerRepSdk> GetSessionQueued() => RunQueued(GetSessionAsync);

        /// <summary>
        /// Builds a new SDK object on each call and hands ownership to the caller; nothing here
        /// closes it.
        /// </summary>
        public async Task<InnerRepSdk> GetFreshSessionAsync(bool? retry = null)
        {
            var session = new InnerRepSdk();
            // Only a result of 3 is treated as failure here. int.Parse throws FormatException for
            // an empty or non-numeric port, for example before Setup has run.
            if (session.DefinePortaComunicacao(int.Parse(_port)) == 3)
            {
                throw new Exception("Não foi possível definir a porta de comunicação " + _port);
            }

            // Its return value is not checked; a bad host or password shows up in the clock read
            // that follows.
            session.DefineParametrosComunicacao(_host, _password);

            // The SDK only keeps the parameters; reading the clock proves the clock answers.
            var result = session.SolicitaRelogio();
            if (result != 0)
            {
                _logger.LogError("[InnerRepLegacyCommunicator] Erro ao conectar no equipamento [" + GetConnectionIdentifier() + "]: {result}", result);
                throw new Exception("Não foi possível conectar ao equipamento [" + GetConnectionIdentifier() + "]. Resultado: " + result);
            }

            return session;
        }

        /// <summary>
        /// The text between the output markers must be a plain integer, or int.Parse throws. The
        /// queue slot is still released by RunQueued's finally.
        /// </summary>
        public Task<int> GetMachineLastNsrQueued() => RunQueued(async () => int.Parse(await RunMiraVex("GET_LAST_NSR")));

        public Task<MachinePaperStatusResponse> GetMachinePaperStatusQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // Check throws on any non-zero result, so the paper state is read only after a status
            // request that succeeded.
            Check(session.SolicitaStatus(), "Falha ao ler o status do equipamento");
            // Codes 0, 1 and 2 get fixed messages and any other value gets "Desconhecido". IsOk is
            // true only for 0.
            var status = session.LeStatusPapel();
            return new MachinePaperStatusResponse
            {
                Status = status,
                IsOk = status == 0,
                StatusMessage = status switch { 0 => "Papel OK", 1 => "Pouco papel", 2 => "Sem papel", _ => "Desconhecido" },
            };
        });

        public Task<MachineUserTotalResponse> GetMachineUserTotalQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // Both counts are read after a successful status request. Only total and digital are
            // filled; the other count fields keep their default.
            Check(session.SolicitaStatus(), "Falha ao ler o status do equipamento");
            return new MachineUserTotalResponse
            {
                total = session.LeQuantidadeEmpregados(),
                digital = session.LeQuantidadeDigitais(),
            };
        });

        /// <summary>
        /// Returns the text between the markers exactly as printed, without trimming.
        /// </summary>
        public Task<string> GetMachineSerialNumberQueued() => RunQueued(() => RunMiraVex("GET_SERIAL_NUMBER"));

        public Task<MachineDatetimeResponse> GetMachineDatetimeQueued() => RunQueued(async () => new MachineDatetimeResponse
        {
            DateTime = DateTime.ParseExact(await RunMiraVex("GET_DATETIME"), SdkDateFormat, CultureInfo.InvariantCulture)
        });

        /// <summary>
        /// Sets the clock to this computer's present time and returns the time sent.
        /// </summary>
        public Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // Uses this computer's local time. The value returned is the one sent, not a value
            // read back from the clock.
            var now = DateTime.Now;
            _logger.LogWarning("[InnerRepLegacyCommunicator] Atualizando data e hora do equipamento [" + GetConnectionIdentifier() + "]: {date} {time}", now.ToLongDateString(), now.ToLongTimeString());
            Check(session.EnviaRelogio(now.ToString(SdkDateFormat, CultureInfo.InvariantCulture)), "Falha ao atualizar data e hora do equipamento");
            return new MachineDatetimeResponse { DateTime = now };
        });

        public Task<EmployeeResponse> GetEmployeesQueued() => RunQueued(async () =>
        {
            var session = await GetSessionAsync();
            // The list request must succeed before its count and entries are read.
            Check(session.SolicitaListaEmpregados(), "Falha ao ler os funcionários do equipamento");

            var response = new EmployeeResponse();
            // The count is read again from the session on every pass of the loop.
            for (var i = 0; i < session.LeQuantidadeListaEmpregados(); i++)
            {
                // nome;pis;barras;rfid;code;senha[;template...]
                var fields = session.LeEmpregadoDaLista(i).Split(';');
                response.Employees.Add(new EmployeeUser
                {
                    Name = fields[0],
                    Pis = fields[1],
                    Bars = fields[2],
                    Rfid = fields[3],
                    Code = fields[4],
                    Password = fields[5],
                });
            }

            // Count always equals the number of entries added.
            response.Count = response.Employees.Count;
            return response;
        });

        /// <summary>
        /// The AFD lines from initialNsr on; LastNsr is the NSR of the last line (initialNsr - 1 when
        /// there is none).
        /// </summary>
        public Task<GetAfdResponse> GetAfdQueued(int initialNsr) => RunQueued(async () =>
        {
            // MiraVex's output is read as a JSON array of strings, one AFD line per element.
            // GET_AFD receives the starting NSR as text, for example "100".
            var items = JsonSerializer.Deserialize<List<string>>(await RunMiraVex("GET_AFD", initialNsr.ToString()))!;
            return new GetAfdResponse
            {
                Items = items,
                LastNsr = items.Count > 0 ? int.Parse(items.Last().Substring(0, 9)) : initialNsr - 1,
            };
        });

        public void ResetQueue()
        {
            // Reset is keyed by host:port as Setup left it, not by this instance.
            _queue.Reset(GetConnectionIdentifier());
        }

        /// <summary>
        /// Runs MiraVex in legacy mode and answers what it prints between its output markers; what it
        /// prints between its error markers is thrown.
        /// </summary>
        private async Task<string> RunMiraVex(string commandName, string commandData = "")
        {
            // The arguments are passed as a list, so CliWrap escapes each one; host, port and
            // password come from Setup.
            var arguments = new List<string> { "-ht", _host, "-pt", _port, "-ps", _password, "-cn", commandName, "-mode", "legacy" };
            // The -cd pair is added only when there is data. Only GET_AFD passes any here.
            if (commandData != "")
            {
                arguments.AddRange(new[] { "-cd", commandData });
            }

            _logger.AppDebug("[InnerRepLegacyCommunicator] Executando " + commandName + " no equipamento [" + GetConnectionIdentifier() + "]");

            // The CancellationTokenSource constructor reads this value as milliseconds, which
            // matches the message thrown on timeout.
            var timeout = Configuration.Worker.MachineApiTimeout;
            using var cancellation = new CancellationTokenSource(timeout);
            BufferedCommandResult result;
            try
            {
                // Validation is turned off, so a non-zero exit code does not throw; the result is
                // judged only by the markers in standard output.
                result = await Cli.Wrap(Configuration.Worker.MiraVexExePath!)
                    .WithArguments(arguments)
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // The cancellation from the timeout becomes an ordinary Exception that names the
                // timeout and the command.
                throw new Exception("O MiraVex não respondeu em " + timeout + " ms (" + commandName + ")");
            }

            // The error block is checked first, so it wins even when output markers are present
            // too.
            var error = Between(result.StandardOutput, "[DORBETRA_INNER_REP_ERROR_START]", "[DORBETRA_INNER_REP_ERROR_END]");
            if (error != null)
            {
                throw new Exception(error);
            }

            // When neither marker pair is found, the exception carries the whole standard output
            // and standard error so the raw reply can be seen.
            return Between(result.StandardOutput, "[DORBETRA_INNER_REP_OUT_START]", "[DORBETRA_INNER_REP_OUT_END]")
                ?? throw new Exception("Resposta inválida do MiraVex (" + commandName + "): " + result.StandardOutput + result.StandardError);
        }

        /// <summary>
        /// Uses the first occurrence of each marker. It returns null when the start marker is
        /// missing, or when the end marker is missing (IndexOf gives -1) or comes before the start.
        /// With start "[S]" and end "[E]", "xx[S]abc[E]" gives from 2 and to 8, so Substring(5, 3)
        /// is "abc".
        /// </summary>
        private static string? Between(string text, string start, string end)
        {
            var from = text.IndexOf(start, StringComparison.Ordinal);
            var to = text.IndexOf(end, StringComparison.Ordinal);
            return from < 0 || to < from ? null : text.Substring(from + start.Length, to - from - start.Length);
        }

        private async Task<T> RunQueued<T>(Func<Task<T>> call)
        {
            // Each call gets its own stamp, so one clock can have many waiting calls. The
            // identifier is captured once, so a Setup during the wait does not move this call to
            // another queue.
            var stamp = Guid.NewGuid();
            var identifier = GetConnectionIdentifier();
            _queue.Queue(identifier, stamp);

            // Polls the queue at its Interval until this stamp's turn comes; the delay also
            // watches the queue's StoppingToken.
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
                // Runs on success and on failure alike; without it, later calls for this clock
                // would keep waiting on this stamp.
                _queue.Dispose(identifier, stamp);
            }
        }

        /// <summary>
        /// Any non-zero SDK result throws, with the code appended to the message, e.g. "...
        /// Resultado: 2".
        /// </summary>
        private static void Check(int result, string message)
        {
            if (result != 0)
            {
                throw new Exception(message + ". Resultado: " + result);
            }
        }

        /// <summary>
        /// The host and port joined by a colon. This string is the queue key and the tag in every
        /// log line.
        /// </summary>
        private string GetConnectionIdentifier()
        {
            return _host + ":" + _port;
        }
    }
}

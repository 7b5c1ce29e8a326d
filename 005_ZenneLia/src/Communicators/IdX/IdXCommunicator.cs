/*
 * Serves one ID_X clock, addressed by the host and port given in Setup, through the SDK's RepCid
 * object. Every public ...Queued method hands a lambda to RunQueued, which waits for this
 * connection's turn in the injected queue, runs the lambda and releases the turn even when it
 * fails. Inside the lambda, GetSessionAsync reuses the RepCid cached in the shared
 * IdXSession.LastValidSession under the host-and-port key while it still reports connected;
 * otherwise GetFreshSessionAsync connects and replaces that entry. RepCid results are copied into
 * snake-case response objects, and dates move between DateTime and the split day-to-second form
 * through Split and Join.
 */
using Controlid;
using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Communicators.IdX.Request;
using ZenneLia.Communicators.IdX.Response;
using ZenneLia.Utils.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IdX
{
    /// <summary>
    /// Comunicador dos equipamentos ID_X através do objeto RepCid do SDK. Cada chamada ...Queued passa pela fila
    /// do equipamento (IIdXQueue) e usa a sessão guardada em IdXSession enquanto ela for válida.
    /// </summary>
    public class IdXCommunicator : IIdXCommunicator
    {
        /// <summary>
        /// Set once per instance at construction and shown only in the Setup log to tell instances
        /// apart; the queue and the session cache key on host and port instead.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<IdXCommunicator> _logger;
        private readonly IIdXQueue _queue;
        /// <summary>
        /// Empty until Setup runs; with an empty port, int.Parse in GetFreshSessionAsync throws
        /// FormatException, which is logged and rethrown there like any connect failure.
        /// </summary>
        private string _host = "";
        private string _port = "";
        private string _password = "";

        public IdXCommunicator(ILogger<IdXCommunicator> logger, IIdXQueue queue)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _queue = queue;
        }

        public Guid UniqueId => _uniqueId;

        /// <summary>
        /// Must run before any other call, because the connection and the queue and cache key all
        /// come from these three values. Calling it again retargets the instance and leaves earlier
        /// cached sessions and queue entries alone.
        /// </summary>
        public void Setup(IdXCommunicatorSettings settings)
        {
            _host = settings.Host;
            _port = settings.Port;
            _password = settings.Password;

            _logger.AppDebug("[IdXCommunicator] Configurado instância " + _uniqueId + " [" + GetConnectionIdentifier() + "]");
        }

        public async Task<RepCid> GetSessionAsync()
        {
            // The cache is keyed by GetConnectionIdentifier, so instances set to the same host and
            // port share one RepCid; null means none has connected yet.
            var lastValidSession = IdXSession.LastValidSession.GetValueSafely(GetConnectionIdentifier());

            // A session that no longer reports connected is not reused; the fresh one connected
            // below overwrites its cache entry.
            if (lastValidSession != null && lastValidSession.IsConnected())
            {
                return lastValidSession;
            }

            return await GetFreshSessionAsync();
        }

        /// <summary>
        /// Makes the same lookup but waits for this connection's turn in the queue first.
        /// </summary>
        public Task<RepCid> GetSessionQueued()
        {
            return RunQueued(GetSessionAsync);
        }

        /// <summary>
        /// With retry true, a failure allows one more attempt after 500 ms, passed false so that a
        /// second failure is rethrown; with null or false the failure is rethrown at once. The
        /// session is cached only after Connect returns true.
        /// </summary>
        public async Task<RepCid> GetFreshSessionAsync(bool? retry = null)
        {
            var session = new RepCid();

            try
            {
                // A false result from Connect is raised inside the try, so a wrong password is
                // logged and retried like an exception thrown by Connect or by int.Parse.
                if (!session.Connect(_host, int.Parse(_port), _password))
                {
                    throw new Exception("Senha inválida para o equipamento [" + GetConnectionIdentifier() + "]");
                }
            }
            catch (Exception e)
            {
                _logger.LogError("[IdXCommunicator] Erro ao conectar no equipamento [" + GetConnectionIdentifier() + "]: {message}", e.Message);

                if (retry == true)
                {
                    await Task.Delay(500).SafeDelay();
                    return await GetFreshSessionAsync(false);
                }

                throw;
            }

            // AddOrUpdate replaces any older session for this host and port, so later
            // GetSessionAsync calls pick this one up.
            IdXSession.LastValidSession.AddOrUpdate(GetConnectionIdentifier(), session);

            return session;
        }

        public Task<MachineInformationResponse> GetMachineInformationQueued()
        {
            return RunQueued(async () =>
            {
                var information = (await GetSessionAsync()).GetInformation();

                return new MachineInformationResponse()
                {
                    uptime = information.Uptime,
                    acummulated_paper = information.AccumulatedPaper,
                    cuts = information.Cuts,
                    coil_paper = information.CoilPaper,
                    total_paper = information.TotalPaper,
                    last_nsr = information.LastNsr,
                    paper_ok = information.PaperOk,
                };
            });
        }

        public Task<MachineHardwareInformationResponse> GetMachineHardwareInformationQueued()
        {
            return RunQueued(async () =>
            {
                var hardware = (await GetSessionAsync()).GetHardware();

                return new MachineHardwareInformationResponse()
                {
                    nSerie = hardware.SerialNumber,
                    versionFW = hardware.Firmware,
                    versionMRP = hardware.MrpVersion,
                };
            });
        }

        public Task<MachineDatetimeResponse> GetMachineDatetimeQueued()
        {
            // Split turns the clock's value into day-to-second fields; when the value is null,
            // every field is 0.
            return RunQueued(async () => Split((await GetSessionAsync()).GetDateTime()));
        }

        public Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued()
        {
            return RunQueued(async () =>
            {
                var session = await GetSessionAsync();
                // DateTime.Now is this computer's local time; the response is built from this
                // value, not read back from the clock.
                var now = DateTime.Now;

                _logger.LogWarning("[IdXCommunicator] Atualizando data e hora do equipamento [" + GetConnectionIdentifier() + "]: {date} {time}", now.ToLongDateString(), now.ToLongTimeString());

                session.SetDateTime(now);

                return Split(now);
            });
        }

        public Task<MachineDstResponse> GetMachineDstQueued()
        {
            return RunQueued(async () =>
            {
                // Each end goes through Split, so an end the SDK leaves null comes back with year
                // 0.
                var dst = (await GetSessionAsync()).GetDst();

                return new MachineDstResponse()
                {
                    start_date_time = Split(dst.Start),
                    end_date_time = Split(dst.End),
                };
            });
        }

        /// <summary>
        /// O início e o fim chegam separados em dia, mês, ano, hora, minuto e segundo (o formato de MachineDatetimeResponse)
        /// </summary>
        public Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload)
        {
            return RunQueued(async () =>
            {
                var session = await GetSessionAsync();
                // Each request field is cast to object and turned into a MachineDatetimeResponse
                // by TryDeserialize before Join; a year of 0 makes that end null in SetDst.
                var start = Join(((object)payload.start_date_time).TryDeserialize<MachineDatetimeResponse>());
                var end = Join(((object)payload.end_date_time).TryDeserialize<MachineDatetimeResponse>());

                session.SetDst(start, end);

                // Echoes what was sent rather than a fresh read of the clock; Split(Join(x)) gives
                // back x whenever its fields form a valid date.
                return new MachineDstResponse()
                {
                    start_date_time = Split(start),
                    end_date_time = Split(end),
                };
            });
        }

        public Task<MachineUserTotalResponse> GetMachineUserTotalQueued()
        {
            return RunQueued(async () =>
            {
                var totals = (await GetSessionAsync()).GetUserTotals();

                return new MachineUserTotalResponse()
                {
                    total = totals.Total,
                    admin = totals.Admin,
                    password = totals.Password,
                    rfid = totals.Rfid,
                    barcode = totals.Barcode,
                    digital = totals.Digital,
                };
            });
        }

        public Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload)
        {
            return RunQueued(async () =>
            {
                (await GetSessionAsync()).SetEmployer(payload.name, payload.address, payload.documentationType, payload.nationalIdentity, payload.cei);

                // Echoes the payload after SetEmployer; nothing is read back from the clock.
                return new EmployerResponse()
                {
                    name = payload.name,
                    address = payload.address,
                    documentationType = payload.documentationType,
                    nationalIdentity = payload.nationalIdentity,
                    cei = payload.cei,
                };
            });
        }

        public Task<EmployeeResponse> GetEmployeesQueued(bool retrieveTemplates)
        {
            // retrieveTemplates goes straight to GetUsers, and count is the number of users it
            // returns.
            return RunQueued(async () => ToEmployeeResponse((await GetSessionAsync()).GetUsers(retrieveTemplates)));
        }

        public Task<EmployeeResponse> GetEmployeesByPisQueued(List<long> pis, bool retrieveTemplates)
        {
            // The PIS list is passed as given, so the SDK call does the filtering.
            return RunQueued(async () => ToEmployeeResponse((await GetSessionAsync()).GetUsers(retrieveTemplates, pis)));
        }

        public Task AddMachineEmployeeQueued(AddEmployeeRequest payload)
        {
            return RunQueued(async () =>
            {
                (await GetSessionAsync()).AddUsers(payload.employees.Select(x => new RepCidUser()
                {
                    Pis = x.pis,
                    Name = x.name,
                    Rfid = x.rfid,
                    Bars = x.bars,
                    Code = x.code,
                    Password = x.password,
                    Admin = x.admin,
                    Templates = x.templates,
                }).ToList());

                // RunQueued needs a result type, so the add reports true, and callers see a plain
                // Task.
                return true;
            });
        }

        public Task UpdateMachineEmployeeQueued(UpdateEmployeeRequest payload)
        {
            // Uses the same mapping as the add, plus RemoveTemplates taken from remove_templates.
            return RunQueued(async () =>
            {
                (await GetSessionAsync()).UpdateUsers(payload.employees.Select(x => new RepCidUser()
                {
                    Pis = x.pis,
                    Name = x.name,
                    Rfid = x.rfid,
                    Bars = x.bars,
                    Code = x.code,
                    Password = x.password,
                    Admin = x.admin,
                    Templates = x.templates,
                    RemoveTemplates = x.remove_templates,
                }).ToList());

                return true;
            });
        }

        public Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload)
        {
            return RunQueued(async () =>
            {
                (await GetSessionAsync()).RemoveUsers(payload.employees);

                return true;
            });
        }

        /// <summary>
        /// lastNsr é o NSR da última linha recebida; sem linhas, o anterior ao NSR inicial
        /// </summary>
        public Task<GetAfdResponse> GetAfdQueued(int initialNsr)
        {
            return RunQueued(async () =>
            {
                // Empty and null lines from GetAfd are dropped first, so they never decide
                // lastNsr.
                var items = (await GetSessionAsync()).GetAfd(initialNsr).Where(x => !string.IsNullOrEmpty(x)).ToList();

                // Example: a last line beginning 000000123 gives 123. With no lines, initialNsr 10
                // gives 9 and initialNsr 0 stays 0. int.Parse throws when those nine characters
                // are not a number.
                var lastNsr = items.Count > 0
                    ? int.Parse(items.Last().JSubstring(0, 9))
                    : (initialNsr == 0 ? 0 : initialNsr - 1);

                return new GetAfdResponse()
                {
                    lastNsr = lastNsr,
                    items = items,
                };
            });
        }

        public void ResetQueue()
        {
            // Hands the host-and-port key to the queue's Reset.
            _queue.Reset(GetConnectionIdentifier());
        }

        /// <summary>
        /// Espera a vez na fila do equipamento, executa e libera a fila
        /// </summary>
        private async Task<T> RunQueued<T>(Func<Task<T>> action)
        {
            // A new Guid for each call marks its place, which keeps several waiting calls on one
            // connection apart.
            var guid = Guid.NewGuid();
            var identifier = GetConnectionIdentifier();
            _queue.Queue(identifier, guid);

            // Polls every _queue.Interval until the queue lets this Guid run; the delay is given
            // the queue's stopping token.
            while (!_queue.CanRun(identifier, guid))
            {
                await Task.Delay(_queue.Interval, _queue.StoppingToken).SafeDelay();
            }

            try
            {
                return await action();
            }
            finally
            {
                // Releases this Guid's entry even when the action throws.
                _queue.Dispose(identifier, guid);
            }
        }

        private static EmployeeResponse ToEmployeeResponse(List<RepCidUser> users)
        {
            return new EmployeeResponse()
            {
                count = users.Count,
                employees = users.Select(x => new EmployeeUser()
                {
                    pis = x.Pis,
                    name = x.Name,
                    rfid = x.Rfid,
                    bars = x.Bars,
                    code = x.Code,
                    password = x.Password,
                    admin = x.Admin,
                    templates = x.Templates,
                    totalTemplates = x.TotalTemplates,
                }).ToList(),
            };
        }

        /// <summary>
        /// A null value gives 0 for every field, which Join reads back as no date because the year
        /// is 0.
        /// </summary>
        private static MachineDatetimeResponse Split(DateTime? value)
        {
            return new MachineDatetimeResponse()
            {
                day = value?.Day ?? 0,
                month = value?.Month ?? 0,
                year = value?.Year ?? 0,
                hour = value?.Hour ?? 0,
                minute = value?.Minute ?? 0,
                second = value?.Second ?? 0,
            };
        }

        // Year 0 is no date, as Split answers a period that is not set
        private static DateTime? Join(MachineDatetimeResponse value)
        {
            // Other invalid fields, such as month 0 with a non-zero year, make the DateTime
            // constructor throw ArgumentOutOfRangeException.
            return value.year == 0 ? null : new DateTime(value.year, value.month, value.day, value.hour, value.minute, value.second);
        }

        private string GetConnectionIdentifier()
        {
            // Joins host and port with no separator; this string keys both the queue and the
            // session cache.
            return _host + _port;
        }
    }
}

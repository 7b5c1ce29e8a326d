/*
 * Polls one time-clock machine through the IPointLineV2 communicator and stores the punch records
 * it returns. Setup binds a Machine and configures the communicator. Start hands TriggerScraper to
 * Repeat.Interval, and each tick enters RunScraper, which checks the machine's active flag, its
 * connection status and its sync interval before calling RecoverAfdData. RecoverAfdData requests
 * AFD lines from the next NSR, saves type-3 lines as Record rows, advances the machine's
 * LastRecoveredNsr and reports the outcome to attached observers. _recoveringActive and
 * _recoveringRetries persist across calls so that recoveries do not overlap.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Communicators.IPointLineV2.Interfaces;
using ZenneLia.Communicators.IPointLineV2;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Tasks;

namespace ZenneLia.Scrapers
{
    public class IPointLineV2Scraper : IScraper
    {
        /// <summary>
        /// Set once per instance in the constructor and never reassigned, so it tells scraper
        /// instances apart, as in the factory's creation log.
        /// </summary>
        private Guid _uniqueId;
        public Guid UniqueId
        {
            get => _uniqueId;
        }
        /// <summary>
        /// Derived from the token source: Start sets it and Stop clears it, so this stays true
        /// until Stop even if the holder of the source cancels it directly.
        /// </summary>
        public bool Started { get => _cancellationTokenSource != null; }

        private readonly ILogger<IPointLineV2Scraper> _logger;

        private readonly IIPointLineV2Communicator _iPointLineCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;

        private Machine _machine;

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Earliest time the next scheduled recovery may run; starting at construction time lets
        /// the first tick after Start recover at once.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        /// <summary>
        /// Set while RecoverAfdData is fetching and saving, and cleared on both success and
        /// failure; a call that arrives while it is set returns without fetching.
        /// </summary>
        private bool _recoveringActive;

        /// <summary>
        /// Counts calls that found a recovery already active; RecoverAfdData clears the lock when
        /// this reaches five.
        /// </summary>
        private int _recoveringRetries;

        /// <summary>
        /// Callbacks keyed by observer id; attaching an id that already exists replaces its
        /// callback.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new();

        private Action<bool, int> _onRecoveryCallback;

        public IPointLineV2Scraper(ILogger<IPointLineV2Scraper> logger, IIPointLineV2Communicator iPointLineCommunicator, IMachineService machineService, IMachineConnectionStatusService machineConnectionStatusService, IRecordService recordService)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _iPointLineCommunicator = iPointLineCommunicator;
            _machineService = machineService;
            _machineConnectionStatusService = machineConnectionStatusService;
            _recordService = recordService;
        }

        /// <summary>
        /// Keeps the machine and rebuilds the communicator settings from its connection fields:
        /// null host, password and user identifier are sent as empty strings, and the port is sent
        /// as text. RefreshMachineInstance calls this again when those fields change.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            var communicatorSettings = new IPointLineV2CommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? "",
            };

            _iPointLineCommunicator.Setup(communicatorSettings);
        }

        /// <summary>
        /// Stores the recovery callback, optionally stops a running schedule first, then creates a
        /// new token source and schedules TriggerScraper every
        /// Configuration.Worker.MachineScraperInterval milliseconds. Without force, a second Start
        /// before Stop throws; the returned source is the one Stop later cancels.
        /// </summary>
        public CancellationTokenSource Start(bool? force, Action<bool, int> onRecoveryCallback)
        {
            _onRecoveryCallback = onRecoveryCallback;

            if (force == true)
            {
                Stop();
            }

            if (Started)
            {
                throw new Exception("[IPointLineV2Scraper] O Scraper já foi iniciado");
            }

            _cancellationTokenSource = new CancellationTokenSource();

            Repeat.Interval(
                TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval),
                TriggerScraper,
                _cancellationTokenSource.Token
            );

            return _cancellationTokenSource;
        }

        public void Stop()
        {
            // The communicator queue is reset before cancelling, even when no schedule is running.
            _iPointLineCommunicator.ResetQueue();

            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }

            // Cleared so Started reads false and Start can run again, also when the source was
            // cancelled elsewhere.
            _cancellationTokenSource = null;
        }

        public bool IsRecoveringActive()
        {
            return _recoveringActive;
        }

        /// <summary>
        /// Null before Start and after Stop.
        /// </summary>
        public CancellationTokenSource GetCancellationTokenSource()
        {
            return _cancellationTokenSource;
        }

        /// <summary>
        /// Replaces the held machine with a newer copy of the same device. A different MachineId
        /// throws, while a different local Id only logs a warning. If host, port, password or user
        /// identifier differ, Setup runs and reconfigures the communicator; otherwise only the
        /// reference is swapped. It reads _machine, so Setup must have run first.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (machine.MachineId != _machine.MachineId)
            {
                _logger.LogError("[IPointLineV2Scraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})", _machine.MachineId, machine.MachineId);
                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }

            if (machine.Id != _machine.Id)
            {
                _logger.LogWarning("[IPointLineV2Scraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})", _machine.Id, machine.Id);
            }

            if ((_machine.Host ?? "") != machine.Host ||
                _machine.Port != machine.Port ||
                (_machine.Password ?? "") != machine.Password ||
                (_machine.UserIdentifier ?? "") != machine.UserIdentifier
            )
            {
                Setup(machine);
            }
            else
            {
                _machine = machine;
            }
        }

        public Machine GetMachine()
        {
            if (_machine == null)
            {
                throw new Exception("[IPointLineV2Scraper] Ainda não foi definido um equipamento para o scraper");
            }

            return _machine;
        }

        /// <summary>
        /// Invocado pela classe Repeat, de forma agendada,
        /// com intervalo definido via configuração local (appsettings.json)
        /// </summary>
        private void TriggerScraper()
        {
            RunScraper(false);
        }

        /// <summary>
        /// Runs one recovery pass. With skipSyncTimeout the pass runs whenever the machine is
        /// connected; otherwise it runs only once _nextIteration has passed, and it then pushes
        /// _nextIteration forward. A given initialNsr overrides the start NSR. Errors from the
        /// status lookup or from recovery are logged here and not rethrown.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[IPointLineV2Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            if (_machine.Active == false)
            {
                _logger.LogWarning("[IPointLineV2Scraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo", _machine.MachineId, _machine.MachineName);
                return;
            }

            try
            {
                var machineStatus = _machineConnectionStatusService.GetStatus(_machine.MachineId);
                // A missing status counts as disconnected.
                var machineIsConnected = machineStatus?.Connected ?? false;

                if (machineIsConnected)
                {
                    if (skipSyncTimeout)
                    {
                        _logger.AppDebug("[IPointLineV2Scraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ")");
                        await RecoverAfdData(initialNsr);

                        return;
                    }
                    else
                    {
                        // Example: with SyncTimeout 5 and no override, a pass at 10:00 sets the
                        // next run to 10:05, and ticks before then fall through without
                        // recovering.
                        var remainingTime = _nextIteration - DateTime.Now;

                        if (remainingTime.TotalSeconds <= 0)
                        {
                            var timeoutText = "Configurado cadastro";

                            // A positive collector-wide override, in milliseconds, takes
                            // precedence over the machine's own interval, which is in minutes.
                            if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                            {
                                timeoutText = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                                _nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                            }
                            else
                            {
                                timeoutText = "Configurado - " + (float.Parse(_machine.SyncTimeout + "" ?? "1")) + " minutos";
                                _nextIteration = DateTime.Now.AddMinutes(float.Parse(_machine.SyncTimeout + "" ?? "1"));
                            }

                            _logger.AppDebug("[IPointLineV2Scraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + "). Intervalo: " + timeoutText);
                            await RecoverAfdData(initialNsr);

                            return;
                        }
                    }
                }
                else
                {
                    _logger.AppDebug("[IPointLineV2Scraper] Não é possível recuperar marcações pois o equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ") está desconectado");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[IPointLineV2Scraper] Erro ao recuperar marcações no equipamento ({id} - {name})", _machine.MachineId, _machine.MachineName);
                _logger.LogError(ex.Message);
                _logger.LogError(ex.StackTrace);
                _logger.LogError(ex.InnerException?.StackTrace);
            }
        }

        /// <summary>
        /// Fetches and stores AFD lines starting at initialNsr, or at LastRecoveredNsr + 1 when
        /// none is given; a stored 120 starts at 121.
        /// </summary>
        private async Task RecoverAfdData(int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[IPointLineV2Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            try
            {
                var maxRetries = 5;

                // Overlap guard: a call that arrives during an active recovery returns with a
                // warning. The fifth such call clears the lock, notifies observers with null and
                // throws, so the caller logs the reset. For example, retries 1 to 4 return early
                // and retry 5 resets.
                if (_recoveringActive)
                {
                    _recoveringRetries += 1;

                    if (_recoveringRetries >= maxRetries)
                    {
                        _recoveringActive = false;
                        _recoveringRetries = 0;
                        NotifyObservers(null);

                        _logger.LogWarning("[IPointLineV2Scraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})", maxRetries, _machine.MachineId, _machine.MachineName);

                        throw new Exception("After " + maxRetries + " retries recovering data was restarted for machine");
                    }
                    else
                    {
                        _logger.LogWarning("[IPointLineV2Scraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})", _machine.MachineId, _machine.MachineName, _recoveringRetries, maxRetries);

                        return;
                    }
                }
                else
                {
                    // A fresh recovery starts its retry count from zero.
                    _recoveringRetries = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[IPointLineV2Scraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações", _machine.MachineId, _machine.MachineName);
                _logger.LogError(ex.Message);
                _logger.LogError(ex.StackTrace);
                // Rethrown after logging, so RunScraper logs it as well.
                throw;
            }

            try
            {
                // Set before the fetch so that passes arriving during the await see the recovery
                // as active.
                _recoveringActive = true;

                var lastSavedNsr = _machine.LastRecoveredNsr;

                initialNsr = initialNsr != null ? initialNsr : lastSavedNsr + 1;

                var result = await _iPointLineCommunicator.GetAfdQueued(initialNsr.Value);

                var items = result.Items;
                // Tally of items per record type; its type-3 entry is the count sent to observers.
                var groupedRecords = new Dictionary<int, int>();

                if (items.Count > 0)
                {
                    List<Record> recordList = new();
                    // Expected NSR of the next item. On a gap the log names both values and the
                    // expectation resyncs: starting from 10, items 10, 11 and 13 log expected 12,
                    // received 13, and then expect 14.
                    var currentNsr = initialNsr;
                    foreach (var item in items)
                    {
                        var nsr = AfdLegacyDataParser.ExtractNsr(item);

                        if (currentNsr != nsr)
                        {
                            _logger.LogInformation("[IPointLineV2Scraper] Houve uma quebra na sequência de recebimento de NSR. Esperado: " + currentNsr + " - Recebido: " + nsr);
                            currentNsr = nsr;
                        }

                        if (currentNsr != null)
                            currentNsr++;
                        else
                            currentNsr = null;

                        var type = AfdLegacyDataParser.ExtractNsrType(item);

                        // Lines whose type cannot be read are skipped: they are not counted, not
                        // saved and do not move lastSavedNsr.
                        if (type == null)
                            continue;

                        var groupedCount = groupedRecords.GetValueSafely(type.Value);
                        groupedRecords.AddOrUpdate(type.Value, groupedCount + 1);

                        // Only type-3 lines become Record rows; other typed lines are counted and
                        // still move lastSavedNsr to the communicator's reported LastNsr.
                        if (type != 3)
                        {
                            lastSavedNsr = result.LastNsr;
                            continue;
                        }

                        var pis = AfdLegacyDataParser.ExtractPis(item);

                        var record = new Record()
                        {
                            Machine = _machine.Id,
                            DorbetraMachine = _machine.MachineId,
                            Nsr = nsr,
                            Pis = pis,
                            IdentifierType = "pis",
                            Afd = item,
                            Sent = false,
                            CreatedAt = DateTime.Now
                        };

                        recordList.Add(record);

                        lastSavedNsr = result.LastNsr;
                    }

                    // The whole batch is saved in one call, before the machine's NSR marker is
                    // advanced.
                    _recordService.AddMany(recordList);

                    // lastSavedNsr holds the communicator's LastNsr if any item had a readable
                    // type, and the stored value otherwise; only a nonzero result is written, and
                    // only the LastRecoveredNsr field is patched.
                    if (lastSavedNsr != 0)
                    {
                        _machine.LastRecoveredNsr = lastSavedNsr;
                        _machineService.Patch(_machine, new[] { "LastRecoveredNsr" });
                    }

                    _logger.LogInformation("[IPointLineV2Scraper] Recuperado(s) " + items.Count + " NSR(s) do equipamento " + _machine.MachineName + " - " + "Último: " + _machine.LastRecoveredNsr);
                }
                else
                {
                    _logger.AppDebug("[IPointLineV2Scraper] Não foram encontrados novos NSRs no equipamento " + _machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr);
                }

                // On success the lock is released, then observers receive the type-3 tally.
                _recoveringActive = false;

                NotifyObservers(groupedRecords.GetValueSafely(3));
            }
            catch (Exception)
            {
                // On failure the lock is released and observers receive null before the error
                // propagates.
                _recoveringActive = false;
                NotifyObservers(null);
                throw;
            }
        }

        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            _observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            _observers.Remove(observerId);
        }

        /// <summary>
        /// Each observer receives this scraper, its own id, and either the type-3 count or null for
        /// a failed or reset recovery.
        /// </summary>
        private void NotifyObservers(int? recoveredRecords)
        {
            // Evita problemas de modificações na coleção durante a iteração, criando uma cópia
            foreach (var observer in _observers.ToList())
            {
                observer.Value.Invoke(this, observer.Key, recoveredRecords);
            }
        }

        /// <summary>
        /// Fixed at false for this scraper type.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            return false;
        }
    }
}

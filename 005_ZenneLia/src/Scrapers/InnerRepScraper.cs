/*
 * Periodically pulls AFD lines from one configured time-clock machine through the communicator,
 * turns its type-3 lines into Record rows and remembers the highest NSR reached on the machine.
 * Setup must run first, because it stores the machine and hands its connection settings to the
 * communicator; Start then schedules TriggerScraper on a repeating interval until Stop cancels it.
 * Each tick goes through RunScraper, which checks the machine and its connection and applies the
 * per-machine sync delay before calling RecoverAfdData. The _recoveringActive flag stops
 * overlapping recoveries, and registered observers are told the outcome of each recovery: a record
 * count on success, null on failure or a forced reset.
 */
using PSWData.Entity.Models;
using ZenneLia.Communicators.InnerRep.Interfaces;
using ZenneLia.Communicators.InnerRep;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.Tasks;
using PSWData.Entity;

namespace ZenneLia.Scrapers
{
    /// <summary>
    /// Holds the state for exactly one machine, so each machine needs its own instance.
    /// </summary>
    class InnerRepScraper : IScraper
    {
        /// <summary>
        /// Set once per instance in the constructor, so it tells scraper instances apart even when
        /// they serve the same machine.
        /// </summary>
        private Guid _uniqueId;
        private readonly ILogger<InnerRepScraper> _logger;
        private readonly IInnerRepCommunicator _innerRepCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;
        /// <summary>
        /// Null until Setup runs; RunScraper and RecoverAfdData quietly skip work while it is null.
        /// </summary>
        private Machine? _machine = null;
        /// <summary>
        /// Non-null only between Start and Stop, and Started is derived from it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// True while a recovery is in progress, so overlapping ticks back off instead of fetching
        /// the same NSR range twice.
        /// </summary>
        private bool _recoveringActive = false;
        /// <summary>
        /// Counts the ticks that found a recovery already running; it is reset to zero once a new
        /// recovery starts or the limit forces a reset.
        /// </summary>
        private int _recoveringRetries = 0;
        private Action<bool, int> _onRecoveryCallback = null;
        /// <summary>
        /// Starts at the current time, so the first timed tick after Start recovers at once instead
        /// of waiting a full sync period.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        /// <summary>
        /// Recovery callbacks keyed by observer id; NotifyObservers calls every one of them after
        /// each finished or abandoned recovery.
        /// </summary>
        Dictionary<string, RecoverRecordsCallBack> _observers = new();

        public InnerRepScraper(
            ILogger<InnerRepScraper> logger,
            IInnerRepCommunicator innerRepCommunicator,
            IMachineService machineService,
            IMachineConnectionStatusService machineConnectionStatusService,
            IRecordService recordService)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _innerRepCommunicator = innerRepCommunicator;
            _machineService = machineService;
            _machineConnectionStatusService = machineConnectionStatusService;
            _recordService = recordService;
        }

        public Guid UniqueId
        {
            get { return _uniqueId; }
        }

        public bool Started
        {
            get { return _cancellationTokenSource != null; }
        }

        public void Setup(Machine machine)
        {
            _machine = machine;
            // Null connection fields become empty strings and the port is passed as text.
            InnerRepCommunicatorSettings settings = new()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? "",
            };
            _innerRepCommunicator.Setup(settings);
        }
        
        /// <summary>
        /// force set to true stops a running schedule first, so it can be replaced; otherwise a
        /// second Start throws while Started is true.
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
                throw new Exception("[InnerRepScraper] O Scraper já foi iniciado");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // The returned task is discarded, so the ticks keep running in the background until
            // the token is cancelled.
            _ = Repeat.Interval(
                TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval), 
                TriggerScraper, 
                _cancellationTokenSource.Token);

            // A caller who cancels this source stops the ticks but leaves Started true until Stop
            // clears the field.
            return _cancellationTokenSource;
        }

        public void Stop() {
            // Clears the communicator's queue even when the scraper was never started.
            _innerRepCommunicator.ResetQueue();
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }

            // Cleared, also when cancelled elsewhere, which makes Started false and allows a new Start.
            _cancellationTokenSource = null;
        }

        public bool IsRecoveringActive()
        {
            return _recoveringActive;
        }

        public CancellationTokenSource GetCancellationTokenSource()
        {
            return _cancellationTokenSource;
        }

        /// <summary>
        /// Needs Setup to have run first, because _machine is dereferenced without a null check.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {

            // The machine's external MachineId must stay the same; a different one is rejected,
            // while a changed local Id is only logged.
            if (!machine.MachineId.Equals(_machine.MachineId))
            {
                _logger.LogError("[InnerRepScraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})",
                    _machine.MachineId,
                    machine.MachineId
                );
                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }
            if (!machine.Id!.Equals(_machine.Id))
            {
                _logger.LogWarning("[InnerRepScraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})",
                    _machine.Id,
                    machine.Id
                );
            }

            // The communicator is set up again only when the host, port, password or user
            // identifier differs; otherwise only the stored entity is swapped, which is enough for
            // fields such as Active or SyncTimeout.
            if (
                !(_machine.Host ?? "").Equals(machine.Host) ||
                !_machine.Port.Equals(machine.Port) ||
                !(_machine.Password ?? "").Equals(machine.Password) ||
                !(_machine.UserIdentifier ?? "").Equals(machine.UserIdentifier)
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
                throw new Exception("[InnerRepScraper] Ainda não foi definido um equipamento para o scraper");
            }
            return _machine;
        }

        /// <summary>
        /// Tick target for Repeat.Interval; it starts the scrape without awaiting it and always
        /// honours the sync delay.
        /// </summary>
        private void TriggerScraper()
        {
            _ = RunScraper(false);
        }
        
        /// <summary>
        /// Exceptions are logged and swallowed here, so a failed tick never breaks the repeating
        /// schedule. skipSyncTimeout set to true bypasses the delay for on-demand runs, and
        /// initialNsr overrides the starting NSR.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRepScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            if (!_machine.Active)
            {
                _logger.LogWarning(
                    "[InnerRepScraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo",
                    _machine.MachineId,
                    _machine.MachineName
                );
                return;
            }

            try
            {
                // A machine with no status entry counts as disconnected.
                bool isConnected = _machineConnectionStatusService.GetStatus(_machine.MachineId)?.Connected ?? false;

                if (isConnected)
                {
                    // On-demand runs leave _nextIteration untouched, so the timed schedule carries
                    // on as before.
                    if (skipSyncTimeout)
                    {
                        _logger.AppDebug("[InnerRepScraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ")");
                        await RecoverAfdData(initialNsr);
                    }
                    else
                    {
                        TimeSpan timeSpan = _nextIteration - DateTime.Now;
                        // Example: with _nextIteration two minutes ahead, TotalSeconds is 120 and
                        // this tick does nothing.
                        if (timeSpan.TotalSeconds <= 0)
                        {
                            string intervalInfo = "Configurado cadastro";
                            // A positive collector-wide override in milliseconds wins over the
                            // machine's own setting; for example, 30000 schedules the next
                            // recovery 30 seconds later.
                            if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                            {
                                intervalInfo = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                                _nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                            }
                            else
                            {
                                // Otherwise the machine's SyncTimeout is read as minutes; a value
                                // of 5 puts the next recovery five minutes ahead.
                                intervalInfo = "Configurado - " + float.Parse(_machine.SyncTimeout.ToString() ?? "1") + " minutos";
                                _nextIteration = DateTime.Now.AddMinutes(float.Parse(_machine.SyncTimeout.ToString() ?? "1"));
                            }

                            _logger.AppDebug("[InnerRepScraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + "). Intervalo: " + intervalInfo);
                            await RecoverAfdData(initialNsr);
                        }
                    }
                }
                else
                {
                    _logger.AppDebug("[InnerRepScraper] Não é possível recuperar marcações pois o equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ") está desconectado");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[InnerRepScraper] Erro ao recuperar marcações no equipamento ({id} - {name})", _machine.MachineId, _machine.MachineName);
                _logger.LogError(ex.Message);
                _logger.LogError(ex.StackTrace);
                _logger.LogError(ex.InnerException?.StackTrace);
            }
        }

        /// <summary>
        /// Fetches every AFD line from initialNsr on, stores the type-3 lines as records and moves
        /// the machine's LastRecoveredNsr forward; any error clears the busy flag, notifies
        /// observers with null and is rethrown to RunScraper.
        /// </summary>
        private async Task RecoverAfdData(int? initialNsr=null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRepScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            try
            {
                int recoveringRetriesLimit = 5;
                // With a recovery still running, each call adds one retry and returns; the fifth
                // call clears the flag and the counter and notifies null, so the next tick can
                // start again. Example: calls 1 to 4 log warnings, call 5 resets and throws.
                if (_recoveringActive)
                {
                    _recoveringRetries++;
                    if (_recoveringRetries >= recoveringRetriesLimit)
                    {
                        _recoveringActive = false;
                        _recoveringRetries = 0;
                        NotifyObservers(null);
                        _logger.LogWarning("[InnerRepScraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})",
                            recoveringRetriesLimit,
                            _machine.MachineId,
                            _machine.MachineName
                        );
                        // Thrown inside this try so that the catch below logs and rethrows it, and
                        // RunScraper then logs it again.
                        throw new Exception("After " + recoveringRetriesLimit + " retries" + " recovering data was restarted for machine");
                    }
                    else
                    {
                        _logger.LogWarning(
                            "[InnerRepScraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})",
                            _machine.MachineId,
                            _machine.MachineName,
                            _recoveringRetries,
                            recoveringRetriesLimit
                        );
                    }

                    return;
                }

                _recoveringRetries = 0;
            }
            catch (Exception ex)
            {
                _logger.LogError("[InnerRepScraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações", _machine.MachineId, _machine.MachineName);
                _logger.LogError(ex.Message);
                _logger.LogError(ex.StackTrace);
                throw;
            }

            try
            {
                _recoveringActive = true;
                int lastSavedNsr = _machine.LastRecoveredNsr;
                // Example: LastRecoveredNsr 120 with no initialNsr given requests lines from NSR
                // 121.
                initialNsr = initialNsr ?? lastSavedNsr + 1; 

                var afdResponse = await _innerRepCommunicator.GetAfdQueued(
                    initialNsr.Value
                );

                List<string> afd = afdResponse.Items;
                // Counts the recovered lines per AFD record type.
                var recordsRecovered = new Dictionary<int, int>();
                if (afd.Count > 0)
                {
                    List<PSWData.Entity.Models.Record> records = new();
                    int? currentExpedtedNsr = initialNsr;
                    foreach (string item in afd)
                    {
                        int nsr = AfdLegacyDataParser.ExtractNsr(item);

                        if(currentExpedtedNsr != nsr)
                        {
                            // Thrown before AddMany and Patch, so a broken sequence saves no
                            // records and leaves LastRecoveredNsr unchanged for the next try.
                            throw new Exception("Houve uma quebra na sequência de recebimento de NSR. Esperado: " + currentExpedtedNsr + " - Recebido: " + nsr);
                        }

                        currentExpedtedNsr = currentExpedtedNsr + 1 ?? null;

                        int? nsrType = AfdLegacyDataParser.ExtractNsrType(item);
                        // Lines with no type are skipped: they are not counted and they do not
                        // move lastSavedNsr.
                        if (nsrType != null)
                        {
                            int recordsCount = recordsRecovered.GetValueSafely<int, int>(nsrType.Value);
                            recordsRecovered.AddOrUpdate(nsrType.Value, recordsCount + 1);
                            // Types 6, 2, 4 and 5 are only logged; type 3 alone becomes a Record.
                            if (nsrType == 6)
                            {
                                var internalNsr = AfdLegacyDataParser.ParseMachineNsr(item);
                                _logger.LogInformation(
                                    "[InnerRepScraper] Evento no equipamento ({id} - {name}): " + internalNsr + " - " + item,
                                    _machine.MachineId,
                                    _machine.MachineName
                                );
                            }
                            else if (nsrType == 2)
                            {
                                _logger.LogInformation(
                                    "[InnerRepScraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}",
                                    nsr,
                                    _machine.MachineId,
                                    _machine.MachineName,
                                    item
                                );
                            }
                            else if (nsrType == 4)
                            {
                                _logger.LogInformation(
                                    "[InnerRepScraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}",
                                    nsr,
                                    _machine.MachineId,
                                    _machine.MachineName,
                                    item
                                );
                            }
                            else if (nsrType == 5)
                            {
                                _logger.LogInformation(
                                    "[InnerRepScraper] NSR {nsr}, envio de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}",
                                    nsr,
                                    _machine.MachineId,
                                    _machine.MachineName,
                                    item
                                );
                            }

                            if (nsrType == 3)
                            {
                                // The parsed PIS identifier is stored with identifier type "pis",
                                // Sent false and the raw line kept in Afd.
                                string identifierData = AfdLegacyDataParser.ExtractPis(item);

                                records.Add(new PSWData.Entity.Models.Record
                                {
                                    Machine = _machine.Id,
                                    DorbetraMachine = _machine.MachineId,
                                    Nsr = nsr,
                                    Pis = identifierData,
                                    IdentifierType = "pis",
                                    Afd = item,
                                    Sent = false,
                                    CreatedAt = DateTime.Now,
                                });
                                // Both branches take the communicator's LastNsr, so one typed line
                                // is enough to move the stored position to the end of the
                                // response.
                                lastSavedNsr = afdResponse.LastNsr;
                            }
                            else
                            {
                                lastSavedNsr = afdResponse.LastNsr;
                            }
                        }
                    }

                    // Runs whenever any line came back, even if none of them were type 3.
                    _recordService.AddMany(records);

                    _machine.LastRecoveredNsr = lastSavedNsr;
                    // Only LastRecoveredNsr is patched, so other fields held on the stored entity
                    // are not written back.
                    _machineService.Patch(_machine, new string[]{ "LastRecoveredNsr" });
                    _logger.LogInformation(
                        "[InnerRepScraper] Recuperado(s) "
                        + afd.Count
                        + " NSR(s) do equipamento "
                        + _machine.MachineName
                        + " - Último: "
                        + _machine.LastRecoveredNsr
                    );
                }
                else
                {
                    _logger.AppDebug(
                        "[InnerRepScraper] Não foram encontrados novos NSRs no equipamento " +
                        _machine.MachineName +
                        ". Recuperando NSRs apartir de: " +
                        initialNsr
                    );
                }

                _recoveringActive = false;
                // The success count sent to observers is the number under type 3, which are the
                // stored punch records.
                NotifyObservers(recordsRecovered.GetValueSafely<int, int>(3));
            }
            catch (Exception)
            {
                _recoveringActive = false;
                // A null count tells observers the recovery failed rather than found nothing.
                NotifyObservers(null);
                throw;
            }
        }

        /// <summary>
        /// Observers are keyed by observerId, so the same id can be used later to detach the
        /// callback.
        /// </summary>
        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            _observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            // Removing an id that is not registered does nothing.
            _observers.Remove(observerId);
        }

        private void NotifyObservers(int? recoveredRecords)
        {
            // Iterates over a copy, so a callback may attach or detach observers without breaking
            // the loop.
            foreach (var observer in _observers.ToList())
            {
                // Each callback receives this scraper, its own key and the count, or null.
                observer.Value(this, observer.Key, recoveredRecords);
            }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            return false;
        }
    }
}

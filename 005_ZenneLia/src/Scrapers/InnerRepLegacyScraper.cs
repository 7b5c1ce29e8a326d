/*
 * Periodically pulls AFD lines from one legacy time-clock machine through the communicator, turns
 * punch lines into Record rows and advances the machine's stored last-recovered NSR. Setup binds
 * the machine and configures the communicator. Start launches a repeating timer that calls
 * RunScraper, which checks connection status and throttles by the sync interval before
 * RecoverAfdData does the fetch. A recovering flag and a retry counter shared across calls keep
 * recoveries from overlapping, and observers attached by id are told the punch count, or null,
 * after each attempt. Stop resets the communicator queue and cancels the timer.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils;
using ZenneLia.Utils.Tasks;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Scrapers
{
    internal class InnerRepLegacyScraper : IScraper
    {
        /// <summary>
        /// Generated once per instance, so UniqueId tells scrapers apart even when two are bound to
        /// the same machine.
        /// </summary>
        private Guid _uniqueId = Guid.NewGuid();

        private readonly ILogger<InnerRepLegacyScraper> _logger;

        private readonly IInnerRepLegacyCommunicator _innerRepCommunicator;

        private readonly IMachineService _machineService;

        private readonly IMachineConnectionStatusService _machineConnectionStatusService;

        private readonly IRecordService _recordService;

        /// <summary>
        /// Null until Setup runs; RunScraper and RecoverAfdData return quietly while it is null,
        /// whereas GetMachine throws.
        /// </summary>
        private Machine? _machine;

        /// <summary>
        /// Non-null exactly while the scraper counts as started; Stop sets it back to null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Starts at construction time, so the first connected tick after Start recovers at once;
        /// after that, each scheduled recovery pushes it forward by the sync interval.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        /// <summary>
        /// True for the duration of a RecoverAfdData run; another call that finds it true counts as
        /// a retry instead of fetching.
        /// </summary>
        private bool _recoveringActive = false;

        /// <summary>
        /// Counts consecutive calls that found a recovery already in progress; reaching the limit
        /// in RecoverAfdData forces a reset.
        /// </summary>
        private int _recoveringRetries = 0;

        /// <summary>
        /// Keyed by observer id, so attaching twice with the same id replaces the earlier callback.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new Dictionary<string, RecoverRecordsCallBack>();

        private Action<bool, int> _onRecoveryCallback;

        public InnerRepLegacyScraper(
        ILogger<InnerRepLegacyScraper> logger,
        IInnerRepLegacyCommunicator innerRepCommunicator,
        IMachineService machineService,
        IMachineConnectionStatusService machineConnectionStatusService,
        IRecordService recordService
        )
        {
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
            get
            {
                // Only Stop clears the source, so cancelling the returned CancellationTokenSource
                // directly leaves Started true.
                return _cancellationTokenSource != null;
            }
        }

        public void Setup(Machine machine)
        {
            _machine = machine;

            // A null host or password becomes an empty string and the port is passed as text;
            // Setup also replaces _machine, which RefreshMachineInstance relies on when settings
            // change.
            var communicatorSettings = new Communicators.InnerRepLegacy.InnerRepLegacyCommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
            };
            _innerRepCommunicator.Setup(communicatorSettings);
        }
        public CancellationTokenSource? Start(bool? force, Action<bool, int> onRecoveryCallback)
        {
            _onRecoveryCallback = onRecoveryCallback;

            // A forced start stops any running loop first, so the check below throws only for a
            // second start that is not forced.
            if (force == true)
            {
                Stop();
            }

            if (Started == true)
            {
                throw new Exception("[InnerRepLegacyScraper] O Scraper já foi iniciado");
            }

            _cancellationTokenSource = new CancellationTokenSource();

            // The returned task is discarded; the loop's lifetime is tied to the token, whose
            // source is returned so the caller can cancel it.
            var _ = Repeat.Interval(TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval), TriggerScraper, _cancellationTokenSource.Token);
            return _cancellationTokenSource;
        }

        public void Stop()
        {
            // The communicator queue is reset even when the scraper was never started.
            _innerRepCommunicator.ResetQueue();
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested == false)
            {
                _cancellationTokenSource.Cancel();
            }

            _cancellationTokenSource = null;
        }

        public bool IsRecoveringActive()
        {
            return _recoveringActive;
        }

        public CancellationTokenSource? GetCancellationTokenSource()
        {
            return _cancellationTokenSource;
        }

        public void RefreshMachineInstance(Machine machine)
        {
            // MachineId identifies the device and must not change; the local Id may change with
            // only a warning.
            if (machine.MachineId.Equals(_machine.MachineId) == false)
            {
                _logger.LogError("[InnerRepLegacyScraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})", _machine.MachineId, machine.MachineId);
                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }
            if (machine.Id.Equals(_machine.Id) == false)
            {
                _logger.LogWarning("[InnerRepLegacyScraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})", _machine.Id, machine.Id);
            }

            // A change in host, port, password or user identifier goes through Setup so the
            // communicator is reconfigured; otherwise only the machine object is swapped. A null
            // host or password on the current instance is compared as an empty string.
            if ((_machine.Host ?? "").Equals(machine.Host) == false
            || _machine.Port.Equals(machine.Port) == false
            || (_machine.Password ?? "").Equals(machine.Password) == false
            || (_machine.UserIdentifier ?? "").Equals(machine.UserIdentifier) == false)
            {
                Setup(machine);
                return;
            }

            // Apenas atualiza outras informações que não afetam a instância
            _machine = machine;
        }

        public Machine GetMachine()
        {
            // Unlike RunScraper, which returns quietly, callers here get an exception when Setup
            // has not run.
            if (_machine == null)
            {
                throw new Exception("[InnerRepLegacyScraper] Ainda não foi definido um equipamento para o scraper");
            }

            return _machine;
        }

        /// <summary>
        /// Called by the repeating timer; the task is not awaited, and past the machine checks
        /// RunScraper catches its own errors.
        /// </summary>
        private void TriggerScraper()
        {
            RunScraper(false);
        }

        /// <summary>
        /// Public so callers can run a recovery on demand: skipSyncTimeout true bypasses the
        /// interval check, and initialNsr overrides the start position.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRepLegacyScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            if (_machine.Active == false)
            {
                _logger.LogWarning("[InnerRepLegacyScraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo", _machine.MachineId, _machine.MachineName);
                return;
            }

            try
            {
                var machineStatus = _machineConnectionStatusService.GetStatus(_machine.MachineId);
                // A machine with no status entry counts as disconnected, and the tick only logs.
                var isConnected = machineStatus?.Connected ?? false;
                if (isConnected)
                {
                    if (skipSyncTimeout)
                    {
                        _logger.AppDebug("[InnerRepLegacyScraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ")");
                        await RecoverAfdData(initialNsr);
                    }
                    else
                    {
                        // Timer ticks before _nextIteration do nothing. For example, with a
                        // SyncTimeout of 5 and no override, a recovery at 10:00 schedules the next
                        // for 10:05, and ticks in between fall through.
                        var diffTimespan = _nextIteration - DateTime.Now;
                        if (diffTimespan.TotalSeconds <= 0)
                        {
                            var debugInterval = "Configurado cadastro";
                            // A positive OverrideMachineSyncTimeout, in milliseconds, takes
                            // precedence over the machine's own SyncTimeout in minutes.
                            if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                            {
                                debugInterval = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                                _nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                            }
                            else
                            {
                                debugInterval = "Configurado - " + float.Parse(_machine.SyncTimeout.ToString() ?? "1") + " minutos";
                                _nextIteration = DateTime.Now.AddMinutes(float.Parse(_machine.SyncTimeout.ToString() ?? "1"));
                            }
                            _logger.AppDebug("[InnerRepLegacyScraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + "). Intervalo: " + debugInterval);

                            // _nextIteration is already moved forward before the fetch, so a
                            // failed recovery still waits the full interval before the next
                            // scheduled try.
                            await RecoverAfdData(initialNsr);
                        }
                    }
                }
                else
                {
                    _logger.AppDebug("[InnerRepLegacyScraper] Não é possível recuperar marcações pois o equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ") está desconectado");
                }
            }
            catch (Exception ex)
            {
                // Errors, including the forced reset thrown by RecoverAfdData, are logged here and
                // not rethrown, so later timer ticks keep calling.
                _logger.LogError("[InnerRepLegacyScraper] Erro ao recuperar marcações no equipamento ({id} - {name})", _machine.MachineId, _machine.MachineName);
                _logger.LogError(ex.Message);
                _logger.LogError(ex.StackTrace);
                _logger.LogError(ex.InnerException?.StackTrace);
            }
        }

        private async Task RecoverAfdData(int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRepLegacyScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            // Inicializa
            try
            {
                // Até quantas tentativas serão permitidas até o rescrape ser reiniciado
                var recoveringRetriesLimit = 5;

                // With a limit of 5, the first through fourth overlapping calls log and return.
                // The fifth clears the flag and counter, notifies observers with null and throws,
                // so the next call starts a fresh recovery.
                if (_recoveringActive == true)
                {
                    _recoveringRetries += 1;

                    if (_recoveringRetries >= recoveringRetriesLimit)
                    {
                        _recoveringActive = false;
                        _recoveringRetries = 0;
                        NotifyObservers(null);
                        _logger.LogWarning("[InnerRepLegacyScraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})", recoveringRetriesLimit, _machine.MachineId, _machine.MachineName);
                        throw new Exception("After " + recoveringRetriesLimit + " retries recovering data was restarted for machine");
                    }

                    _logger.LogWarning("[InnerRepLegacyScraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})", _machine.MachineId, _machine.MachineName, _recoveringRetries, recoveringRetriesLimit);
                    return;
                }
                else
                {
                    // A call that finds no recovery running resets the counter, so the limit
                    // counts only back-to-back overlaps.
                    _recoveringRetries = 0;
                }
            }
            catch (Exception)
            {
                // The exception is rethrown to RunScraper, which logs it again.
                _logger.LogError("[InnerRepLegacyScraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações", _machine.MachineId, _machine.MachineName);
                throw;
            }

            try
            {
                _recoveringActive = true;

                int lastSavedNsr = _machine.LastRecoveredNsr;
                // Without an explicit start, the fetch resumes after the stored NSR; for example,
                // a LastRecoveredNsr of 120 requests from 121.
                initialNsr = initialNsr == null ? lastSavedNsr + 1 : initialNsr;

                var afdResponse = await _innerRepCommunicator.GetAfdQueued((int)initialNsr);
                var afdData = afdResponse.Items;

                var recordsInserted = new Dictionary<int, int>();

                if (afdData.Count > 0)
                {
                    var records = new List<Record>();

                    // Lines must arrive with consecutive NSRs starting at initialNsr. Any gap
                    // throws before AddMany, so nothing from this batch is saved and
                    // LastRecoveredNsr stays unchanged, and the next run fetches the same range
                    // again.
                    var expectedNsr = initialNsr;
                    foreach (var afdLine in afdData)
                    {
                        var nsr = AfdLegacyDataParser.ExtractNsr(afdLine);

                        if (expectedNsr != nsr)
                        {
                            throw new Exception("Houve uma quebra na sequência de recebimento de NSR. Esperado: " + expectedNsr + " - Recebido: " + nsr);
                        }

                        expectedNsr = expectedNsr == null ? null : expectedNsr + 1;

                        var nsrTypeExtraction = AfdLegacyDataParser.ExtractNsrType(afdLine);
                        // Lines whose type cannot be extracted are skipped entirely: they are not
                        // counted, not stored and do not move lastSavedNsr.
                        if (nsrTypeExtraction != null)
                        {
                            var nsrType = (int)nsrTypeExtraction;

                            // Tallies lines per NSR type; the entry for type 3 becomes the count
                            // passed to observers.
                            var nsrTypeCount = recordsInserted.GetValueSafely(nsrType);
                            recordsInserted.AddOrUpdate(nsrType, nsrTypeCount + 1);

                            switch (nsrType)
                            {
                                case 6:
                                    var eventType = AfdLegacyDataParser.ParseMachineNsr(afdLine);
                                    _logger.LogInformation("[InnerRepLegacyScraper] Evento no equipamento ({id} - {name}): " + eventType + " - " + afdLine, _machine.MachineId, _machine.MachineName);
                                    break;
                                case 2:
                                    _logger.LogInformation("[InnerRepLegacyScraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, afdLine);
                                    break;
                                case 4:
                                    _logger.LogInformation("[InnerRepLegacyScraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, afdLine);
                                    break;
                                case 5:
                                    _logger.LogInformation("[InnerRepLegacyScraper] NSR {nsr}, envio de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, afdLine);
                                    break;
                                default:
                                    break;
                            }

                            // Only type 3 lines become Record rows; other types are at most logged
                            // above and only move lastSavedNsr.
                            if (nsrType != 3)
                            {
                                // lastSavedNsr takes the response's LastNsr rather than this
                                // line's NSR, so the stored position jumps to whatever the
                                // communicator reports as last for the batch.
                                lastSavedNsr = afdResponse.LastNsr;
                                continue;
                            }

                            var pis = AfdLegacyDataParser.ExtractPis(afdLine);
                            records.Add(new Record()
                            {
                                Machine = _machine.Id,
                                DorbetraMachine = _machine.MachineId,
                                Nsr = nsr,
                                Pis = pis,
                                IdentifierType = "pis",
                                Afd = afdLine,
                                Sent = false,
                                CreatedAt = DateTime.Now,
                            });

                            lastSavedNsr = afdResponse.LastNsr;
                        }
                    }

                    // Records are stored as unsent; AddMany runs even when the batch held no type
                    // 3 lines.
                    _recordService.AddMany(records);

                    // Zero is treated as no position; only the LastRecoveredNsr column of the
                    // stored machine is patched.
                    if (lastSavedNsr != 0)
                    {
                        _machine.LastRecoveredNsr = lastSavedNsr;
                        _machineService.Patch(_machine, new[] { "LastRecoveredNsr" });
                    }

                    _logger.LogInformation("[InnerRepLegacyScraper] Recuperado(s) " + afdData.Count + " NSR(s) do equipamento " + _machine.MachineName + " - Último: " + _machine.LastRecoveredNsr);
                }
                else
                {
                    _logger.AppDebug("[InnerRepLegacyScraper] Não foram encontrados novos NSRs no equipamento " + _machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr);
                }

                _recoveringActive = false;
                // Success notifies observers with the number of punch lines in this batch.
                NotifyObservers(recordsInserted.GetValueSafely(3)); // 3 = Marcação
            }
            catch (Exception)
            {
                // Any failure clears the flag and notifies observers with null before the
                // exception goes up to RunScraper.
                _recoveringActive = false;
                NotifyObservers(null);
                throw;
            }
        }

        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            // Re-attaching an existing id replaces its callback.
            _observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            _observers.Remove(observerId);
        }

        private void NotifyObservers(int? recoveredRecords)
        {
            // Iterates over a snapshot, so a callback may attach or detach observers without
            // breaking the loop.
            foreach (var observer in _observers.ToList())
            {
                // Each callback receives this scraper, its own id and the count, where null marks
                // a failed or reset recovery.
                observer.Value(this, observer.Key, recoveredRecords);
            }
        }

        public bool CanRestartAfterContinuesFailure()
        {
            // This scraper always reports that it cannot be restarted after continued failures.
            return false;
        }
    }
}

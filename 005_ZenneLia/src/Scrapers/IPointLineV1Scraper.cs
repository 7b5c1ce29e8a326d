/*
 * Periodically pulls AFD lines from a time-clock device through the IPointLine communicator,
 * stores the record-type lines as Record entities and advances the machine's last recovered NSR.
 * Setup must run before Start, because Start schedules TriggerScraper on a fixed interval and each
 * tick calls RunScraper without awaiting it. RunScraper checks that a machine is assigned, active
 * and connected, and that its sync timeout has elapsed, before calling RecoverAfdData. The
 * _recoveringActive flag and its retry counter keep recoveries from overlapping. Observers
 * registered by id receive the count of recovered records, or null when a recovery fails or is
 * reset.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Communicators.IPointLineV1.Interfaces;
using ZenneLia.Communicators.IPointLineV1;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Tasks;
using ZenneLia.Communicators.IPointLineV1.Response;
using ZenneLia.Utils.Enums;

namespace ZenneLia.Scrapers
{
    public class IPointLineV1Scraper : IScraper
    {
        /// <summary>
        /// Assigned once in the constructor and exposed through UniqueId.
        /// </summary>
        private Guid _uniqueId;
        private readonly ILogger<IPointLineV1Scraper> _logger;
        private readonly IIPointLineV1Communicator _iPointLineCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;

        /// <summary>
        /// Starts at construction time, so the first timed run recovers at once; each timed
        /// recovery moves it forward by the sync interval.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        private Machine? _machine;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// True while RecoverAfdData is fetching and parsing; _recoveringRetries counts the calls
        /// that found it still set.
        /// </summary>
        private bool _recoveringActive = false;
        private int _recoveringRetries = 0;

        /// <summary>
        /// Replaced by Start on every call.
        /// </summary>
        Action<bool, int>? _onRecoveryCallback;
        /// <summary>
        /// Keyed by observer id, so attaching again with the same id replaces the earlier callback.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new();

        public IPointLineV1Scraper(
            ILogger<IPointLineV1Scraper> logger,
            IIPointLineV1Communicator iPointLineCommunicator,
            IMachineService machineService,
            IMachineConnectionStatusService machineConnectionStatusService,
            IRecordService recordService)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _iPointLineCommunicator = iPointLineCommunicator;
            _machineService = machineService;
            _machineConnectionStatusService = machineConnectionStatusService;
            _recordService = recordService;
        }

        public Guid UniqueId
            => _uniqueId;

        public bool Started
            => _cancellationTokenSource != null;

        /// <summary>
        /// Keeps the machine and configures the communicator from it; a null host, password or
        /// identifier is sent as an empty string and the port as its string form.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            var settings = new IPointLineV1CommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? ""
            };
            this._iPointLineCommunicator.Setup(settings);
        }

        /// <summary>
        /// With force == true a running scraper is stopped first and restarted; otherwise a second
        /// Start throws. The repeating task is discarded, so it can only be stopped through the
        /// returned token source.
        /// </summary>
        public CancellationTokenSource Start(bool? force, Action<bool, int> onRecoveryCallback)
        {
            this._onRecoveryCallback = onRecoveryCallback;

            if (force == true) this.Stop();

            if (this.Started)
            {
                throw new Exception("[IPointLineV1Scraper] O Scraper já foi iniciado");
            }

            this._cancellationTokenSource = new();

            _ = Repeat.Interval(
                TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval),
                this.TriggerScraper,
                this._cancellationTokenSource.Token);

            return this._cancellationTokenSource;
        }

        /// <summary>
        /// Resets the communicator queue even when the scraper was never started; clearing the
        /// source makes Started false so Start can be called again.
        /// </summary>
        public void Stop()
        {
            _iPointLineCommunicator.ResetQueue();
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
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
            => _cancellationTokenSource;

        /// <summary>
        /// Needs Setup to have run first, since _machine is dereferenced directly. A different
        /// MachineId throws, while a different local Id only logs a warning.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (!machine.MachineId.Equals(_machine!.MachineId))
            {
                this._logger.LogError("[IPointLineV1Scraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})", this._machine.MachineId, machine.MachineId);
                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }

            if (!machine.Id.Equals(_machine.Id))
            {
                this._logger.LogWarning("[IPointLineV1Scraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})", this._machine.Id, machine.Id);
            }

            // If any connection field differs, Setup reconfigures the communicator and stores the
            // new machine; otherwise only the instance is swapped. A null field on the current
            // side is compared as "", so a null Host on both sides still counts as a change.
            if (!(_machine.Host ?? "").Equals(machine.Host)
                || !(_machine.Port).Equals(machine.Port)
                || !(_machine.Password ?? "").Equals(machine.Password)
                || !(_machine.UserIdentifier ?? "").Equals(machine.UserIdentifier))
            {
                this.Setup(machine);
            }
            else
            {
                this._machine = machine;
            }
        }

        public Machine GetMachine()
        {
            if (this._machine == null)
            {
                throw new Exception("[IPointLineV1Scraper] Ainda não foi definido um equipamento para o scraper");
            }

            return this._machine;
        }

        /// <summary>
        /// Fire-and-forget: RunScraper catches its own exceptions, so nothing escapes into the
        /// interval loop.
        /// </summary>
        private void TriggerScraper()
        {
            _ = this.RunScraper(false).ConfigureAwait(false);
        }

        /// <summary>
        /// skipSyncTimeout bypasses the _nextIteration timer and recovers at once; initialNsr, when
        /// given, overrides the stored starting NSR.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (this._machine == null)
            {
                this._logger.AppDebug("[IPointLineV1Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            if (this._machine.Active != true)
            {
                this._logger.LogWarning(
                    "[IPointLineV1Scraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo",
                    this._machine.MachineId,
                    this._machine.MachineName
                );
                return;
            }

            try
            {
                // A machine with no status entry is treated as disconnected.
                var isConnected = _machineConnectionStatusService.GetStatus(this._machine.MachineId)?.Connected ?? false;

                if (isConnected)
                {
                    if (skipSyncTimeout == true)
                    {
                        this._logger.AppDebug("[IPointLineV1Scraper] Recuperando marcações no equipamento (" + this._machine.MachineId + " - " + this._machine.MachineName + ")");
                        await this.RecoverAfdData(initialNsr);
                    }
                    else
                    {
                        // For example, if _nextIteration is 30 seconds ahead, the delta is
                        // positive and this tick does nothing.
                        var nextDelta = this._nextIteration - DateTime.Now;
                        if (nextDelta.TotalSeconds <= 0)
                        {
                            var intervalOrigin = "Configurado cadastro";
                            // A positive worker override in milliseconds wins; otherwise the
                            // machine's SyncTimeout is read as minutes, so SyncTimeout 5 schedules
                            // the next run five minutes later. The timer moves before the recovery
                            // runs, so a failed recovery does not shorten the wait.
                            if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                            {
                                intervalOrigin = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                                this._nextIteration = DateTime
                                    .Now
                                    .AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                            }
                            else
                            {
                                intervalOrigin = "Configurado - " + float.Parse(this._machine.SyncTimeout.ToString() ?? "1") + " minutos";
                                this._nextIteration = DateTime
                                    .Now
                                    .AddMinutes(float.Parse(this._machine.SyncTimeout.ToString() ?? "1"));
                            }

                            this._logger.AppDebug("[IPointLineV1Scraper] Recuperando marcações no equipamento (" + this._machine.MachineId + " - " + this._machine.MachineName + "). Intervalo: " + intervalOrigin);
                            await RecoverAfdData(initialNsr);
                        }
                    }
                }
                else
                {
                    this._logger.AppDebug("[IPointLineV1Scraper] Não é possível recuperar marcações pois o equipamento (" + this._machine.MachineId + " - " + this._machine.MachineName + ") está desconectado");
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(
                    "[IPointLineV1Scraper] Erro ao recuperar marcações no equipamento ({id} - {name})",
                    this._machine.MachineId,
                    this._machine.MachineName
                );
                this._logger.LogError(ex.Message);
                this._logger.LogError(ex.StackTrace);
                this._logger.LogError(ex.InnerException?.StackTrace);
            }
        }

        /// <summary>
        /// The first block handles re-entry. While a recovery is still marked active, calls one to
        /// four only count and return. On the fifth call the counter reaches 5, the flag and
        /// counter are cleared, observers get null, and the thrown exception is logged, rethrown
        /// and finally logged again by RunScraper.
        /// </summary>
        private async Task RecoverAfdData(int? initialNsr = null)
        {
            if (this._machine == null)
            {
                this._logger.AppDebug("[IPointLineV1Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            try
            {
                var maxRetries = 5;
                if (this._recoveringActive == true)
                {
                    this._recoveringRetries++;

                    if (this._recoveringRetries >= maxRetries)
                    {
                        this._recoveringActive = false;
                        this._recoveringRetries = 0;

                        var recoveredRecords = (int?)null;
                        this.NotifyObservers(recoveredRecords);

                        this._logger.LogWarning("[IPointLineV1Scraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})", maxRetries, this._machine.MachineId, this._machine.MachineName);
                        throw new Exception("After " + maxRetries + " retries recovering data was restarted for machine");
                    }

                    this._logger.LogWarning("[IPointLineV1Scraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})", this._machine.MachineId, this._machine.MachineName, this._recoveringRetries, maxRetries);
                    return;
                }
                // Reached only when no recovery is active, so the retry count restarts.
                this._recoveringRetries = 0;
            }
            catch (Exception ex)
            {
                this._logger.LogError("[IPointLineV1Scraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações", this._machine.MachineId, this._machine.MachineName);
                this._logger.LogError(ex.Message);
                this._logger.LogError(ex.StackTrace);

                throw;
            }

            try
            {
                // Set before the remote call so that a tick arriving during the await sees the
                // recovery in progress.
                this._recoveringActive = true;

                var lastSavedNsr = this._machine.LastRecoveredNsr;
                // Defaults to one past the stored value; for example, a LastRecoveredNsr of 120
                // requests lines from 121.
                initialNsr = initialNsr != null ? initialNsr : lastSavedNsr + 1;

                var response = await _iPointLineCommunicator.GetAfdQueued(initialNsr.Value);
                var lines = response.Items;
                var recordsByType = new Dictionary<int, int>();

                if (lines.Count > 0)
                {
                    var records = new List<Record>();

                    // Tracks the NSR expected next. On a gap the cursor is logged and realigned;
                    // for example, expecting 121 and receiving 125 logs the break and moves the
                    // cursor to 126.
                    int? cursorNsr = initialNsr;
                    foreach (var line in lines)
                    {
                        var nsr = AfdLegacyDataParser.ExtractNsr(line);

                        if (cursorNsr != nsr)
                        {
                            this._logger.LogInformation("[IPointLineV1Scraper] Houve uma quebra na sequência de recebimento de NSR. Esperado: " + cursorNsr + " - Recebido: " + nsr);
                            cursorNsr = nsr;
                        }
                        cursorNsr = cursorNsr != null ? cursorNsr + 1 : null;

                        var nsrType = AfdLegacyDataParser.ExtractNsrType(line);
                        // Lines with no readable type are neither counted nor stored, and they do
                        // not move lastSavedNsr.
                        if (nsrType != null)
                        {
                            var nsrTypes = recordsByType.GetValueSafely(nsrType.Value);
                            recordsByType.AddOrUpdate(nsrType.Value, nsrTypes + 1);

                            // Non-record types are counted and still advance lastSavedNsr to the
                            // response's LastNsr, but they are not stored as records.
                            if ((int)nsrType != (int)NsrType.RECORD)
                            {
                                lastSavedNsr = response.LastNsr;
                                continue;
                            }

                            var pis = AfdLegacyDataParser.ExtractPis(line);
                            records.Add(new Record()
                            {
                                Machine = this._machine.Id,
                                DorbetraMachine = this._machine.MachineId,
                                Nsr = nsr,
                                Pis = pis,
                                IdentifierType = "pis",
                                Afd = line,
                                Sent = false,
                                CreatedAt = DateTime.Now
                            });
                            lastSavedNsr = response.LastNsr;
                        }
                    }

                    // Called even when the list is empty, for example when every line was a
                    // non-record type.
                    this._recordService.AddMany(records);

                    // lastSavedNsr becomes response.LastNsr once any typed line is seen; otherwise
                    // it keeps the stored value. It is persisted only when nonzero, and Patch is
                    // limited to that one column.
                    if (lastSavedNsr != 0)
                    {
                        this._machine.LastRecoveredNsr = lastSavedNsr;
                        this._machineService.Patch(this._machine, new string[] { "LastRecoveredNsr" });
                    }

                    this._logger.LogInformation("[IPointLineV1Scraper] Recuperado(s) " + lines.Count + " NSR(s) do equipamento " + this._machine.MachineName + " - Último: " + this._machine.LastRecoveredNsr);
                }
                else
                {
                    this._logger.AppDebug("[IPointLineV1Scraper] Não foram encontrados novos NSRs no equipamento " + this._machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr);
                }

                // The flag is cleared before observers run; they receive the RECORD-type count
                // from recordsByType, not the total line count.
                this._recoveringActive = false;

                var recoveredRecords = recordsByType.GetValueSafely((int)NsrType.RECORD);
                this.NotifyObservers(recoveredRecords);
            }
            catch (Exception)
            {
                // On failure the flag is cleared and observers get null before the exception
                // propagates to RunScraper.
                this._recoveringActive = false;
                var recoveredRecords = (int?)null;
                this.NotifyObservers(recoveredRecords);
                throw;
            }
        }

        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            this._observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            this._observers.Remove(observerId);
        }

        /// <summary>
        /// Iterates a copy so that callbacks can attach or detach observers without altering the
        /// dictionary being enumerated.
        /// </summary>
        private void NotifyObservers(int? recoveredRecords)
        {
            foreach (var item in _observers.ToList())
            {
                item.Value.Invoke(this, item.Key, recoveredRecords);
            }
        }

        /// <summary>
        /// Fixed at false for this scraper.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            return false;
        }
    }
}

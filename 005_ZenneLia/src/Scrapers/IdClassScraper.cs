/*
 * Periodically pulls raw AFD lines from an IdClass time clock through the communicator, checks
 * that their NSR numbers are consecutive, stores type 3 entries as unsent Records and advances the
 * machine's LastRecoveredNsr checkpoint. Setup must run first to bind a Machine and configure the
 * communicator. Start then schedules TriggerScraper on a fixed interval until Stop cancels the
 * token. RunScraper decides whether a pass is due (machine active, connected, sync interval
 * elapsed) and RecoverAfdData does the fetch. _recoveringActive, _recoveringRetries and
 * _continuousFailureCounter carry state between passes, and observers are told the outcome of each
 * recovery.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Communicators.IdClass;
using ZenneLia.Communicators.IdClass.Interfaces;
using ZenneLia.Communicators.IdClass.Response;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenneLia.Scrapers
{
    /// <summary>
    /// One instance serves one machine; RefreshMachineInstance refuses a different MachineId.
    /// </summary>
    public class IdClassScraper : IScraper
    {
        /// <summary>
        /// A new identifier is generated per instance in the constructor and is only exposed
        /// through UniqueId.
        /// </summary>
        private Guid _uniqueId;

        private readonly ILogger<IdClassScraper> _logger;

        private readonly IIdClassCommunicator _idClassCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;

        /// <summary>
        /// Null until Setup; RunScraper and RecoverAfdData return early while it is null,
        /// GetMachine throws, and RefreshMachineInstance dereferences it with the null-forgiving
        /// operator, so calling that before Setup raises a NullReferenceException.
        /// </summary>
        private Machine? _machine;

        /// <summary>
        /// A non-null source is what Started reports; Stop cancels it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Starts at construction time, so the first timed pass after Start is due immediately.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        /// <summary>
        /// True while RecoverAfdData is between marking itself active and finishing, so overlapping
        /// timer ticks are turned away instead of fetching the same NSRs twice.
        /// </summary>
        private bool _recoveringActive;
        /// <summary>
        /// Counts calls that found a recovery already active; reaching 5 clears a stuck active
        /// flag.
        /// </summary>
        private int _recoveringRetries;

        /// <summary>
        /// Incremented for each exception that reaches RunScraper's catch and reset to 0 after each
        /// recovery that returns normally; CanRestartAfterContinuesFailure compares it against 5.
        /// </summary>
        private int _continuousFailureCounter;

        /// <summary>
        /// Keyed by observer id, so attaching again with the same id replaces the earlier callback.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new();

        /// <summary>
        /// Receives (true, line count) right after a fetch and (false, 0) when the machine is
        /// disconnected or a recovery fails.
        /// </summary>
        private Action<bool, int>? _onRecoveryCallback;

        public IdClassScraper(
            ILogger<IdClassScraper> logger,
            IIdClassCommunicator idClassCommunicator,
            IMachineService machineService,
            IMachineConnectionStatusService machineConnectionStatusService,
            IRecordService recordService
        )
        {
            this._uniqueId = Guid.NewGuid();

            this._logger = logger;

            this._idClassCommunicator = idClassCommunicator;

            this._machineService = machineService;

            this._machineConnectionStatusService = machineConnectionStatusService;

            this._recordService = recordService;
        }

        public Guid UniqueId => this._uniqueId;

        public bool Started => this._cancellationTokenSource != null;

        /// <summary>
        /// Null Host, Username or Password become empty strings, and the 671 flag depends only on
        /// the exact model string "ID_CLASS_671", the same check that later picks "cpf" over "pis"
        /// for records.
        /// </summary>
        public void Setup(Machine machine)
        {
            this._machine = machine;

            IdClassCommunicatorSettings settings = new()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                User = machine.Username ?? "",
                Password = machine.Password ?? "",
                Is671Version = machine.MachineModel == "ID_CLASS_671",
            };

            this._idClassCommunicator.Setup(settings: settings);
        }

        /// <summary>
        /// The recovery callback is stored before the started check, so a call that throws because
        /// the scraper is already running still replaces it. With force true, Stop runs first and
        /// the start always proceeds. The interval task is not awaited; the returned source is the
        /// handle that ends it.
        /// </summary>
        public CancellationTokenSource Start(bool? force, Action<bool, int>? onRecoveryCallback)
        {
            this._onRecoveryCallback = onRecoveryCallback;

            if (force == true)
            {
                this.Stop();
            }

            if (this.Started)
            {
                throw new Exception("[IdClassScraper] O Scraper já foi iniciado");
            }

            this._cancellationTokenSource = new();

            Task task = Repeat.Interval(
                TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval),
                this.TriggerScraper,
                this._cancellationTokenSource.Token
            );

            return this._cancellationTokenSource;
        }

        /// <summary>
        /// The communicator queue is reset before cancelling.
        /// </summary>
        public void Stop()
        {
            this._idClassCommunicator.ResetQueue();

            // The source is cancelled when still active and cleared either way, so Started
            // turns false also for a source cancelled elsewhere.
            if (this._cancellationTokenSource != null && !this._cancellationTokenSource.IsCancellationRequested)
            {
                this._cancellationTokenSource.Cancel();
            }

            this._cancellationTokenSource = null;
        }

        public bool IsRecoveringActive() => this._recoveringActive;

        public CancellationTokenSource? GetCancellationTokenSource() => this._cancellationTokenSource;

        /// <summary>
        /// A different MachineId throws after logging, while a different local Id only logs a
        /// warning and is accepted. The communicator is reconfigured only when Host, Port, Username
        /// or Password differ; Setup then also stores the new instance. A null Host, Username or
        /// Password on the new instance never equals the stored side (which is read as an empty
        /// string), so that case also goes through Setup.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (!machine.MachineId.Equals(this._machine!.MachineId))
            {
                this._logger.LogError(
                    "[IdClassScraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})",
                    this._machine.MachineId,
                    machine.MachineId
                );

                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }
            else if (!machine.Id.Equals(this._machine.Id))
            {
                this._logger.LogWarning(
                    "[IdClassScraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})",
                    this._machine.Id,
                    machine.Id
                );
            }

            if (
                !(this._machine.Host ?? "").Equals(machine.Host)
                || !this._machine.Port.Equals(machine.Port)
                || !(this._machine.Username ?? "").Equals(machine.Username)
                || !(this._machine.Password ?? "").Equals(machine.Password)
            )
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
            if (this._machine is null)
            {
                throw new Exception("[IdClassScraper] Ainda não foi definido um equipamento para o scraper");
            }

            return this._machine;
        }

        /// <summary>
        /// Callbacks run from NotifyObservers at the end of every recovery attempt, including
        /// aborted ones.
        /// </summary>
        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            this._observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            this._observers.Remove(observerId);
        }

        /// <summary>
        /// Iterates a ToList snapshot so a callback may attach or detach observers without breaking
        /// the enumeration. A null count means the recovery failed or was abandoned; otherwise it
        /// is the number of type 3 lines in the batch.
        /// </summary>
        private void NotifyObservers(int? recoveredRecords)
        {
            IEnumerable<KeyValuePair<string, RecoverRecordsCallBack>> onlyObservers = this._observers.ToList();

            foreach (KeyValuePair<string, RecoverRecordsCallBack> entry in onlyObservers)
            {
                entry.Value.Invoke(
                    scraper: this,
                    observerId: entry.Key,
                    recoveredRecords: recoveredRecords
                );
            }
        }

        /// <summary>
        /// Called by Repeat.Interval on every tick; the returned task is not awaited, and
        /// RunScraper catches its own exceptions.
        /// </summary>
        private void TriggerScraper()
        {
            this.RunScraper(false);
        }

        /// <summary>
        /// With skipSyncTimeout true the recovery runs at once and _nextIteration is left
        /// unchanged; otherwise it runs only once _nextIteration has passed, and ticks before that
        /// do nothing. A disconnected machine only fires the callback with (false, 0) and leaves
        /// the failure counter as it is.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (this._machine is null)
            {
                this._logger.AppDebug("[IdClassScraper] Um scraper sem equipamento atribuído foi abortado");

                return;
            }

            if (!this._machine.Active)
            {
                this._logger.LogWarning(
                    "[IdClassScraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo",
                    this._machine.MachineId, this._machine.MachineName
                );

                return;
            }

            try
            {
                // A missing status entry counts as disconnected.
                bool connected = this._machineConnectionStatusService.GetStatus(this._machine.MachineId)?.Connected ?? false;

                if (connected)
                {
                    if (skipSyncTimeout)
                    {
                        this._logger.AppDebug(
                            "[IdClassScraper] " + "Recuperando marcações no equipamento (" +
                            this._machine.MachineId + " - " + this._machine.MachineName + ")"
                        );

                        await this.RecoverAfdData(initialNsr);

                        // Reached only when RecoverAfdData returned without throwing, which
                        // includes its early returns for an already active recovery.
                        this._continuousFailureCounter = 0;

                        return;
                    }

                    TimeSpan diff = this._nextIteration - DateTime.Now;
                    if (diff.TotalSeconds <= 0)
                    {
                        string timeoutDescription = "Configurado cadastro";

                        // A positive worker override, in milliseconds, takes precedence over the
                        // machine's own SyncTimeout, in minutes. For example, an override of 30000
                        // schedules the next pass 30 s ahead, while SyncTimeout 5 with no override
                        // schedules it 5 minutes ahead.
                        if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                        {
                            timeoutDescription =
                                "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout.ToString() + " ms";

                            this._nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                        }
                        else
                        {
                            timeoutDescription = "Configurado - "
                                + float.Parse(this._machine.SyncTimeout.ToString() ?? "1").ToString()
                                + " minutos";

                            // The next time is set before the recovery starts, so a failed pass
                            // still waits a full interval before the next timed attempt.
                            this._nextIteration = DateTime.Now.AddMinutes(float.Parse(this._machine.SyncTimeout.ToString() ?? "1"));
                        }

                        this._logger.AppDebug(
                            "[IdClassScraper] " + "Recuperando marcações no equipamento (" +
                            this._machine.MachineId + " - " + this._machine.MachineName + "). Intervalo: " + timeoutDescription
                        );

                        await this.RecoverAfdData(initialNsr);

                        this._continuousFailureCounter = 0;

                        return;
                    }
                }
                else
                {
                    this._onRecoveryCallback?.Invoke(false, 0);

                    this._logger.AppDebug(
                        "[IdClassScraper] " + "Não é possível recuperar marcações pois o equipamento (" +
                        this._machine.MachineId + " - " + this._machine.MachineName + ") está desconectado"
                    );
                }
            }
            catch (Exception e)
            {
                // Exceptions rethrown by RecoverAfdData land here, including NSR sequence breaks.
                this._continuousFailureCounter++;

                this._logger.LogError(
                    "[IdClassScraper] Erro ao recuperar marcações no equipamento ({id} - {name})",
                    this._machine.MachineId,
                    this._machine.MachineName
                );
                this._logger.LogError(e.Message);
                this._logger.LogError(e.StackTrace);
                this._logger.LogError(e.InnerException?.StackTrace);
            }
        }

        /// <summary>
        /// Runs in two phases: a reentry guard, then the fetch, parse and save. The guard lets four
        /// overlapping calls return with a warning (retries 1/5 to 4/5); the fifth clears the
        /// active flag and the counter, notifies observers with null and returns without fetching,
        /// so the next call fetches normally. A call made while nothing is active resets the retry
        /// count to 0.
        /// </summary>
        private async Task RecoverAfdData(
            int? initialNsr = null
        )
        {
            if (this._machine is null)
            {
                this._logger.AppDebug("[IdClassScraper] Um scraper sem equipamento atribuído foi abortado");

                return;
            }

            int maxRetries;
            int? lastCheckedNsr;

            try
            {
                maxRetries = 5;

                if (this._recoveringActive)
                {
                    this._recoveringRetries++;

                    if (this._recoveringRetries >= maxRetries)
                    {
                        this._recoveringActive = false;
                        this._recoveringRetries = 0;

                        this.NotifyObservers(null);

                        this._logger.LogWarning(
                            "[IdClassScraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})",
                            maxRetries,
                            this._machine.MachineId,
                            this._machine.MachineName
                        );

                        return;
                    }
                    else
                    {
                        this._logger.LogWarning(
                            "[IdClassScraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})",
                            this._machine.MachineId, this._machine.MachineName,
                            this._recoveringRetries, maxRetries
                        );

                        return;
                    }
                }
                else
                {
                    this._recoveringRetries = 0;
                }
            }
            catch (Exception e)
            {
                // The active flag is cleared before the exception is rethrown.
                this._recoveringActive = false;

                this._logger.LogError(
                    "[IdClassScraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações",
                    this._machine.MachineId, this._machine.MachineName
                );
                this._logger.LogError(e.Message);
                this._logger.LogError(e.StackTrace);

                throw;
            }

            try
            {
                // Set before awaiting the fetch so that a tick arriving during the network call is
                // caught by the guard.
                this._recoveringActive = true;

                int lastSavedNsr = this._machine.LastRecoveredNsr;

                // Without an explicit start the request begins after the checkpoint, for example
                // LastRecoveredNsr 120 requests from NSR 121.
                initialNsr = initialNsr ?? (lastSavedNsr + 1);

                GetAfdResponse afdApiResponse = await this._idClassCommunicator.GetAfdAsync(initialNsr.Value);

                List<string> items = afdApiResponse.items;

                // The count covers every returned line, whatever its type.
                this._onRecoveryCallback?.Invoke(true, items.Count);

                Dictionary<int, int> nsrTypeCounter = new();

                if (items.Count > 0)
                {
                    List<Record> afdRecords = new();

                    // Each line must carry exactly the expected NSR. For a request from 121
                    // returning 121, 122, 124, the third line throws "Esperado: 123 - Recebido:
                    // 124". Since saving and patching follow the loop, nothing from that batch is
                    // stored.
                    lastCheckedNsr = initialNsr;

                    foreach (string afdRaw in items)
                    {
                        int machineNsr = AfdLegacyDataParser.ExtractNsr(afdRaw);

                        if (lastCheckedNsr != machineNsr)
                        {
                            throw new Exception(
                                "Houve uma quebra na sequência de recebimento de NSR. Esperado: " +
                                lastCheckedNsr.ToString() + " - Recebido: " + machineNsr.ToString()
                            );
                        }

                        lastCheckedNsr = (lastCheckedNsr == null) ? null : (lastCheckedNsr + 1);

                        // Character 9 (the tenth) of the raw line is read as the entry type. Type 3 is
                        // the only type stored as a Record, types 2, 4, 5 and 6 are only logged,
                        // and other types are only counted. A blank field skips counting, but the
                        // NSR sequence has already been checked.
                        string nsrType = afdRaw.JSubstring(9, 10);

                        if (!nsrType.Equals(String.Empty))
                        {
                            // A non-numeric type character makes int.Parse throw, which aborts the
                            // whole batch the same way a sequence break does.
                            int nsrTypeNumber = int.Parse(nsrType);

                            int nsrTypeValue = nsrTypeCounter.GetValueSafely(nsrTypeNumber);

                            nsrTypeCounter.AddOrUpdate(nsrTypeNumber, nsrTypeValue + 1);

                            if (nsrTypeNumber == 6)
                            {
                                string machineData = AfdLegacyDataParser.ParseMachineNsr(afdRaw);

                                this._logger.LogInformation(
                                    "[IdClassScraper] Evento no equipamento ({id} - {name}): " + machineData + " - " + afdRaw,
                                    this._machine.MachineId, this._machine.MachineName
                                );
                            }
                            else if (nsrTypeNumber == 2)
                            {
                                this._logger.LogInformation(
                                    "[IdClassScraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }
                            else if (nsrTypeNumber == 4)
                            {
                                this._logger.LogInformation(
                                    "[IdClassScraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }
                            else if (nsrTypeNumber == 5)
                            {
                                this._logger.LogInformation(
                                    "[IdClassScraper] NSR {nsr}, alteração de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }

                            // Any line with a type moves the checkpoint to the response's lastNsr,
                            // not to the line's own NSR. A batch whose lines all have a blank type
                            // leaves the checkpoint at its stored value.
                            if (nsrTypeNumber != 3)
                            {
                                lastSavedNsr = afdApiResponse.lastNsr;
                            }
                            else
                            {
                                // Records are created unsent; the identifier is stored as PIS or
                                // CPF depending on the same model check used in Setup.
                                string pis = AfdLegacyDataParser.ExtractPis(afdRaw);

                                afdRecords.Add(new Record()
                                {
                                    Machine = this._machine.Id,
                                    DorbetraMachine = this._machine.MachineId,
                                    Nsr = machineNsr,
                                    Pis = pis,
                                    IdentifierType = this._machine.MachineModel == "ID_CLASS_671" ? "cpf" : "pis",
                                    Afd = afdRaw,
                                    Sent = false,
                                    CreatedAt = DateTime.Now,
                                });

                                lastSavedNsr = afdApiResponse.lastNsr;
                            }
                        }
                    }

                    // Records are stored before the checkpoint is patched, and only the
                    // LastRecoveredNsr column is written to the machine.
                    this._recordService.AddMany(afdRecords);

                    // The in-memory machine is updated too, so the next default start NSR follows
                    // on from this batch.
                    this._machine.LastRecoveredNsr = lastSavedNsr;

                    this._machineService.Patch(this._machine, new string[] { nameof(Machine.LastRecoveredNsr) });

                    this._logger.LogInformation(
                        "[IdClassScraper] Recuperado(s) " + items.Count + " NSR(s) do equipamento " + this._machine.MachineName + " - Último: " + this._machine.LastRecoveredNsr
                    );
                }
                else
                {
                    // An empty batch saves nothing and leaves the checkpoint untouched.
                    this._logger.AppDebug(
                        "[IdClassScraper] Não foram encontrados novos NSRs no equipamento " + this._machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr
                    );
                }

                // Cleared before notifying, so observers that call IsRecoveringActive see false.
                this._recoveringActive = false;

                this.NotifyObservers(
                    recoveredRecords: nsrTypeCounter.GetValueSafely(3)
                );
            }
            catch (Exception)
            {
                // Any failure in the fetch, parse or save clears the flag, notifies observers with
                // null, fires the callback with (false, 0) and rethrows so RunScraper counts it.
                this._recoveringActive = false;

                this.NotifyObservers(null);

                this._onRecoveryCallback?.Invoke(false, 0);

                throw;
            }
        }

        /// <summary>
        /// Returns true once 5 or more consecutive passes have thrown. It does not reset the
        /// counter; only a recovery that completes without throwing does.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            bool canRestart = this._continuousFailureCounter >= 5;

            if (canRestart)
            {
                this._logger.LogInformation(
                    "[IdClassScraper] Limite de " + this._continuousFailureCounter + " erros contínuos atingido"
                );
            }

            return canRestart;
        }
    }
}

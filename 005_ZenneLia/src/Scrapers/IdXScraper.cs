/*
 * Periodically copies new AFD lines from an IdX clock into stored records and advances the
 * machine's last recovered NSR. Start hands TriggerScraper to Repeat.Interval; each run checks
 * that the machine is set, active and reported connected, waits out the sync timeout unless told
 * to skip it, then calls RecoverAfdData. RecoverAfdData fetches lines from the NSR after the last
 * saved one, checks they follow in order, saves the punch lines, patches the machine and tells
 * attached observers how many punches came in. The _recoveringActive flag and retry counter keep
 * overlapping runs from recovering at once, while _continuousFailureCounter counts failed runs for
 * CanRestartAfterContinuesFailure.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Communicators.IdX;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Communicators.IdX.Response;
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
    public class IdXScraper : IScraper
    {
        private Guid _uniqueId;

        private readonly ILogger<IdXScraper> _logger;

        private readonly IIdXCommunicator _idXCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;

        private Machine? _machine;

        /// <summary>
        /// Non-null exactly while started; Stop sets it back to null, which is what Started reads.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Starts at construction time, so the first connected run recovers at once; later runs
        /// wait until it has passed.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        /// <summary>
        /// True while RecoverAfdData is fetching and saving; _recoveringRetries counts the runs
        /// that found it still set.
        /// </summary>
        private bool _recoveringActive;
        private int _recoveringRetries;

        /// <summary>
        /// Raised by each run that ends in an exception and cleared after each run that returns
        /// from RecoverAfdData without one.
        /// </summary>
        private int _continuousFailureCounter;

        /// <summary>
        /// Keyed by observer id, so attaching the same id again replaces its callback.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new();

        /// <summary>
        /// Receives (false, 0) when the clock is disconnected or recovery fails, and (true, item
        /// count) after each fetch.
        /// </summary>
        private Action<bool, int>? _onRecoveryCallback;

        public IdXScraper(
            ILogger<IdXScraper> logger,
            IIdXCommunicator idXCommunicator,
            IMachineService machineService,
            IMachineConnectionStatusService machineConnectionStatusService,
            IRecordService recordService
        )
        {
            this._uniqueId = Guid.NewGuid();

            this._logger = logger;

            this._idXCommunicator = idXCommunicator;

            this._machineService = machineService;

            this._machineConnectionStatusService = machineConnectionStatusService;

            this._recordService = recordService;
        }

        public Guid UniqueId => this._uniqueId;

        public bool Started => this._cancellationTokenSource != null;

        /// <summary>
        /// Configures the communicator with the machine's host, port and password, a null host or
        /// password becoming an empty string; RefreshMachineInstance calls it again when those
        /// change.
        /// </summary>
        public void Setup(Machine machine)
        {
            this._machine = machine;

            IdXCommunicatorSettings settings = new()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
            };

            this._idXCommunicator.Setup(settings: settings);
        }

        /// <summary>
        /// The callback is stored before anything else, so it is replaced even when Start then
        /// throws because the scraper is already running.
        /// </summary>
        public CancellationTokenSource Start(bool? force, Action<bool, int>? onRecoveryCallback)
        {
            this._onRecoveryCallback = onRecoveryCallback;

            // force stops a running scraper first, so the check below passes and a new schedule
            // begins.
            if (force == true)
            {
                this.Stop();
            }

            if (this.Started)
            {
                throw new Exception("[IdXScraper] O Scraper já foi iniciado");
            }

            this._cancellationTokenSource = new();

            // TriggerScraper is handed to Repeat.Interval with MachineScraperInterval in
            // milliseconds and this token; cancelling the returned source, as Stop does, ends it.
            Task task = Repeat.Interval(
                TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval),
                this.TriggerScraper,
                this._cancellationTokenSource.Token
            );

            return this._cancellationTokenSource;
        }

        public void Stop()
        {
            // The communicator's queue is reset even when the scraper isn't started; the source is
            // then dropped so Started turns false and Start may run again.
            this._idXCommunicator.ResetQueue();

            if (this._cancellationTokenSource != null && !this._cancellationTokenSource.IsCancellationRequested)
            {
                this._cancellationTokenSource.Cancel();
            }

            this._cancellationTokenSource = null;
        }

        public bool IsRecoveringActive() => this._recoveringActive;

        public CancellationTokenSource? GetCancellationTokenSource() => this._cancellationTokenSource;

        /// <summary>
        /// The machine id must stay the same or this throws; a changed local Id only logs a
        /// warning.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (!machine.MachineId.Equals(this._machine!.MachineId))
            {
                this._logger.LogError(
                    "[IdXScraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})",
                    this._machine.MachineId,
                    machine.MachineId
                );

                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }
            else if (!machine.Id.Equals(this._machine.Id))
            {
                this._logger.LogWarning(
                    "[IdXScraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})",
                    this._machine.Id,
                    machine.Id
                );
            }

            // A change in host, port or password rebuilds the communicator settings through Setup,
            // which also stores the new machine; otherwise only the reference is swapped.
            if (
                !(this._machine.Host ?? "").Equals(machine.Host)
                || !this._machine.Port.Equals(machine.Port)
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
                throw new Exception("[IdXScraper] Ainda não foi definido um equipamento para o scraper");
            }

            return this._machine;
        }

        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            this._observers.AddOrUpdate(observerId, callback);
        }

        public void DetachObserver(string observerId)
        {
            this._observers.Remove(observerId);
        }

        private void NotifyObservers(int? recoveredRecords)
        {
            // The observers are copied to a list first, so a callback that attaches or detaches an
            // observer does not change the dictionary being enumerated.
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
        /// Entry point for the interval schedule; it always asks for the sync timeout to be
        /// respected.
        /// </summary>
        private void TriggerScraper()
        {
            this.RunScraper(false);
        }

        /// <summary>
        /// Exceptions from RecoverAfdData are caught below, counted and logged, so callers of
        /// RunScraper never see them.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (this._machine is null)
            {
                this._logger.AppDebug("[IdXScraper] Um scraper sem equipamento atribuído foi abortado");

                return;
            }

            if (!this._machine.Active)
            {
                this._logger.LogWarning(
                    "[IdXScraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo",
                    this._machine.MachineId, this._machine.MachineName
                );

                return;
            }

            try
            {
                // Connection is read from the status service, not checked on the clock; a missing
                // status counts as disconnected.
                bool connected = this._machineConnectionStatusService.GetStatus(this._machine.MachineId)?.Connected ?? false;

                if (connected)
                {
                    // skipSyncTimeout recovers at once and leaves _nextIteration as it is, so the
                    // periodic timing is not shifted.
                    if (skipSyncTimeout)
                    {
                        this._logger.AppDebug(
                            "[IdXScraper] " + "Recuperando marcações no equipamento (" +
                            this._machine.MachineId + " - " + this._machine.MachineName + ")"
                        );

                        await this.RecoverAfdData(initialNsr);

                        this._continuousFailureCounter = 0;

                        return;
                    }

                    // Example: with a SyncTimeout of 2 and no override, a run at 10:00 recovers
                    // and sets the next iteration to 10:02; runs before then do nothing.
                    TimeSpan diff = this._nextIteration - DateTime.Now;
                    if (diff.TotalSeconds <= 0)
                    {
                        string timeoutDescription = "Configurado cadastro";

                        // A positive OverrideMachineSyncTimeout, in milliseconds, replaces the
                        // machine's own timeout, which is read as minutes.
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

                            // SyncTimeout becomes minutes by parsing its text form as a float, so
                            // a value of 2 waits two minutes.
                            this._nextIteration = DateTime.Now.AddMinutes(float.Parse(this._machine.SyncTimeout.ToString() ?? "1"));
                        }

                        this._logger.AppDebug(
                            "[IdXScraper] " + "Recuperando marcações no equipamento (" +
                            this._machine.MachineId + " - " + this._machine.MachineName + "). Intervalo: " + timeoutDescription
                        );

                        await this.RecoverAfdData(initialNsr);

                        this._continuousFailureCounter = 0;

                        return;
                    }
                }
                else
                {
                    // A disconnected clock is reported to the recovery callback but not counted as
                    // a failure.
                    this._onRecoveryCallback?.Invoke(false, 0);

                    this._logger.AppDebug(
                        "[IdXScraper] " + "Não é possível recuperar marcações pois o equipamento (" +
                        this._machine.MachineId + " - " + this._machine.MachineName + ") está desconectado"
                    );
                }
            }
            catch (Exception e)
            {
                // Five or more of these in a row make CanRestartAfterContinuesFailure return true.
                this._continuousFailureCounter++;

                this._logger.LogError(
                    "[IdXScraper] Erro ao recuperar marcações no equipamento ({id} - {name})",
                    this._machine.MachineId,
                    this._machine.MachineName
                );
                this._logger.LogError(e.Message);
                this._logger.LogError(e.StackTrace);
                this._logger.LogError(e.InnerException?.StackTrace);
            }
        }

        private async Task RecoverAfdData(
            int? initialNsr = null
        )
        {
            if (this._machine is null)
            {
                this._logger.AppDebug("[IdXScraper] Um scraper sem equipamento atribuído foi abortado");

                return;
            }

            int maxRetries;
            int? lastCheckedNsr;

            try
            {
                // Example: while one recovery is still running, the next four calls only log and
                // return; the fifth resets the flag and counter and notifies observers with null,
                // so the call after it starts a new recovery.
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
                            "[IdXScraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})",
                            maxRetries,
                            this._machine.MachineId,
                            this._machine.MachineName
                        );

                        return;
                    }
                    else
                    {
                        this._logger.LogWarning(
                            "[IdXScraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})",
                            this._machine.MachineId, this._machine.MachineName,
                            this._recoveringRetries, maxRetries
                        );

                        return;
                    }
                }
                else
                {
                    // A run that finds no recovery active clears the count before starting its
                    // own.
                    this._recoveringRetries = 0;
                }
            }
            catch (Exception e)
            {
                // Errors in the guard above, including from observer callbacks, land here; the
                // flag is cleared and the exception rethrown to RunScraper.
                this._recoveringActive = false;

                this._logger.LogError(
                    "[IdXScraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações",
                    this._machine.MachineId, this._machine.MachineName
                );
                this._logger.LogError(e.Message);
                this._logger.LogError(e.StackTrace);

                throw;
            }

            try
            {
                // Set before the fetch so runs arriving during it take the retry path above.
                this._recoveringActive = true;

                int lastSavedNsr = this._machine.LastRecoveredNsr;

                // Without an explicit start, fetching resumes at the NSR after the last saved one;
                // for example a saved 120 asks from 121.
                initialNsr = initialNsr ?? (lastSavedNsr + 1);

                GetAfdResponse afdApiResponse = await this._idXCommunicator.GetAfdQueued(initialNsr.Value);

                List<string> items = afdApiResponse.items;

                // Called with the number of lines fetched, before any of them is checked or saved.
                this._onRecoveryCallback?.Invoke(true, items.Count);

                // Counts lines per record type; the type 3 count is what observers receive as
                // recovered records.
                Dictionary<int, int> nsrTypeCounter = new();

                if (items.Count > 0)
                {
                    List<Record> afdRecords = new();

                    // Example: starting at 121, lines must carry 121, 122, 123 and so on; a line
                    // with 124 where 123 was expected throws, and since nothing is saved yet,
                    // LastRecoveredNsr stays and the next run asks from 121 again.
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

                        // The tenth character is the record type; an empty type leaves the line
                        // uncounted, unsaved and without effect on lastSavedNsr.
                        string nsrType = afdRaw.JSubstring(9, 10);

                        if (!nsrType.Equals(String.Empty))
                        {
                            int nsrTypeNumber = int.Parse(nsrType);

                            int nsrTypeValue = nsrTypeCounter.GetValueSafely(nsrTypeNumber);

                            nsrTypeCounter.AddOrUpdate(nsrTypeNumber, nsrTypeValue + 1);

                            // Types 6, 2, 4 and 5 are only logged; none of them becomes a record.
                            if (nsrTypeNumber == 6)
                            {
                                string machineData = AfdLegacyDataParser.ParseMachineNsr(afdRaw);

                                this._logger.LogInformation(
                                    "[IdXScraper] Evento no equipamento ({id} - {name}): " + machineData + " - " + afdRaw,
                                    this._machine.MachineId, this._machine.MachineName
                                );
                            }
                            else if (nsrTypeNumber == 2)
                            {
                                this._logger.LogInformation(
                                    "[IdXScraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }
                            else if (nsrTypeNumber == 4)
                            {
                                this._logger.LogInformation(
                                    "[IdXScraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }
                            else if (nsrTypeNumber == 5)
                            {
                                this._logger.LogInformation(
                                    "[IdXScraper] NSR {nsr}, alteração de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}",
                                    machineNsr, this._machine.MachineId, this._machine.MachineName, afdRaw
                                );
                            }

                            // Any typed line moves lastSavedNsr to the lastNsr reported by the
                            // response, not to the line's own NSR.
                            if (nsrTypeNumber != 3)
                            {
                                lastSavedNsr = afdApiResponse.lastNsr;
                            }
                            else
                            {
                                // Only type 3 lines become records, identified by the PIS taken
                                // from the legacy layout and marked unsent.
                                string pis = AfdLegacyDataParser.ExtractPis(afdRaw);

                                afdRecords.Add(new Record()
                                {
                                    Machine = this._machine.Id,
                                    DorbetraMachine = this._machine.MachineId,
                                    Nsr = machineNsr,
                                    Pis = pis,
                                    IdentifierType = "pis",
                                    Afd = afdRaw,
                                    Sent = false,
                                    CreatedAt = DateTime.Now,
                                });

                                lastSavedNsr = afdApiResponse.lastNsr;
                            }
                        }
                    }

                    // Records and the new last NSR are written only after the whole batch has
                    // passed the sequence check.
                    this._recordService.AddMany(afdRecords);

                    this._machine.LastRecoveredNsr = lastSavedNsr;

                    // Only LastRecoveredNsr is patched, so other machine fields held here are not
                    // written back.
                    this._machineService.Patch(this._machine, new string[] { nameof(Machine.LastRecoveredNsr) });

                    this._logger.LogInformation(
                        "[IdXScraper] Recuperado(s) " + items.Count + " NSR(s) do equipamento " + this._machine.MachineName + " - Último: " + this._machine.LastRecoveredNsr
                    );
                }
                else
                {
                    // With no lines nothing is saved, and observers are still notified with the
                    // type 3 count below.
                    this._logger.AppDebug(
                        "[IdXScraper] Não foram encontrados novos NSRs no equipamento " + this._machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr
                    );
                }

                this._recoveringActive = false;

                this.NotifyObservers(
                    recoveredRecords: nsrTypeCounter.GetValueSafely(3)
                );
            }
            catch (Exception)
            {
                // Any failure clears the flag, notifies observers with null, reports (false, 0)
                // and rethrows so RunScraper counts it.
                this._recoveringActive = false;

                this.NotifyObservers(null);

                this._onRecoveryCallback?.Invoke(false, 0);

                throw;
            }
        }

        /// <summary>
        /// True once five or more runs in a row ended in an exception; the counter is not reset
        /// here.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            bool canRestart = this._continuousFailureCounter >= 5;

            if (canRestart)
            {
                this._logger.LogInformation(
                    "[IdXScraper] Limite de " + this._continuousFailureCounter + " erros contínuos atingido"
                );
            }

            return canRestart;
        }
    }
}

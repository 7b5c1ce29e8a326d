/*
 * Pulls numbered log entries from one IdClassFacial machine through IIdClassFacialCommunicator and
 * stores the type 3 entries as Record rows. Setup must run before Start: Setup binds the machine
 * and configures the communicator, and Start schedules TriggerScraper under a
 * CancellationTokenSource that Stop cancels. On each tick, RunScraper checks that the machine is
 * active, that it is connected and that its sync deadline has passed; RecoverAfdData then fetches
 * entries from the last saved NSR onward, checks their sequence, saves records and patches
 * LastRecoveredNsr. Observers registered by id hear the outcome of each recovery, and a failure
 * counter lets callers decide when to restart.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PSWData.Entity.Models;
using System;
using System.Threading.Tasks;
using ZenneLia.Communicators.IdClassFacial;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Communicators.IdClassFacial.Response;
using ZenneLia.Services.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using Microsoft.Extensions.Logging;
using static ZenneLia.Utils.Tasks.Repeat;

namespace ZenneLia.Scrapers
{
    public class IdClassFacialScraper : IScraper
    {
        private Guid _uniqueId;
        /// <summary>
        /// Starts at construction time, so the first timed run in RunScraper finds no remaining
        /// time and recovers at once; each timed recovery then pushes this deadline forward.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;
        private readonly ILogger<IdClassFacialScraper> _logger;
        private readonly IIdClassFacialCommunicator _idClassFacialCommunicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;
        private Machine _machine;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set while RecoverAfdData is fetching and saving, and cleared on both success and
        /// failure; a second call that finds it set counts a retry instead of starting a new fetch.
        /// </summary>
        private bool _recoveringActive;
        private int _recoveringRetries;
        /// <summary>
        /// Incremented by each exception caught in RunScraper and reset to zero only after a
        /// recovery completes without throwing; CanRestartAfterContinuesFailure reads it.
        /// </summary>
        private int _continuousFailureCounter;
        /// <summary>
        /// Keyed by observer id, so attaching with an id that is already present goes through
        /// AddOrUpdate rather than adding a second entry.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new Dictionary<string, RecoverRecordsCallBack>();
        /// <summary>
        /// Stored by Start on every call, including a call that then throws because the scraper is
        /// already started.
        /// </summary>
        private Action<bool, int> _onRecoveryCallback;

        public IdClassFacialScraper(ILogger<IdClassFacialScraper> logger, IIdClassFacialCommunicator idClassCommunicator,
            IMachineService machineService, IMachineConnectionStatusService machineConnectionStatusService,
            IRecordService recordService)
        {
            // Each instance gets its own id, which is exposed through UniqueId.
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _idClassFacialCommunicator = idClassCommunicator;
            _machineService = machineService;
            _machineConnectionStatusService = machineConnectionStatusService;
            _recordService = recordService;
        }

        public Guid UniqueId => _uniqueId;
        public bool Started => _cancellationTokenSource != null;

        /// <summary>
        /// Null host, user and password become empty strings before they reach the communicator
        /// settings, and the port is passed as text; RefreshMachineInstance calls this again when
        /// connection fields change.
        /// </summary>
        public void Setup(Machine machine)
        {
            this._machine = machine;

            IdClassFacialCommunicatorSettings settings = new IdClassFacialCommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                User = machine.Username ?? "",
                Password = machine.Password ?? ""
            };

            _idClassFacialCommunicator.Setup(settings);
        }

        /// <summary>
        /// With force true, any running schedule is stopped first; otherwise a second Start while
        /// Started is true throws. Started depends only on whether a token source is held.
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
                throw new Exception($"[IdClassFacialScraper] O Scraper já foi iniciado");
            }

            _cancellationTokenSource = new CancellationTokenSource();

            // Hands Interval from Repeat the configured period in milliseconds, TriggerScraper and
            // the new token; the returned task is not kept, so Stop cancels it only through the
            // token.
            var task = Interval(TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval), TriggerScraper,
                _cancellationTokenSource.Token);


            return _cancellationTokenSource;
        }

        /// <summary>
        /// The communicator queue is reset before cancelling, and the source is set to null even if
        /// it was already cancelled, which makes Started false so Start can run again.
        /// </summary>
        public void Stop()
        {
            _idClassFacialCommunicator.ResetQueue();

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
        public CancellationTokenSource GetCancellationTokenSource()
        {
            return _cancellationTokenSource;
        }

        /// <summary>
        /// Requires _machine to be set already, since its MachineId is read first. A different
        /// MachineId throws, while a different local Id only logs a warning.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (!machine.MachineId.Equals(_machine.MachineId))
            {
                _logger.LogError(
                    "[IdClassFacialScraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})",
                    _machine.MachineId, machine.MachineId);

                throw new Exception(
                    "Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }

            if (!machine.Id.Equals(_machine.Id))
            {
                _logger.LogWarning(
                    "[IdClassFacialScraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})",
                    _machine.Id, machine.Id);
            }

            // Any change to host, port, user or password reconfigures the communicator through
            // Setup, which also stores the new machine; otherwise only the stored machine instance
            // is replaced.
            if (!(_machine.Host ?? "").Equals(machine.Host) || !_machine.Port.Equals(machine.Port)
                || !(_machine.Username ?? "").Equals(machine.Username) ||
                !(_machine.Password ?? "").Equals(machine.Password))
            {
                this.Setup(machine);
                return;
            }

            _machine = machine;
        }

        public Machine GetMachine()
        {
            if (this._machine == null)
            {
                throw new Exception($"[IdClassFacialScraper] Ainda não foi definido um equipamento para o scraper");
            }

            return _machine;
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
        /// Iterates over a snapshot from ToList, so a callback that attaches or detaches observers
        /// does not change the dictionary during enumeration. A null count signals a failed or
        /// abandoned recovery.
        /// </summary>
        private void NotifyObservers(int? recoveredRecords)
        {
            foreach (var observer in _observers.ToList())
            {
                observer.Value(this, observer.Key, recoveredRecords);
            }
        }

        /// <summary>
        /// RunScraper is called without awaiting it, so the scheduled callback returns before the
        /// recovery has finished.
        /// </summary>
        private void TriggerScraper()
        {
            RunScraper(false);
        }

        /// <summary>
        /// With skipSyncTimeout true, the sync deadline is ignored and _nextIteration is left
        /// unchanged; initialNsr, when given, replaces the next NSR after the stored
        /// LastRecoveredNsr.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[IdClassFacialScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            if (!_machine.Active)
            {
                _logger.LogWarning(
                    "[IdClassFacialScraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo",
                    _machine.MachineId, _machine.MachineName);

                return;
            }

            try
            {
                // A missing status entry counts as disconnected, so nothing is fetched until the
                // status service reports the machine as connected.
                bool isConnected = _machineConnectionStatusService.GetStatus(_machine.MachineId)?.Connected ?? false;

                if (isConnected)
                {
                    if (skipSyncTimeout)
                    {
                        _logger.AppDebug("[IdClassFacialScraper] Recuperando marcações no equipamento (" + _machine.MachineId +
                                       " - " + _machine.MachineName + ")");

                        await RecoverAfdData(initialNsr);

                        this._continuousFailureCounter = 0; // Reset da contagem de erros
                        return;
                    }
                    // While the deadline is still ahead, the method falls through without fetching
                    // and without resetting the failure counter.
                    TimeSpan remainingTime = _nextIteration - DateTime.Now;
                    string sInterval = "Configurado cadastro";
                    if (remainingTime.TotalSeconds <= 0)
                    {
                        // A positive OverrideMachineSyncTimeout, in milliseconds, takes precedence
                        // over the machine's own SyncTimeout, which is read as minutes. For
                        // example, with an override of 30000, the next timed recovery is allowed
                        // 30 seconds after this one.
                        if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                        {
                            sInterval = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                            // The deadline is moved before fetching, so a recovery that throws
                            // still waits a full interval before the next timed attempt.
                            this._nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                        }
                        else
                        {
                            sInterval = "Configurado - " + float.Parse(this._machine.SyncTimeout.ToString() ?? "1").ToString() + " minutos";
                            this._nextIteration = DateTime.Now.AddMinutes(float.Parse(this._machine.SyncTimeout.ToString() ?? "1"));
                        }
                        
                        _logger.AppDebug("[IdClassFacialScraper] Recuperando marcações no equipamento (" + _machine.MachineId +
                                       " - " + _machine.MachineName + "). Intervalo: " + sInterval);
                        

                        await RecoverAfdData(initialNsr);

                        this._continuousFailureCounter = 0; // Reset da contagem de erros
                    }
                } else {
                    _logger.AppDebug("[IdClassFacialScraper] Não é possível recuperar marcações pois o equipamento (" + _machine.MachineId +
                                       " - " + _machine.MachineName + ") está desconectado");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed here, so the scheduled loop keeps running;
                // only the counter records repeated failures.
                _continuousFailureCounter++;
                _logger.LogError("[IdClassFacialScraper] Erro ao recuperar marcações no equipamento ({id} - {name})",
                    _machine.MachineId, _machine.MachineName);

                _logger.LogError(e.Message);
                _logger.LogError(e.StackTrace);
                _logger.LogError(e.InnerException?.StackTrace);
            }
        }

        private async Task RecoverAfdData(int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[IdClassFacialScraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            try
            {
                // Guards against overlapping recoveries: each call that finds a recovery already
                // active adds one retry. On the fifth such call the flags are cleared, observers
                // receive null and this call returns, so the following call can start a fresh
                // fetch. For example, with retries at 4, the next overlapping call reaches 5 and
                // resets.
                var retriesLimit = 5;

                if (_recoveringActive)
                {
                    _recoveringRetries++;

                    if (_recoveringRetries >= retriesLimit)
                    {
                        _recoveringActive = false;
                        _recoveringRetries = 0;

                        NotifyObservers(null);

                        _logger.LogWarning(
                            "[IdClassFacialScraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})",
                            retriesLimit, _machine.MachineId, _machine.MachineName);

                        return;
                    }

                    _logger.LogWarning(
                        "[IdClassFacialScraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})",
                        _machine.MachineId, _machine.MachineName, _recoveringRetries, retriesLimit);
                    return;
                }

                // A call that finds no active recovery clears the retry count before fetching.
                _recoveringRetries = 0;
            }
            catch (Exception e)
            {
                _recoveringActive = false;
                _logger.LogError(
                    "[IdClassFacialScraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações",
                    _machine.MachineId, _machine.MachineName);

                _logger.LogError(e.Message);
                _logger.LogError(e.StackTrace);
                throw;
            }


            try
            {
                _recoveringActive = true;

                var lastSavedNsr = _machine.LastRecoveredNsr;
                // Without an explicit start, fetching resumes right after the stored NSR. For
                // example, with LastRecoveredNsr at 100, the request starts at 101.
                initialNsr = initialNsr ?? lastSavedNsr + 1;

                GetAfdResponse response = await _idClassFacialCommunicator.GetAfdAsync(initialNsr.Value);
                var items = response.items;
                var eventTally = new Dictionary<int, int>();

                if (items.Count > 0)
                {
                    var recordsToSave = new List<Record>();
                    int? nsr = initialNsr;

                    // Apenas registros com marcações válidas do tipo 3 serão persistidos,
                    // mas o lastNsr retornado pelo coletor pode ser salvo como o último NSR recuperado,
                    // desde que não tenha havido falha de parse em algum dos NSRs recuperados
                    foreach (string data in items)
                    {
                        int itemNsr = AfdLegacyDataParser.ExtractNsr(data);

                        // Each item must carry the next NSR in sequence: starting at 101, the
                        // items must read 101, 102, 103 and so on. A gap throws before anything is
                        // saved or patched, so the same range is requested again on the next run.
                        if (nsr != itemNsr)
                        {
                            throw new Exception("Houve uma quebra na sequência de recebimento de NSR. Esperado: " +
                                                nsr + " - Recebido: " + itemNsr);
                        }

                        nsr = nsr + 1;
                        // An empty type field skips the item completely: it is neither tallied nor
                        // saved, and it does not move lastSavedNsr, although the expected sequence
                        // number still advances.
                        string sType = data.JSubstring(9, 10);

                        if (!sType.Equals(string.Empty))
                        {
                            int typeAsInt = int.Parse(sType);
                            // Counts items per type; the count for type 3 is what observers
                            // receive when the recovery succeeds.
                            int typeCount = eventTally.GetValueSafely(typeAsInt);
                            eventTally.AddOrUpdate(typeAsInt, typeCount + 1);

                            if (typeAsInt == 6)
                            {
                                string cpf = AfdLegacyDataParser.ParseMachineNsr(data);

                                _logger.LogInformation(
                                    "[IdClassFacialScraper] Evento no equipamento ({id} - {name}): " +
                                   cpf + " - " + data, 
                                    _machine.MachineId, _machine.MachineName);
                            }
                            else if (typeAsInt == 2)
                            {
                                _logger.LogInformation(
                                    "[IdClassFacialScraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}",
                                    itemNsr, _machine.MachineId, _machine.MachineName, data);
                            }
                            else if (typeAsInt == 4)
                            {
                                _logger.LogInformation(
                                    "[IdClassFacialScraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}",
                                    itemNsr, _machine.MachineId, _machine.MachineName, data);
                            }
                            else if (typeAsInt == 5)
                            {
                                _logger.LogInformation(
                                    "[IdClassFacialScraper] NSR {nsr}, alteração de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}",
                                    itemNsr, _machine.MachineId, _machine.MachineName, data);
                            }

                            // Only type 3 items become records. Other types are logged where
                            // handled above and still move lastSavedNsr to the lastNsr that the
                            // communicator reported.
                            if (typeAsInt != 3)
                            {
                                lastSavedNsr = response.lastNsr;
                                continue;
                            }

                            var afdData = AfdLegacyDataParser.ExtractPis(data);
                            recordsToSave.Add(new Record()
                            {
                                Machine = _machine.Id,
                                DorbetraMachine = _machine.MachineId,
                                Nsr = itemNsr,
                                Pis = afdData,
                                IdentifierType = _machine.MachineModel == "ID_CLASS_671" ? "cpf" : "pis",
                                Afd = data,
                                Sent = false,
                                CreatedAt = DateTime.Now
                            });
                            lastSavedNsr = response.lastNsr;
                        }
                    }

                    // Records are saved before LastRecoveredNsr is patched, and only that single
                    // field is patched. If every item had an empty type, lastSavedNsr keeps the
                    // stored value and the position does not advance.
                    _recordService.AddMany(recordsToSave);

                    _machine.LastRecoveredNsr = lastSavedNsr;
                    _machineService.Patch(_machine, new[] { "LastRecoveredNsr" });

                    _logger.LogInformation("[IdClassFacialScraper] Recuperado(s) " + items.Count + " NSR(s) do equipamento " +
                                           _machine.MachineName + " - Último: " + _machine.LastRecoveredNsr);
                }
                else
                {
                    _logger.AppDebug("[IdClassFacialScraper] Não foram encontrados novos NSRs no equipamento " +
                                   _machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr);
                }

                // Cleared before observers are notified, so a callback that starts another
                // recovery is not counted as an overlap.
                _recoveringActive = false;

                NotifyObservers(eventTally.GetValueSafely(3));
            }
            catch (Exception)
            {
                // Clears the flag and reports null to observers, then rethrows so that RunScraper
                // counts the failure.
                _recoveringActive = false;
                NotifyObservers(null);
                throw;
            }
        }
        
        /// <summary>
        /// Returns true once five or more failures have occurred with no successful recovery in
        /// between; reading it does not reset the counter.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            bool canRestart = _continuousFailureCounter >= 5;
            if (canRestart)
            {
                _logger.LogInformation(
                    "[IdClassFacialScraper] Limite de " + _continuousFailureCounter + " erros contínuos atingido");
            }
            
            return canRestart;
        }
    }
}

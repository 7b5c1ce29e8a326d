/*
 * Pulls queued AFD lines from one machine through the communicator, checks that their NSRs arrive
 * in an unbroken sequence, stores type 3 lines as records and advances the machine's last
 * recovered NSR. Setup must run before Start: it stores the machine and configures the
 * communicator from its host, port, password and user identifier. Start schedules TriggerScraper
 * on a repeating interval, and each tick calls RunScraper, which checks that the machine is set,
 * active and connected and that its sync interval has passed before calling RecoverAfdData. A
 * _recoveringActive flag with a retry counter keeps runs from overlapping, and observers
 * registered by id receive the type 3 count, or null on failure or reset.
 */
using PSWData.Entity.Models;
using ZenneLia.Communicators.InnerRep671;
using ZenneLia.Communicators.InnerRep671.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Tasks;

namespace ZenneLia.Scrapers
{
    class InnerRep671Scraper : IScraper
    {
        private Guid _uniqueId;
        private readonly ILogger<InnerRep671Scraper> _logger;
        private readonly IInnerRep671Communicator _InnerRep671Communicator;
        private readonly IMachineService _machineService;
        private readonly IMachineConnectionStatusService _machineConnectionStatusService;
        private readonly IRecordService _recordService;
        private Machine? _machine;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set while RecoverAfdData fetches and parses a batch. A run that starts while it is set
        /// is skipped and counted in _recoveringRetries.
        /// </summary>
        private bool _recoveringActive;
        private int _recoveringRetries;
        /// <summary>
        /// Keyed by observer id, so attaching the same id again replaces its callback instead of
        /// adding a second one.
        /// </summary>
        private Dictionary<string, RecoverRecordsCallBack> _observers = new();
        private Action<bool, int>? _onRecoveryCallback;
        /// <summary>
        /// Starts at construction time, so the first timed run after Start recovers at once instead
        /// of waiting a full sync interval.
        /// </summary>
        private DateTime _nextIteration = DateTime.Now;

        public InnerRep671Scraper(ILogger<InnerRep671Scraper> logger, IInnerRep671Communicator InnerRep671Communicator, IMachineService machineService, IMachineConnectionStatusService machineConnectionStatusService, IRecordService recordService)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _InnerRep671Communicator = InnerRep671Communicator;
            _machineService = machineService;
            _machineConnectionStatusService = machineConnectionStatusService;
            _recordService = recordService;
        }

        public Guid UniqueId => _uniqueId;
        public bool Started => _cancellationTokenSource != null;

        /// <summary>
        /// Null host, password and user identifier become empty strings before reaching the
        /// communicator. The port is passed as text.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;
            var communicatorSettings = new InnerRep671CommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? ""
            };

            _InnerRep671Communicator.Setup(communicatorSettings);
        }

        /// <summary>
        /// With force set to true, any running loop is stopped first. Otherwise calling Start while
        /// a token source exists throws.
        /// </summary>
        public CancellationTokenSource? Start(bool? force, Action<bool, int>? onRecoveryCallback)
        {
            _onRecoveryCallback = onRecoveryCallback;
            if (force == true)
            {
                Stop();
            }

            if (Started)
            {
                throw new Exception("[InnerRep671Scraper] O Scraper já foi iniciado");
            }

            _cancellationTokenSource = new CancellationTokenSource();

            #pragma warning disable CS4014
            // The loop is not awaited. The returned token source is what ends it, through Stop or
            // a caller that cancels it.
            Repeat.Interval(TimeSpan.FromMilliseconds(Configuration.Worker.MachineScraperInterval), TriggerScraper, _cancellationTokenSource.Token);
            #pragma warning restore CS4014

            return _cancellationTokenSource;
        }

        public void Stop()
        {
            // The communicator queue is reset even when the scraper was never started.
            _InnerRep671Communicator.ResetQueue();
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }

            // The source is set to null so Started turns false and Start can create a new one,
            // also when it was already cancelled elsewhere.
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

        /// <summary>
        /// A change of MachineId is refused with an exception, while a change of the local Id is
        /// only logged. If the host, port, password or user identifier differs, Setup reconfigures
        /// the communicator and also stores the new instance. Otherwise only the stored instance is
        /// replaced.
        /// </summary>
        public void RefreshMachineInstance(Machine machine)
        {
            if (!machine.MachineId.Equals(_machine.MachineId))
            {
                _logger.LogError("[InnerRep671Scraper] Não deve haver troca de ID do equipamento ao atualizar instância do equipamento. ({current}, {new})", _machine.MachineId, machine.MachineId);
                throw new Exception("Não deve haver troca de ID do equipamento ao atualizar instância do equipamento");
            }

            if (!machine.Id.Equals(_machine.Id))
            {
                _logger.LogWarning("[InnerRep671Scraper] Houve troca de ID do equipamento local ao atualizar instância do equipamento. ({current}, {new})", _machine.Id, machine.Id);
            }

            if (
                !(_machine.Host ?? "").Equals(machine.Host) ||
                !(_machine.Port).Equals(machine.Port) ||
                !(_machine.Password ?? "").Equals(machine.Password) ||
                !(_machine.UserIdentifier ?? "").Equals(machine.UserIdentifier))
            {
                Setup(machine);
            } else {
                _machine = machine;
            }

            return;
        }

        /// <summary>
        /// Throws until Setup has stored a machine.
        /// </summary>
        public Machine GetMachine()
        {
            if (_machine == null)
            {
                throw new Exception("[InnerRep671Scraper] Ainda não foi definido um equipamento para o scraper");
            }

            return _machine;
        }

        /// <summary>
        /// RunScraper is not awaited. Its errors inside the try block are caught and logged there,
        /// so the interval loop keeps ticking.
        /// </summary>
        private void TriggerScraper()
        {
            #pragma warning disable CS4014
            RunScraper(false);
            #pragma warning restore CS4014
        }

        /// <summary>
        /// With skipSyncTimeout set, recovery runs at once from initialNsr and _nextIteration is
        /// left unchanged. Without it, recovery only runs once _nextIteration has passed.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        public async Task RunScraper(bool skipSyncTimeout, int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRep671Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }
            
            if (!_machine.Active)
            {
                _logger.LogWarning("[InnerRep671Scraper] Scraper abortado pois o equipamento ({id} - {name}) está inativo", _machine.MachineId, _machine.MachineName);
                return;
            }

            try
            {
                // A machine with no status entry counts as disconnected.
                bool connected = _machineConnectionStatusService.GetStatus(_machine.MachineId)?.Connected ?? false;
                
                if (connected)
                {
                    if (skipSyncTimeout)
                    {
                        _logger.AppDebug("[InnerRep671Scraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ")");
                        await RecoverAfdData(initialNsr);
                    } else
                    {
                        // _nextIteration moves forward before recovery starts, so a failed
                        // recovery still waits the full interval. Example: an override of 30000
                        // gives a run 30 seconds later. With no override, a machine SyncTimeout of
                        // 5 gives a run 5 minutes later.
                        var timeRemaining = _nextIteration - DateTime.Now;
                        if (timeRemaining.TotalSeconds <= 0)
                        {
                            var intervalMessage = "Configurado cadastro";
                            if (Configuration.Worker.OverrideMachineSyncTimeout > 0)
                            {
                                intervalMessage = "Coletor - " + Configuration.Worker.OverrideMachineSyncTimeout + " ms";
                                _nextIteration = DateTime.Now.AddMilliseconds(Configuration.Worker.OverrideMachineSyncTimeout);
                            } else
                            {
                                intervalMessage = "Configurado - " + float.Parse(_machine.SyncTimeout.ToString() ?? "1") + " minutos";
                                _nextIteration = DateTime.Now.AddMinutes(float.Parse(_machine.SyncTimeout.ToString() ?? "1"));
                            }

                            _logger.AppDebug("[InnerRep671Scraper] Recuperando marcações no equipamento (" + _machine.MachineId + " - " + _machine.MachineName + "). Intervalo: " + intervalMessage);
                            await RecoverAfdData(initialNsr);
                        }
                    }
                } else
                {
                    _logger.AppDebug("[InnerRep671Scraper] Não é possível recuperar marcações pois o equipamento (" + _machine.MachineId + " - " + _machine.MachineName + ") está desconectado");
                }


            } catch (Exception error) {
                _logger.LogError("[InnerRep671Scraper] Erro ao recuperar marcações no equipamento ({id} - {name})", _machine.MachineId, _machine.MachineName);
                _logger.LogError(error.Message);
                _logger.LogError(error.StackTrace);
                _logger.LogError(error.InnerException?.StackTrace);
            }
        }

        /// <summary>
        /// Runs in two phases. The first phase decides whether this call may recover at all. The
        /// second fetches lines from the start NSR, validates them, saves records and patches the
        /// machine.
        /// </summary>
        private async Task RecoverAfdData(int? initialNsr = null)
        {
            if (_machine == null)
            {
                _logger.AppDebug("[InnerRep671Scraper] Um scraper sem equipamento atribuído foi abortado");
                return;
            }

            try
            {
                int recoveringRetriesLimit = 5;
                // While a recovery is active, the first four overlapping calls raise the counter
                // to 1 through 4 and return. The fifth reaches 5, clears the flag and counter,
                // notifies observers with null and throws. The next call then starts a fresh
                // recovery.
                if (_recoveringActive)
                {
                    _recoveringRetries++;
                    if (_recoveringRetries >= recoveringRetriesLimit)
                    {
                        _recoveringActive = false;
                        _recoveringRetries = 0;
                        NotifyObservers(null);

                        _logger.LogWarning("[InnerRep671Scraper] Após {limit} tentativas, a recuperação de marcações foi reiniciada para o equipamento ({id} - {name})", recoveringRetriesLimit, _machine.MachineId, _machine.MachineName);

                        throw new Exception("After " + recoveringRetriesLimit.ToString() + " retries recovering data was restarted for machine");
                    } else
                    {
                        _logger.LogWarning("[InnerRep671Scraper] O scraper já está recuperando marcações para o equipamento ({id} - {name}). Tentativas: ({retries}/{limit})", _machine.MachineId, _machine.MachineName, _recoveringRetries, recoveringRetriesLimit);
                        return;
                    }
                }

                // The counter restarts only when a call actually proceeds to recover.
                _recoveringRetries = 0;
            } catch (Exception error)
            {
                _logger.LogError("[InnerRep671Scraper] Não foi possível preparar o scraper do equipamento ({id} - {name}) para recuperar marcações", _machine.MachineId, _machine.MachineName);
                _logger.LogError(error.Message);
                _logger.LogError(error.StackTrace);
                throw;
            }

            try
            {
                _recoveringActive = true;
                int lastSavedNsr = _machine.LastRecoveredNsr;
                // Without an explicit start, the run resumes after the stored value. A
                // LastRecoveredNsr of 120 fetches from 121.
                initialNsr = initialNsr == null ? lastSavedNsr + 1 : initialNsr;

                var response = await _InnerRep671Communicator.GetAfdQueued(initialNsr.Value);
                var items = response.Items;
                Dictionary<int, int> nsrTypes = new();

                if (items.Count > 0)
                {
                    var _records = new List<Record>();
                    int? expectedNsr = initialNsr;
                    foreach (var line in items)
                    {
                        var nsr = AfdDataParser.ExtractNsr(line);

                        // Each line must carry exactly the next NSR. Starting at 121, the lines
                        // must read 121, 122 and so on. A gap throws before AddMany and Patch, so
                        // nothing from the batch is saved and LastRecoveredNsr stays unchanged.
                        if (expectedNsr != nsr)
                        {
                            throw new Exception("Houve uma quebra na sequência de recebimento de NSR. Esperado: " + expectedNsr + " - Recebido: " + nsr);
                        }

                        expectedNsr = expectedNsr == null ? null : expectedNsr + 1;

                        var nsrType = AfdDataParser.ExtractNsrType(line);

                        // Lines whose type cannot be extracted are neither counted nor stored, and
                        // they leave lastSavedNsr unchanged.
                        if (nsrType != null)
                        {
                            var nsrTypeCount = nsrTypes.GetValueSafely(nsrType.Value);
                            nsrTypes.AddOrUpdate(nsrType.Value, nsrTypeCount + 1);

                            if (nsrType == 6)
                            {
                                var eventMessage = AfdDataParser.ParseMachineNsr(line);
                                _logger.LogInformation("[InnerRep671Scraper] Evento no equipamento ({id} - {name}): " + eventMessage + " - " + line, _machine.MachineId, _machine.MachineName);
                            }
                            else if (nsrType == 2)
                            {
                                _logger.LogInformation("[InnerRep671Scraper] NSR {nsr}, atualização de EMPREGADOR. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, line);
                            }
                            else if (nsrType == 4)
                            {
                                _logger.LogInformation("[InnerRep671Scraper] NSR {nsr}, ajuste de DATA E HORA. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, line);
                            }
                            else if (nsrType == 5)
                            {
                                _logger.LogInformation("[InnerRep671Scraper] NSR {nsr}, envio de FUNCIONÁRIO. Equipamento ({id} - {name}): {data}", nsr, _machine.MachineId, _machine.MachineName, line);
                            }

                            // Only type 3 lines become records. Lines of other types still move
                            // lastSavedNsr, so they are not fetched again.
                            if (nsrType != 3)
                            {
                                lastSavedNsr = response.LastNsr;
                                continue;
                            }

                            var cpf = AfdDataParser.ExtractCpf(line);

                            _records.Add(new Record()
                            {
                                Machine = _machine.Id,
                                DorbetraMachine = _machine.MachineId,
                                Nsr = nsr,
                                Pis = cpf,
                                IdentifierType = "cpf",
                                Afd = AfdDataParser.ParseToLegacyData(line),
                                Sent = false,
                                CreatedAt = DateTime.Now
                            });

                            // lastSavedNsr takes the response's LastNsr, not the NSR of this line.
                            // Once any typed line is seen, the machine advances to whatever the
                            // communicator reports as last.
                            lastSavedNsr = response.LastNsr;
                        }
                    }

                    // Records are saved before the NSR is patched. Patch is limited to the
                    // LastRecoveredNsr field.
                    _recordService.AddMany(_records);

                    _machine.LastRecoveredNsr = lastSavedNsr;
                    _machineService.Patch(_machine, new[] { nameof(Machine.LastRecoveredNsr) });
                    
                    // The logged count covers every line in the batch, including those that did
                    // not become records.
                    _logger.LogInformation("[InnerRep671Scraper] Recuperado(s) " + items.Count + " NSR(s) do equipamento " + _machine.MachineName + " - Último: " + _machine.LastRecoveredNsr);
                } else
                {
                    _logger.AppDebug("[InnerRep671Scraper] Não foram encontrados novos NSRs no equipamento " + _machine.MachineName + ". Recuperando NSRs apartir de: " + initialNsr);
                }

                _recoveringActive = false;
                // Observers receive the number counted for type 3 lines. An empty batch reaches
                // this point too.
                NotifyObservers(nsrTypes.GetValueSafely(3));
            }
            catch (Exception)
            {
                // Any failure clears the flag so the next tick can retry. Observers receive null,
                // and the exception goes up to RunScraper, which logs it.
                _recoveringActive = false;
                NotifyObservers(null);

                throw;
            }
        }

        public void AttachObserver(string observerId, RecoverRecordsCallBack callback)
        {
            _observers.AddOrUpdate(observerId, callback);
        }

        /// <summary>
        /// Removing an id that is not present does nothing.
        /// </summary>
        public void DetachObserver(string observerId) {
            _observers.Remove(observerId);
        }

        private void NotifyObservers(int? recoveredRecords)
        {
            // The callbacks run over a copy of the dictionary, so a callback that attaches or
            // detaches an observer does not break the loop.
            foreach (var _observer in _observers.ToList())
            {
                _observer.Value.Invoke(this, _observer.Key, recoveredRecords);
            }
        }

        /// <summary>
        /// This scraper always reports that it cannot restart after continuous failure.
        /// </summary>
        public bool CanRestartAfterContinuesFailure()
        {
            return false;
        }
    }
}

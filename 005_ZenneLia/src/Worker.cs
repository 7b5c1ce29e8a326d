/*
 * Runs the collector as a long-lived worker. After migrating the database and validating the
 * stored machines, it wires the socket handlers, starts the socket connection and the manager pipe
 * in the background, and then loops: it reports machine status and restarts failed scrapers.
 * Socket events, pipe commands and the loop all meet in RefreshMachinesAsync and
 * StartOrRefreshMachine, which share the _scrapers and _senders dictionaries under one lock. Most
 * database calls use the Queued service methods, so they take turns in the shared task queue.
 * Replies to the server go through Request, which attaches the token.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSWCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using SocketIOClient;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Sender.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Interfaces;
using ZenneLia.Socket.Output;
using ZenneLia.Utils;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.Constants;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia;

/// <summary>
/// The service: migrates the database, connects to the central server and answers its events,
/// keeps a scraper and a sender per active machine, reports the machines' connection status, and
/// serves the manager's named pipe. The scoped services live in one scope for the worker's lifetime.
/// </summary>
public class Worker : AbstractWorker
{
    private readonly ILogger<Worker> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISocketConnector _socketConnector;
    /// <summary>
    /// Created at the start of ExecuteAsync and disposed in its finally, so every service resolved
    /// from it lives until the worker stops.
    /// </summary>
    private IServiceScope _scope;

    /// <summary>
    /// Running scrapers and senders by MachineId; both are guarded by a lock on _scrapers.
    /// </summary>
    private readonly Dictionary<string, IScraper> _scrapers = new();
    private readonly Dictionary<string, ISender> _senders = new();

    public Worker(ILogger<Worker> logger, IServiceProvider serviceProvider, ISocketConnector socketConnector)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _socketConnector = socketConnector;
    }

    /// <summary>
    /// These are null until ExecuteAsync resolves them, so the socket and pipe handlers must not be
    /// set up before that block runs.
    /// </summary>
    private IMachineService MachineService { get; set; } = null!;
    private IConnectionStatusService ConnectionStatusService { get; set; } = null!;
    private IMachineConnectionStatusService MachineConnectionStatusService { get; set; } = null!;
    private IScraperFactory ScraperFactory { get; set; } = null!;
    private ISenderFactory SenderFactory { get; set; } = null!;
    private IExecutorFactory ExecutorFactory { get; set; } = null!;

    /// <summary>
    /// Example: with Identifier "ABC" the name is "psw-pipe-$ABC-service". The "$" is literal text,
    /// because the string has no interpolation prefix.
    /// </summary>
    private static string ServicePipeName => "psw-pipe-$" + Configuration.Identifier + "-service";
    private static string ManagerPipeName => "psw-pipe-$" + Configuration.Identifier + "-manager";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _scope = _serviceProvider.CreateScope();
        try
        {
            // Resolved once, before the socket and pipe handlers may use them from other threads
            MachineService = GetRequiredService<IMachineService>(_scope, nameof(IMachineService));
            ConnectionStatusService = GetRequiredService<IConnectionStatusService>(_scope, nameof(IConnectionStatusService));
            MachineConnectionStatusService = GetRequiredService<IMachineConnectionStatusService>(_scope, nameof(IMachineConnectionStatusService));
            ScraperFactory = GetRequiredService<IScraperFactory>(_scope, nameof(IScraperFactory));
            SenderFactory = GetRequiredService<ISenderFactory>(_scope, nameof(ISenderFactory));
            ExecutorFactory = GetRequiredService<IExecutorFactory>(_scope, nameof(IExecutorFactory));

            _logger.LogInformation("[Worker] Iniciando coletor {identifier} (v{version})", Configuration.Identifier, Constant.VERSION);

            // Migrations run before validation, the socket handlers and the pipe, so the tables
            // exist before any of these query them.
            await using (var context = _scope.ServiceProvider.GetRequiredService<PSWDataContext>())
            {
                await context.Database.MigrateAsync(stoppingToken);
            }

            // Awaited, so the validation finishes before any socket event or pipe command can
            // change the machines.
            await MachineService.ValidateLocalMachinesQueued();

            SetupSocket();
            // Both calls are fire-and-forget. ConnectSocketAsync swallows its own errors and
            // ServePipeAsync runs until stoppingToken is cancelled, so neither one delays the
            // machine loop.
            _ = ConnectSocketAsync();
            _ = ServePipeAsync(stoppingToken);

            // Scrapers and senders for the stored machines start before the first status report.
            await RefreshMachinesAsync();

            // The scrapers collect only from machines whose last report said connected, so the
            // report runs at once and then every MachineScraperInterval ms.
            while (!stoppingToken.IsCancellationRequested)
            {
                await ReportMachinesStatusAsync();
                // Checked once per turn of the loop, right after the fresh status report.
                RestartFailedScrapers();
                await Task.Delay(Configuration.Worker.MachineScraperInterval, stoppingToken).SafeDelay();
            }
        }
        catch (Exception e)
        {
            _logger.LogError("[Worker] Erro na execução do coletor: {error}", e.Message);
            _logger.LogError(e.StackTrace);
            // Rethrown after logging so the host sees the worker fail. The finally block still
            // stops the machines and the socket while the exception unwinds.
            throw;
        }
        finally
        {
            lock (_scrapers)
            {
                // The union also stops a machine that has only a sender or only a scraper. ToList
                // copies the keys first because StopMachine removes entries from both
                // dictionaries.
                foreach (var machineId in _scrapers.Keys.Union(_senders.Keys).ToList()) StopMachine(machineId);
            }

            // The socket is disconnected only when connected. The scope is disposed last, after
            // everything that used the services resolved from it has been stopped.
            if (_socketConnector.HasConnectedSocket()) await _socketConnector.GetConnector().DisconnectAsync();
            _scope.Dispose();
        }
    }

    #region Socket

    /// <summary>
    /// Wraps every emitted payload together with the configured token. A null token is sent as an
    /// empty string.
    /// </summary>
    private SocketRequest<T> Request<T>(T payload) => new() { payload = payload, token = Configuration.Token ?? "" };

    private void SetupSocket()
    {
        // The handlers are registered before ExecuteAsync starts ConnectSocketAsync, so the first
        // connected event reaches them.
        var socket = _socketConnector.Setup();

        socket.OnConnected += async (sender, e) =>
        {
            await HandleAsync(SocketEvent.CONNECTED, async () =>
            {
                // The connection is stored as active locally before the identifier is announced to
                // the server.
                await ConnectionStatusService.SetActiveQueued();
                await _socketConnector.EmitAsync(SocketEvent.CONNECTED,
                    Request(new ConnectedEventPayload { identifier = Configuration.Identifier }));
            });
        };

        socket.OnDisconnected += async (sender, e) =>
        {
            await HandleAsync("disconnected", () => ConnectionStatusService.SetInactiveQueued());
        };

        socket.On(SocketEvent.CHECK_PING, async response =>
        {
            await HandleAsync(SocketEvent.CHECK_PING,
                () => _socketConnector.EmitAsync(SocketEvent.CHECK_PONG, Request(new CheckPongPayload())));
        });

        socket.On(SocketEvent.SYNC_MACHINES_SETTINGS, async response =>
        {
            // The payload is read as SyncMachinesInput. A payload that cannot be read throws
            // inside HandleAsync and is only logged.
            await HandleAsync(SocketEvent.SYNC_MACHINES_SETTINGS,
                () => SyncMachinesAsync(response.GetValue<SyncMachinesInput>()));
        });

        socket.On(SocketEvent.COMMAND, async response =>
        {
            await HandleAsync(SocketEvent.COMMAND, () => RunCommandAsync(response.GetValue<CommandInput>()));
        });
    }

    /// <summary>
    /// Connects in the background: the client keeps trying while the server is unreachable.
    /// </summary>
    private async Task ConnectSocketAsync()
    {
        try
        {
            await _socketConnector.ConnectAsync();
        }
        catch (Exception)
        {
            // SocketConnector has logged the error
        }
    }

    /// <summary>
    /// Runs an event's handler, logging its errors instead of throwing them into the socket client.
    /// </summary>
    private async Task HandleAsync(string evName, Func<Task> handler)
    {
        try
        {
            _logger.AppDebug("[Worker] Evento recebido (" + evName + ")");
            // Awaiting here lets errors from async handlers reach the catch. The socket lambdas
            // await HandleAsync, so no exception escapes into the client.
            await handler();
        }
        catch (Exception e)
        {
            _logger.LogError("[Worker] Erro ao processar evento {event}: {error}", evName, e.Message);
            _logger.LogError(e.StackTrace);
        }
    }

    private async Task SyncMachinesAsync(SyncMachinesInput input)
    {
        _logger.LogInformation("[Worker] Sincronizando {count} equipamento(s) recebido(s) do servidor", input.data.machines.Count);

        // A non-empty triggerMachineId limits the sync to that one machine; otherwise every
        // received machine is synced. The force flag is passed on in both cases.
        if (!string.IsNullOrEmpty(input.data.triggerMachineId))
        {
            MachineService.SyncOnlyMachine(input.data.machines, input.data.triggerMachineId, input.data.force);
        }
        else
        {
            MachineService.SyncMachines(input.data.machines, input.data.force);
        }

        // Once the store has changed, the scrapers and senders are realigned, statuses are
        // reported and the manager is asked to reload, in that order.
        await RefreshMachinesAsync();
        await ReportMachinesStatusAsync();
        await NotifyManagerAsync();
    }

    private async Task RunCommandAsync(CommandInput command)
    {
        _logger.LogInformation("[Worker] Comando {type} ({id}) recebido para o equipamento {machine}", command.type, command.id, command.machineId);

        // COMMAND_RECEIVED is sent before the command runs, so the server learns whether the
        // command was accepted even when it takes long.
        var machine = await MachineService.FindByMachineIdQueued(command.machineId);
        var executor = machine == null ? null : ExecutorFactory.GetInstance(machine);

        // accepted is false, with a reason, when the machine is unknown to this collector or its
        // model has no executor. When the command is accepted, reason stays null.
        var received = new CmdReceivedPayload
        {
            id = command.id,
            machineId = command.machineId,
            origin = command.origin,
            date = command.date,
            type = command.type,
            trace = command.trace,
            accepted = executor != null,
            reason = machine == null ? "Equipamento não encontrado neste coletor"
                : executor == null ? "Modelo de equipamento não suportado: " + machine.MachineModel : null,
        };
        await _socketConnector.EmitAsync(SocketEvent.COMMAND_RECEIVED, Request(received));

        // A rejected command is never followed by COMMAND_FINISHED.
        if (executor == null) return;

        // COLLECT_AND_SAVE_AFD_DATA goes through the scraper. Every other type is handed to the
        // executor along with the socket client.
        var finished = command.type == CommandType.COLLECT_AND_SAVE_AFD_DATA
            ? await CollectAndSaveAfdDataAsync(machine, command)
            : await executor.ExecuteCommandAsync(_socketConnector.GetConnector(), command);

        await _socketConnector.EmitAsync(SocketEvent.COMMAND_FINISHED, Request(finished));
    }

    /// <summary>
    /// Runs the machine's scraper now (the running one when there is one) and answers with the
    /// number of punches it stored, which the scraper tells its observers.
    /// </summary>
    private async Task<CmdFinishedPayload> CollectAndSaveAfdDataAsync(Machine machine, CommandInput command)
    {
        var finished = new CmdFinishedPayload
        {
            id = command.id,
            machineId = command.machineId,
            origin = command.origin,
            type = command.type,
            trace = command.trace,
        };

        // The machine's running scraper is used when there is one, so the command shares its
        // state. Otherwise a factory instance is used just for this run. The lock is held only for
        // the lookup.
        IScraper? scraper;
        lock (_scrapers) _scrapers.TryGetValue(machine.MachineId, out scraper);
        scraper ??= ScraperFactory.GetInstance(machine);
        if (scraper == null)
        {
            finished.reason = "Modelo de equipamento não suportado: " + machine.MachineModel;
            return finished;
        }

        // The observer registered under command.id completes this source with the recovered count.
        // TrySetResult ignores any later notification.
        var recovered = new TaskCompletionSource<int?>();
        scraper.AttachObserver(command.id, (sender, observerId, recoveredRecords) => recovered.TrySetResult(recoveredRecords));
        try
        {
            // When command.data is null, input is null and the scraper gets no initial NSR.
            var input = ((object)command.data)?.TryDeserialize<CmdCollectAndSaveAfdDataInput>();
            await scraper.RunScraper(true, input?.initialNsr);

            // A collection already under way skips this one and tells its observers when it ends
            if (!recovered.Task.IsCompleted && scraper.IsRecoveringActive())
                await Task.WhenAny(recovered.Task, Task.Delay(Configuration.Worker.MachineApiTimeout));
        }
        finally
        {
            // Detached on every path, including when RunScraper throws, so the scraper keeps no
            // observer for a command that has finished.
            scraper.DetachObserver(command.id);
        }

        // Result is read only after the task has completed, so it never blocks. A timeout, or a
        // run that never notifies, leaves total null and success false. Example: an observer
        // reporting 42 gives success true and recoveredRecords 42.
        var total = recovered.Task.IsCompleted ? recovered.Task.Result : null;
        finished.success = total != null;
        finished.reason = total == null ? "Não foi possível recuperar as marcações do equipamento" : null;
        finished.data = new { recoveredRecords = total };
        return finished;
    }

    #endregion

    #region Machines

    /// <summary>
    /// Brings the scrapers and senders in line with the stored machines: started for active
    /// machines, refreshed for running ones, stopped for inactive or removed ones.
    /// </summary>
    private async Task RefreshMachinesAsync()
    {
        // The machines are read before the lock is taken, because C# forbids await inside a lock.
        // The lock then covers the whole start-and-stop pass.
        var machines = await MachineService.GetAllQueued();
        lock (_scrapers)
        {
            foreach (var machine in machines) StartOrRefreshMachine(machine);

            var ids = machines.Select(x => x.MachineId).ToList();
            // Example: with {A, B} running and only A stored, B is stopped. A machine that is
            // stored but inactive is stopped by StartOrRefreshMachine instead.
            foreach (var machineId in _scrapers.Keys.Union(_senders.Keys).Except(ids).ToList()) StopMachine(machineId);
        }
    }

    /// <summary>
    /// Both callers hold the lock on _scrapers, which this method relies on because it changes both
    /// dictionaries.
    /// </summary>
    private void StartOrRefreshMachine(Machine machine)
    {
        if (!machine.Active)
        {
            StopMachine(machine.MachineId);
            return;
        }

        // Scrapers and senders each depend on their own configuration flag. When a flag is off,
        // existing instances of that kind are left as they are rather than stopped.
        if (Configuration.Worker.MachineScraperActive)
        {
            if (_scrapers.TryGetValue(machine.MachineId, out var scraper))
            {
                // A running scraper keeps running and only receives the updated machine data.
                scraper.RefreshMachineInstance(machine);
            }
            else if ((scraper = ScraperFactory.GetInstance(machine)) != null)
            {
                scraper.Start(true, (success, receivedItems) => OnRecovery(machine.MachineId, success, receivedItems));
                _scrapers[machine.MachineId] = scraper;
                _logger.LogInformation("[Worker] Scraper iniciado para o equipamento ({id} - {name})", machine.MachineId, machine.MachineName);
            }
        }

        if (Configuration.Worker.MachineSenderActive)
        {
            if (_senders.TryGetValue(machine.MachineId, out var sender))
            {
                sender.RefreshMachineInstance(machine);
            }
            else
            {
                sender = SenderFactory.GetInstance(machine);
                sender.Start(true);
                _senders[machine.MachineId] = sender;
                _logger.LogInformation("[Worker] Sender iniciado para o equipamento ({id} - {name})", machine.MachineId, machine.MachineName);
            }
        }
    }

    /// <summary>
    /// An id with no entry in either dictionary makes this a no-op.
    /// </summary>
    private void StopMachine(string machineId)
    {
        if (_scrapers.Remove(machineId, out var scraper))
        {
            scraper.Stop();
            _logger.LogInformation("[Worker] Scraper parado para o equipamento {id}", machineId);
        }

        if (_senders.Remove(machineId, out var sender))
        {
            sender.Stop();
            _logger.LogInformation("[Worker] Sender parado para o equipamento {id}", machineId);
        }
    }

    private void RestartFailedScrapers()
    {
        lock (_scrapers)
        {
            // Start is called on the existing instance, so its entry stays in the dictionary. The
            // recovery callback is supplied again.
            foreach (var (machineId, scraper) in _scrapers)
            {
                if (scraper.CanRestartAfterContinuesFailure())
                {
                    _logger.LogWarning("[Worker] Reiniciando scraper do equipamento {id}", machineId);
                    scraper.Start(true, (success, receivedItems) => OnRecovery(machineId, success, receivedItems));
                }
            }
        }
    }

    /// <summary>
    /// A scraper's collection: reported to the server with the number of items read.
    /// </summary>
    private void OnRecovery(string machineId, bool success, int receivedItems)
    {
        // A failed collection, or a report made while disconnected, is dropped rather than kept
        // for later.
        if (!success || !_socketConnector.HasConnectedSocket()) return;

        // Not awaited, so the scraper's callback returns at once while HandleAsync emits the
        // report and logs any error.
        _ = HandleAsync(SocketEvent.REPORT_MACHINE_STATUS, () => _socketConnector.EmitAsync(SocketEvent.REPORT_MACHINE_STATUS,
            Request(new ReportMachineStatusPayload
            {
                id = machineId,
                workerVersion = Constant.VERSION,
                caller = "Scraper",
                connected = true,
                receivedItems = receivedItems,
            })));
    }

    /// <summary>
    /// Asks each active machine's executor whether the machine answers, stores it as the machine's
    /// connection status and reports it to the server. The machines are asked side by side, so one
    /// that takes long to answer holds up no other.
    /// </summary>
    private async Task ReportMachinesStatusAsync()
    {
        var machines = await MachineService.GetActiveQueued();
        // Each HandleAsync catches its own errors, so a machine that fails neither stops the
        // others nor makes WhenAll throw.
        await Task.WhenAll(machines.Select(machine =>
            HandleAsync(SocketEvent.REPORT_MACHINE_STATUS, async () =>
            {
                var executor = ExecutorFactory.GetInstance(machine);
                // A machine whose model has no executor is neither stored nor reported.
                if (executor == null) return;

                var report = await executor.ReporMachineConnectionAsync(_socketConnector.GetConnector());
                report.workerVersion = Constant.VERSION;
                report.caller = nameof(Worker);

                // The status is stored even while the socket is down; only the emit depends on the
                // connection.
                await MachineConnectionStatusService.SetStatusQueued(machine.MachineId, report.connected);

                if (_socketConnector.HasConnectedSocket())
                {
                    await _socketConnector.EmitAsync(SocketEvent.REPORT_MACHINE_STATUS, Request(report));
                }
            })));
    }

    #endregion

    #region Pipe

    /// <summary>
    /// Serves the manager: each connection sends one line "COMMAND|||json" and reads one line back,
    /// "RECEIVED" or the error text the manager shows. The next instance of the pipe listens before
    /// the answered one closes, so a client that connects in between is not turned away.
    /// </summary>
    private async Task ServePipeAsync(CancellationToken stoppingToken)
    {
        // MaxAllowedServerInstances lets the next instance open while the current one is still in
        // use. Asynchronous makes the cancellable async waits possible.
        NamedPipeServerStream NewPipeServer() => new(ServicePipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        NamedPipeServerStream? next = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Uses the instance opened during the previous connection, or a new one on the first
            // pass or after a failure before a connection.
            var pipeServer = next ?? NewPipeServer();
            next = null;
            try
            {
                await pipeServer.WaitForConnectionAsync(stoppingToken);
                next = NewPipeServer();

                var reader = new StreamReader(pipeServer);
                var writer = new StreamWriter(pipeServer);
                // A client that closes without sending a line gives an empty string, which is
                // answered as an unknown command.
                var line = await reader.ReadLineAsync(stoppingToken) ?? "";

                var reply = await HandlePipeCommandAsync(line);
                await writer.WriteLineAsync(reply);
                await writer.FlushAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _logger.LogError("[Worker] Erro na comunicação com o gerenciador: {error}", e.Message);
            }
            finally
            {
                // Each instance serves exactly one client and is disposed after its reply,
                // including after errors and cancellation.
                await pipeServer.DisposeAsync();
            }
        }

        // An instance opened after the last connection is disposed once the loop ends.
        next?.Dispose();
    }

    private async Task<string> HandlePipeCommandAsync(string line)
    {
        // Splitting with a limit of 2 keeps any "|||" inside the JSON intact. Example:
        // "CHANGE_MACHINE_VISIBILITY|||{"modelId":3,"hidden":true}" gives the command and that
        // JSON; a line without the separator is parsed as an empty object.
        var parts = line.Split("|||", 2);
        var command = parts[0];
        _logger.LogInformation("[Worker] Comando {command} recebido do gerenciador", command);

        try
        {
            // A missing property or a value of the wrong type throws from GetProperty or from the
            // typed getters, and the catch turns that into the reply text.
            using var json = JsonDocument.Parse(parts.Length > 1 && parts[1] != "" ? parts[1] : "{}");
            var data = json.RootElement;

            switch (command)
            {
                case "CHANGE_MACHINE_ACTIVATION":
                    var active = data.GetProperty("active").GetBoolean();
                    var identifier = data.GetProperty("identifier").GetString();
                    var machine = MachineService.SetActive(data.GetProperty("modelId").GetInt32(), active,
                        data.GetProperty("idle").GetBoolean(), identifier);
                    // The changed machine's scraper and sender start or stop at once, under the
                    // same lock the other callers hold.
                    lock (_scrapers) StartOrRefreshMachine(machine);

                    // The server is told about the identifier change only after the local state
                    // has been updated.
                    await _socketConnector.EmitAsync(SocketEvent.UPDATE_MACHINE_CLIENT_IDENTIFIER,
                        Request(new UpdateMachineClientIdentifierPayload
                        {
                            machineId = machine.MachineId,
                            identifier = identifier,
                            isActivating = active,
                        }));
                    break;

                case "CHANGE_MACHINE_VISIBILITY":
                    MachineService.SetHidden(data.GetProperty("modelId").GetInt32(), data.GetProperty("hidden").GetBoolean());
                    break;

                case "UPDATE_MACHINES_ACTIVATION":
                    // Reloads every machine from the store and then reports statuses, the same
                    // sequence as a turn of the main loop.
                    await RefreshMachinesAsync();
                    await ReportMachinesStatusAsync();
                    break;

                case "SYNC_MACHINES_SETTINGS":
                    // Forwards the request to the server together with this collector's
                    // identifier. The pipe reply does not wait for any settings to arrive.
                    await _socketConnector.EmitAsync(SocketEvent.SYNC_MACHINES_SETTINGS,
                        Request(new Dictionary<string, string?> { { "identifier", Configuration.Identifier } }));
                    break;

                default:
                    // An unknown command gets a reply text but is not logged as an error.
                    return "Comando desconhecido: " + command;
            }

            return "RECEIVED";
        }
        catch (Exception e)
        {
            _logger.LogError("[Worker] Erro ao executar comando {command} do gerenciador: {error}", command, e.Message);
            return "Erro ao executar comando " + command + ": " + e.Message;
        }
    }

    /// <summary>
    /// Tells the manager, when it is open, to reload its machine list.
    /// </summary>
    private async Task NotifyManagerAsync()
    {
        try
        {
            // Connects to the manager's pipe, not the service pipe, and waits at most 1000 ms for
            // it.
            await using var clientStream = new NamedPipeClientStream(".", ManagerPipeName, PipeDirection.InOut);
            await clientStream.ConnectAsync(1000);
            var writer = new StreamWriter(clientStream);
            await writer.WriteLineAsync("REFRESH_MACHINES_LIST");
            await writer.FlushAsync();
        }
        catch (Exception)
        {
            // The manager is closed
        }
    }

    #endregion
}

/*
 * Runs one machine's background upload. On a repeating timer it reads the machine row fresh and
 * loads a bounded batch of its unsent records. It stores a Sending row, emits the batch over the
 * socket and waits a limited time for the server's acknowledgement. Only an ack with success set
 * marks the records, advances the stored cursor and completes the Sending row. A failed emit, a
 * timeout or a refusal changes none of these, so the same records are read and sent again later.
 * The timer path and the command-driven bulk send share SendPackage, which a single-slot semaphore
 * serialises. Setup must run before Start, because SendPackage dereferences the stored machine.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Sender.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Interfaces;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.Constants;
using ZenneLia.Utils.Tasks;

namespace ZenneLia.Sender;

/// <summary>
/// Sends the stored records of one machine to the server: every Worker.MachineSenderInterval ms,
/// while the socket is connected and the sender is not paused, one package of unsent records goes
/// out as save-afd-data; only the server's ack with success marks them sent and moves the
/// machine's LastSentNsr, otherwise they go again in a later round.
/// </summary>
public class Sender : ISender
{
    private readonly ILogger<Sender> _logger;
    private readonly ISocketConnector _socketConnector;
    private readonly IMachineService _machineService;
    private readonly IRecordService _recordService;
    private readonly ISendingService _sendingService;

    /// <summary>
    /// Only its MachineId is used to look the machine up again; its LastSentNsr is overwritten
    /// after a confirmed package.
    /// </summary>
    private Machine? _machine;
    /// <summary>
    /// Non-null exactly while the sender runs; Start creates it and Stop cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Read only by TriggerSender, so pausing stops new rounds but never interrupts a package
    /// already inside SendPackage.
    /// </summary>
    private bool _paused;

    /// <summary>
    /// One package at a time, for the regular rounds and the prioritised send alike.
    /// </summary>
    private readonly SemaphoreSlim _sendingLock = new(1, 1);

    public Sender(ILogger<Sender> logger, ISocketConnector socketConnector, IMachineService machineService,
        IRecordService recordService, ISendingService sendingService)
    {
        _logger = logger;
        _socketConnector = socketConnector;
        _machineService = machineService;
        _recordService = recordService;
        _sendingService = sendingService;
    }

    public bool Started => _cancellationTokenSource != null;

    public void Setup(Machine machine)
    {
        _machine = machine;
    }

    public CancellationTokenSource Start(bool? force)
    {
        // With force true a running loop is stopped first, so the restart cannot throw; with false
        // or null a second Start throws.
        if (force == true)
        {
            Stop();
        }

        if (Started)
        {
            throw new Exception("[Sender] O Sender já foi iniciado");
        }

        _cancellationTokenSource = new();

        // The token passed here is the one Stop cancels.
        Repeat.Interval(
            TimeSpan.FromMilliseconds(Configuration.Worker.MachineSenderInterval),
            TriggerSender,
            _cancellationTokenSource.Token
        );

        return _cancellationTokenSource;
    }

    public void Stop()
    {
        // Cancelling does not reach a package in flight, because SendPackage never takes the
        // token.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;
    }

    public void Pause() => _paused = true;

    public void Resume() => _paused = false;

    /// <summary>
    /// CurrentCount drops to 0 whenever any package holds the lock, whether it comes from a timer
    /// round or from SendAllReceivedRecords.
    /// </summary>
    public bool IsSendingActive() => _sendingLock.CurrentCount == 0;

    public bool IsSenderPaused() => _paused;

    public void RefreshMachineInstance(Machine machine)
    {
        _machine = machine;
    }

    private void TriggerSender()
    {
        // Skipping busy ticks keeps them from piling up on the semaphore; the semaphore itself
        // still guards the gap between this check and WaitAsync.
        if (_paused || IsSendingActive() || !_socketConnector.HasConnectedSocket()) return;

        // The returned task is not awaited; failures are caught and logged inside.
        SendRecords();
    }

    private async Task SendRecords()
    {
        try
        {
            await SendPackage(Configuration.Worker.MachineSenderPackageSize);
        }
        catch (Exception e)
        {
            _logger.LogError("[Sender] Erro ao enviar NSRs do equipamento ({id} - {name}): {error}",
                _machine?.MachineId, _machine?.MachineName, e.Message);
            _logger.LogError(e.StackTrace);
        }
    }

    /// <summary>
    /// Sends up to size unsent records and returns how many the server acknowledged (0 when there
    /// was nothing to send or the server did not confirm them).
    /// </summary>
    private async Task<int> SendPackage(int size)
    {
        // There is no timeout, so a bulk send started mid-round waits for that round to finish
        // instead of failing.
        await _sendingLock.WaitAsync();
        try
        {
            // The stored machine holds the cursors the scraper and earlier rounds moved.
            var machine = await _machineService.FindByMachineIdQueued(_machine!.MachineId);
            // A machine removed locally, for example by a sync, simply yields nothing to send.
            if (machine == null) return 0;

            // The Sending range below comes from the list's first and last entries, and marking
            // and the cursor move later both use that range.
            var records = await _recordService.GetByMachineQueued(machine.MachineId, machine.LastRecoveredNsr,
                machine.LastSentNsr, size);
            if (records.Count == 0) return 0;

            // The row is stored before the emit so that its Id can travel in the payload; if the
            // package is never confirmed, the row stays Completed false.
            var sending = await _sendingService.AddQueued(new Sending
            {
                MachineId = machine.MachineId,
                FirstNsr = records.First().Nsr,
                LastNsr = records.Last().Nsr,
                Completed = false,
                CreatedAt = DateTime.Now,
            });

            // With offset 0 and total equal to the count, the whole package goes out as a single
            // message.
            var payload = new SendNsrDataPayload
            {
                machineId = machine.MachineId,
                sendingId = sending.Id,
                total = records.Count,
                offset = 0,
                afd = records.Select(record => new SendNsrDataAfdPayload
                {
                    id = record.Id,
                    nsr = record.Nsr,
                    pis = record.Pis,
                    // 1: PIS, 2: CPF (Record.IdentifierType "pis" / "cpf")
                    identifierType = record.IdentifierType == "cpf" ? 2 : 1,
                    data = record.Afd,
                    machine = new Dictionary<string, string>
                    {
                        { "id", machine.MachineId },
                        { "name", machine.MachineName },
                        { "model", machine.MachineModel ?? "" },
                    },
                }).ToList(),
            };

            // RunContinuationsAsynchronously keeps the socket's ack callback from running the rest
            // of this method, with its database writes and lock release, inline on the callback's
            // thread.
            var ack = new TaskCompletionSource<SendAfdDataResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult makes a late or repeated ack harmless once the task is already
            // completed.
            var emitted = await _socketConnector.EmitAsync(SocketEvent.SAVE_AFD_DATA,
                new SocketRequest<SendNsrDataPayload> { payload = payload, token = Configuration.Token ?? "" },
                response => ack.TrySetResult(response.GetValue<SendAfdDataResponse>()));
            // An emit that did not go out returns 0, and the finally block still releases the
            // lock.
            if (!emitted) return 0;

            // A late ack is ignored, so those records remain unsent and go out again under a new
            // Sending id.
            if (await Task.WhenAny(ack.Task, Task.Delay(Configuration.Worker.MachineSenderAwaitLimit)) != ack.Task)
            {
                _logger.LogWarning("[Sender] Servidor não confirmou o envio {sending} do equipamento ({id} - {name})",
                    sending.Id, machine.MachineId, machine.MachineName);
                return 0;
            }

            var result = await ack.Task;
            // A null response or a success that is false or null both count as a refusal.
            if (result?.success != true)
            {
                _logger.LogWarning("[Sender] Servidor recusou o envio {sending} do equipamento ({id} - {name}): {reason}",
                    sending.Id, machine.MachineId, machine.MachineName, result?.reason);
                return 0;
            }

            // Records are marked, then the stored cursor moves, then the Sending row completes; if
            // a step throws, the steps before it stay written.
            await _recordService.MarkAsSentQueued(machine.MachineId, sending.FirstNsr, sending.LastNsr);

            machine.LastSentNsr = sending.LastNsr;
            await _machineService.PatchQueued(machine, new[] { nameof(Machine.LastSentNsr) });
            // Keeps the in-memory copy in step, although the next round reads the cursor from the
            // database again.
            _machine.LastSentNsr = sending.LastNsr;

            sending.Completed = true;
            await _sendingService.PatchQueued(sending, new[] { nameof(Sending.Completed) });

            _logger.LogInformation("[Sender] Enviado(s) {count} NSR(s) do equipamento {name} - Último: {nsr}",
                records.Count, machine.MachineName, sending.LastNsr);

            return records.Count;
        }
        finally
        {
            _sendingLock.Release();
        }
    }

    /// <summary>
    /// Pauses the regular rounds and sends every unsent record in packages of
    /// MachineSenderPrioritizedPackageSize, every MachineSenderPrioritizedInterval ms, reporting the
    /// progress through command-processing.
    /// </summary>
    public async Task<CmdFinishedPayload> SendAllReceivedRecords(CommandInput command)
    {
        var finishedPayload = new CmdFinishedPayload
        {
            id = command.id,
            machineId = command.machineId,
            origin = command.origin,
            trace = command.trace,
            type = command.type,
        };

        // A round that is already sending finishes first, because SendPackage waits on the shared
        // lock.
        Pause();
        try
        {
            // If the machine is gone, reading MachineId below throws, and the catch reports
            // failure with the exception message.
            var machine = await _machineService.FindByMachineIdQueued(_machine!.MachineId);
            // Total is counted once, up front; records collected during the loop can push
            // processed above total, which still counts as success.
            var total = (await _recordService.GetByMachineQueued(machine.MachineId, machine.LastRecoveredNsr,
                machine.LastSentNsr, int.MaxValue)).Count;

            var processed = 0;
            int sent;
            // The loop stops at the first 0, whether nothing is left or an emit failed, timed out
            // or was refused; for example, 250 records in packages of 100 send 100, 100 and 50,
            // then stop on 0.
            while ((sent = await SendPackage(Configuration.Worker.MachineSenderPrioritizedPackageSize)) > 0)
            {
                processed += sent;
                await EmitProcessing(command, total, processed, false);
                await Task.Delay(Configuration.Worker.MachineSenderPrioritizedInterval);
            }

            // The final report is sent even when the first package returned 0.
            await EmitProcessing(command, total, processed, true);

            // If the second of those packages times out, processed is 100 of 250 and the reason
            // becomes "Enviados 100 de 250 NSRs".
            finishedPayload.success = processed >= total;
            if (!finishedPayload.success)
            {
                finishedPayload.reason = $"Enviados {processed} de {total} NSRs";
            }

            finishedPayload.data = new CmdFinishedSendAllAfdOutputData { toSent = total };
        }
        catch (Exception e)
        {
            _logger.LogError("[Sender] Erro ao enviar todos os NSRs do equipamento ({id}): {error}",
                command.machineId, e.Message);
            finishedPayload.success = false;
            finishedPayload.reason = e.Message;
        }
        finally
        {
            // Resuming in finally means an exception never leaves the regular rounds paused.
            Resume();
        }

        return finishedPayload;
    }

    /// <summary>
    /// Success is always true here, and callers do not check the returned emit result.
    /// </summary>
    private Task<bool> EmitProcessing(CommandInput command, int total, int processed, bool final)
    {
        return _socketConnector.EmitAsync(SocketEvent.COMMAND_PROCESSING, new SocketRequest<CmdProcessingPayload>
        {
            payload = new CmdProcessingPayload
            {
                id = command.id,
                machineId = command.machineId,
                origin = command.origin,
                trace = command.trace,
                type = command.type,
                success = true,
                data = new CmdProcessingSendAllAfdOutputData { total = total, processed = processed, final = final },
            },
            token = Configuration.Token ?? "",
        });
    }
}

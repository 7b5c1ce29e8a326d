/*
 * Declares a sender for one Machine, with Start and Stop, Pause and Resume, and state queries. A
 * command sends all received records and returns a CmdFinishedPayload.
 */
using PSWData.Entity.Models;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;

namespace ZenneLia.Sender.Interfaces;

public interface ISender
{
    bool Started { get; }
    void Setup(Machine machine);
    CancellationTokenSource Start(bool? force);
    void Stop();
    void Pause();
    void Resume();
    bool IsSendingActive();
    bool IsSenderPaused();
    void RefreshMachineInstance(Machine machine);
    Task<CmdFinishedPayload> SendAllReceivedRecords(CommandInput command);
}

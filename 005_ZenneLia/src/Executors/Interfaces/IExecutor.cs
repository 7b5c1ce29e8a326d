/*
 * Declares an executor for one Machine, given through Setup. It runs a CommandInput over a
 * Socket.IO client, gives back a CmdFinishedPayload, and reports machine connection as a
 * ReportMachineStatusPayload.
 */
using PSWData.Entity.Models;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;
using SocketIOClient;

namespace ZenneLia.Executors.Interfaces;

public interface IExecutor
{
    Guid UniqueId { get; }
    void Setup(Machine machine);
    Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIO socket, CommandInput command);
    Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket);
}

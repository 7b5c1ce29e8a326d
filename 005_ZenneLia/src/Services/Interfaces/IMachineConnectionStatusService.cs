/*
 * Declares the connection status of each machine, looked up by a string machineId, and each
 * operation has an async Queued form. SetStatus takes connected and a transient flag that defaults
 * to false, and only the queued SetStatus may return null.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Services.Interfaces;

public interface IMachineConnectionStatusService
{
    MachineConnectionStatus Patch(MachineConnectionStatus entity, string[] fieldsToUpdate);
    Task<MachineConnectionStatus> PatchQueued(MachineConnectionStatus entity, string[] fieldsToUpdate);
    MachineConnectionStatus GetStatus(string machineId);
    Task<MachineConnectionStatus> GetStatusQueued(string machineId);
    MachineConnectionStatus SetStatus(string machineId, bool connected, bool transient = false);
    Task<MachineConnectionStatus?> SetStatusQueued(string machineId, bool connected, bool transient = false);
}

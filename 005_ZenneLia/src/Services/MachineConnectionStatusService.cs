using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;

namespace ZenneLia.Services;

/// <summary>
/// Whether each machine answered its last connection report; the scrapers collect only from
/// connected machines. Each call works on its own context; the Queued forms run through the shared
/// task queue.
/// </summary>
public class MachineConnectionStatusService : IMachineConnectionStatusService
{
    private readonly DbContextOptions<PSWDataContext> _options;
    private readonly IQueueTask _queueTask;

    public MachineConnectionStatusService(DbContextOptions<PSWDataContext> options, IQueueTask queueTask)
    {
        _options = options;
        _queueTask = queueTask;
    }

    public MachineConnectionStatus Patch(MachineConnectionStatus entity, string[] fieldsToUpdate) => _options.Patch(entity, fieldsToUpdate);

    public Task<MachineConnectionStatus> PatchQueued(MachineConnectionStatus entity, string[] fieldsToUpdate) =>
        _queueTask.RunQueuedAsync(() => Patch(entity, fieldsToUpdate));

    /// <summary>
    /// Null while no status was stored for the machine.
    /// </summary>
    public MachineConnectionStatus GetStatus(string machineId)
    {
        using var context = new PSWDataContext(_options);
        return context.MachineConnectionStatuses.AsNoTracking().FirstOrDefault(x => x.MachineId == machineId);
    }

    public Task<MachineConnectionStatus> GetStatusQueued(string machineId) =>
        _queueTask.RunQueuedAsync(() => GetStatus(machineId));

    public MachineConnectionStatus SetStatus(string machineId, bool connected, bool transient = false)
    {
        using var context = new PSWDataContext(_options);
        var status = context.MachineConnectionStatuses.FirstOrDefault(x => x.MachineId == machineId);
        if (status == null)
        {
            status = new MachineConnectionStatus { MachineId = machineId };
            context.MachineConnectionStatuses.Add(status);
        }

        status.Connected = connected;
        status.Transient = transient;
        status.UpdatedAt = DateTime.Now;
        context.SaveChanges();
        return status;
    }

    public Task<MachineConnectionStatus?> SetStatusQueued(string machineId, bool connected, bool transient = false) =>
        _queueTask.RunQueuedAsync<MachineConnectionStatus?>(() => SetStatus(machineId, connected, transient));
}

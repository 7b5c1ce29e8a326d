using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;

namespace ZenneLia.Services;

/// <summary>
/// The collector's own connection to the server: one row, active while the socket is connected.
/// Each call works on its own context; the Queued forms run through the shared task queue.
/// </summary>
public class ConnectionStatusService : IConnectionStatusService
{
    private readonly DbContextOptions<PSWDataContext> _options;
    private readonly IQueueTask _queueTask;

    public ConnectionStatusService(DbContextOptions<PSWDataContext> options, IQueueTask queueTask)
    {
        _options = options;
        _queueTask = queueTask;
    }

    public ConnectionStatus Patch(ConnectionStatus entity, string[] fieldsToUpdate) => _options.Patch(entity, fieldsToUpdate);

    public Task<ConnectionStatus> PatchQueued(ConnectionStatus entity, string[] fieldsToUpdate) =>
        _queueTask.RunQueuedAsync(() => Patch(entity, fieldsToUpdate));

    public void SetActive() => SetStatus(true);

    public Task SetActiveQueued() => _queueTask.RunQueuedAsync(SetActive);

    public void SetInactive() => SetStatus(false);

    public Task SetInactiveQueued() => _queueTask.RunQueuedAsync(SetInactive);

    /// <summary>
    /// Null until the socket has connected once.
    /// </summary>
    public ConnectionStatus GetStatus()
    {
        using var context = new PSWDataContext(_options);
        return context.ConnectionStatuses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault();
    }

    public Task<ConnectionStatus> GetStatusQueued() => _queueTask.RunQueuedAsync(GetStatus);

    private void SetStatus(bool active)
    {
        using var context = new PSWDataContext(_options);
        var status = context.ConnectionStatuses.OrderBy(x => x.Id).FirstOrDefault();
        if (status == null)
        {
            status = new ConnectionStatus();
            context.ConnectionStatuses.Add(status);
        }

        status.Active = active;
        status.UpdatedAt = DateTime.Now;
        context.SaveChanges();
    }
}

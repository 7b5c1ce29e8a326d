/*
 * Stores the batches handed to the server with Entity Framework Core, opening a new PSWDataContext
 * for every call and disposing it before returning. Each Queued method wraps its plain twin in
 * RunQueuedAsync, so the database work waits its turn in the shared task queue.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;

namespace ZenneLia.Services;

/// <summary>
/// The batches the senders hand to the server. Each call works on its own context; the Queued
/// forms run one at a time through the shared task queue.
/// </summary>
public class SendingService : ISendingService
{
    private readonly DbContextOptions<PSWDataContext> _options;
    private readonly IQueueTask _queueTask;

    public SendingService(DbContextOptions<PSWDataContext> options, IQueueTask queueTask)
    {
        _options = options;
        _queueTask = queueTask;
    }

    public Sending Add(Sending entity)
    {
        using var context = new PSWDataContext(_options);
        context.Sendings.Add(entity);
        context.SaveChanges();
        return entity;
    }

    public Task<Sending> AddQueued(Sending entity) => _queueTask.RunQueuedAsync(() => Add(entity));

    public Sending Update(Sending entity)
    {
        using var context = new PSWDataContext(_options);
        // Update marks the whole entity as modified, so every column is written from the object
        // passed in. Patch takes a list of field names instead.
        context.Sendings.Update(entity);
        context.SaveChanges();
        return entity;
    }

    public Task<Sending> UpdateQueued(Sending entity) => _queueTask.RunQueuedAsync(() => Update(entity));

    public Sending Patch(Sending entity, string[] fieldsToUpdate) => _options.Patch(entity, fieldsToUpdate);

    public Task<Sending> PatchQueued(Sending entity, string[] fieldsToUpdate) =>
        _queueTask.RunQueuedAsync(() => Patch(entity, fieldsToUpdate));

    public void Delete(Sending entity)
    {
        using var context = new PSWDataContext(_options);
        // Remove on a detached entity attaches it and marks it deleted, and SaveChanges then
        // deletes the row by its key.
        context.Sendings.Remove(entity);
        context.SaveChanges();
    }

    public Task DeleteQueued(Sending entity) => _queueTask.RunQueuedAsync(() => Delete(entity));

    public List<Sending> GetNotCompleted(string machineId)
    {
        using var context = new PSWDataContext(_options);
        // Returns the machine's rows whose Completed flag is false, detached. An unknown machineId
        // yields an empty list.
        return context.Sendings.AsNoTracking().Where(x => x.MachineId == machineId && !x.Completed).ToList();
    }

    public Task<List<Sending>> GetNotCompletedQueued(string machineId) =>
        _queueTask.RunQueuedAsync(() => GetNotCompleted(machineId));
}

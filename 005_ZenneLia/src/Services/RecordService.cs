/*
 * Reads and writes punch records with Entity Framework Core, building a fresh PSWDataContext from
 * the stored options in each call and disposing it on return. Each plain method runs at once on
 * the caller's thread. Its Queued twin passes the same call to RunQueuedAsync, which adds a guid
 * to the shared FIFO with a 5000 ms expiry, polls CanRun every 150 ms until the guid is at the
 * head or has been dropped, runs the call and then leaves the queue.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;

namespace ZenneLia.Services;

/// <summary>
/// The punch records collected from the machines. Each call works on its own context; the Queued
/// forms run one at a time through the shared task queue.
/// </summary>
public class RecordService : IRecordService
{
    private readonly DbContextOptions<PSWDataContext> _options;
    private readonly IQueueTask _queueTask;

    public RecordService(DbContextOptions<PSWDataContext> options, IQueueTask queueTask)
    {
        _options = options;
        _queueTask = queueTask;
    }

    public Record Add(Record entity)
    {
        // The context is disposed on return, so the returned entity is detached but keeps any
        // store-generated values that SaveChanges wrote back into it.
        using var context = new PSWDataContext(_options);
        context.Records.Add(entity);
        context.SaveChanges();
        return entity;
    }

    /// <summary>
    /// The lambda runs only when this call reaches the head of the queue, so the context is created
    /// after all earlier queued work has finished.
    /// </summary>
    public Task<Record> AddQueued(Record entity) => _queueTask.RunQueuedAsync(() => Add(entity));

    public List<Record> AddMany(List<Record> entities)
    {
        using var context = new PSWDataContext(_options);
        context.Records.AddRange(entities);
        context.SaveChanges();
        return entities;
    }

    public Task<List<Record>> AddManyQueued(List<Record> entities) => _queueTask.RunQueuedAsync(() => AddMany(entities));

    public Record Patch(Record entity, string[] fieldsToUpdate) => _options.Patch(entity, fieldsToUpdate);

    public Task<Record> PatchQueued(Record entity, string[] fieldsToUpdate) =>
        _queueTask.RunQueuedAsync(() => Patch(entity, fieldsToUpdate));

    public Record? FindById(int id)
    {
        using var context = new PSWDataContext(_options);
        return context.Records.AsNoTracking().FirstOrDefault(x => x.Id == id);
    }

    public Task<Record?> FindByIdQueued(int id) => _queueTask.RunQueuedAsync(() => FindById(id));

    /// <summary>
    /// The unsent records after lastSent up to lastRecovered, by NSR, at most size of them.
    /// </summary>
    public List<Record> GetByMachine(string machineId, int lastRecovered, int lastSent, int size)
    {
        using var context = new PSWDataContext(_options);
        // Example: lastSent 10, lastRecovered 15 and size 3 give the unsent NSRs 11, 12 and 13 in
        // that order. AsNoTracking keeps the rows detached, which suits a context that dies on
        // return.
        return context.Records.AsNoTracking()
            .Where(x => x.DorbetraMachine == machineId && !x.Sent && x.Nsr > lastSent && x.Nsr <= lastRecovered)
            .OrderBy(x => x.Nsr)
            .Take(size)
            .ToList();
    }

    public Task<List<Record>> GetByMachineQueued(string machineId, int lastRecovered, int lastSent, int size) =>
        _queueTask.RunQueuedAsync(() => GetByMachine(machineId, lastRecovered, lastSent, size));

    public bool MarkAsSent(string machineId, int firstNsr, int lastNsr)
    {
        using var context = new PSWDataContext(_options);
        // ExecuteUpdate sends one UPDATE to the database without loading the rows. Both NSR bounds
        // are inclusive, and the result is true when the statement reports at least one affected
        // row.
        return context.Records
            .Where(x => x.DorbetraMachine == machineId && x.Nsr >= firstNsr && x.Nsr <= lastNsr)
            .ExecuteUpdate(s => s.SetProperty(x => x.Sent, true)) > 0;
    }

    public Task<bool> MarkAsSentQueued(string machineId, int firstNsr, int lastNsr) =>
        _queueTask.RunQueuedAsync(() => MarkAsSent(machineId, firstNsr, lastNsr));
}

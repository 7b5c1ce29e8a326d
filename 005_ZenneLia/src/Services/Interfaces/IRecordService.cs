/*
 * Declares storage for Record entities, and each operation has an async Queued form. It adds one
 * record or many, patches named fields, finds by id, reads by machine, and marks a span of NSRs as
 * sent.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Services.Interfaces;

public interface IRecordService
{
    Record Add(Record entity);
    Task<Record> AddQueued(Record entity);
    List<Record> AddMany(List<Record> entities);
    Task<List<Record>> AddManyQueued(List<Record> entities);
    
    Record Patch(Record entity, string[] fieldsToUpdate);
    Task<Record> PatchQueued(Record entity, string[] fieldsToUpdate);
    
    Record? FindById(int id);
    Task<Record?> FindByIdQueued(int id);
    
    List<Record> GetByMachine(string machineId, int lastRecovered, int lastSent, int size);
    Task<List<Record>> GetByMachineQueued(string machineId, int lastRecovered, int lastSent, int size);
    
    /// <summary>
    /// firstNsr and lastNsr give the span, and the bool result tells the outcome.
    /// </summary>
    bool MarkAsSent(string machineId, int firstNsr, int lastNsr);
    Task<bool> MarkAsSentQueued(string machineId, int firstNsr, int lastNsr);
}

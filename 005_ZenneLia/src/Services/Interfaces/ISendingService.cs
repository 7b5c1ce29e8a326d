/*
 * Declares storage for Sending entities. It adds, updates, patches named fields and deletes, each
 * with an async Queued form, and reads the entries that are not completed for a string machineId.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Services.Interfaces;

public interface ISendingService
{
    Sending Add(Sending entity);
    Task<Sending> AddQueued(Sending entity);
    Sending Update(Sending entity);
    Task<Sending> UpdateQueued(Sending entity);
    Sending Patch(Sending entity, string[] fieldsToUpdate);
    Task<Sending> PatchQueued(Sending entity, string[] fieldsToUpdate);
    
    void Delete(Sending entity);
    Task DeleteQueued(Sending entity);
    
    List<Sending> GetNotCompleted(string machineId);
    Task<List<Sending>> GetNotCompletedQueued(string machineId);
}

/*
 * Declares access to one ConnectionStatus that takes no key. Each operation has a direct form and
 * an async Queued form. Patch takes the names of the fields to update.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Services.Interfaces;

public interface IConnectionStatusService
{
    ConnectionStatus Patch(ConnectionStatus entity, string[] fieldsToUpdate);
    Task<ConnectionStatus> PatchQueued(ConnectionStatus entity, string[] fieldsToUpdate);
    void SetActive();
    Task SetActiveQueued();
    void SetInactive();
    Task SetInactiveQueued();
    ConnectionStatus GetStatus();
    Task<ConnectionStatus> GetStatusQueued();
}

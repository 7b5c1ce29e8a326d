/*
 * Declares storage and syncing of Machine entities. It syncs from a list of SyncMachinesMachine
 * socket inputs, checks local machines, adds, updates, patches and deletes, and looks up by int id
 * or string machineId. Most operations have an async Queued form, but SyncMachines,
 * SyncOnlyMachine, SetActive and SetHidden do not.
 */
using PSWData.Entity.Models;
using ZenneLia.Socket.Input;

namespace ZenneLia.Services.Interfaces;

public interface IMachineService
{
    /// <summary>
    /// force and refreshOnly both default to false.
    /// </summary>
    void SyncMachines(List<SyncMachinesMachine> machines, bool force = false, bool refreshOnly = false);
    void SyncOnlyMachine(List<SyncMachinesMachine> machines, string machineId, bool force = false);
    void ValidateLocalMachines();
    Task ValidateLocalMachinesQueued();
    Machine Add(Machine entity);
    Task<Machine> AddQueued(Machine entity);
    Machine Update(Machine entity);
    Task<Machine> UpdateQueued(Machine entity);
    Machine Patch(Machine entity, string[] fieldsToUpdate); 
    Task<Machine> PatchQueued(Machine entity, string[] fieldsToUpdate); 
    void Delete(Machine entity);
    Task DeleteQueued(Machine entity);
    List<Machine> GetAll();
    Task<List<Machine>> GetAllQueued();
    /// <summary>
    /// Both lookups return a nullable Machine, so callers must handle the case where nothing
    /// matches.
    /// </summary>
    Machine? FindById(int id);
    Task<Machine?> FindByIdQueued(int id);
    Machine? FindByMachineId(string machineId);
    Task<Machine?> FindByMachineIdQueued(string machineId);
    List<Machine> GetActive();
    Task<List<Machine>> GetActiveQueued();
    /// <summary>
    /// Takes the active and idle flags and a client identifier, and returns the Machine.
    /// </summary>
    Machine SetActive(int id, bool active, bool idle, string clientIdentifier);
    Machine SetHidden(int id, bool hidden);
}

/*
 * Mirrors the server's machine list into the local table and serves reads and writes on it.
 * SyncMachines passes each server entry through SyncMachine, then removes local machines that are
 * absent from the list. The Active flag is driven by ClientIdentifier, through SyncMachine,
 * ValidateLocalMachines and SetActive. Plain methods write at once, while the Queued forms hand
 * the same call to IQueueTask.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Utils.Configurations;

namespace ZenneLia.Services;

/// <summary>
/// The machines of the collector. Each call works on its own context, so the service may be used
/// from several threads; the Queued forms run one at a time through the shared task queue.
/// </summary>
public class MachineService : IMachineService
{
    private readonly ILogger<MachineService> _logger;
    private readonly DbContextOptions<PSWDataContext> _options;
    private readonly IQueueTask _queueTask;

    public MachineService(ILogger<MachineService> logger, DbContextOptions<PSWDataContext> options, IQueueTask queueTask)
    {
        _logger = logger;
        _options = options;
        _queueTask = queueTask;
    }

    /// <summary>
    /// Upserts the server's machines by MachineId and deletes the local ones missing from the list.
    /// force also resets the NSR cursors of stored machines to the server's; refreshOnly updates
    /// stored machines only, adding and deleting none.
    /// </summary>
    public void SyncMachines(List<SyncMachinesMachine> machines, bool force = false, bool refreshOnly = false)
    {
        // Each machine is saved in its own context before the next, so a failure partway leaves
        // the earlier ones saved and no deletion done.
        foreach (var machine in machines)
        {
            SyncMachine(machine, force, refreshOnly);
        }

        // With refreshOnly, local machines absent from the list are kept.
        if (refreshOnly) return;

        using var context = new PSWDataContext(_options);
        // An empty list removes every stored machine when refreshOnly is false.
        var ids = machines.Select(x => x.id).ToList();
        var removed = context.Machines.Where(x => !ids.Contains(x.MachineId)).ToList();
        foreach (var machine in removed)
        {
            _logger.LogInformation("[MachineService] Equipamento ({id} - {name}) removido, pois não consta no servidor",
                machine.MachineId, machine.MachineName);
        }

        context.Machines.RemoveRange(removed);
        context.SaveChanges();
    }

    public void SyncOnlyMachine(List<SyncMachinesMachine> machines, string machineId, bool force = false)
    {
        // Only the matching entry is synced, and no machine is ever deleted here; when no entry
        // matches, a warning is logged and nothing changes.
        var machine = machines.FirstOrDefault(x => x.id == machineId);
        if (machine == null)
        {
            _logger.LogWarning("[MachineService] Equipamento {id} não consta na lista recebida do servidor", machineId);
            return;
        }

        // refreshOnly is false, so a machine not stored yet is added.
        SyncMachine(machine, force, false);
    }

    /// <summary>
    /// The server's clientIdentifier tells which collector holds the machine: it is active here
    /// only when that is this collector's Identifier, and the server's answer ends the idle state
    /// the manager's activation left.
    /// </summary>
    private void SyncMachine(SyncMachinesMachine input, bool force, bool refreshOnly)
    {
        using var context = new PSWDataContext(_options);
        var machine = context.Machines.FirstOrDefault(x => x.MachineId == input.id);

        // Records from initialNsr up to lastRecoveredNsr are already on the server, so collection
        // goes on after the greater of lastRecoveredNsr and initialNsr - 1.
        var lastNsr = Math.Max(0, Math.Max(input.lastRecoveredNsr, input.initialNsr - 1));

        if (machine == null)
        {
            if (refreshOnly) return;

            // Both cursors start at lastNsr, so a new machine has nothing unsent; for example,
            // initialNsr 500 with lastRecoveredNsr 0 gives 499, while lastRecoveredNsr 800 gives
            // 800.
            machine = new Machine { MachineId = input.id, LastRecoveredNsr = lastNsr, LastSentNsr = lastNsr };
            context.Machines.Add(machine);
            _logger.LogInformation("[MachineService] Equipamento ({id} - {name}) adicionado", input.id, input.name);
        }
        else
        {
            // Without force, the stored cursors are kept, so local progress is not reset to the
            // server's values.
            if (force)
            {
                machine.LastRecoveredNsr = lastNsr;
                machine.LastSentNsr = lastNsr;
            }

            _logger.LogInformation("[MachineService] Equipamento ({id} - {name}) atualizado", input.id, input.name);
        }

        // These fields, credentials included, are overwritten on every sync, with or without
        // force.
        machine.MachineName = input.name;
        machine.ClientIdentifier = input.clientIdentifier;
        machine.MachineModel = input.model;
        machine.Host = input.host;
        machine.Port = input.port;
        machine.Username = input.username;
        machine.Password = input.password;
        machine.UserIdentifier = input.userIdentifier;
        machine.SyncTimeout = input.syncTimeout;
        // A null or empty clientIdentifier never equals a set Identifier, so such a machine ends
        // up inactive.
        machine.Active = input.clientIdentifier == Configuration.Identifier;
        machine.Idle = false;

        context.SaveChanges();
    }

    /// <summary>
    /// A stored machine that another collector holds (a non-empty ClientIdentifier other than this
    /// collector's Identifier) is made inactive.
    /// </summary>
    public void ValidateLocalMachines()
    {
        using var context = new PSWDataContext(_options);
        var identifier = Configuration.Identifier;
        // Machines with no ClientIdentifier keep their state; only those claimed by another
        // collector are switched off.
        var machines = context.Machines
            .Where(x => x.Active && x.ClientIdentifier != null && x.ClientIdentifier != "" && x.ClientIdentifier != identifier)
            .ToList();

        foreach (var machine in machines)
        {
            _logger.LogWarning("[MachineService] Equipamento ({id} - {name}) inativado, pois pertence a outro coletor ({client})",
                machine.MachineId, machine.MachineName, machine.ClientIdentifier);
            machine.Active = false;
        }

        context.SaveChanges();
    }

    public Task ValidateLocalMachinesQueued() => _queueTask.RunQueuedAsync(ValidateLocalMachines);

    public Machine Add(Machine entity)
    {
        using var context = new PSWDataContext(_options);
        context.Machines.Add(entity);
        context.SaveChanges();
        return entity;
    }

    public Task<Machine> AddQueued(Machine entity) => _queueTask.RunQueuedAsync(() => Add(entity));

    /// <summary>
    /// Update marks every property modified, unlike Patch, which writes only the named fields.
    /// </summary>
    public Machine Update(Machine entity)
    {
        using var context = new PSWDataContext(_options);
        context.Machines.Update(entity);
        context.SaveChanges();
        return entity;
    }

    public Task<Machine> UpdateQueued(Machine entity) => _queueTask.RunQueuedAsync(() => Update(entity));

    public Machine Patch(Machine entity, string[] fieldsToUpdate) => _options.Patch(entity, fieldsToUpdate);

    public Task<Machine> PatchQueued(Machine entity, string[] fieldsToUpdate) =>
        _queueTask.RunQueuedAsync(() => Patch(entity, fieldsToUpdate));

    /// <summary>
    /// The entity only needs a valid key, because Remove attaches it and deletes by key.
    /// </summary>
    public void Delete(Machine entity)
    {
        using var context = new PSWDataContext(_options);
        context.Machines.Remove(entity);
        context.SaveChanges();
    }

    public Task DeleteQueued(Machine entity) => _queueTask.RunQueuedAsync(() => Delete(entity));

    public List<Machine> GetAll()
    {
        using var context = new PSWDataContext(_options);
        // Returned entities are untracked, so changes to them must go back through Update or
        // Patch.
        return context.Machines.AsNoTracking().ToList();
    }

    public Task<List<Machine>> GetAllQueued() => _queueTask.RunQueuedAsync(GetAll);

    public Machine? FindById(int id)
    {
        using var context = new PSWDataContext(_options);
        return context.Machines.AsNoTracking().FirstOrDefault(x => x.Id == id);
    }

    public Task<Machine?> FindByIdQueued(int id) => _queueTask.RunQueuedAsync(() => FindById(id));

    public Machine? FindByMachineId(string machineId)
    {
        using var context = new PSWDataContext(_options);
        return context.Machines.AsNoTracking().FirstOrDefault(x => x.MachineId == machineId);
    }

    public Task<Machine?> FindByMachineIdQueued(string machineId) =>
        _queueTask.RunQueuedAsync(() => FindByMachineId(machineId));

    public List<Machine> GetActive()
    {
        using var context = new PSWDataContext(_options);
        return context.Machines.AsNoTracking().Where(x => x.Active).ToList();
    }

    public Task<List<Machine>> GetActiveQueued() => _queueTask.RunQueuedAsync(GetActive);

    /// <summary>
    /// The lookup is by the primary key Id, not MachineId, and an unknown id throws.
    /// </summary>
    public Machine SetActive(int id, bool active, bool idle, string clientIdentifier)
    {
        using var context = new PSWDataContext(_options);
        var machine = context.Machines.Find(id) ?? throw new Exception($"Equipamento {id} não encontrado");
        machine.Active = active;
        machine.Idle = idle;
        machine.ClientIdentifier = clientIdentifier;
        context.SaveChanges();
        _logger.LogInformation("[MachineService] Equipamento ({id} - {name}) " + (active ? "ativado" : "inativado"),
            machine.MachineId, machine.MachineName);
        return machine;
    }

    /// <summary>
    /// Only Hidden changes; an unknown id throws as in SetActive.
    /// </summary>
    public Machine SetHidden(int id, bool hidden)
    {
        using var context = new PSWDataContext(_options);
        var machine = context.Machines.Find(id) ?? throw new Exception($"Equipamento {id} não encontrado");
        machine.Hidden = hidden;
        context.SaveChanges();
        return machine;
    }
}

/*
 * Exercises the machine service against the fixture database. Server lists are added or updated by
 * MachineId. Local NSR cursors survive a plain sync but not a forced one. Refresh-only syncs
 * neither add nor remove machines. Patches write only named fields. Machines owned by another
 * collector are deactivated. Each test resolves the service from its own scope and reads results
 * back through a separate context.
 */
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity;
using PSWData.Entity.Models;
using ZenneLia.Services.Interfaces;
using ZenneLia.Socket.Input;
using WorkerConfiguration = ZenneLia.Utils.Configurations.Configuration;

namespace Tests.ZenneLia.Services;

public class MachineServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public MachineServiceTests(ServiceFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Builds one server entry; only id, host, last recovered NSR and collector identifier vary,
    /// and the identifier decides whether the machine counts as this worker's.
    /// </summary>
    private static SyncMachinesMachine Input(string id, string host, int lastRecoveredNsr, string? clientIdentifier) => new()
    {
        id = id, name = "Relógio " + id, clientIdentifier = clientIdentifier!, model = "ID_CLASS", host = host, port = 443,
        username = "admin", password = "secret", userIdentifier = "123", syncTimeout = 1, initialNsr = 1, lastRecoveredNsr = lastRecoveredNsr,
    };

    private List<Machine> Stored()
    {
        // Ordering by MachineId lets the assertions index the rows as "a", "b", and so on.
        using var context = _fixture.Services.GetRequiredService<PSWDataContext>();
        return context.Machines.OrderBy(x => x.MachineId).ToList();
    }

    [Fact]
    public void SyncMachines_AddsThenUpdatesByMachineId()
    {
        using var scope = _fixture.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMachineService>();
        var own = WorkerConfiguration.Identifier;

        // "a" carries this worker's identifier and comes in active; "b" belongs to another
        // collector and comes in inactive. Both start with LastSentNsr equal to the server's
        // LastRecoveredNsr.
        service.SyncMachines([Input("a", "127.0.0.1", 10, own), Input("b", "127.0.0.1", 0, "other-collector")]);
        var added = Stored();
        Assert.Equal(["a", "b"], added.Select(x => x.MachineId));
        Assert.Equal([10, 0], added.Select(x => x.LastRecoveredNsr));
        Assert.Equal([10, 0], added.Select(x => x.LastSentNsr));
        Assert.Equal([true, false], added.Select(x => x.Active));

        // A later list with "a" changed: its settings follow, its local cursors stay without force.
        var local = added[0];
        local.LastRecoveredNsr = 15;
        // The local cursor moves to 15, past the 12 the next list reports, so the sync below can
        // show that the local value wins without force.
        service.Patch(local, [nameof(Machine.LastRecoveredNsr)]);
        service.SyncMachines([Input("a", "127.0.0.2", 12, own), Input("b", "127.0.0.1", 0, "other-collector")]);
        var updated = Stored();
        // Unchanged Ids show the rows were updated in place by MachineId rather than deleted and
        // re-added.
        Assert.Equal([added[0].Id, added[1].Id], updated.Select(x => x.Id));
        Assert.Equal("127.0.0.2", updated[0].Host);
        Assert.Equal(15, updated[0].LastRecoveredNsr);

        // force takes the server's cursors.
        service.SyncOnlyMachine([Input("a", "127.0.0.2", 12, own), Input("b", "127.0.0.3", 0, own)], "a", force: true);
        var forced = Stored();
        Assert.Equal([12, 12], new[] { forced[0].LastRecoveredNsr, forced[0].LastSentNsr });
        Assert.Equal("127.0.0.1", forced[1].Host);

        // refreshOnly adds and removes nothing; a full list removes the machines it no longer has.
        service.SyncMachines([Input("b", "127.0.0.3", 0, own), Input("c", "127.0.0.1", 0, own)], refreshOnly: true);
        Assert.Equal(["a", "b"], Stored().Select(x => x.MachineId));
        // The refresh still updated "b"; it now carries this worker's identifier and is active,
        // while "c" was not added and "a" was not removed.
        Assert.True(Stored()[1].Active);
        service.SyncMachines([Input("b", "127.0.0.3", 0, own)]);
        Assert.Equal(["b"], Stored().Select(x => x.MachineId));
    }

    [Fact]
    public void Patch_WritesOnlyTheNamedFields()
    {
        using var scope = _fixture.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMachineService>();
        var machine = service.Add(new Machine { MachineId = Guid.NewGuid().ToString(), MachineName = "Relógio", Host = "127.0.0.1" });

        machine.LastSentNsr = 7;
        machine.Host = "127.0.0.9";
        // Host was changed in memory too, but only LastSentNsr is listed, so the stored host stays
        // 127.0.0.1.
        service.Patch(machine, [nameof(Machine.LastSentNsr)]);

        var stored = service.FindById(machine.Id)!;
        Assert.Equal(7, stored.LastSentNsr);
        Assert.Equal("127.0.0.1", stored.Host);
    }

    [Fact]
    public void SetActiveAndSetHidden_AndValidateLocalMachines_DeactivatesMachinesOfAnotherCollector()
    {
        using var scope = _fixture.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMachineService>();
        var mine = service.Add(new Machine { MachineId = Guid.NewGuid().ToString(), MachineName = "Meu" });
        var theirs = service.Add(new Machine { MachineId = Guid.NewGuid().ToString(), MachineName = "Outro" });

        // The third argument sets Idle, and the identifier becomes the stored ClientIdentifier, as
        // the assertions below confirm.
        service.SetActive(mine.Id, true, true, WorkerConfiguration.Identifier!);
        service.SetActive(theirs.Id, true, false, "other-collector");
        service.SetHidden(mine.Id, true);
        var stored = service.FindById(mine.Id)!;
        Assert.True(stored.Active && stored.Idle && stored.Hidden);
        Assert.Equal(WorkerConfiguration.Identifier, stored.ClientIdentifier);

        // "theirs" holds another collector's identifier, so validation deactivates it and
        // GetActive leaves it out.
        service.ValidateLocalMachines();
        Assert.True(service.FindById(mine.Id)!.Active);
        Assert.False(service.FindById(theirs.Id)!.Active);
        Assert.DoesNotContain(service.GetActive(), x => x.Id == theirs.Id);
    }
}

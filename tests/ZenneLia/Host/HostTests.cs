using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Devices;
using Microsoft.EntityFrameworkCore;

namespace Tests.ZenneLia.Host;

/// <summary>
/// The service's jobs, each from its start (ServiceRun: the built program and the server stand-in),
/// with ID_CLASS clocks of the clock stand-in and stubs/sc
/// </summary>
public class HostTests
{
    /// <summary>
    /// A null string becomes "", so comparisons never meet null, while a missing property throws
    /// from GetProperty.
    /// </summary>
    private static string Text(JsonElement payload, string name) => payload.GetProperty(name).GetString() ?? "";
    private static bool Flag(JsonElement payload, string name) => payload.GetProperty(name).GetBoolean();
    /// <summary>
    /// This builds a WaitForAsync filter that picks one machine's event out of several with the
    /// same name.
    /// </summary>
    private static Func<JsonElement, bool> For(string machineId) => p => Text(p, "machineId") == machineId;

    private static async Task<(Clock, IAsyncDisposable)> ClockAsync(int punches)
    {
        var clock = new Clock();
        // Each punch code is "1234567890" followed by the index, so two punches give 12345678900
        // and 12345678901.
        for (var i = 0; i < punches; i++) clock.Punch("1234567890" + i);
        return (clock, await DeviceHost.StartAsync(clock));
    }

    [Fact]
    public async Task StartsMigratesConnectsWithNewIdentifierAndWritesStatusFile()
    {
        await using var run = await ServiceRun.StartAsync();

        // ServiceRun wrote an empty Identifier, so a GUID in the file shows the service generated
        // one and saved it.
        var written = JsonNode.Parse(File.ReadAllText(Path.Combine(run.Folder, "appsettings.json")))!["Identifier"]!.GetValue<string>();
        Assert.True(Guid.TryParse(run.Identifier, out _));
        Assert.Equal(run.Identifier, written);
        using (var db = run.Db()) Assert.Empty(db.Database.GetPendingMigrations());

        async Task<DateTime> StatusAsync()
        {
            // Any exception, such as the file being absent or half-written, is retried 20 times at
            // 100 ms. On the 21st try the filter is false and the exception escapes.
            for (var tries = 0; ; tries++)
            {
                // The text is parsed with the pt-BR culture, so it is read day first.
                try { return DateTime.Parse(await File.ReadAllTextAsync(Path.Combine(run.Folder, "service-status.txt")), new CultureInfo("pt-BR")); }
                catch (Exception) when (tries < 20) { await Task.Delay(100); }
            }
        }
        var first = await StatusAsync();
        // After 2.5 s the time must be later and under 3 s old, which shows the file keeps being
        // rewritten and not only at startup.
        await Task.Delay(2500);
        var second = await StatusAsync();
        Assert.True(second > first && DateTime.Now - second < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task InDevelopmentFromAnotherFolderWritesTheNewIdentifierBesideItself()
    {
        // In development the working directory is Folder/cwd, but the check reads the settings
        // file in Folder itself, beside the dll.
        await using var run = await ServiceRun.StartAsync(development: true);

        var written = JsonNode.Parse(File.ReadAllText(Path.Combine(run.Folder, run.SettingsFile)))!["Identifier"]!.GetValue<string>();
        Assert.Equal(run.Identifier, written);
    }

    [Fact]
    public async Task CheckPingIsAnsweredWithCheckPong()
    {
        await using var run = await ServiceRun.StartAsync();
        await run.SendAsync("check-ping", new { });
        Assert.Equal(Environment.MachineName, Text(await run.WaitForAsync("check-pong"), "computerName"));
    }

    [Fact]
    public async Task SyncMachinesSettingsStoresThenUpdates()
    {
        await using var run = await ServiceRun.StartAsync();
        // Port 1 has no clock behind it and "other" differs from run.Identifier, so only the
        // storing of the list is checked.
        await run.SyncAsync(("m1", "Entrada", 1, "other"), ("m2", "Saída", 1, "other"));
        // UntilAsync hands back the last value even after its time runs out, so a timeout shows up
        // as this assertion failing.
        Assert.Equal(2, await run.UntilAsync(db => db.Machines.Count(), n => n == 2));

        // The second list renames m2 and changes its port, and the wait below keys on the new
        // name.
        await run.SyncAsync(("m1", "Entrada", 1, "other"), ("m2", "Portaria", 2, "other"));
        var machines = await run.UntilAsync(db => db.Machines.OrderBy(m => m.MachineId).ToList(), l => l[1].MachineName == "Portaria");
        Assert.Equal(("Entrada", 1, "Portaria", 2), (machines[0].MachineName, machines[0].Port, machines[1].MachineName, machines[1].Port));
    }

    [Fact]
    public async Task CommandForStoredMachineRunsWithLogsAndForUnknownMachineIsRefused()
    {
        var (clock, app) = await ClockAsync(0);
        await using var _ = app;
        await using var run = await ServiceRun.StartAsync();
        // A null client makes SyncAsync use run.Identifier, so this service's own identifier is
        // set on the machine.
        await run.SyncAsync(("m1", "Entrada", clock.Port, null));
        await run.UntilAsync(db => db.Machines.Count(), n => n == 1);

        // Both commands are sent before any wait, and For matches by machineId, so the order of
        // the events does not matter.
        await run.SendCommandAsync("unknown", "GET_MACHINE_STATUS");
        await run.SendCommandAsync("m1", "GET_MACHINE_STATUS", new { logs = true });

        var refused = await run.WaitForAsync("command-received", For("unknown"));
        Assert.False(Flag(refused, "accepted"));
        Assert.NotEmpty(Text(refused, "reason"));
        Assert.True(Flag(await run.WaitForAsync("command-received", For("m1")), "accepted"));
        var finished = await run.WaitForAsync("command-finished", For("m1"));
        Assert.True(Flag(finished, "success"));
        Assert.True(Flag(finished.GetProperty("data"), "connected"));
        // The text of the service's own log file, e.g. the line of this command's arrival
        Assert.Contains("[Worker] Comando GET_MACHINE_STATUS", Text(finished.GetProperty("data"), "collectorLogs"));
    }

    [Fact]
    public async Task CollectAndSaveAfdDataStoresThePunchesAsRecords()
    {
        // There are three punches and collection starts at NSR 2. The assertions expect 2 records,
        // equal to the AFD lines after the first, and LastRecoveredNsr 3.
        var (clock, app) = await ClockAsync(3);
        await using var _ = app;
        // MachineScraperActive is set to false before the settings are written, so the command is
        // the only expected source of records.
        await using var run = await ServiceRun.StartAsync(s => s["Worker"]!["MachineScraperActive"] = false);
        await run.SyncAsync(("m1", "Entrada", clock.Port, null));
        // The command is sent only after a connected report for m1.
        await run.WaitForAsync("report-machine-status", p => Text(p, "id") == "m1" && Flag(p, "connected"));

        await run.SendCommandAsync("m1", "COLLECT_AND_SAVE_AFD_DATA", new { initialNsr = 2 });

        var finished = await run.WaitForAsync("command-finished", For("m1"));
        Assert.True(Flag(finished, "success"));
        Assert.Equal(2, finished.GetProperty("data").GetProperty("recoveredRecords").GetInt32());
        using var db = run.Db();
        Assert.Equal(clock.Afd.Skip(1), db.Records.OrderBy(r => r.Nsr).Select(r => r.Afd));
        Assert.Equal(3, db.Machines.Single().LastRecoveredNsr);
    }

    [Fact]
    public async Task SenderSendsCollectedRecordsThenMarksThemSent()
    {
        // No command is sent here: the records must reach save-afd-data through the service's own
        // intervals, which ServiceRun shortened.
        var (clock, app) = await ClockAsync(2);
        await using var _ = app;
        await using var run = await ServiceRun.StartAsync();
        await run.SyncAsync(("m1", "Entrada", clock.Port, null));

        var sent = await run.WaitForAsync("save-afd-data", For("m1"));
        Assert.Equal(clock.Afd, sent.GetProperty("afd").EnumerateArray().Select(a => Text(a, "data")));
        // With two punches, LastSentNsr is expected to reach 2.
        Assert.Equal(2, (await run.UntilAsync(db => db.Machines.Single(), m => m.LastSentNsr == 2)).LastSentNsr);
        using var db = run.Db();
        Assert.All(db.Records.ToList(), r => Assert.True(r.Sent));
    }

    [Fact]
    public async Task MachineAndSocketStatusesAreStoredAndReported()
    {
        var (clock, app) = await ClockAsync(0);
        await using var _ = app;
        await using var run = await ServiceRun.StartAsync();
        await run.SyncAsync(("m1", "Entrada", clock.Port, null));

        // Reports whose caller is not Worker are ignored by this filter.
        var report = await run.WaitForAsync("report-machine-status", p => Text(p, "id") == "m1" && Text(p, "caller") == "Worker");
        Assert.True(Flag(report, "connected"));
        using var db = run.Db();
        Assert.True(db.MachineConnectionStatuses.Single(s => s.MachineId == "m1").Connected);
        Assert.True(db.ConnectionStatuses.Single().Active);
    }

    [Fact]
    public async Task ManagerPipeCommandsAnswerReceivedAndChangeTheMachine()
    {
        await using var run = await ServiceRun.StartAsync();
        await run.SyncAsync(("m1", "Entrada", 1, "other"));
        // The wait lasts until the synced machine has a row, because its database Id is the
        // modelId the pipe commands take.
        var id = (await run.UntilAsync(db => db.Machines.SingleOrDefault(), m => m != null))!.Id;

        // Each pipe command must be answered with the single line RECEIVED.
        Assert.Equal("RECEIVED", await run.PipeAsync("CHANGE_MACHINE_VISIBILITY", new { modelId = id, hidden = true }));
        Assert.Equal("RECEIVED", await run.PipeAsync("CHANGE_MACHINE_ACTIVATION", new { modelId = id, active = true, idle = true, identifier = run.Identifier }));
        Assert.Equal("RECEIVED", await run.PipeAsync("UPDATE_MACHINES_ACTIVATION", new { date = DateTime.Now.ToString() }));
        using (var db = run.Db())
        {
            var machine = db.Machines.Single();
            // One tuple comparison checks all four fields set by the two commands.
            Assert.Equal((true, true, true, run.Identifier), (machine.Hidden, machine.Active, machine.Idle, machine.ClientIdentifier));
        }
        // isActivating is expected to be true after the activation with this run's identifier.
        var update = await run.WaitForAsync("update-machine-client-identifier");
        Assert.Equal(("m1", run.Identifier, true), (Text(update, "machineId"), Text(update, "identifier"), Flag(update, "isActivating")));
        await run.WaitForAsync("report-machine-status", p => Text(p, "id") == "m1");

        // The server answers with its list, where another collector holds the machine, and the manager is told
        await using var manager = new NamedPipeServerStream("psw-pipe-$" + run.Identifier + "-manager", PipeDirection.InOut);
        Assert.Equal("RECEIVED", await run.PipeAsync("SYNC_MACHINES_SETTINGS", new { }));
        await run.WaitForAsync("sync-machines-settings");
        // The database is polled until m1 is no longer active.
        Assert.False((await run.UntilAsync(db => db.Machines.Single(), m => !m.Active)).Active);
        // Without the 30-second bound, a service that never connects would hang the test.
        await manager.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("REFRESH_MACHINES_LIST", await new StreamReader(manager).ReadLineAsync());
    }

    [Fact]
    public async Task InstallAndUninstallRunSc()
    {
        // The run is only constructed, which builds its folder; the server and service are never
        // started.
        await using var run = new ServiceRun();
        var services = Path.Combine(run.Folder, "sc-services.txt");
        async Task<int> Main(string argument)
        {
            // Main runs with the argument in Folder, with SC_SERVICES and the sc stub on PATH.
            using var process = run.Start("dotnet", "ZenneLia.dll", argument);
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        Assert.Equal(0, await Main("/Install"));
        // The sc stub records the name, binPath and start mode, separated by tabs, in the
        // SC_SERVICES file.
        Assert.Equal($"ZenneLia.exe\tbinPath={Path.Combine(run.Folder, "ZenneLia.exe")}\tstart=auto", File.ReadAllText(services).Trim());
        // Installing the same service a second time must fail.
        Assert.NotEqual(0, await Main("/Install"));
        Assert.Equal(0, await Main("/Uninstall"));
        // After uninstalling, the stub's file is left empty.
        Assert.Empty(File.ReadAllText(services));
    }
}

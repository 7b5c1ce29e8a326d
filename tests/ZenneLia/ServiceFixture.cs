using System.Text.Json;
using Devices;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PSWData.Entity;
using PSWData.Entity.Models;
using Record = PSWData.Entity.Models.Record;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Services.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;

namespace Tests.ZenneLia;

/// <summary>
/// The service's classes joined as Program.cs joins them (its host builder), over the service's
/// SQLite file, with clocks of the clock stand-in started on free loopback ports.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    private readonly List<WebApplication> _clocks = new();
    public IHost Host { get; private set; } = null!;
    public IServiceProvider Services => Host.Services;

    public async Task InitializeAsync()
    {
        Host = Program.CreateHostBuilder([]).Build();
        await using var context = Services.GetRequiredService<PSWDataContext>();
        await context.Database.EnsureDeletedAsync();
        await context.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var clock in _clocks) await clock.DisposeAsync();
        Host.Dispose();
    }

    public async Task<Clock> StartClockAsync(Clock? clock = null)
    {
        clock ??= new Clock();
        _clocks.Add(await DeviceHost.StartAsync(clock));
        return clock;
    }

    /// <summary>Stores a machine of the model pointing at the clock, as sync-machines-settings does</summary>
    public Machine AddMachine(string model, Clock clock, string? password = null, string userIdentifier = "12345678901")
    {
        using var context = Services.GetRequiredService<PSWDataContext>();
        var machine = new Machine
        {
            MachineId = Guid.NewGuid().ToString(),
            MachineName = model + " " + clock.Port,
            MachineModel = model,
            Host = "127.0.0.1",
            Port = clock.Port,
            Username = "admin",
            Password = password ?? clock.Password,
            UserIdentifier = userIdentifier,
            SyncTimeout = 1,
            Active = true,
        };
        context.Machines.Add(machine);
        context.SaveChanges();
        return machine;
    }

    /// <summary>Runs a command as the Worker does for a `command` event</summary>
    public Task<CmdFinishedPayload> ExecuteAsync(Machine machine, string type, object? data = null)
    {
        var executor = Services.GetRequiredService<IExecutorFactory>().GetInstance(machine);
        var command = new CommandInput
        {
            type = type,
            id = Guid.NewGuid().ToString(),
            machineId = machine.MachineId,
            origin = "tests",
            trace = "",
            date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            // The socket hands the command's data over as a JsonElement.
            data = JsonSerializer.SerializeToElement(data ?? new { }),
        };
        return executor.ExecuteCommandAsync(null!, command);
    }

    /// <summary>
    /// Collects the clock's AFD into Record rows, as COLLECT_AND_SAVE_AFD_DATA does, after the
    /// status report that tells the scrapers whether the clock is connected
    /// </summary>
    public async Task<List<Record>> CollectAsync(Machine machine, int? initialNsr = null)
    {
        var report = await Services.GetRequiredService<IExecutorFactory>().GetInstance(machine).ReporMachineConnectionAsync(null!);
        using (var scope = Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<IMachineConnectionStatusService>().SetStatus(machine.MachineId, report.connected);
        var scraper = Services.GetRequiredService<IScraperFactory>().GetInstance(machine)!;
        await scraper.RunScraper(true, initialNsr);
        using var context = Services.GetRequiredService<PSWDataContext>();
        return context.Records.Where(r => r.DorbetraMachine == machine.MachineId).OrderBy(r => r.Nsr).ToList();
    }

    /// <summary>A command's output data as JSON, to read the fields of any output type</summary>
    public static JsonElement Data(CmdFinishedPayload payload) => JsonSerializer.SerializeToElement(payload.data);
}

/*
 * Drives an ID_X machine through the fixture's command path against a Clock the fixture starts,
 * then checks both the command result and the clock's own state. Each test calls Start first,
 * which brings up a clock and registers a machine bound to it. Commands then go through
 * fixture.ExecuteAsync, and their JSON payload is read with ServiceFixture.Data. Collection goes
 * through fixture.CollectAsync, which returns the machine's stored records, so a second call shows
 * earlier and new punches together.
 */
using Devices;
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity.Models;
using Tests.ZenneLia;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Utils.Constants;

namespace Tests.IdX;

/// <summary>ID_X through IdXExecutor / IdXScraper and the RepCid stand-in, against the clock stand-in</summary>
public class IdXTests(ServiceFixture fixture) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// Starts a fresh clock for the test and registers an ID_X machine pointing at it. A password
    /// given here goes on the machine, so one that differs from the clock's makes commands fail, as
    /// WrongPassword shows.
    /// </summary>
    private async Task<(Clock, Machine)> Start(string? password = null)
    {
        var clock = await fixture.StartClockAsync();
        return (clock, fixture.AddMachine(MachineModel.ID_X, clock, password));
    }

    [Fact]
    public async Task StatusInformationAndHardware()
    {
        var (clock, machine) = await Start();
        // One employee with two templates plus one punch gives the counts asserted below:
        // user_count 1, template_count 2 and last_nsr 1.
        clock.Employees.Add(new Employee { Pis = "12345678901", Name = "Ana", Templates = { "T1", "T2" } });
        clock.Punch("12345678901");

        var status = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_STATUS);
        Assert.True(status.success);
        Assert.True(ServiceFixture.Data(status).GetProperty("connected").GetBoolean());

        var info = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_INFORMATION));
        // The test does not set cuts or coil_paper; they are whatever the clock reports after the
        // single punch.
        Assert.Equal((1, 2, 1, 1, 240000), (info.GetProperty("user_count").GetInt32(), info.GetProperty("template_count").GetInt32(),
            info.GetProperty("last_nsr").GetInt32(), info.GetProperty("cuts").GetInt32(), info.GetProperty("coil_paper").GetInt32()));

        var hardware = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_HARDWARE_INFORMATION));
        Assert.Equal((clock.SerialNumber, clock.Firmware), (hardware.GetProperty("nSerie").GetString(), hardware.GetProperty("versionFW").GetString()));
    }

    [Fact]
    public async Task Datetime()
    {
        var (clock, machine) = await Start();
        // Only fields up to the hour are compared, so the read need not match to the minute.
        clock.SetNow(new DateTime(2026, 3, 5, 10, 20, 0));
        var read = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_DATETIME)).GetProperty("machineDateTime");
        Assert.Equal((2026, 3, 5, 10), (read.GetProperty("year").GetInt32(), read.GetProperty("month").GetInt32(), read.GetProperty("day").GetInt32(), read.GetProperty("hour").GetInt32()));

        var update = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_DATETIME);
        Assert.True(update.success);
        // The update writes the host's current time, not the 2026 time set above, so the clock
        // must end up within a minute of DateTime.Now.
        Assert.True(Math.Abs((clock.Now - DateTime.Now).TotalMinutes) < 1);
        Assert.Equal(DateTime.Now.Year, ServiceFixture.Data(update).GetProperty("year").GetInt32());
    }

    [Fact]
    public async Task Dst()
    {
        var (clock, machine) = await Start();
        var update = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_DST, new
        {
            start = new { day = 18, month = 10, year = 2026, hour = 0, minute = 0, second = 0 },
            end = new { day = 21, month = 2, year = 2027, hour = 0, minute = 0, second = 0 },
        });
        Assert.True(update.success);
        // Hours, minutes and seconds of zero store the dates at midnight, so plain DateTime values
        // compare equal.
        Assert.Equal((new DateTime(2026, 10, 18), new DateTime(2027, 2, 21)), (clock.DstStart, clock.DstEnd));

        var read = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_DST));
        Assert.Equal((10, 2027), (read.GetProperty("start").GetProperty("month").GetInt32(), read.GetProperty("end").GetProperty("year").GetInt32()));
    }

    [Fact]
    public async Task UpdateMachineEmployer()
    {
        var (clock, machine) = await Start();
        // nationalIdentity and cei arrive as numbers but are kept on the clock as digit strings,
        // and the address goes into Location. The response echoes the identity back as a 64-bit
        // number.
        var result = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_EMPLOYER,
            new { documentationType = 1, nationalIdentity = 12345678000199, cei = 123456789012, name = "Empresa", address = "Rua A, 1" });
        Assert.True(result.success);
        Assert.Equal(("Empresa", "Rua A, 1", "12345678000199", "123456789012"), (clock.Employer.Name, clock.Employer.Location, clock.Employer.Document, clock.Employer.Cei));
        Assert.Equal(12345678000199, ServiceFixture.Data(result).GetProperty("nationalIdentity").GetInt64());
    }

    [Fact]
    public async Task Employees()
    {
        var (clock, machine) = await Start();
        // The first send creates two employees. The second one carries neither rfid nor templates,
        // which reads back below as an empty Rfid and zero templates.
        Assert.True((await fixture.ExecuteAsync(machine, CommandType.SEND_MACHINE_EMPLOYEE, new
        {
            employees = new object[]
            {
                new { pis = 12345678901, name = "Ana", rfid = 1001, code = 7, admin = true, templates = new[] { "T1" } },
                new { pis = 10987654321, name = "Bruno" },
            }
        })).success);
        // Ana again, changed: updated in place, her template kept
        Assert.True((await fixture.ExecuteAsync(machine, CommandType.SEND_MACHINE_EMPLOYEE,
            new { employees = new[] { new { pis = 12345678901, name = "Ana Maria", rfid = 1002 } } })).success);
        // Order follows first insertion. The update kept one template even though the second send
        // had no templates field.
        Assert.Equal(new[] { ("Ana Maria", "1002", 1), ("Bruno", "", 0) }, clock.Employees.Select(e => (e.Name, e.Rfid, e.Templates.Count)));

        // retrieveTemplates true makes the listing include template strings, checked here on the
        // first entry.
        var list = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_EMPLOYEES, new { retrieveTemplates = true }));
        var ana = list.GetProperty("employees")[0];
        Assert.Equal((2, 12345678901L, "T1"), (list.GetProperty("count").GetInt32(), ana.GetProperty("pis").GetInt64(), ana.GetProperty("templates")[0].GetString()));

        // Removal commands take a list of numeric PIS values. Removing biometrics leaves the
        // employee in place with an empty template list.
        Assert.True((await fixture.ExecuteAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS, new { employees = new[] { 12345678901 } })).success);
        Assert.Empty(clock.Employees[0].Templates);
        Assert.True((await fixture.ExecuteAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEE, new { employees = new[] { 10987654321 } })).success);
        Assert.Equal(new[] { "Ana Maria" }, clock.Employees.Select(e => e.Name));
        // Only success is asserted for face removal.
        Assert.True((await fixture.ExecuteAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEES_FACES, new { employees = new[] { 12345678901 } })).success);
    }

    [Fact]
    public async Task CollectAfd()
    {
        var (clock, machine) = await Start();
        clock.Punch("12345678901");
        clock.Punch("10987654321");
        // Two punches give two records on the first collection.
        Assert.Equal(2, (await fixture.CollectAsync(machine)).Count);

        // The cursor moved: only the new punch is fetched and stored
        clock.Punch("12345678901");
        var records = await fixture.CollectAsync(machine);
        // PIS values are stored left-padded to 12 digits, so 12345678901 becomes 012345678901.
        // NSRs run 1 to 3 across both collections with no duplicate.
        Assert.Equal(new[] { (1, "012345678901"), (2, "010987654321"), (3, "012345678901") }, records.Select(r => (r.Nsr, r.Pis)));
        Assert.All(records, r => Assert.Equal("pis", r.IdentifierType));
    }

    [Fact]
    public async Task WrongPassword()
    {
        // The machine's password differs from the clock's, so the first command is refused.
        var (clock, machine) = await Start(password: "errada");
        var result = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_DATETIME);
        Assert.False(result.success);
        // The reason names the machine by its host followed by the clock's port.
        Assert.Equal($"Senha inválida para o equipamento [127.0.0.1{clock.Port}]", result.reason);

        // The connection report reaches the same device and also comes back not connected.
        var report = await fixture.Services.GetRequiredService<IExecutorFactory>().GetInstance(machine).ReporMachineConnectionAsync(null!);
        Assert.False(report.connected);
    }
}

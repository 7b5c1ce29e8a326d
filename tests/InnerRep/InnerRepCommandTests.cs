/*
 * Runs the same worker commands across three Inner REP models, each against its own Clock.
 * INNER_REP keys employees by PIS, INNER_REP_671 keys them by CPF with the clock in 671 layout,
 * and INNER_REP_LEG is the MiraVex model whose build path the constructor configures. Each test
 * starts a clock with StartAsync and may seed it with AddEmployees or punches. It then sends a
 * command by name through ServiceFixture.ExecuteAsync and checks the JSON payload and the clock's
 * state. Key and First pick the identifier field and the first seeded employee's identifier per
 * model, so one test body serves every model listed in its InlineData.
 */
using System.Net;
using System.Net.Sockets;
using Devices;
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity;
using PSWData.Entity.Models;
using Tests.ZenneLia;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Utils.Configurations;

namespace Tests.InnerRep;

/// <summary>
/// The INNER_REP (PIS), INNER_REP_671 (CPF) and INNER_REP_LEG (MiraVex) commands and collection, as the
/// Worker runs them, against clocks of the clock stand-in.
/// </summary>
public class InnerRepCommandTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// CPF registered as the user identifier on every machine added in this class.
    /// </summary>
    private const string InstallerCpf = "12345678909";
    private readonly ServiceFixture _service;

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so the MiraVex path is set again
    /// before every test, while the ServiceFixture instance is shared.
    /// </summary>
    public InnerRepCommandTests(ServiceFixture service)
    {
        _service = service;
        // The test project's reference to MiraVex puts its build (and apphost) next to the tests.
        Configuration.Config["Worker:MiraVexExePath"] = Path.Combine(AppContext.BaseDirectory, "MiraVex");
    }

    private async Task<(Clock, Machine)> StartAsync(string model)
    {
        // Only INNER_REP_671 gets a clock in 671 layout, which is why its collected lines are
        // compared in legacy layout in the collection test.
        var clock = await _service.StartClockAsync(new Clock { Layout671 = model == "INNER_REP_671" });
        return (clock, _service.AddMachine(model, clock, userIdentifier: InstallerCpf));
    }

    /// <summary>Two employees with both keys, numeric card and code, the first with two templates</summary>
    private static void AddEmployees(Clock clock)
    {
        // The first employee has two templates and the second has none, which gives template_count
        // 2. Rfid and Registration are digit strings that the listing reads back as numbers, 11
        // and 1.
        clock.Employees.Add(new Employee { Name = "Ana", Pis = "12056412545", Cpf = "11144477735", Rfid = "11", Registration = "1", Templates = { "t1", "t2" } });
        clock.Employees.Add(new Employee { Name = "Bia", Pis = "12345678900", Cpf = "98765432100", Rfid = "22", Registration = "2" });
    }

    /// <summary>
    /// 671 clocks identify employees by CPF and the other two models by PIS.
    /// </summary>
    private static string Key(string model) => model == "INNER_REP_671" ? "cpf" : "pis";
    /// <summary>
    /// Identifier of the first employee seeded by AddEmployees, under the key that Key picks for
    /// the same model.
    /// </summary>
    private static string First(string model) => model == "INNER_REP_671" ? "11144477735" : "12056412545";

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task GetMachineStatus_ReportsConnected(string model)
    {
        var (_, machine) = await StartAsync(model);

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_STATUS");

        Assert.True(result.success);
        Assert.True(ServiceFixture.Data(result).GetProperty("connected").GetBoolean());
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task GetMachineInformation_ReadsLastNsrPaperAndTotals(string model)
    {
        var (clock, machine) = await StartAsync(model);
        AddEmployees(clock);
        // At five percent paper the clock reports paper_ok false with the low-paper status text.
        clock.PaperPercent = 5;
        clock.Punch(First(model));
        // Two punches by the same employee make last_nsr 2.
        clock.Punch(First(model));

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_INFORMATION");

        Assert.True(result.success, result.reason);
        var data = ServiceFixture.Data(result);
        Assert.Equal(2, data.GetProperty("last_nsr").GetInt32());
        Assert.Equal(2, data.GetProperty("user_count").GetInt32());
        Assert.Equal(2, data.GetProperty("template_count").GetInt32());
        Assert.False(data.GetProperty("paper_ok").GetBoolean());
        Assert.Equal("Pouco papel", data.GetProperty("paper_status").GetString());
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task GetMachineHardwareInformation_ReadsSerialNumber(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // A 17-digit serial set on the clock must come back unchanged as nSerie.
        clock.SerialNumber = "00014003750000042";

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_HARDWARE_INFORMATION");

        Assert.True(result.success, result.reason);
        var data = ServiceFixture.Data(result);
        Assert.Equal("00014003750000042", data.GetProperty("nSerie").GetString());
        // Firmware and biometric reader model are only checked on the two models other than
        // INNER_REP_LEG.
        if (model != "INNER_REP_LEG")
        {
            Assert.Equal(clock.Firmware, data.GetProperty("versionFW").GetString());
            Assert.Equal("LC", data.GetProperty("biometricReaderModel").GetString());
        }
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task GetMachineDatetime_ReadsTheClock(string model)
    {
        var (clock, machine) = await StartAsync(model);
        clock.SetNow(new DateTime(2030, 5, 6, 7, 8, 9));

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_DATETIME");

        Assert.True(result.success, result.reason);
        var time = ServiceFixture.Data(result).GetProperty("machineDateTime");
        // Minutes are compared here as well, but seconds are left out.
        Assert.Equal((2030, 5, 6, 7, 8), (time.GetProperty("year").GetInt32(), time.GetProperty("month").GetInt32(),
            time.GetProperty("day").GetInt32(), time.GetProperty("hour").GetInt32(), time.GetProperty("minute").GetInt32()));
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task UpdateMachineDatetime_SetsTheClockToNow(string model)
    {
        var (clock, machine) = await StartAsync(model);
        clock.SetNow(new DateTime(2030, 5, 6, 7, 8, 9));

        var result = await _service.ExecuteAsync(machine, "UPDATE_MACHINE_DATETIME");

        Assert.True(result.success, result.reason);
        // The clock moves from 2030 to the host's current time. The five-second window covers the
        // time the command takes.
        Assert.InRange((clock.Now - DateTime.Now).Duration().TotalSeconds, 0, 5);
        Assert.Equal(DateTime.Now.Year, ServiceFixture.Data(result).GetProperty("year").GetInt32());
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    public async Task GetMachineDst_ReadsThePeriod(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // Only the start is set, so the end reads back with year 0, as an unset date.
        clock.DstStart = new DateTime(2030, 10, 20, 0, 0, 0);

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_DST");

        Assert.True(result.success, result.reason);
        var data = ServiceFixture.Data(result);
        Assert.Equal(20, data.GetProperty("start").GetProperty("day").GetInt32());
        Assert.Equal(0, data.GetProperty("end").GetProperty("year").GetInt32());
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    public async Task UpdateMachineDst_StoresThePeriodOnTheClock(string model)
    {
        var (clock, machine) = await StartAsync(model);

        // Start and end are separate objects in the payload and end up on the clock as midnight
        // dates.
        var result = await _service.ExecuteAsync(machine, "UPDATE_MACHINE_DST", new
        {
            start = new { day = 20, month = 10, year = 2030, hour = 0, minute = 0, second = 0 },
            end = new { day = 16, month = 2, year = 2031, hour = 0, minute = 0, second = 0 },
        });

        Assert.True(result.success, result.reason);
        Assert.Equal(new DateTime(2030, 10, 20), clock.DstStart);
        Assert.Equal(new DateTime(2031, 2, 16), clock.DstEnd);
        Assert.Equal(2031, ServiceFixture.Data(result).GetProperty("end").GetProperty("year").GetInt32());
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    public async Task UpdateMachineEmployer_StoresTheEmployerOnTheClock(string model)
    {
        var (clock, machine) = await StartAsync(model);

        // A 13-digit nationalIdentity is stored left-padded to 14 digits, so 1234567000189 becomes
        // 01234567000189, together with documentation type 1.
        var result = await _service.ExecuteAsync(machine, "UPDATE_MACHINE_EMPLOYER", new
        {
            documentationType = 1, nationalIdentity = 1234567000189L, cei = 0, name = "Empresa Teste", address = "Rua A, 1",
        });

        Assert.True(result.success, result.reason);
        Assert.Equal(("Empresa Teste", "01234567000189", 1, "Rua A, 1"),
            (clock.Employer.Name, clock.Employer.Document, clock.Employer.DocumentType, clock.Employer.Location));
        Assert.Equal("Empresa Teste", ServiceFixture.Data(result).GetProperty("name").GetString());
    }

    [Theory]
    [InlineData("INNER_REP", "pis")]
    [InlineData("INNER_REP_671", "cpf")]
    public async Task SendMachineEmployee_StoresTwoEmployeesWithTheirTemplates(string model, string key)
    {
        var (clock, machine) = await StartAsync(model);
        clock.Employer.Document = "01234567000189";

        // Dictionaries let the identifier's field name follow the model while the rest of each
        // employee stays the same.
        var result = await _service.ExecuteAsync(machine, "SEND_MACHINE_EMPLOYEE", new
        {
            employees = new[]
            {
                new Dictionary<string, object> { [key] = model == "INNER_REP" ? 12056412545 : 11144477735, ["name"] = "Ana", ["rfid"] = 11, ["code"] = 1, ["templates"] = new[] { "LC_aaa", "LC_bbb" } },
                new Dictionary<string, object> { [key] = model == "INNER_REP" ? 12345678900 : 98765432100, ["name"] = "Bia", ["templates"] = new[] { "LM_ccc" } },
            }
        });

        Assert.True(result.success, result.reason);
        Assert.Equal(2, clock.Employees.Count);
        var ana = clock.Employees.Single(e => e.Name == "Ana");
        Assert.Equal(model == "INNER_REP" ? "12056412545" : "11144477735", key == "pis" ? ana.Pis : ana.Cpf);
        Assert.Equal(("11", "1"), (ana.Rfid, ana.Registration));
        // Templates lose their LC_ prefix on the clock, so LC_aaa is stored as aaa.
        Assert.Equal(new[] { "aaa", "bbb" }, ana.Templates);
        // The clock reads LC templates: Bia's LM template is skipped.
        Assert.Empty(clock.Employees.Single(e => e.Name == "Bia").Templates);
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task GetMachineEmployees_ListsTheClocksEmployees(string model)
    {
        var (clock, machine) = await StartAsync(model);
        AddEmployees(clock);

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_EMPLOYEES");

        Assert.True(result.success, result.reason);
        var data = ServiceFixture.Data(result);
        Assert.Equal(2, data.GetProperty("count").GetInt32());
        var ana = data.GetProperty("employees")[0];
        // The identifier comes back as a number, compared against First parsed to long.
        Assert.Equal(long.Parse(First(model)), ana.GetProperty(Key(model)).GetInt64());
        // The stored strings Rfid 11 and Registration 1 come back as the numbers rfid 11 and code
        // 1.
        Assert.Equal(("Ana", 11L, 1L), (ana.GetProperty("name").GetString(), ana.GetProperty("rfid").GetInt64(), ana.GetProperty("code").GetInt64()));
        if (model != "INNER_REP_LEG")
        {
            // Templates come back with the LC_ prefix added, so the stored t1 is listed as LC_t1.
            // INNER_REP_LEG is not checked for templates.
            Assert.Equal(new[] { "LC_t1", "LC_t2" }, ana.GetProperty("templates").EnumerateArray().Select(t => t.GetString()));
        }
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    public async Task RemoveMachineEmployee_RemovesOnlyTheOneAsked(string model)
    {
        var (clock, machine) = await StartAsync(model);
        AddEmployees(clock);

        // The identifier is sent as a number parsed from First's string.
        var result = await _service.ExecuteAsync(machine, "REMOVE_MACHINE_EMPLOYEE", new { employees = new[] { long.Parse(First(model)) } });

        Assert.True(result.success, result.reason);
        Assert.Equal("Bia", Assert.Single(clock.Employees).Name);
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    public async Task RemoveMachineEmployeesBiometrics_ClearsTheTemplates(string model)
    {
        var (clock, machine) = await StartAsync(model);
        AddEmployees(clock);

        var result = await _service.ExecuteAsync(machine, "REMOVE_MACHINE_EMPLOYEES_BIOMETRICS", new { employees = new[] { long.Parse(First(model)) } });

        Assert.True(result.success, result.reason);
        // Both employees remain, and only the first one's templates are cleared.
        Assert.Equal(2, clock.Employees.Count);
        Assert.Empty(clock.Employees[0].Templates);
    }

    [Theory]
    [InlineData("INNER_REP", "REMOVE_MACHINE_EMPLOYEES_FACES", true)]
    [InlineData("INNER_REP_671", "REMOVE_MACHINE_EMPLOYEES_FACES", true)]
    [InlineData("INNER_REP_LEG", "REMOVE_MACHINE_EMPLOYEES_FACES", false)]
    [InlineData("INNER_REP_LEG", "UPDATE_MACHINE_EMPLOYER", false)]
    public async Task CommandsWithoutDeviceWork_SucceedOrEndAsNotAvailable(string model, string type, bool success)
    {
        var (_, machine) = await StartAsync(model);

        var result = await _service.ExecuteAsync(machine, type);

        Assert.Equal(success, result.success);
        if (!success)
        {
            Assert.Equal($"Comando {type} não disponível para o equipamento", result.reason);
        }
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task Collection_StoresPunchesAsRecords_OnCommandAndOnSchedule(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // A fixed minute is used so the legacy AFD line below can be compared exactly.
        var at = new DateTime(2030, 5, 6, 7, 8, 0);
        clock.Punch(First(model), at);
        // The second punch uses the same identifier on every model, so it is a PIS even on the 671
        // clock.
        clock.Punch("12345678900", at);

        var records = await _service.CollectAsync(machine);

        Assert.Equal(new[] { 1, 2 }, records.Select(r => r.Nsr));
        Assert.All(records, r => Assert.Equal(Key(model), r.IdentifierType));
        // Identifiers are stored left-padded to 12 digits. The expected Afd below reads as NSR
        // 000000001, record type 3, then 060520300708 for 06/05/2030 07:08, then the padded
        // identifier.
        Assert.Equal("0" + First(model), records[0].Pis);
        // 671 punches are stored in the legacy layout
        Assert.Equal("0000000013060520300708" + "0" + First(model), records[0].Afd);

        // The scheduled run goes on from the last recovered NSR
        clock.Punch(First(model), at);
        // The scraper from the factory is run directly rather than through CollectAsync. The
        // null-forgiving operator assumes the factory returns a scraper for each model here.
        await _service.Services.GetRequiredService<IScraperFactory>().GetInstance(machine)!.RunScraper(false);
        // A context from the service provider reads what the scraper stored. Three records and a
        // cursor of 3 mean the third punch was added once and no earlier punch was stored again.
        using var context = _service.Services.GetRequiredService<PSWDataContext>();
        Assert.Equal(3, context.Records.Count(r => r.DorbetraMachine == machine.MachineId));
        Assert.Equal(3, context.Machines.Single(m => m.MachineId == machine.MachineId).LastRecoveredNsr);
    }

    [Theory]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    public async Task ClockNotAnswering_CommandFailsWithReason_AndStatusIsDisconnected(string model)
    {
        // Binding to port 0 gets a free port from the OS. Stopping the listener right away leaves
        // nothing listening there, and the Clock passed to AddMachine only carries that port and
        // is never started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var machine = _service.AddMachine(model, new Clock { Port = port }, userIdentifier: InstallerCpf);

        var result = await _service.ExecuteAsync(machine, "GET_MACHINE_INFORMATION");
        // The connection report afterwards shows the machine both not connected and in error.
        var report = await _service.Services.GetRequiredService<IExecutorFactory>().GetInstance(machine).ReporMachineConnectionAsync(null!);

        Assert.False(result.success);
        // Only the start of the reason is matched.
        Assert.Contains("Timeout na comunica", result.reason);
        Assert.False(report.connected);
        Assert.True(report.inError);
    }
}

using Devices;
using PSWData.Entity.Models;
using Tests.ZenneLia;
using ZenneLia.Utils.Constants;

namespace Tests.IPointLine;

/// <summary>
/// I_POINT_LINE and I_POINT_LINE_V2 against the clock stand-in. The shared queue lets one request
/// reach the clocks every 11 seconds, so each request here costs about 11 seconds.
/// </summary>
public class IPointLineTests(ServiceFixture fixture) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// A null password leaves the choice to AddMachine; WrongPassword passes a different one here
    /// to get a login refusal.
    /// </summary>
    private async Task<(Clock, Machine)> Start(string model, string? password = null)
    {
        var clock = await fixture.StartClockAsync();
        return (clock, fixture.AddMachine(model, clock, password));
    }

    /// <summary>
    /// Writes straight into the clock's list, bypassing the service. Ana carries RFID 1001 and
    /// registration 7, which GetMachineEmployees expects back as rfid 1001 and code 7.
    /// RemoveMachineEmployee removes her by PIS and expects only Bruno to remain.
    /// </summary>
    private static void SeedEmployees(Clock clock)
    {
        clock.Employees.Add(new Employee { Pis = "12345678901", Name = "Ana", Rfid = "1001", Registration = "7" });
        clock.Employees.Add(new Employee { Pis = "10987654321", Name = "Bruno" });
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task GetMachineStatus(string model)
    {
        var (_, machine) = await Start(model);
        var result = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_STATUS);
        Assert.True(result.success);
        Assert.True(ServiceFixture.Data(result).GetProperty("connected").GetBoolean());
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task UpdateMachineDatetime(string model)
    {
        var (clock, machine) = await Start(model);
        // Three days behind, so a successful update shows as the clock coming back to within 3
        // seconds of the local time.
        clock.SetNow(DateTime.Now.AddDays(-3));
        // A request of the same clock queued first makes the update wait one 11-second turn
        var status = fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_STATUS);
        // The pause lets the status request enter the queue first; without it the order of the two
        // requests is not fixed.
        await Task.Delay(500);
        var result = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_DATETIME);
        Assert.True((await status).success);
        Assert.True(result.success);
        Assert.True(Math.Abs((clock.Now - DateTime.Now).TotalSeconds) < 3);
        var data = ServiceFixture.Data(result);
        // Rebuilds the time the reply reports from its six fields, so the answer is checked as
        // well as the clock itself.
        var answered = new DateTime(data.GetProperty("year").GetInt32(), data.GetProperty("month").GetInt32(), data.GetProperty("day").GetInt32(),
            data.GetProperty("hour").GetInt32(), data.GetProperty("minute").GetInt32(), data.GetProperty("second").GetInt32());
        Assert.True(Math.Abs((answered - DateTime.Now).TotalSeconds) < 3);
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task GetMachineDst(string model)
    {
        var (clock, machine) = await Start(model);
        // The reply must carry these dates back: start month 10 and end year 2027.
        clock.DstStart = new DateTime(2026, 10, 18);
        clock.DstEnd = new DateTime(2027, 2, 21);
        var data = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_DST));
        Assert.Equal(10, data.GetProperty("start").GetProperty("month").GetInt32());
        Assert.Equal(2027, data.GetProperty("end").GetProperty("year").GetInt32());
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task UpdateMachineDst(string model)
    {
        var (clock, machine) = await Start(model);
        // Start and end go as objects of day, month, year, hour, minute and second. They must land
        // on the clock as 2026-11-01 and 2027-02-15, and the end is echoed in the reply.
        var result = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_DST, new
        {
            start = new { day = 1, month = 11, year = 2026, hour = 0, minute = 0, second = 0 },
            end = new { day = 15, month = 2, year = 2027, hour = 0, minute = 0, second = 0 },
        });
        Assert.True(result.success);
        Assert.Equal(new DateTime(2026, 11, 1), clock.DstStart);
        Assert.Equal(new DateTime(2027, 2, 15), clock.DstEnd);
        Assert.Equal(15, ServiceFixture.Data(result).GetProperty("end").GetProperty("day").GetInt32());
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task UpdateMachineEmployer(string model)
    {
        var (clock, machine) = await Start(model);
        // The numeric nationalIdentity and cei arrive on the clock as digit strings, and address
        // is stored as Location. The reply echoes nationalIdentity as a 64-bit number.
        var result = await fixture.ExecuteAsync(machine, CommandType.UPDATE_MACHINE_EMPLOYER,
            new { documentationType = 1, nationalIdentity = 12345678000199, cei = 123456789012, name = "Empresa", address = "Rua A, 1" });
        Assert.True(result.success);
        Assert.Equal(("Empresa", "Rua A, 1", "12345678000199", "123456789012"), (clock.Employer.Name, clock.Employer.Location, clock.Employer.Document, clock.Employer.Cei));
        Assert.Equal(12345678000199, ServiceFixture.Data(result).GetProperty("nationalIdentity").GetInt64());
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task SendMachineEmployee(string model)
    {
        var (clock, machine) = await Start(model);
        // Ana's bars "1001" must become the clock's Rfid, code 7 its Registration "7", and admin
        // true must put her PIS in AdminPis. Bruno sends only PIS and name. The clock keeps the
        // order of the list.
        var result = await fixture.ExecuteAsync(machine, CommandType.SEND_MACHINE_EMPLOYEE, new
        {
            employees = new object[]
            {
                new { pis = 12345678901, name = "Ana", bars = "1001", code = 7, password = "1234", admin = true },
                new { pis = 10987654321, name = "Bruno" },
            }
        });
        Assert.True(result.success);
        Assert.Equal(new[] { "Ana", "Bruno" }, clock.Employees.Select(e => e.Name));
        Assert.Equal(("12345678901", "1001", "7", "1234"), (clock.Employees[0].Pis, clock.Employees[0].Rfid, clock.Employees[0].Registration, clock.Employees[0].Password));
        Assert.Equal(new[] { "12345678901" }, clock.AdminPis);
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task GetMachineEmployees(string model)
    {
        var (clock, machine) = await Start(model);
        SeedEmployees(clock);
        var data = ServiceFixture.Data(await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_EMPLOYEES));
        Assert.Equal(2, data.GetProperty("count").GetInt32());
        var ana = data.GetProperty("employees")[0];
        Assert.Equal((12345678901L, "Ana", 1001L, 7L), (ana.GetProperty("pis").GetInt64(), ana.GetProperty("name").GetString(), ana.GetProperty("rfid").GetInt64(), ana.GetProperty("code").GetInt64()));
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task RemoveMachineEmployee(string model)
    {
        var (clock, machine) = await Start(model);
        SeedEmployees(clock);
        // Employees to remove are given as numeric PIS values; only Ana's is listed.
        var result = await fixture.ExecuteAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEE, new { employees = new[] { 12345678901 } });
        Assert.True(result.success);
        Assert.Equal(new[] { "Bruno" }, clock.Employees.Select(e => e.Name));
    }

    /// <summary>
    /// Three commands times two models gives six cases. Each must fail with the fixed "não
    /// disponível" reason naming the command.
    /// </summary>
    [Theory]
    [InlineData(MachineModel.I_POINT_LINE, CommandType.GET_MACHINE_INFORMATION), InlineData(MachineModel.I_POINT_LINE_V2, CommandType.GET_MACHINE_INFORMATION)]
    [InlineData(MachineModel.I_POINT_LINE, CommandType.GET_MACHINE_HARDWARE_INFORMATION), InlineData(MachineModel.I_POINT_LINE_V2, CommandType.GET_MACHINE_HARDWARE_INFORMATION)]
    [InlineData(MachineModel.I_POINT_LINE, CommandType.GET_MACHINE_DATETIME), InlineData(MachineModel.I_POINT_LINE_V2, CommandType.GET_MACHINE_DATETIME)]
    public async Task UnavailableCommands(string model, string command)
    {
        var (_, machine) = await Start(model);
        var result = await fixture.ExecuteAsync(machine, command);
        Assert.False(result.success);
        Assert.Equal($"Comando {command} não disponível para o equipamento", result.reason);
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task CollectAfd(string model)
    {
        var (clock, machine) = await Start(model);
        clock.Punch("12345678901");
        clock.Punch("10987654321");
        // The two punches must come back as NSR 1 and 2 in punch order, with the 11-digit PIS
        // padded to 12 ("12345678901" becomes "012345678901") and typed as pis.
        var records = await fixture.CollectAsync(machine);
        Assert.Equal(new[] { (1, "012345678901"), (2, "010987654321") }, records.Select(r => (r.Nsr, r.Pis)));
        Assert.All(records, r => Assert.Equal("pis", r.IdentifierType));
    }

    [Theory, InlineData(MachineModel.I_POINT_LINE), InlineData(MachineModel.I_POINT_LINE_V2)]
    public async Task WrongPassword(string model)
    {
        var (_, machine) = await Start(model, password: "errada");
        // The refusal is surfaced as the reply's reason text, status code included.
        var result = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_EMPLOYEES);
        Assert.False(result.success);
        Assert.Equal("401: CPF ou senha inválidos", result.reason);
    }
}

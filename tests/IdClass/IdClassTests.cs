using Devices;
using PSWData.Entity.Models;
using Tests.ZenneLia;
using ZenneLia.Utils.Constants;
using Configuration = ZenneLia.Utils.Configurations.Configuration;

namespace Tests.IdClass;

/// <summary>ID_CLASS, ID_CLASS_671 and ID_CLASS_FACIAL commands and collection against the clock stand-in</summary>
public class IdClassTests(ServiceFixture fixture) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// Used both as a theory case and to pick the facial branch of assertions.
    /// </summary>
    private const string Facial = "ID_CLASS_FACIAL";

    private async Task<(Clock clock, Machine machine)> StartAsync(string model, string? password = null)
    {
        // ID_CLASS and the facial model keep the legacy layout, which is why Collect expects pis
        // identifiers for both of them.
        var clock = await fixture.StartClockAsync(new Clock { Layout671 = model == "ID_CLASS_671" });
        // One template and one face make template_count, number_of_faces and user_count all 1, and
        // give GetMachineEmployees something to return in either mode.
        clock.Employees.Add(new Employee { Pis = "11111111111", Cpf = "22222222222", Name = "Ana", Templates = { "T1" }, Faces = { "F1" } });
        return (clock, fixture.AddMachine(model, clock, password));
    }

    private async Task<System.Text.Json.JsonElement> RunAsync(Machine machine, string type, object? data = null)
    {
        var finished = await fixture.ExecuteAsync(machine, type, data);
        // The reason is passed as the assertion message, so a failed command shows why.
        Assert.True(finished.success, finished.reason);
        return ServiceFixture.Data(finished);
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineStatus(string model)
    {
        var (clock, machine) = await StartAsync(model);
        Assert.True((await RunAsync(machine, CommandType.GET_MACHINE_STATUS)).GetProperty("connected").GetBoolean());
        // A successful command leaves a session recorded on the clock; WrongPasswordFails expects
        // none after a refused login.
        Assert.NotEmpty(clock.IdClassSessions);
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineInformation(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // One punch makes last_nsr 1.
        clock.Punch("11111111111");
        var data = await RunAsync(machine, CommandType.GET_MACHINE_INFORMATION);
        Assert.Equal(1, data.GetProperty("user_count").GetInt32());
        Assert.Equal(1, data.GetProperty("last_nsr").GetInt32());
        Assert.Equal(1, data.GetProperty("template_count").GetInt32());
        if (model == Facial) Assert.Equal(1, data.GetProperty("number_of_faces").GetInt32());
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineHardwareInformation(string model)
    {
        var (clock, machine) = await StartAsync(model);
        var data = await RunAsync(machine, CommandType.GET_MACHINE_HARDWARE_INFORMATION);
        Assert.Equal(clock.SerialNumber, data.GetProperty("nSerie").GetString());
        Assert.Equal("100", data.GetProperty("versionFW").GetString());
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineDatetime(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // A leap-day time checks that day, month, year and hour come back unchanged.
        clock.SetNow(new DateTime(2024, 2, 29, 10, 0, 0));
        var at = (await RunAsync(machine, CommandType.GET_MACHINE_DATETIME)).GetProperty("machineDateTime");
        Assert.Equal((29, 2, 2024, 10), (at.GetProperty("day").GetInt32(), at.GetProperty("month").GetInt32(), at.GetProperty("year").GetInt32(), at.GetProperty("hour").GetInt32()));
    }

    /// <summary>The clock takes the collector's time, and in 671 mode its UTC offset as well</summary>
    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task UpdateMachineDatetime(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // A date years in the past makes the update visible: the reply year must be the current
        // one and the clock within 5 seconds of local time.
        clock.SetNow(new DateTime(2020, 1, 1));
        var data = await RunAsync(machine, CommandType.UPDATE_MACHINE_DATETIME);
        Assert.Equal(DateTime.Now.Year, data.GetProperty("year").GetInt32());
        Assert.True(Math.Abs((clock.Now - DateTime.Now).TotalSeconds) < 5);
        // In 671 mode the clock must hold the local UTC offset as TimeSpan text (an offset of -3
        // hours gives "-03:00:00"). In the other modes it must stay null.
        Assert.Equal(model == "ID_CLASS_671" ? TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).ToString() : null, clock.Timezone);
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineDst(string model)
    {
        var (clock, machine) = await StartAsync(model);
        (clock.DstStart, clock.DstEnd) = (new DateTime(2025, 11, 2), new DateTime(2026, 2, 22));
        var data = await RunAsync(machine, CommandType.GET_MACHINE_DST);
        Assert.Equal(11, data.GetProperty("start").GetProperty("month").GetInt32());
        Assert.Equal(22, data.GetProperty("end").GetProperty("day").GetInt32());
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task UpdateMachineDst(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // Anonymous objects whose property names match what the command reads; they are sent as {
        // start, end }.
        var start = new { day = 2, month = 11, year = 2025, hour = 0, minute = 0, second = 0 };
        var end = new { day = 22, month = 2, year = 2026, hour = 0, minute = 0, second = 0 };
        var data = await RunAsync(machine, CommandType.UPDATE_MACHINE_DST, new { start, end });
        Assert.Equal((new DateTime(2025, 11, 2), new DateTime(2026, 2, 22)), (clock.DstStart, clock.DstEnd));
        Assert.Equal(2026, data.GetProperty("end").GetProperty("year").GetInt32());
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task UpdateMachineEmployer(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // The reply must echo userIdentifier, and the clock must receive the name, address and
        // document.
        var data = await RunAsync(machine, CommandType.UPDATE_MACHINE_EMPLOYER,
            new { name = "Empresa", address = "Rua A", documentationType = 1, nationalIdentity = 12345678000199, cei = 0, userIdentifier = 12345678901 });
        Assert.Equal(("Empresa", "Rua A", "12345678000199"), (clock.Employer.Name, clock.Employer.Location, clock.Employer.Document));
        Assert.Equal(12345678901, data.GetProperty("userIdentifier").GetInt64());
    }

    /// <summary>Two employees (one already on the clock is updated, one added), then one with a changed PIS</summary>
    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task SendMachineEmployee(string model)
    {
        var (clock, machine) = await StartAsync(model);
        // Ana's PIS is already on the clock, so she is updated to "Ana Maria" with admin set.
        // Bruno is new, with template T3 and image F3.
        await RunAsync(machine, CommandType.SEND_MACHINE_EMPLOYEE, new
        {
            employees = new object[]
            {
                new { pis = 11111111111, cpf = 22222222222, name = "Ana Maria", templates = new[] { "T2" }, admin = true },
                new { pis = 33333333333, cpf = 44444444444, name = "Bruno", templates = new[] { "T3" }, image = "F3" },
            }
        });
        // lastPis names Bruno's old PIS, so his entry is replaced under 55555555555 rather than a
        // third employee being added.
        await RunAsync(machine, CommandType.SEND_MACHINE_EMPLOYEE,
            new { employees = new[] { new { pis = 55555555555, lastPis = 33333333333, cpf = 44444444444, name = "Bruno Lima" } } });

        Assert.Equal(["11111111111", "55555555555"], clock.Employees.Select(e => e.Pis));
        Assert.Equal(["Ana Maria", "Bruno Lima"], clock.Employees.Select(e => e.Name));
        // The facial model keeps the sent image as a face; the others keep the template.
        Assert.Equal(model == Facial ? ["F3"] : ["T3"], model == Facial ? clock.Employees[1].Faces : clock.Employees[1].Templates);
        var employees = (await RunAsync(machine, CommandType.GET_MACHINE_EMPLOYEES)).GetProperty("employees");
        // Admin flags are read back through the service, confirming the first send's admin true
        // reached the clock.
        Assert.Equal([true, false], employees.EnumerateArray().Select(e => e.GetProperty("admin").GetBoolean()));
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task GetMachineEmployees(string model)
    {
        var (_, machine) = await StartAsync(model);
        // With retrieveTemplates the reply carries Ana's template, or her image for the facial
        // model.
        var data = await RunAsync(machine, CommandType.GET_MACHINE_EMPLOYEES, new { retrieveTemplates = true });
        var employee = data.GetProperty("employees")[0];
        Assert.Equal(1, data.GetProperty("count").GetInt32());
        Assert.Equal((11111111111, 22222222222, "Ana"), (employee.GetProperty("pis").GetInt64(), employee.GetProperty("cpf").GetInt64(), employee.GetProperty("name").GetString()));
        Assert.Equal(model == Facial ? "F1" : "T1", model == Facial ? employee.GetProperty("image").GetString() : employee.GetProperty("templates")[0].GetString());
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task RemoveMachineEmployee(string model)
    {
        var (clock, machine) = await StartAsync(model);
        clock.Employees.Add(new Employee { Pis = "33333333333" });
        // 99999999999 is on no clock list, yet RunAsync still requires success; only Ana's entry
        // may go, leaving the added 33333333333.
        await RunAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEE, new { employees = new[] { 11111111111, 99999999999 } });
        Assert.Equal(["33333333333"], clock.Employees.Select(e => e.Pis));
    }

    /// <summary>
    /// The facial model is left out here; RemoveMachineEmployeesFaces covers it.
    /// </summary>
    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671")]
    public async Task RemoveMachineEmployeesBiometrics(string model)
    {
        var (clock, machine) = await StartAsync(model);
        await RunAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS, new { employees = new[] { 11111111111 } });
        // Removing biometrics empties the templates but keeps the employee with name and CPF.
        Assert.Empty(clock.Employees[0].Templates);
        Assert.Equal(("Ana", "22222222222"), (clock.Employees[0].Name, clock.Employees[0].Cpf));
    }

    [Fact]
    public async Task RemoveMachineEmployeesFaces()
    {
        var (clock, machine) = await StartAsync(Facial);
        await RunAsync(machine, CommandType.REMOVE_MACHINE_EMPLOYEES_FACES, new { employees = new[] { 11111111111 } });
        Assert.Empty(clock.Employees[0].Faces);
    }

    /// <summary>Punches become Record rows, the identifier read from the AFD's legacy layout</summary>
    [Theory, InlineData("ID_CLASS", "pis"), InlineData("ID_CLASS_671", "cpf"), InlineData(Facial, "pis")]
    public async Task Collect(string model, string identifierType)
    {
        var (clock, machine) = await StartAsync(model);
        // In 671 mode the clock identifies punches by CPF, so the punch uses Ana's CPF; otherwise
        // her PIS.
        var identifier = identifierType == "cpf" ? "22222222222" : "11111111111";
        clock.Punch(identifier);
        clock.Punch(identifier);
        var records = await fixture.CollectAsync(machine);
        Assert.Equal([1, 2], records.Select(r => r.Nsr));
        // The identifier is stored padded to 12 digits ("22222222222" becomes "022222222222") with
        // the type the layout implies.
        Assert.All(records, r => Assert.Equal((identifier.PadLeft(12, '0'), identifierType), (r.Pis, r.IdentifierType)));
    }

    [Theory, InlineData("ID_CLASS"), InlineData("ID_CLASS_671"), InlineData(Facial)]
    public async Task WrongPasswordFails(string model)
    {
        // The reason must contain the login refusal, and no session may be left on the clock.
        var (clock, machine) = await StartAsync(model, password: "wrong");
        var finished = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_INFORMATION);
        Assert.False(finished.success);
        Assert.Contains("Usuario ou senha invalidos", finished.reason);
        Assert.Empty(clock.IdClassSessions);
    }

    /// <summary>A clock that takes the connection and never answers fails the command within Worker.MachineApiTimeout milliseconds</summary>
    [Theory, InlineData("ID_CLASS"), InlineData(Facial)]
    public async Task SilentClockTimesOut(string model)
    {
        // Port 0 lets the system pick a free port. The listener never accepts or answers, so
        // connections complete but nothing is ever read or written.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // Config is shared by all tests, so the old value is kept and restored in finally.
        var timeout = Configuration.Config["Worker:MachineApiTimeout"];
        Configuration.Config["Worker:MachineApiTimeout"] = "1500";
        try
        {
            // This Clock is never started; it only carries the listener's port to AddMachine.
            var machine = fixture.AddMachine(model, new Clock { Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port });
            var started = DateTime.Now;
            var finished = await fixture.ExecuteAsync(machine, CommandType.GET_MACHINE_DATETIME);
            Assert.False(finished.success);
            // A loose bound well above the 1500 ms timeout; a hang without the timeout would
            // exceed it.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
        }
        finally
        {
            Configuration.Config["Worker:MachineApiTimeout"] = timeout;
            listener.Stop();
        }
    }
}

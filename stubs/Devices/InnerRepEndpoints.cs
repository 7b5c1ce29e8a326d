// Stand-in for the time clocks (REP devices): the endpoints of an Inner Rep clock, as the Inner Rep SDK
// stand-in (stubs/Sdk_Inner_Rep, DeviceLink) calls them: JSON under /innerrep, every call carrying the clock
// password in the X-Rep-Password header (a wrong one answers 401). Employees are keyed by "pis" (InnerRepPlusSDK)
// or "cpf" (InnerRepPlus_V5); a clock busy with another write answers 423.
namespace Devices;

public static partial class DeviceHost
{
    public record InnerRepEmployer(string Name, string Document, int DocumentType, string Cei, string Location);
    public record InnerRepEmployee(string Name, string Identifier, string Barcode, string Rfid, string Registration, string DisplayName, string Password);
    public record InnerRepEmployees(string Key, List<InnerRepEmployee> Employees);
    public record InnerRepBiometric(string Identifier, string Model, List<string> Templates);
    public record InnerRepBiometrics(string Key, List<InnerRepBiometric> Items);

    /// <summary>The /innerrep route group of a clock: answers 401 unless X-Rep-Password is the clock's password</summary>
    static RouteGroupBuilder InnerRepGroup(WebApplication app, Clock clock)
    {
        var group = app.MapGroup("/innerrep");
        group.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-Rep-Password"] == clock.Password ? await next(context) : Results.Unauthorized());
        return group;
    }

    /// <summary>Runs a write on the clock, or answers 423 (busy) while another holds it</summary>
    static IResult InnerRepWrite(Clock clock, Func<IResult> write)
    {
        if (!Monitor.TryEnter(clock.Sync)) return Results.StatusCode(StatusCodes.Status423Locked);
        try { return write(); }
        finally { Monitor.Exit(clock.Sync); }
    }

    static Employee? FindInnerRepEmployee(Clock clock, string key, string identifier) =>
        clock.Employees.FirstOrDefault(e => (key == "pis" ? e.Pis : e.Cpf) == identifier);

    static partial void MapInnerRep(WebApplication app, Clock clock)
    {
        var rep = InnerRepGroup(app, clock);

        // One AFD line (null past the last NSR), with what a read session carries: the last NSR and the serial
        rep.MapGet("/afd/{nsr:int}", (int nsr) =>
        {
            lock (clock.Sync)
                return Results.Ok(new { line = nsr >= 1 && nsr <= clock.Afd.Count ? clock.Afd[nsr - 1] : null, lastNsr = clock.Afd.Count, serialNumber = clock.SerialNumber });
        });

        rep.MapGet("/clock", () => Results.Ok(new { dateTime = clock.Now }));

        rep.MapGet("/info", () => Results.Ok(new { biometricModel = clock.BiometricModel, serialNumber = clock.SerialNumber, model = clock.Model, firmware = clock.Firmware }));

        rep.MapPost("/employer", (InnerRepEmployer e) => InnerRepWrite(clock, () =>
        {
            clock.Employer = new Employer { Name = e.Name, Document = e.Document, DocumentType = e.DocumentType, Cei = e.Cei, Location = e.Location };
            return Results.Ok();
        }));

        // Per employee: 0 included, 1 updated, 5 the clock has no employer yet (nothing stored)
        rep.MapPost("/employees", (InnerRepEmployees list) => InnerRepWrite(clock, () => Results.Ok(list.Employees.Select(e =>
        {
            if (clock.Employer.Document == "") return 5;
            var employee = FindInnerRepEmployee(clock, list.Key, e.Identifier);
            var status = employee == null ? 0 : 1;
            if (employee == null) clock.Employees.Add(employee = new Employee());
            if (list.Key == "pis") employee.Pis = e.Identifier; else employee.Cpf = e.Identifier;
            employee.Name = e.Name;
            employee.Barcode = e.Barcode;
            employee.Rfid = e.Rfid;
            employee.Registration = e.Registration;
            employee.DisplayName = e.DisplayName;
            employee.Password = e.Password;
            return status;
        }).ToList())));

        // Per item: 0 templates stored (replacing the employee's), 1 no such employee, 2 templates of another reader
        rep.MapPost("/biometrics", (InnerRepBiometrics list) => InnerRepWrite(clock, () => Results.Ok(list.Items.Select(item =>
        {
            var employee = FindInnerRepEmployee(clock, list.Key, item.Identifier);
            if (employee == null) return 1;
            if (!item.Model.Equals(clock.BiometricModel, StringComparison.OrdinalIgnoreCase)) return 2;
            employee.Templates = item.Templates.ToList();
            return 0;
        }).ToList())));

        // Per item: 0 the employee's templates removed, 1 no such employee
        rep.MapPost("/biometrics/remove", (InnerRepBiometrics list) => InnerRepWrite(clock, () => Results.Ok(list.Items.Select(item =>
        {
            var employee = FindInnerRepEmployee(clock, list.Key, item.Identifier);
            if (employee == null) return 1;
            employee.Templates.Clear();
            return 0;
        }).ToList())));
    }
}

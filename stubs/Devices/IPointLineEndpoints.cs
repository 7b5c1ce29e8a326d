// Stand-in for the time clocks (REP devices): the plain HTTPS JSON API of an iPointLine clock (models I_POINT_LINE and
// I_POINT_LINE_V2), as ZenneLia's IPointLineClient calls it: routes under /ipointline, every call carrying the
// administrator's CPF and the clock's password as HTTP Basic credentials (wrong ones answer 401 "CPF ou senha
// inválidos"). Employees are keyed by PIS; AFD lines are in the legacy (PIS) layout.
namespace Devices;

public static partial class DeviceHost
{
    public record IPointLineDateTime(DateTime DateTime);
    public record IPointLineDst(DateTime? StartDateTime, DateTime? EndDateTime);
    // The server's DST bounds come split, as GET_MACHINE_DST answers them; year 0 leaves the bound unset
    public record IPointLineSplitDatetime(int Day, int Month, int Year, int Hour, int Minute, int Second)
    {
        public DateTime? ToDateTime() => Year == 0 ? null : new DateTime(Year, Month, Day, Hour, Minute, Second);
    }
    public record IPointLineDstUpdate(IPointLineSplitDatetime? StartDateTime, IPointLineSplitDatetime? EndDateTime);
    public record IPointLineEmployer(string Name, string Address, int DocumentationType, long NationalIdentity, long? Cei);
    public record IPointLineEmployee(string Pis, string Name, string Bars, string Code, string Password, bool Admin);
    public record IPointLineEmployees(List<IPointLineEmployee> Employees);
    public record IPointLineRemove(List<string> Employees);

    static IPointLineDst IPointLineDstOf(Clock clock) => new(clock.DstStart, clock.DstEnd);

    static partial void MapIPointLine(WebApplication app, Clock clock)
    {
        var api = app.MapGroup("/ipointline");
        api.AddEndpointFilter(async (context, next) =>
        {
            var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(clock.AdminCpf + ":" + clock.Password));
            return context.HttpContext.Request.Headers.Authorization == "Basic " + credentials
                ? await next(context)
                : Results.Text("CPF ou senha inválidos", "text/plain; charset=utf-8", statusCode: StatusCodes.Status401Unauthorized);
        });

        api.MapGet("/status", () => Results.Ok(new { serialNumber = clock.SerialNumber, lastNsr = clock.LastNsr }));

        // Sets the clock to the given time; answers the clock's time
        api.MapPut("/datetime", (IPointLineDateTime body) =>
        {
            clock.SetNow(body.DateTime);
            return Results.Ok(new IPointLineDateTime(clock.Now));
        });

        api.MapGet("/dst", () => Results.Ok(IPointLineDstOf(clock)));

        api.MapPut("/dst", (IPointLineDstUpdate body) =>
        {
            lock (clock.Sync)
            {
                clock.DstStart = body.StartDateTime?.ToDateTime();
                clock.DstEnd = body.EndDateTime?.ToDateTime();
                return Results.Ok(IPointLineDstOf(clock));
            }
        });

        // Stores the employer; answers it as stored
        api.MapPut("/employer", (IPointLineEmployer body) =>
        {
            lock (clock.Sync)
            {
                clock.Employer = new Employer { Name = body.Name, Location = body.Address, DocumentType = body.DocumentationType, Document = body.NationalIdentity.ToString(), Cei = body.Cei?.ToString() ?? "" };
                var e = clock.Employer;
                return Results.Ok(new IPointLineEmployer(e.Name, e.Location, e.DocumentType, long.Parse(e.Document), long.TryParse(e.Cei, out var cei) ? cei : null));
            }
        });

        api.MapGet("/employees", () =>
        {
            lock (clock.Sync)
            {
                var employees = clock.Employees.Select(e => new
                {
                    pis = e.Pis,
                    name = e.Name,
                    rfid = e.Rfid,
                    code = int.TryParse(e.Registration, out var code) ? code : (int?)null,
                    password = int.TryParse(e.Password, out var password) ? password : (int?)null,
                    admin = clock.AdminPis.Contains(e.Pis),
                }).ToList();
                return Results.Ok(new { count = employees.Count, employees });
            }
        });

        // Adds the employees, or updates those whose PIS the clock already holds
        api.MapPost("/employees", (IPointLineEmployees body) =>
        {
            lock (clock.Sync)
            {
                foreach (var e in body.Employees)
                {
                    var employee = clock.Employees.FirstOrDefault(x => x.Pis == e.Pis);
                    if (employee == null) clock.Employees.Add(employee = new Employee { Pis = e.Pis });
                    employee.Name = e.Name;
                    employee.Rfid = e.Bars;
                    employee.Registration = e.Code;
                    employee.Password = e.Password;
                    if (e.Admin) clock.AdminPis.Add(e.Pis); else clock.AdminPis.Remove(e.Pis);
                }
                return Results.Ok(new { count = clock.Employees.Count });
            }
        });

        api.MapPost("/employees/remove", (IPointLineRemove body) =>
        {
            lock (clock.Sync)
            {
                var removed = clock.Employees.RemoveAll(e => body.Employees.Contains(e.Pis));
                clock.AdminPis.ExceptWith(body.Employees);
                return Results.Ok(new { removed });
            }
        });

        // AFD lines from an NSR on, with the clock's last NSR
        api.MapGet("/afd", (int initialNsr) =>
        {
            lock (clock.Sync) return Results.Ok(new { lastNsr = clock.LastNsr, items = clock.AfdFrom(initialNsr) });
        });
    }
}

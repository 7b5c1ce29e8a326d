// Stand-in for the time clocks (REP devices): the endpoints of an ID_X clock, as the RepCid stand-in
// (stubs/Controlid) calls them: JSON under /idx; POST /idx/login with the clock password gives a
// session (a wrong one answers 401) and every other call carries it in the X-Session header.
// Users are keyed by PIS; the clock writes the legacy AFD layout (Layout671 = false).
namespace Devices;

public static partial class DeviceHost
{
    public record IdXLogin(string Password);
    public record IdXDateTime(DateTime Value);
    public record IdXDst(DateTime? Start, DateTime? End);
    public record IdXEmployer(string Name, string Address, int DocumentType, long Document, long? Cei);
    public record IdXUser(long Pis, string Name, long Rfid, string Bars, long Code, string Password, bool Admin,
        List<string>? Templates, int TotalTemplates, bool RemoveTemplates);

    static long IdXNumber(string value) => long.TryParse(value, out var number) ? number : 0;

    static string IdXText(long value) => value == 0 ? "" : value.ToString();

    /// <summary>Writes a user's fields into an employee of the clock</summary>
    static void IdXStore(Clock clock, Employee e, IdXUser u)
    {
        e.Pis = u.Pis.ToString();
        e.Name = u.Name;
        e.Rfid = IdXText(u.Rfid);
        e.Barcode = u.Bars ?? "";
        e.Registration = IdXText(u.Code);
        e.Password = u.Password ?? "";
        if (u.RemoveTemplates) e.Templates.Clear();
        else if (u.Templates is { Count: > 0 }) e.Templates = u.Templates.ToList();
        if (u.Admin) clock.IdXAdmins.Add(u.Pis); else clock.IdXAdmins.Remove(u.Pis);
    }

    static partial void MapIdX(WebApplication app, Clock clock)
    {
        app.MapPost("/idx/login", (IdXLogin login) =>
        {
            if (login.Password != clock.Password) return Results.Unauthorized();
            var session = Guid.NewGuid().ToString("N");
            lock (clock.Sync) clock.IdXSessions.Add(session);
            return Results.Ok(new { session });
        });

        var idx = app.MapGroup("/idx");
        idx.AddEndpointFilter(async (context, next) =>
        {
            bool known;
            lock (clock.Sync) known = clock.IdXSessions.Contains(context.HttpContext.Request.Headers["X-Session"].ToString());
            return known ? await next(context) : Results.Unauthorized();
        });

        idx.MapGet("/session", () => Results.Ok());

        idx.MapGet("/information", () =>
        {
            lock (clock.Sync)
            {
                var left = clock.IdXCoilPaper * clock.PaperPercent / 100;
                return Results.Ok(new
                {
                    uptime = (int)(DateTime.Now - clock.IdXStartedAt).TotalSeconds,
                    accumulatedPaper = clock.IdXCoilPaper - left,
                    cuts = clock.Afd.Count(l => l.Length > 9 && l[9] == '3'),
                    coilPaper = left,
                    totalPaper = clock.IdXCoilPaper,
                    lastNsr = clock.Afd.Count,
                    paperOk = clock.PaperPercent > 0,
                });
            }
        });

        idx.MapGet("/hardware", () => Results.Ok(new { serialNumber = clock.SerialNumber, firmware = clock.Firmware, mrpVersion = clock.IdXMrpVersion }));

        idx.MapGet("/totals", () =>
        {
            lock (clock.Sync)
                return Results.Ok(new
                {
                    total = clock.Employees.Count,
                    admin = clock.Employees.Count(e => clock.IdXAdmins.Contains(IdXNumber(e.Pis))),
                    password = clock.Employees.Count(e => e.Password != ""),
                    rfid = clock.Employees.Count(e => e.Rfid != ""),
                    barcode = clock.Employees.Count(e => e.Barcode != ""),
                    digital = clock.Employees.Sum(e => e.Templates.Count),
                });
        });

        idx.MapGet("/datetime", () => Results.Ok(new IdXDateTime(clock.Now)));
        idx.MapPost("/datetime", (IdXDateTime body) => { clock.SetNow(body.Value); return Results.Ok(); });

        idx.MapGet("/dst", () => Results.Ok(new IdXDst(clock.DstStart, clock.DstEnd)));
        idx.MapPost("/dst", (IdXDst body) => { clock.DstStart = body.Start; clock.DstEnd = body.End; return Results.Ok(); });

        idx.MapPost("/employer", (IdXEmployer e) =>
        {
            clock.Employer = new Employer { Name = e.Name, Location = e.Address ?? "", DocumentType = e.DocumentType, Document = e.Document.ToString(), Cei = e.Cei?.ToString() ?? "" };
            return Results.Ok();
        });

        // pis: a comma-separated list, or all users when absent
        idx.MapGet("/users", (bool templates, string? pis) =>
        {
            var wanted = pis?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToHashSet();
            lock (clock.Sync)
                return Results.Ok(clock.Employees
                    .Where(e => wanted == null || wanted.Contains(IdXNumber(e.Pis)))
                    .Select(e => new IdXUser(IdXNumber(e.Pis), e.Name, IdXNumber(e.Rfid), e.Barcode, IdXNumber(e.Registration), e.Password,
                        clock.IdXAdmins.Contains(IdXNumber(e.Pis)), templates ? e.Templates.ToList() : null, e.Templates.Count, false))
                    .ToList());
        });

        // Adds users; a PIS the clock already has answers 409 and nothing is stored
        idx.MapPost("/users", (List<IdXUser> users) =>
        {
            lock (clock.Sync)
            {
                if (users.Any(u => clock.FindEmployee(u.Pis.ToString()) != null)) return Results.Conflict();
                foreach (var u in users)
                {
                    var e = new Employee();
                    IdXStore(clock, e, u);
                    clock.Employees.Add(e);
                }
                return Results.Ok();
            }
        });

        // Updates users; a PIS the clock does not have answers 404 and nothing is stored
        idx.MapPut("/users", (List<IdXUser> users) =>
        {
            lock (clock.Sync)
            {
                if (users.Any(u => clock.FindEmployee(u.Pis.ToString()) == null)) return Results.NotFound();
                foreach (var u in users) IdXStore(clock, clock.FindEmployee(u.Pis.ToString())!, u);
                return Results.Ok();
            }
        });

        idx.MapPost("/users/remove", (List<long> pis) =>
        {
            lock (clock.Sync)
            {
                clock.Employees.RemoveAll(e => pis.Contains(IdXNumber(e.Pis)));
                foreach (var p in pis) clock.IdXAdmins.Remove(p);
            }
            return Results.Ok();
        });

        idx.MapGet("/afd", (int nsr) => Results.Ok(clock.AfdFrom(nsr)));
    }
}

// Stand-in for the time clocks (REP devices): the endpoints of an Inner Rep clock that the ZenneLia
// communicators reach through the Inner Rep SDK stand-in (stubs/Sdk_Inner_Rep, *.Service.cs) and MiraVex does
// not: printer/paper status and totals, the employee list and its removal, daylight-saving period, setting the
// clock. Same /innerrep group and password header as InnerRepEndpoints.cs.
namespace Devices;

public static partial class DeviceHost
{
    public record InnerRepIdentifiers(string Key, List<string> Identifiers);
    public record InnerRepDst(DateTime? Start, DateTime? End);
    public record InnerRepClockTime(DateTime DateTime);

    static partial void MapInnerRepService(WebApplication app, Clock clock)
    {
        var rep = InnerRepGroup(app, clock);

        // Paper: 0 ok, 1 little paper (below 10%), 2 no paper; employees and stored templates
        rep.MapGet("/status", () =>
        {
            lock (clock.Sync)
                return Results.Ok(new
                {
                    paperStatus = clock.PaperPercent >= 10 ? 0 : clock.PaperPercent > 0 ? 1 : 2,
                    employees = clock.Employees.Count,
                    templates = clock.Employees.Sum(e => e.Templates.Count),
                });
        });

        // The employees keyed by "pis" or "cpf", with their templates
        rep.MapGet("/employees/{key}", (string key) =>
        {
            lock (clock.Sync)
                return Results.Ok(clock.Employees.Where(e => (key == "pis" ? e.Pis : e.Cpf) != "").Select(e => new
                {
                    name = e.Name,
                    identifier = key == "pis" ? e.Pis : e.Cpf,
                    barcode = e.Barcode,
                    rfid = e.Rfid,
                    registration = e.Registration,
                    password = e.Password,
                    templates = e.Templates,
                }).ToList());
        });

        // Per identifier: 0 removed, 1 no such employee
        rep.MapPost("/employees/remove", (InnerRepIdentifiers list) =>
        {
            lock (clock.Sync)
                return Results.Ok(list.Identifiers.Select(identifier =>
                    FindInnerRepEmployee(clock, list.Key, identifier) is { } employee && clock.Employees.Remove(employee) ? 0 : 1).ToList());
        });

        rep.MapGet("/dst", () => Results.Ok(new InnerRepDst(clock.DstStart, clock.DstEnd)));

        rep.MapPost("/dst", (InnerRepDst dst) =>
        {
            lock (clock.Sync)
            {
                clock.DstStart = dst.Start;
                clock.DstEnd = dst.End;
            }
            return Results.Ok();
        });

        rep.MapPost("/clock", (InnerRepClockTime time) =>
        {
            lock (clock.Sync) clock.SetNow(time.DateTime);
            return Results.Ok();
        });
    }
}

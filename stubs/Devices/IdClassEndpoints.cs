// Stand-in for the ID_CLASS, ID_CLASS_671 and ID_CLASS_FACIAL clocks: the HTTPS .fcgi JSON endpoints
// their communicators POST to (login and sessions, system information, date and time, DST, company,
// users with templates or faces, user images, AFD), played on the clock's in-memory state.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Devices;

public static partial class DeviceHost
{
    static partial void MapIdClass(WebApplication app, Clock clock)
    {
        // Every endpoint but login and session_is_valid needs a session from login.fcgi.
        void Fcgi(string name, Func<JsonNode?, HttpRequest, IResult> handle) =>
            app.MapPost("/" + name + ".fcgi", async (HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                var json = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                lock (clock.Sync)
                {
                    if (name != "login" && name != "session_is_valid" && !clock.IdClassSessions.Contains(request.Query["session"].ToString()))
                        return Results.Json(new { error = "Invalid session", code = 401 }, statusCode: 401);
                    return handle(json, request);
                }
            });

        Fcgi("login", (json, _) =>
        {
            if ((string?)json?["password"] != clock.Password)
                return Results.Json(new { error = "Usuario ou senha invalidos", code = 401 }, statusCode: 401);
            var session = Guid.NewGuid().ToString("N");
            clock.IdClassSessions.Add(session);
            return Results.Json(new { session });
        });

        Fcgi("session_is_valid", (_, request) =>
            Results.Json(new { session_is_valid = clock.IdClassSessions.Contains(request.Query["session"].ToString()) }));

        Fcgi("get_system_information", (_, _) =>
        {
            var punches = clock.Afd.Count(l => l.Length > 9 && l[9] == '3');
            return Results.Json(new
            {
                uptime = (int)(DateTime.Now - clock.StartedAt).TotalSeconds,
                user_count = clock.Employees.Count,
                template_count = clock.Employees.Sum(e => e.Templates.Count),
                number_of_faces = clock.Employees.Sum(e => e.Faces.Count).ToString(),
                ticks = punches,
                cuts = punches,
                coil_paper = clock.PaperPercent,
                total_paper = 100,
                memory = 100 - clock.Afd.Count * 100 / MrpCapacity,
                used_mrp = clock.Afd.Count * 100 / MrpCapacity,
                last_nsr = clock.Afd.Count,
                paper_ok = clock.PaperPercent > 0,
            });
        });

        Fcgi("get_about", (_, _) => Results.Json(new
        {
            mac = clock.Mac,
            nSerie = clock.SerialNumber,
            versionFW = int.Parse(clock.Firmware.Replace(".", "")),
            versionMRP = clock.MrpVersion,
        }));

        Fcgi("get_system_date_time", (_, request) =>
        {
            var now = clock.Now;
            return Results.Json(new
            {
                day = now.Day, month = now.Month, year = now.Year, hour = now.Hour, minute = now.Minute, second = now.Second,
                timezone = request.Query["mode"] == "671" ? clock.Timezone : null,
            });
        });

        Fcgi("set_system_date_time", (json, request) =>
        {
            clock.SetNow(new DateTime((int)json!["year"]!, (int)json["month"]!, (int)json["day"]!,
                (int)json["hour"]!, (int)json["minute"]!, (int)json["second"]!));
            if (request.Query["mode"] == "671") clock.Timezone = (string?)json["timezone"];
            return Results.Json(new { });
        });

        Fcgi("get_system_daylight_saving_time", (_, _) =>
            Results.Json(new { start_date_time = Split(clock.DstStart), end_date_time = Split(clock.DstEnd) }));

        Fcgi("set_system_daylight_saving_time", (json, _) =>
        {
            clock.DstStart = Join(json?["start_date_time"]);
            clock.DstEnd = Join(json?["end_date_time"]);
            return Results.Json(new { });
        });

        Fcgi("edit_company", (json, _) =>
        {
            var company = json!["company"]!;
            clock.Employer = new Employer
            {
                Name = (string?)company["name"] ?? "",
                Location = (string?)company["address"] ?? "",
                DocumentType = (int)company["tipo_doc"]!,
                Document = ((long)company["cpf_cnpj"]!).ToString(),
                Cei = ((long)company["cei"]!).ToString(),
            };
            return Results.Json(new { });
        });

        // Users are addressed by PIS; a where.users.id list picks users, else limit/offset pages them.
        Fcgi("load_users", (json, _) =>
        {
            var ids = json?["where"]?["users"]?["id"]?.AsArray().Select(i => ((long)i!).ToString()).ToList();
            var users = ids != null
                ? clock.Employees.Where(e => ids.Contains(e.Pis)).ToList()
                : clock.Employees.Skip((int?)json?["offset"] ?? 0).Take((int?)json?["limit"] ?? int.MaxValue).ToList();
            var templates = (bool?)json?["retrieve_templates"] ?? false;
            var faces = (bool?)json?["retrieve_faces"] ?? false;
            return Results.Json(new
            {
                count = ids != null ? users.Count : clock.Employees.Count,
                users = users.Select(e => new
                {
                    pis = Number(e.Pis), cpf = Number(e.Cpf), name = e.Name, rfid = Number(e.Rfid), bars = e.Barcode,
                    code = Number(e.Registration), password = e.Password, admin = clock.IdClassAdmins.Contains(e),
                    templates = templates ? e.Templates : null,
                    face = e.Faces.Count > 0,
                    image = faces ? e.Faces.FirstOrDefault() : null,
                }),
            });
        });

        Fcgi("add_users", (json, _) =>
        {
            foreach (var user in json!["users"]!.AsArray())
            {
                var employee = new Employee();
                Apply(clock, employee, user!);
                clock.Employees.Add(employee);
            }
            return Results.Json(new { });
        });

        Fcgi("update_users", (json, _) =>
        {
            foreach (var user in json!["users"]!.AsArray())
            {
                var employee = clock.Employees.FirstOrDefault(e => e.Pis == ((long)user!["pis"]!).ToString());
                if (employee == null) return Results.Json(new { error = "Usuario nao encontrado: " + user!["pis"], code = 1 }, statusCode: 400);
                if ((bool?)user!["remove_templates"] == true) employee.Templates.Clear();
                if ((bool?)user["remove_faces"] == true) employee.Faces.Clear();
                Apply(clock, employee, user);
                if (user["new_pis"] is { } newPis) employee.Pis = ((long)newPis).ToString();
            }
            return Results.Json(new { });
        });

        Fcgi("remove_users", (json, _) =>
        {
            var pis = json!["users"]!.AsArray().Select(i => ((long)i!).ToString()).ToList();
            clock.Employees.RemoveAll(e => pis.Contains(e.Pis));
            return Results.Json(new { });
        });

        // The facial clocks' image calls, by CPF.
        Fcgi("get_user_image", (json, _) =>
            Results.Json(new { image = FindByCpf(clock, json)?.Faces.FirstOrDefault() }));

        Fcgi("remove_user_image", (json, _) =>
        {
            FindByCpf(clock, json)?.Faces.Clear();
            return Results.Json(new { });
        });

        // Plain text in the legacy (Portaria 1510) layout, one line per NSR from initial_nsr, then the
        // type 9 trailer with the counts of types 2, 3, 4 and 5. Lines a 671 clock keeps in the 671
        // layout are written back in the legacy layout, the CPF in the 12-digit identifier field.
        Fcgi("get_afd", (json, _) =>
        {
            var lines = clock.AfdFrom((int?)json?["initial_nsr"] ?? 1).Select(l => clock.Layout671 && l.Length >= 46 && l[9] == '3'
                ? l[..10] + DateTime.ParseExact(l.Substring(10, 19), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("ddMMyyyyHHmm") + l.Substring(34, 12)
                : l).ToList();
            var trailer = "999999999" + string.Concat("2345".Select(t => lines.Count(l => l.Length > 9 && l[9] == t).ToString("D9"))) + "9";
            return Results.Text(string.Concat(lines.Select(l => l + "\r\n")) + trailer + "\r\n", "text/plain");
        });
    }

    /// <summary>AFD lines an MRP of this stand-in holds, for the memory percentages</summary>
    private const int MrpCapacity = 1_000_000;

    private static long Number(string value) => long.TryParse(value, out var number) ? number : 0;

    private static Employee? FindByCpf(Clock clock, JsonNode? json) =>
        clock.Employees.FirstOrDefault(e => e.Cpf == ((long)json!["cpf"]!).ToString());

    /// <summary>Writes the fields a user carries onto an employee; absent (null) fields stay as they are</summary>
    private static void Apply(Clock clock, Employee employee, JsonNode user)
    {
        if (user["pis"] is { } pis) employee.Pis = ((long)pis).ToString();
        if (user["cpf"] is { } cpf) employee.Cpf = ((long)cpf).ToString();
        if (user["name"] is { } name) employee.Name = (string)name!;
        if (user["rfid"] is { } rfid) employee.Rfid = ((long)rfid).ToString();
        if (user["bars"] is { } bars) employee.Barcode = (string)bars!;
        if (user["code"] is { } code) employee.Registration = ((long)code).ToString();
        if (user["password"] is { } password) employee.Password = (string)password!;
        foreach (var template in user["templates"]?.AsArray().Select(t => (string)t!) ?? [])
            if (!employee.Templates.Contains(template)) employee.Templates.Add(template);
        if (user["image"] is { } image) employee.Faces = new List<string> { (string)image! };
        if ((bool?)user["admin"] == true) clock.IdClassAdmins.Add(employee); else if (user["admin"] != null) clock.IdClassAdmins.Remove(employee);
    }

    private static object? Split(DateTime? value) => value is { } v
        ? new { day = v.Day, month = v.Month, year = v.Year, hour = v.Hour, minute = v.Minute, second = v.Second }
        : null;

    private static DateTime? Join(JsonNode? value) => value == null
        ? null
        : new DateTime((int)value["year"]!, (int)value["month"]!, (int)value["day"]!, (int)value["hour"]!, (int)value["minute"]!, (int)value["second"]!);
}

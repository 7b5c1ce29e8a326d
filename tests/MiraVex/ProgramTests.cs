/*
 * Runs MiraVex's entry point in-process against a Clock hosted by DeviceHost, then checks both the
 * printed result and the clock's state. Run prepends the connection arguments and mode to each
 * command. RunRaw invokes the non-public static Main through reflection while capturing
 * Console.Out, then pulls the result out from between the OUT or ERROR markers. Modes legacy, v4
 * and current are covered; v4 keys employees by PIS and current by CPF, which Ids and
 * WithEmployees follow.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Devices;

namespace Tests.MiraVex;

/// <summary>MiraVex run through its own entry against a clock of the clock stand-in</summary>
public class ProgramTests
{
    /// <summary>
    /// Installer CPF passed with -ci on every normal run. The ErrorPaths cases show that an invalid
    /// one is refused.
    /// </summary>
    private const string Installer = "52998224725";
    // Two employees per key: PIS for v4, CPF for the current SDK
    private static readonly Dictionary<string, string[]> Ids = new()
    {
        ["v4"] = ["12056412545", "12345678900"],
        ["current"] = ["11144477735", "39053344705"],
    };

    /// <summary>Runs Program.Main against the clock; answers (true, output) or (false, error) from the markers</summary>
    private static (bool ok, string text) Run(Clock clock, string mode, params string[] args)
    {
        // The flags take the clock's host, port, password, the installer CPF and the mode; the
        // command and its data come from the caller's args.
        var all = new List<string> { "-ht", "127.0.0.1", "-pt", clock.Port.ToString(), "-ps", clock.Password, "-ci", Installer, "-mode", mode };
        all.AddRange(args);
        return RunRaw(all.ToArray());
    }

    private static (bool ok, string text) RunRaw(params string[] args)
    {
        // Console.Out is process-wide, so it is restored in finally even when Main throws. A
        // reflection call wraps such an exception in TargetInvocationException.
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // Main is looked up as non-public and static and called with the whole argument array
            // as its single parameter.
            typeof(global::MiraVex.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args]);
        }
        finally
        {
            Console.SetOut(previous);
        }
        // The backreference makes the end marker match the kind of the start marker. Since . does
        // not cross line breaks, the payload must sit on one line, and a miss fails with the full
        // output as message.
        var match = Regex.Match(output.ToString(), @"\[DORBETRA_INNER_REP_(OUT|ERROR)_START\](.*)\[DORBETRA_INNER_REP_\1_END\]");
        Assert.True(match.Success, output.ToString());
        return (match.Groups[1].Value == "OUT", match.Groups[2].Value);
    }

    private static Clock ClockWithEmployees(string mode) => WithEmployees(new Clock(), mode);

    private static Clock WithEmployees(Clock clock, string mode)
    {
        // v4 employees get only a PIS and current ones only a CPF, each named by its own
        // identifier.
        foreach (var id in Ids[mode])
            clock.Employees.Add(mode == "v4" ? new Employee { Name = id, Pis = id } : new Employee { Name = id, Cpf = id });
        return clock;
    }

    [Theory]
    [InlineData("legacy")]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task GetDatetime_AnswersTheClockTime(string mode)
    {
        var clock = new Clock();
        clock.SetNow(new DateTime(2027, 2, 1, 8, 30, 0));
        await using var app = await DeviceHost.StartAsync(clock);

        var (ok, text) = Run(clock, mode, "-cn", "GET_DATETIME");

        Assert.True(ok, text);
        // Output is day first, so 01/02/2027 is the first of February. The last digit of the
        // seconds is left open for the time the run takes.
        Assert.StartsWith("01/02/2027 08:30:0", text);
    }

    [Theory]
    [InlineData("legacy")]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task GetLastNsrAndAfd_ReadTheClockRecords(string mode)
    {
        var clock = new Clock();
        await using var app = await DeviceHost.StartAsync(clock);
        // Punch returns the AFD line it wrote, kept to compare with the GET_AFD output.
        var lines = new[] { clock.Punch("12056412545"), clock.Punch("12345678900"), clock.Punch("12056412545") };

        Assert.Equal((true, "3"), Run(clock, mode, "-cn", "GET_LAST_NSR"));
        // -cd 2 asks for lines from NSR 2 on, so the second and third punches come back as a JSON
        // array. NSR 4 lies past the last punch and yields an empty array.
        var (ok, text) = Run(clock, mode, "-cn", "GET_AFD", "-cd", "2");

        Assert.True(ok, text);
        Assert.Equal(lines[1..], JsonSerializer.Deserialize<string[]>(text));
        Assert.Equal((true, "[]"), Run(clock, mode, "-cn", "GET_AFD", "-cd", "4"));
    }

    [Fact]
    public async Task GetSerialNumber_Legacy_AnswersTheClockSerial()
    {
        // Only legacy mode supports GET_SERIAL_NUMBER; the v4 case in ErrorPaths is refused.
        var clock = new Clock { SerialNumber = "00014003750000042" };
        await using var app = await DeviceHost.StartAsync(clock);

        Assert.Equal((true, "00014003750000042"), Run(clock, "legacy", "-cn", "GET_SERIAL_NUMBER"));
    }

    [Theory]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task SendEmployer_StoresTheEmployerOnTheClock(string mode)
    {
        var clock = new Clock();
        await using var app = await DeviceHost.StartAsync(clock);

        // Employer data is one semicolon-separated line: name, document, CEI, document type and
        // location, in that order. Success prints an empty payload.
        Assert.Equal((true, ""), Run(clock, mode, "-cn", "SEND_EMPLOYER", "-cd", "Empresa Teste;12345678000195;123456789012;1;Sede"));

        Assert.Equal(("Empresa Teste", "12345678000195", 1, "123456789012", "Sede"),
            (clock.Employer.Name, clock.Employer.Document, clock.Employer.DocumentType, clock.Employer.Cei, clock.Employer.Location));
    }

    [Theory]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task SyncEmployees_StoresThemAndTheirPunchesAreCollected(string mode)
    {
        // The clock is given an employer, which the next test shows employees need, and uses the
        // 671 layout only in current mode.
        var clock = new Clock { Layout671 = mode == "current", Employer = new Employer { Name = "Empresa", Document = "12345678000195" } };
        await using var app = await DeviceHost.StartAsync(clock);
        var ids = Ids[mode];

        // Employees are separated by | and fields by ;. The seventh field is the password, given
        // to the first employee only and empty for the second. The output is the count of
        // employees, 2.
        var (ok, text) = Run(clock, mode, "-cn", "SYNC_EMPLOYEES", "-cd", $"Ana Souza;{ids[0]};;;1;Ana;1234|Bruno Lima;{ids[1]};;;2;Bruno;");
        var line = clock.Punch(ids[1]);

        Assert.Equal((true, "2"), (ok, text));
        Assert.Equal(new[] { ids[0], ids[1] }, clock.Employees.Select(e => mode == "v4" ? e.Pis : e.Cpf));
        Assert.Equal("1234", clock.Employees[0].Password);
        // GET_AFD from NSR 1 returns only the punch made after syncing, so the sync itself wrote
        // no AFD lines.
        Assert.Equal((true, JsonSerializer.Serialize(new[] { line })), Run(clock, mode, "-cn", "GET_AFD", "-cd", "1"));
    }

    [Fact]
    public async Task SyncEmployees_ClockWithoutEmployer_FailsWithTheEmployee()
    {
        var clock = new Clock();
        await using var app = await DeviceHost.StartAsync(clock);

        // The failure names the CPF of the employee that could not be stored.
        Assert.Equal((false, "REP sem empregador. CPF: 11144477735"), Run(clock, "current", "-cn", "SYNC_EMPLOYEES", "-cd", "Ana;11144477735;;;1;Ana;"));
        Assert.Empty(clock.Employees);
    }

    [Theory]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task SendBiometrics_StoresTheClockModelTemplatesOnly(string mode)
    {
        var clock = ClockWithEmployees(mode);
        await using var app = await DeviceHost.StartAsync(clock);
        var ids = Ids[mode];

        // Only LC_ templates are stored, without their prefix. The second employee's single LM_
        // template is dropped, and the output is 1.
        var (ok, text) = Run(clock, mode, "-cn", "SEND_BIOMETRICS", "-cd", $"{ids[0]};LC_QUJD;LC_REVG|{ids[1]};LM_SElK;");

        Assert.Equal((true, "1"), (ok, text));
        Assert.Equal(new[] { "QUJD", "REVG" }, clock.Employees[0].Templates);
        Assert.Empty(clock.Employees[1].Templates);
    }

    [Theory]
    [InlineData("v4")]
    [InlineData("current")]
    public async Task RemoveBiometrics_ClearsTheTemplates(string mode)
    {
        var clock = ClockWithEmployees(mode);
        clock.Employees.ForEach(e => e.Templates.Add("QUJD"));
        await using var app = await DeviceHost.StartAsync(clock);

        // Identifiers are joined with |, and the output 2 matches the two employees cleared.
        Assert.Equal((true, "2"), Run(clock, mode, "-cn", "REMOVE_BIOMETRICS", "-cd", string.Join('|', Ids[mode])));

        Assert.All(clock.Employees, e => Assert.Empty(e.Templates));
    }

    /// <summary>
    /// InlineData needs constants, so {port} stands in the arguments and is swapped for the clock's
    /// port at run time. The cases cover missing connection data, missing or unsupported commands,
    /// an invalid installer CPF, empty -cd data, a wrong password reported by the clock, and port
    /// 0.
    /// </summary>
    [Theory]
    [InlineData("Os dados para conexao com equipamento nao foram fornecidos", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-cn", "GET_LAST_NSR")]
    [InlineData("Nao foi informado um comando valido", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-mode", "legacy")]
    [InlineData("Comando informado não é suportado. Modo: legacy", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-mode", "legacy", "-cn", "SEND_EMPLOYER")]
    [InlineData("Comando informado nao e suportado. Modo: current", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-ci", Installer, "-mode", "v4", "-cn", "GET_SERIAL_NUMBER")]
    [InlineData("CPF informado (12345678901) e invalido", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-ci", "12345678901", "-cn", "GET_LAST_NSR")]
    [InlineData("Nao foi passado os dados para execucao do comando. Esperado lista: <pis>", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-ci", Installer, "-mode", "v4", "-cn", "REMOVE_BIOMETRICS", "-cd", "")]
    [InlineData("Nao foi passado os dados para execucao do comando. Esperado: <nome>;<cnpj_cpf>;<cei>;<tipo_documento>;<local>", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "admin", "-ci", Installer, "-cn", "SEND_EMPLOYER", "-cd", "")]
    [InlineData("Falha ao recuperar ultimo NSR no equipamento. Resultado: Houve um erro", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "errada", "-ci", Installer, "-cn", "GET_LAST_NSR")]
    [InlineData("Falha ao excluir os templates biometricos do equipamento. Resultado: Houve um erro", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "errada", "-ci", Installer, "-mode", "v4", "-cn", "REMOVE_BIOMETRICS", "-cd", "12056412545")]
    [InlineData("Falha ao excluir os templates biometricos do equipamento. Resultado: Houve um erro", "-ht", "127.0.0.1", "-pt", "{port}", "-ps", "errada", "-ci", Installer, "-cn", "REMOVE_BIOMETRICS", "-cd", "11144477735")]
    [InlineData("Nao foi possivel definir a porta de configuracao", "-ht", "127.0.0.1", "-pt", "0", "-ps", "admin", "-mode", "legacy", "-cn", "GET_LAST_NSR")]
    public async Task ErrorPaths_PrintTheError(string error, params string[] args)
    {
        var clock = new Clock();
        await using var app = await DeviceHost.StartAsync(clock);

        // RunRaw is used directly because these argument lists must not get Run's connection
        // arguments.
        Assert.Equal((false, error), RunRaw(args.Select(a => a.Replace("{port}", clock.Port.ToString())).ToArray()));
    }
}

// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): what InnerRepPlusSDK (PIS) and
// InnerRepPlus_V5 (CPF) share: connection set-up, AFD reading, clock, information, employee and biometric
// lists built here and sent on Enviar..., employer. Each class adds its own list members by its key.
namespace Sdk_Inner_Rep;

public abstract partial class InnerRepPlusBase
{
    internal sealed record ClockReply(DateTime DateTime);
    internal sealed record InfoReply(string BiometricModel, string SerialNumber, string Model, string Firmware);
    internal sealed record EmployeeItem(string Name, string Identifier, string Barcode, string Rfid, string Registration, string DisplayName, string Password);
    internal sealed record BioItem(string Identifier, string Model, List<string> Templates);
    internal sealed record EmployerItem(string Name, string Document, int DocumentType, string Cei, string Location);

    /// <summary>"pis" or "cpf": how the clock keys this class's employees</summary>
    internal abstract string Key { get; }

    private int _port;
    private string _ip = "";
    private string _password = "";
    private readonly NsrReader _reader = new();
    private readonly List<EmployeeItem> _employees = new();
    private List<int> _employeeStatuses = new();
    private int _employeePosition;
    private readonly List<BioItem> _bio = new();
    private List<int> _bioResults = new();
    private int _bioPosition;
    private string _location = "";
    private EmployerItem? _employer;

    /// <summary>Installer CPF given at set-up</summary>
    internal string Cpf { get; private set; } = "";
    /// <summary>The clock this object was set up for</summary>
    internal DeviceLink Link => new(_ip, _port, _password);
    /// <summary>Clock time read by SolicitarRelogio</summary>
    internal DateTime? ClockTime { get; private set; }
    /// <summary>Information read by SolicitarInformacoesRep</summary>
    internal InfoReply? Info { get; private set; }

    /// <summary>3: not a port</summary>
    public int DefinirPortaComunicacao(int porta)
    {
        if (porta < 1 || porta > 65535) return 3;
        _port = porta;
        return 0;
    }

    /// <summary>6: invalid installer CPF</summary>
    public int DefinirParametrosComunicacao(string cpf, string ip, string senha)
    {
        if (!Documents.IsCpf(cpf)) return 6;
        Cpf = cpf;
        _ip = ip;
        _password = senha;
        return 0;
    }

    public int SolicitarRegistroNsr(int nsr) => _reader.Request(Link, nsr);
    public int LerStatusColeta() => _reader.Status;
    public string LerRegistroLinha() => _reader.Line;
    public int LerResultadoColeta() => _reader.Result;
    public string LerNumUltimoNsr() => _reader.LastNsr;
    public void FinalizarLeitura() => _reader.Finish();

    public int SolicitarRelogio()
    {
        var result = Link.Get<ClockReply>("innerrep/clock", out var reply);
        ClockTime = reply?.DateTime;
        return result;
    }

    /// <summary>dd/MM/yyyy HH:mm:ss, or empty when the clock was not read</summary>
    public string LerRelogio() => ClockTime?.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    public int SolicitarInformacoesRep()
    {
        var result = Link.Get<InfoReply>("innerrep/info", out var reply);
        Info = reply;
        return result;
    }

    /// <summary>"LC", "LM" or "NITGEN"</summary>
    public string LerModeloBiometrico() => Info?.BiometricModel ?? "";

    internal void ClearEmployees()
    {
        _employees.Clear();
        _employeeStatuses = new();
    }

    /// <summary>Adds an employee to the list: 1 name, 2 PIS/CPF, 8 PIS/CPF repeated in the list</summary>
    internal int AddEmployee(string nome, string identifier, string barras, string rfid, string code, string nomeExibicao, string senha)
    {
        if (nome.Trim() == "" || nome.Length > 52) return 1;
        if (!(Key == "pis" ? Documents.IsPis(identifier) : Documents.IsCpf(identifier))) return 2;
        if (_employees.Any(e => e.Identifier == identifier)) return 8;
        _employees.Add(new EmployeeItem(nome, identifier, barras, rfid, code, nomeExibicao, senha));
        return 0;
    }

    /// <summary>Sends the list; the clock answers one status per employee</summary>
    internal int SendEmployees()
    {
        var result = Link.Post<List<int>>("innerrep/employees", new { key = Key, employees = _employees }, out var statuses);
        _employeeStatuses = statuses ?? new();
        return result;
    }

    /// <summary>Identifier of the employee LerResultado moved to</summary>
    internal string EmployeeAtPosition => _employees[_employeePosition].Identifier;

    public int LerQuantidade() => _employeeStatuses.Count;

    public int LerResultado(int posicao)
    {
        if (posicao < 0 || posicao >= _employeeStatuses.Count) return 1;
        _employeePosition = posicao;
        return 0;
    }

    /// <summary>0 included, 1 updated, 5 clock without employer</summary>
    public int LerStatus() => _employeeStatuses[_employeePosition];

    public int InicializarListaBio()
    {
        _bio.Clear();
        _bioResults = new();
        return 0;
    }

    /// <summary>Adds the templates of an employee for a reader model; 1 when anything is empty</summary>
    internal int AddBio(string identifier, string model, params string[] templates)
    {
        if (identifier == "" || templates.Any(t => t == "")) return 1;
        _bio.Add(new BioItem(identifier, model, templates.ToList()));
        return 0;
    }

    /// <summary>Sends the biometric list to path; the clock answers one result per item (4 = busy)</summary>
    internal int SendBio(string path)
    {
        var result = Link.Post<List<int>>(path, new { key = Key, items = _bio }, out var results);
        _bioResults = results ?? new();
        return result;
    }

    public int LerQtdeListaBio() => _bio.Count;

    public int EnviarListaBioExclusao() => SendBio("innerrep/biometrics/remove");

    public int LerPosicaoListaBio(int posicao)
    {
        if (posicao < 0 || posicao >= _bioResults.Count) return 1;
        _bioPosition = posicao;
        return 0;
    }

    public int LerResultadoBiometria() => _bioResults.Count > _bioPosition ? _bioResults[_bioPosition] : -1;

    public int DefinirLocal(string local)
    {
        _location = local;
        return 0;
    }

    /// <summary>tipo 1 = CNPJ, 2 = CPF; 1 name, 2 document, 3 CEI, 4 document type</summary>
    public int DefinirEmpregador(string nome, string cnpjCpf, string cei, int tipo)
    {
        if (nome.Trim() == "") return 1;
        if (tipo != 1 && tipo != 2) return 4;
        if (!cnpjCpf.All(char.IsAsciiDigit) || cnpjCpf.Length != (tipo == 1 ? 14 : 11)) return 2;
        if (!cei.All(char.IsAsciiDigit)) return 3;
        _employer = new EmployerItem(nome, cnpjCpf, tipo, cei, "");
        return 0;
    }

    public int EnviarEmpregador()
    {
        if (_employer == null) return 1;
        return Link.Post("innerrep/employer", _employer with { Location = _location });
    }
}

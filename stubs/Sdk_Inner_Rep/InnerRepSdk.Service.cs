// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the InnerRepSdk (older clocks, PIS)
// members the ZenneLia INNER_REP_LEG communicator calls and MiraVex does not, talking to the clock stand-in.
namespace Sdk_Inner_Rep;

public partial class InnerRepSdk
{
    private RepService.StatusReply? _status;
    private List<RepService.EmployeeReply>? _employeeList;

    /// <summary>Reads paper status and totals</summary>
    public int SolicitaStatus() => Link.Get("innerrep/status", out _status);
    /// <summary>0 ok, 1 little paper, 2 no paper</summary>
    public int LeStatusPapel() => _status?.PaperStatus ?? -1;
    public int LeQuantidadeEmpregados() => _status?.Employees ?? 0;
    public int LeQuantidadeDigitais() => _status?.Templates ?? 0;

    /// <summary>Reads the clock's employees</summary>
    public int SolicitaListaEmpregados() => Link.Get("innerrep/employees/pis", out _employeeList);
    public int LeQuantidadeListaEmpregados() => _employeeList?.Count ?? 0;
    /// <summary>nome;pis;barras;rfid;code;senha[;template...]</summary>
    public string LeEmpregadoDaLista(int posicao) => RepService.At(_employeeList, posicao);

    /// <summary>dd/MM/yyyy HH:mm:ss</summary>
    public int EnviaRelogio(string dataHora) => Link.Post("innerrep/clock", new { dateTime = RepService.Date(dataHora) });
}

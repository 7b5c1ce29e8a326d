// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the InnerRepPlusSDK (PIS) members the
// ZenneLia INNER_REP communicator calls and MiraVex does not, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

public partial class InnerRepPlusSDK
{
    public int LerQuantidadeEmpregados() => _status?.Employees ?? 0;

    /// <summary>Reads the clock's employees</summary>
    public int SolicitarListaEmpregados() => Link.Get("innerrep/employees/pis", out _employeeList);
    public int LerQtdeListaEmpregados() => _employeeList?.Count ?? 0;
    /// <summary>nome;pis;barras;rfid;code;senha[;template...]</summary>
    public string LerEmpregadoLista(int posicao) => RepService.At(_employeeList, posicao);

    /// <summary>0 removed, 1 no such employee</summary>
    public int ExcluirEmpregado(string pis) => RepService.Remove(Link, "pis", pis);
}

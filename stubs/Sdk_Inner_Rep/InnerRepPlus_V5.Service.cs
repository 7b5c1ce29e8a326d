// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the InnerRepPlus_V5 (CPF) members the
// ZenneLia INNER_REP_671 communicator calls and MiraVex does not, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

public partial class InnerRepPlus_V5
{
    public int LerQuantidadeFuncionarios() => _status?.Employees ?? 0;

    /// <summary>Reads the clock's employees</summary>
    public int SolicitarListaFuncionarios() => Link.Get("innerrep/employees/cpf", out _employeeList);
    public int LerQtdeListaFuncionarios() => _employeeList?.Count ?? 0;
    /// <summary>nome;cpf;barras;rfid;code;senha[;template...]</summary>
    public string LerFuncionarioLista(int posicao) => RepService.At(_employeeList, posicao);

    /// <summary>0 removed, 1 no such employee</summary>
    public int ExcluirFuncionario(string cpf) => RepService.Remove(Link, "cpf", cpf);
}

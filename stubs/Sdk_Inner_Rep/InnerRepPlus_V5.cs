// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): only the members the
// project calls, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

/// <summary>The SDK of the Inner Rep Plus clocks of Portaria 671, which key employees by CPF</summary>
public partial class InnerRepPlus_V5 : InnerRepPlusBase
{
    internal override string Key => "cpf";

    public int InicializarListaFuncionarios()
    {
        ClearEmployees();
        return 0;
    }

    /// <summary>1 name, 2 CPF, 8 CPF repeated in the list</summary>
    public int IncluirFuncionariosLista(string nome, string cpf, string barras, string rfid, string code, string nomeExibicao, string senha, bool verificaBiometria) =>
        AddEmployee(nome, cpf, barras, rfid, code, nomeExibicao, senha);

    public int EnviarListaIndividualFuncionarios() => SendEmployees();

    public string LerCPF() => EmployeeAtPosition;

    public int IncluirFuncionarioListaBio(string cpf, string template) => AddBio(cpf, "NITGEN", template);
    public int IncluirFuncionarioListaBioDuasDigitais(string cpf, string template1, string template2) => AddBio(cpf, "NITGEN", template1, template2);
    public int IncluirFuncionarioListaBioLC(string cpf, string template) => AddBio(cpf, "LC", template);
    public int IncluirFuncionarioListaBioLCDuasDigitais(string cpf, string template1, string template2) => AddBio(cpf, "LC", template1, template2);
    public int IncluirFuncionarioListaBioLM(string cpf, string template) => AddBio(cpf, "LM", template);
    public int IncluirFuncionarioListaBioLMDuasDigitais(string cpf, string template1, string template2) => AddBio(cpf, "LM", template1, template2);

    public int EnviarListaBioFuncionarios() => SendBio("innerrep/biometrics");

    /// <summary>Adds a CPF whose templates EnviarListaBioExclusao removes</summary>
    public int IncluirCpfFuncionarioListaBio(string cpf) => AddBio(cpf, "");
}

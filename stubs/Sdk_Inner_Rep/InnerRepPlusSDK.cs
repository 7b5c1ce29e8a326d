// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): only the members the
// project calls, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

/// <summary>The SDK of the Inner Rep Plus clocks, which key employees by PIS</summary>
public partial class InnerRepPlusSDK : InnerRepPlusBase
{
    internal override string Key => "pis";

    public int InicializarListaEmpregados()
    {
        ClearEmployees();
        return 0;
    }

    /// <summary>1 name, 2 PIS, 8 PIS repeated in the list</summary>
    public int IncluirEmpregadosLista(string nome, string pis, string barras, string rfid, string code, string nomeExibicao, string senha, bool verificaBiometria) =>
        AddEmployee(nome, pis, barras, rfid, code, nomeExibicao, senha);

    public int EnviarListaIndividualEmpregados() => SendEmployees();

    public string LerPis() => EmployeeAtPosition;

    public int IncluirEmpregadoListaBio(string pis, string template) => AddBio(pis, "NITGEN", template);
    public int IncluirEmpregadoListaBioDuasDigitais(string pis, string template1, string template2) => AddBio(pis, "NITGEN", template1, template2);
    public int IncluirEmpregadoListaBioLC(string pis, string template) => AddBio(pis, "LC", template);
    public int IncluirEmpregadoListaBioLCDuasDigitais(string pis, string template1, string template2) => AddBio(pis, "LC", template1, template2);
    public int IncluirEmpregadoListaBioLM(string pis, string template) => AddBio(pis, "LM", template);
    public int IncluirEmpregadoListaBioLMDuasDigitais(string pis, string template1, string template2) => AddBio(pis, "LM", template1, template2);

    public int EnviarListaBioEmpregados() => SendBio("innerrep/biometrics");

    /// <summary>Adds a PIS whose templates EnviarListaBioExclusao removes</summary>
    public int IncluirPisEmpregadoListaBio(string pis) => AddBio(pis, "");
}

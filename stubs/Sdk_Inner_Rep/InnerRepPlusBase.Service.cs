// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the members of InnerRepPlusSDK (PIS) and
// InnerRepPlus_V5 (CPF) that the ZenneLia communicators call and MiraVex does not, talking to the clock stand-in.
namespace Sdk_Inner_Rep;

public abstract partial class InnerRepPlusBase
{
    private protected RepService.StatusReply? _status;
    private protected List<RepService.EmployeeReply>? _employeeList;
    private RepService.DstReply? _dst;

    /// <summary>Reads paper status and totals</summary>
    public int SolicitarStatusRep() => Link.Get("innerrep/status", out _status);
    /// <summary>0 ok, 1 little paper, 2 no paper</summary>
    public int LerStatusPapel() => _status?.PaperStatus ?? -1;
    public int LerQuantidadeDigitais() => _status?.Templates ?? 0;

    /// <summary>After SolicitarInformacoesRep</summary>
    public string LerNumeroSerie() => Info?.SerialNumber ?? "";
    public string LerVersaoFirmware() => Info?.Firmware ?? "";

    public int SolicitarHorarioVerao() => Link.Get("innerrep/dst", out _dst);
    /// <summary>dd/MM/yyyy HH:mm:ss, or empty when no period is set</summary>
    public string LerInicioHorarioVerao() => RepService.Text(_dst?.Start);
    public string LerFimHorarioVerao() => RepService.Text(_dst?.End);
    /// <summary>dd/MM/yyyy HH:mm:ss, or both empty to clear the period</summary>
    public int EnviarHorarioVerao(string inicio, string fim) =>
        Link.Post("innerrep/dst", new { start = RepService.Date(inicio), end = RepService.Date(fim) });

    /// <summary>dd/MM/yyyy HH:mm:ss</summary>
    public int EnviarRelogio(string dataHora) => Link.Post("innerrep/clock", new { dateTime = RepService.Date(dataHora) });
}

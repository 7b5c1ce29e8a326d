// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): only the members the
// project calls, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

/// <summary>The SDK of the older Inner Rep clocks: reading only (AFD, last NSR, serial number, clock)</summary>
public partial class InnerRepSdk
{
    private int _port;
    private string _ip = "";
    private string _password = "";
    private readonly NsrReader _reader = new();

    /// <summary>The clock this object was set up for</summary>
    internal DeviceLink Link => new(_ip, _port, _password);
    /// <summary>Clock time read by SolicitaRelogio</summary>
    internal DateTime? ClockTime { get; private set; }

    /// <summary>3: not a port</summary>
    public int DefinePortaComunicacao(int porta)
    {
        if (porta < 1 || porta > 65535) return 3;
        _port = porta;
        return 0;
    }

    public int DefineParametrosComunicacao(string ip, string senha)
    {
        _ip = ip;
        _password = senha;
        return 0;
    }

    public int SolicitaRegistroDoNsr(int nsr) => _reader.Request(Link, nsr);
    /// <summary>2 a line is ready, 3 the last line is ready, 4 nothing more, 5 connection lost</summary>
    public int RecebeStatusLeitura() => _reader.Status;
    public string LeLinhaDoRegistro() => _reader.Line;
    public int RecebeResultadoLeitura() => _reader.Result;
    public string LeNumeroDoUltimoNsrDoInnerRep() => _reader.LastNsr;
    public string LeNumeroSerialDoInnerRep() => _reader.SerialNumber;
    public void FinalizaLeitura() => _reader.Finish();

    public int SolicitaRelogio()
    {
        var result = Link.Get<InnerRepPlusBase.ClockReply>("innerrep/clock", out var reply);
        ClockTime = reply?.DateTime;
        return result;
    }

    /// <summary>dd/MM/yyyy HH:mm:ss, or empty when the clock was not read</summary>
    public string LeRelogio() => ClockTime?.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

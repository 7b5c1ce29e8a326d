// Stand-in for the time clocks (REP devices): the state an ID_X clock keeps beyond Clock.cs,
// for the endpoints of IdXEndpoints.cs.
namespace Devices;

public partial class Clock
{
    /// <summary>Sessions given by the ID_X login</summary>
    public HashSet<string> IdXSessions { get; } = new();
    /// <summary>PIS of the users marked admin</summary>
    public HashSet<long> IdXAdmins { get; } = new();
    public DateTime IdXStartedAt { get; } = DateTime.Now;
    /// <summary>Paper of a full coil, in mm; PaperPercent of it is left</summary>
    public int IdXCoilPaper { get; set; } = 300000;
    public string IdXMrpVersion { get; set; } = "01.00";
}

// Stand-in for the time clocks: the extra state the ID_CLASS / ID_CLASS_671 / ID_CLASS_FACIAL
// clocks keep for their .fcgi endpoints (IdClassEndpoints.cs).
namespace Devices;

public partial class Clock
{
    /// <summary>Sessions handed out by login.fcgi</summary>
    public HashSet<string> IdClassSessions { get; } = new();
    /// <summary>Employees sent with admin = true through add_users.fcgi / update_users.fcgi</summary>
    public HashSet<Employee> IdClassAdmins { get; } = new();
    /// <summary>UTC offset text last set through set_system_date_time.fcgi in mode=671</summary>
    public string? Timezone { get; set; }
    public string Mac { get; set; } = "00:11:22:33:44:55";
    public int MrpVersion { get; set; } = 1;
    public DateTime StartedAt { get; } = DateTime.Now;
}

// Stand-in for the time clocks (REP devices): the state only an iPointLine clock keeps (see IPointLineEndpoints.cs).
namespace Devices;

public partial class Clock
{
    /// <summary>CPF of the clock's administrator, who signs in to the iPointLine API with the clock's password</summary>
    public string AdminCpf { get; set; } = "12345678901";
    /// <summary>PIS of the employees with access to the clock's administrative functions</summary>
    public HashSet<string> AdminPis { get; } = new();
}

// Stand-in for the time clocks (REP devices): the in-memory state of one clock.
// Not the vendor's firmware: only what the project's communicators and SDK stand-ins read and write.
namespace Devices;

public class Employee
{
    public string Name { get; set; } = "";
    public string Pis { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Registration { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Rfid { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Password { get; set; } = "";
    public List<string> Templates { get; set; } = new();
    public List<string> Faces { get; set; } = new();
}

public class Employer
{
    public string Name { get; set; } = "";
    public string Document { get; set; } = "";
    public int DocumentType { get; set; } = 1;
    public string Cei { get; set; } = "";
    public string Location { get; set; } = "";
}

public partial class Clock
{
    public object Sync { get; } = new();
    public int Port { get; set; }
    public string Password { get; set; } = "admin";
    public string SerialNumber { get; set; } = "00014003750000001";
    public string Model { get; set; } = "REP";
    public string Firmware { get; set; } = "1.0.0";
    /// <summary>"LC", "LM" or "NITGEN"</summary>
    public string BiometricModel { get; set; } = "LC";
    /// <summary>true: AFD lines in the Portaria 671 layout (CPF); false: the legacy layout (PIS)</summary>
    public bool Layout671 { get; set; }
    public TimeSpan Offset { get; set; }
    public DateTime? DstStart { get; set; }
    public DateTime? DstEnd { get; set; }
    public int PaperPercent { get; set; } = 80;
    public Employer Employer { get; set; } = new();
    public List<Employee> Employees { get; } = new();
    /// <summary>AFD lines; the line at index i has NSR i + 1</summary>
    public List<string> Afd { get; } = new();

    public DateTime Now => DateTime.Now + Offset;
    public int LastNsr { get { lock (Sync) return Afd.Count; } }

    public void SetNow(DateTime value) => Offset = value - DateTime.Now;

    public Employee? FindEmployee(string identifier) =>
        Employees.FirstOrDefault(e => e.Pis == identifier || e.Cpf == identifier);

    /// <summary>Registers a punch (type 3) of an employee, with the next NSR; returns the line</summary>
    public string Punch(string identifier, DateTime? at = null)
    {
        lock (Sync)
        {
            var when = at ?? Now;
            var nsr = (Afd.Count + 1).ToString("D9");
            var line = Layout671
                ? nsr + "3" + when.ToString("yyyy-MM-ddTHH:mm:00") + "-0300" + identifier.PadLeft(12, '0') + "0000"
                : nsr + "3" + when.ToString("ddMMyyyyHHmm") + identifier.PadLeft(12, '0');
            Afd.Add(line);
            return line;
        }
    }

    /// <summary>AFD lines from an NSR on</summary>
    public List<string> AfdFrom(int initialNsr)
    {
        lock (Sync) return Afd.Skip(Math.Max(initialNsr, 1) - 1).ToList();
    }
}

/*
 * Outgoing payload classes sent over the socket. The received, processing and finished payloads
 * report the stages of a command, repeating its id, machine, origin, type and trace. The
 * processing and finished payloads carry command-specific results, such as machine date-time, DST,
 * employees, hardware info or AFD sending progress, in their data member. Other classes report a
 * connection, a pong, machine status and NSR data. SocketRequest<T> wraps any of them with a token
 * before they are emitted.
 */
using System.Text.Json.Serialization;

namespace ZenneLia.Socket.Output;

public class CmdUpdateEmployerOutputData
{
    public int documentationType { get; set; }
    public long nationalIdentity { get; set; }
    public long cei { get; set; }
    public long userIdentifier { get; set; }
    public string name { get; set; }
    public string address { get; set; }
}

public class CmdReceivedPayload
{
    public string id { get; set; }
    public string machineId { get; set; }
    /// <summary>
    /// Defaults to the host name of the computer running this process, read when the object is
    /// created, so every payload names its sender without the caller setting it.
    /// </summary>
    public string computerName { get; set; } = Environment.MachineName;
    public string origin { get; set; }
    /// <summary>
    /// Unlike the processing and finished payloads, this date has no default, so it stays null
    /// unless the caller fills it.
    /// </summary>
    public string date { get; set; }
    public string type { get; set; }
    public bool accepted { get; set; }
    public string trace { get; set; }
    public string reason { get; set; }
}

public class CmdProcessingPayload
{
    public string id { get; set; }
    public string machineId { get; set; }
    public string computerName { get; set; } = Environment.MachineName;
    public string origin { get; set; }
    /// <summary>
    /// Stamped with local time when the object is built, as 24-hour yyyy-MM-dd HH:mm:ss. The quoted
    /// colons force a literal ':' instead of the culture's time separator. A payload built early
    /// and sent later keeps its creation time.
    /// </summary>
    public string date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss");
    public string type { get; set; }
    public bool success { get; set; }
    public bool future { get; set; }
    public string trace { get; set; }
    public string reason { get; set; }
    /// <summary>
    /// Declared object so any of the *OutputData classes below can be placed here; System.Text.Json
    /// then serializes the members of its runtime type.
    /// </summary>
    public object data { get; set; }
}

public class CmdFinishedPayload
{
    public string id { get; set; }
    public string machineId { get; set; }
    public string computerName { get; set; } = Environment.MachineName;
    public string origin { get; set; }
    public string date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss");
    public string type { get; set; }
    public string trace { get; set; }
    public bool success { get; set; }
    public bool future { get; set; }
    public string reason { get; set; }
    public object data { get; set; }
}

public class SplittedMachineDatetime
{
    public int day { get; set; }
    public int month { get; set; }
    public int year { get; set; }
    public int hour { get; set; }
    public int minute { get; set; }
    public int second { get; set; }
}

public class CmdGetMachineDatetimeOutputData
{
    public SplittedMachineDatetime machineDateTime { get; set; }
    public int processingTime { get; set; }
    public string machineTimezone { get; set; }
}

public class CmdUpdateMachineDatetimeOutputData
{
    public int day { get; set; }
    public int month { get; set; }
    public int year { get; set; }
    public int hour { get; set; }
    public int minute { get; set; }
    public int second { get; set; }
}

public class CmdGetMachineDstOutputData
{
    public object start { get; set; }
    public object end { get; set; }
}

public class CmdUpdateMachineDstOutputData
{
    public object start { get; set; }
    public object end { get; set; }
}

public class CmdGetMachineEmployeesOutputData
{
    public int count { get; set; }
    public List<MachineEmployee> employees { get; set; }
}

public class MachineEmployee
{
    public long pis { get; set; }
    public long cpf { get; set; }
    public string name { get; set; }
    public long rfid { get; set; }
    public string bars { get; set; }
    public long code { get; set; }
    public string password { get; set; }
    public bool admin { get; set; }
    public List<string> templates { get; set; }
    public bool face { get; set; }
    /// <summary>
    /// Nullable, so a missing timestamp is sent as null rather than as zero.
    /// </summary>
    public int? image_timestamp { get; set; }
    public string image { get; set; }
}

public class CmdGetMachineHardwareInfoOutputData
{
    public string mac { get; set; }
    public string nSerie { get; set; }
    public string versionFW { get; set; }
    public string versionMRP { get; set; }
    public string biometricReaderModel { get; set; }
    public string repStatus { get; set; }
}

public class CmdGetMachineInfoOutputData
{
    /// <summary>
    /// Every counter here is nullable, so a value the machine does not report is sent as null
    /// rather than as 0.
    /// </summary>
    public int? uptime { get; set; }
    public int? user_count { get; set; }
    public int? template_count { get; set; }
    public int? number_of_faces { get; set; }
    public int? ticks { get; set; }
    public int? cuts { get; set; }
    public int? coil_paper { get; set; }
    public int? total_paper { get; set; }
    public string paper_status { get; set; }
    public int? memory { get; set; }
    public int? used_mrp { get; set; }
    public int? last_nsr { get; set; }
    public bool? paper_ok { get; set; }
}

public class CmdGetMachineStatusOutputData
{
    public bool connected { get; set; }
    public string collectorVersion { get; set; }
    public string collectorStatus { get; set; }
    public string collectorLogs { get; set; }
}

public class CmdFinishedSendAllAfdOutputData
{
    public int toSent { get; set; }
}

public class CmdProcessingSendAllAfdOutputData
{
    public int total { get; set; }
    /// <summary>
    /// processed against total gives progress, for example 200 of 500 is 40 percent.
    /// </summary>
    public int processed { get; set; }
    public bool final { get; set; }
}

public class ConnectedEventPayload
{
    public string identifier { get; set; }
    public string computerName { get; set; } = Environment.MachineName;
}

public class UpdateMachineClientIdentifierPayload
{
    public string machineId { get; set; }
    public string identifier { get; set; }
    public bool isActivating { get; set; }
}

public class CheckPongPayload
{
    public string computerName { get; set; } = Environment.MachineName;
    public string date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss");
}

public class ReportMachineStatusPayload
{
    public string id { get; set; }
    public string computerName { get; set; } = Environment.MachineName;
    public string date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss");
    public string workerVersion { get; set; }
    public string caller { get; set; }
    /// <summary>
    /// The counters and flags start at 0 and false, so a report reads as not connected and not in
    /// error until the caller sets them.
    /// </summary>
    public int receivedItems { get; set; } = 0;
    public bool connected { get; set; } = false;
    public bool inError { get; set; } = false;
}

public class SendNsrDataAfdPayload
{
    public int id { get; set; }
    public int nsr { get; set; }
    public string pis { get; set; }
    public int identifierType { get; set; }
    public string data { get; set; }
    public Dictionary<string, string> machine { get; set; }
    public string computerName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Each record carries origin GATEWAY unless the sender overrides it.
    /// </summary>
    public string origin { get; set; } = "GATEWAY";
}

public class SendNsrDataPayload
{
    public List<SendNsrDataAfdPayload> afd { get; set; }
    public string machineId { get; set; }
    /// <summary>
    /// sendingId, total and offset stay 0 when the sender does not set them.
    /// </summary>
    public int sendingId { get; set; } = 0;
    public int total { get; set; } = 0;
    public int offset { get; set; } = 0;
}

/// <summary>
/// A generic envelope: payload holds any of the classes above. Because token defaults to an empty
/// string, a request that was never given one serializes "" instead of null.
/// </summary>
public class SocketRequest<T>
{
    public T payload { get; set; }
    public string token { get; set; } = "";
}

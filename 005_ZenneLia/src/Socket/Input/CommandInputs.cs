/*
 * Data classes describing incoming socket commands. CommandInput carries the routing fields that
 * each command shares and a loosely typed data member. The Cmd*Input classes describe command
 * bodies for employer updates, employee listing, adding and removal, machine status, AFD
 * collection and DST changes.
 */
using System.Text.Json.Nodes;

namespace ZenneLia.Socket.Input;

public class CmdUpdateEmployerInputData
{
    public int documentationType { get; set; }
    public long nationalIdentity { get; set; }
    public long cei { get; set; }
    public long userIdentifier { get; set; }
    public string name { get; set; }
    public string address { get; set; }
}


public class CmdGetMachineEmployeesInput
{
    public bool retrieveTemplates { get; set; }
}

public class AddMachineEmployeeInput
{
    /// <summary>
    /// These members are nullable, so a value left out of the JSON stays null instead of becoming
    /// zero or false, and the code can tell it apart from one sent as 0.
    /// </summary>
    public long? pis { get; set; }
    public long? lastPis { get; set; }
    public long? cpf { get; set; }
    public string name { get; set; }
    public long? rfid { get; set; }
    public string bars { get; set; }
    public long? code { get; set; }
    public string password { get; set; }
    public bool? admin { get; set; }
    public List<string> templates { get; set; }
    public string image { get; set; }
}

public class CmdAddMachineEmployeeInput
{
    public List<AddMachineEmployeeInput> employees { get; set; }
}

public class CmdRemoveMachineEmployeeInput
{
    public List<long> employees { get; set; }
}
public class CmdRemoveMachineEmployeeBiometricsInput
{
    public List<long> employees { get; set; }
}

public class CmdGetMachineStatusInputData
{
    public bool logs { get; set; }
}

public class CmdCollectAndSaveAfdDataInput
{
    public int? initialNsr { get; set; }
}

//Datetime
public class CmdUpdateMachineDstInput
{
    /// <summary>
    /// Typed as object so start and end are accepted in whatever JSON shape they arrive in, with no
    /// fixed date format imposed here.
    /// </summary>
    public object start { get; set; }
    public object end { get; set; }
}

public class CommandInput
{
    public string type { get; set; }
    public string licenseId { get; set; }
    public string id { get; set; }
    public string machineId { get; set; }
    public string origin { get; set; }
    public string trace { get; set; }
    public string date { get; set; }
    /// <summary>
    /// Declared dynamic, so its shape is not checked when the command is read; members are resolved
    /// at run time and depend on the command type.
    /// </summary>
    public dynamic data { get; set; }
}

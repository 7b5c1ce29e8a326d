namespace PSWManager;

/// <summary>
/// One row of the machine grid (MainWindow.xaml); NSRs are null for inactive machines.
/// </summary>
public class MachineGridModel
{
    public int Id { get; set; }
    public string ClientIdentifier { get; set; }
    public string MachineId { get; set; }
    public string MachineName { get; set; }
    public string MachineModel { get; set; }
    public bool Active { get; set; }
    public string Host { get; set; }
    public int? LastRecoveredNsr { get; set; }
    public int? LastSentNsr { get; set; }
    public bool Hidden { get; set; }
    public string StatusLabel { get; set; }
    public string ActivatedLabel { get; set; }
    public string ActivateButtonLabel { get; set; }
}

using PSWData.Entity.Models;

namespace PSWManager.Services.Interfaces;

public interface IMachineConnectionStatusService
{
    /// <summary>
    /// Always returns a status; a machine the service has not reported on yet reads as disconnected.
    /// </summary>
    MachineConnectionStatus GetStatus(string machineId);
}

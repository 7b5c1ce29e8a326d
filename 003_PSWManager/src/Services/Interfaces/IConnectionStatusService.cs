using PSWData.Entity.Models;

namespace PSWManager.Services.Interfaces;

public interface IConnectionStatusService
{
    /// <summary>
    /// Always returns a status; before the service has written one, the socket reads as inactive.
    /// </summary>
    ConnectionStatus GetStatus();
}

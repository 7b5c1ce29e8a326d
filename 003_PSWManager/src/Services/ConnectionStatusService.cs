/*
 * Reads the connection status without tracking. It returns the row with the lowest Id, or, when
 * the table is empty, a new ConnectionStatus whose Active is false.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using PSWManager.Services.Interfaces;

namespace PSWManager.Services;

public class ConnectionStatusService : IConnectionStatusService
{
    private readonly PSWDataContext _context;

    public ConnectionStatusService(PSWDataContext context)
    {
        _context = context;
    }

    public ConnectionStatus GetStatus()
    {
        return _context.ConnectionStatuses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefault() ?? new ConnectionStatus();
    }
}

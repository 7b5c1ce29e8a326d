/*
 * Looks up one machine's status row by MachineId without tracking. When nothing matches, it
 * returns a new status that carries that MachineId with Connected false. The query has no
 * ordering, so which of several duplicate rows is returned is not fixed.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using PSWManager.Services.Interfaces;

namespace PSWManager.Services;

public class MachineConnectionStatusService : IMachineConnectionStatusService
{
    private readonly PSWDataContext _context;

    public MachineConnectionStatusService(PSWDataContext context)
    {
        _context = context;
    }

    public MachineConnectionStatus GetStatus(string machineId)
    {
        return _context.MachineConnectionStatuses.AsNoTracking().FirstOrDefault(x => x.MachineId == machineId)
               ?? new MachineConnectionStatus { MachineId = machineId };
    }
}

using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using PSWManager.Services.Interfaces;

namespace PSWManager.Services;

public class MachineService : IMachineService
{
    private readonly PSWDataContext _context;

    public MachineService(PSWDataContext context)
    {
        _context = context;
    }

    public List<Machine> GetAll()
    {
        // The window keeps one context for its lifetime; untracked reads see what the service
        // wrote since the last reload.
        return _context.Machines.AsNoTracking().ToList();
    }
}

/*
 * Entity Framework context over the five tables that the InitialCreate migration builds. It
 * receives its options in the constructor, so the provider and connection string are chosen by
 * whoever constructs it.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity.Models;

namespace PSWData.Entity
{
    public class PSWDataContext : DbContext
    {
        public PSWDataContext(DbContextOptions<PSWDataContext> options) : base(options)
        {
        }

        public DbSet<Machine> Machines { get; set; }
        public DbSet<Record> Records { get; set; }
        public DbSet<Sending> Sendings { get; set; }
        public DbSet<ConnectionStatus> ConnectionStatuses { get; set; }
        public DbSet<MachineConnectionStatus> MachineConnectionStatuses { get; set; }
    }
}

/*
 * Applies every migration to a new SQLite file in the temp folder and writes one row to each of
 * five tables through a first context. A second context, built from the same options, then reads
 * two of those rows back. This shows the rows reached the file and were not only held by the first
 * context's change tracker.
 */
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;
using PSWData.Entity.Models;
using Record = PSWData.Entity.Models.Record;

namespace Tests.PSWData;

public class MigrationTests
{
    [Fact]
    public void Migrate_CreatesTheFullSchemaInAnEmptyFile()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        var options = new DbContextOptionsBuilder<PSWDataContext>().UseSqlite("Data Source=" + file).Options;
        using (var context = new PSWDataContext(options))
        {
            context.Database.Migrate();
            context.Machines.Add(new Machine { MachineId = "m1", MachineName = "Relógio" });
            // The record carries both a numeric Machine value and the machine's string id, and
            // only the string one is read back below.
            context.Records.Add(new Record { Machine = 1, DorbetraMachine = "m1", Nsr = 1, Pis = "1", IdentifierType = "pis", Afd = "x" });
            context.Sendings.Add(new Sending { MachineId = "m1", FirstNsr = 1, LastNsr = 1 });
            context.ConnectionStatuses.Add(new ConnectionStatus { Active = true });
            context.MachineConnectionStatuses.Add(new MachineConnectionStatus { MachineId = "m1", Connected = true });
            context.SaveChanges();
            // This check runs after SaveChanges, against the same file the data went into.
            Assert.Empty(context.Database.GetPendingMigrations());
        }
        using (var context = new PSWDataContext(options))
        {
            // Single() throws unless exactly one row exists, so this also shows that saving wrote
            // no duplicate.
            Assert.Equal("m1", context.Records.Single().DorbetraMachine);
            Assert.True(context.MachineConnectionStatuses.Single().Connected);
        }
    }
}

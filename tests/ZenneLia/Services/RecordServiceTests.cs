/*
 * Checks that record queries return a machine's unsent records in NSR order within the given
 * bounds, and that marking a range as sent touches only that machine's records.
 */
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity;
using ZenneLia.Services.Interfaces;
using Record = PSWData.Entity.Models.Record;

namespace Tests.ZenneLia.Services;

public class RecordServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public RecordServiceTests(ServiceFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Afd is the NSR zero-padded to 9 digits plus "3", e.g. NSR 5 gives "0000000053".
    /// </summary>
    private static Record NewRecord(string machineId, int nsr, bool sent = false) => new()
    {
        DorbetraMachine = machineId, Nsr = nsr, Pis = "123", IdentifierType = "pis", Afd = nsr.ToString("D9") + "3", Sent = sent,
        CreatedAt = DateTime.Now,
    };

    [Fact]
    public void GetByMachine_ReturnsUnsentRecordsInTheWindow_AndMarkAsSentMarksTheRange()
    {
        using var scope = _fixture.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IRecordService>();
        var machineId = Guid.NewGuid().ToString();
        var otherId = Guid.NewGuid().ToString();
        // Stored out of order; NSR 3 already sent; NSR 7 not yet recovered as far as the machine knows.
        service.AddMany([NewRecord(machineId, 5), NewRecord(machineId, 1), NewRecord(machineId, 2), NewRecord(machineId, 3, true),
            NewRecord(machineId, 4), NewRecord(machineId, 7), NewRecord(otherId, 2)]);

        // With these arguments, NSR 1, the already sent NSR 3, NSR 7 and the other machine's
        // record are all left out, and the result comes back ascending despite the shuffled
        // insert.
        Assert.Equal([2, 4, 5], service.GetByMachine(machineId, 6, 1, 10).Select(x => x.Nsr));
        // The last argument caps the count, keeping the first two in NSR order.
        Assert.Equal([2, 4], service.GetByMachine(machineId, 6, 1, 2).Select(x => x.Nsr));

        // Marks NSR 2 and 4 within 2..4; NSR 3 was already sent.
        Assert.True(service.MarkAsSent(machineId, 2, 4));
        Assert.Equal([5], service.GetByMachine(machineId, 6, 1, 10).Select(x => x.Nsr));
        using var context = _fixture.Services.GetRequiredService<PSWDataContext>();
        // NSR 1 and 7 lie outside every window used, so they stay unsent along with NSR 5.
        Assert.Equal([1, 5, 7], context.Records.Where(x => x.DorbetraMachine == machineId && !x.Sent).Select(x => x.Nsr).OrderBy(x => x));
        Assert.False(context.Records.Single(x => x.DorbetraMachine == otherId).Sent);
    }
}

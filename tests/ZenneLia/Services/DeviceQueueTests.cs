/*
 * Stress-tests each of the four clock queue families resolved from the shared fixture, in 200
 * rounds, from many threads at once. Each round queues 2000 items spread over 500 clock names,
 * then disposes them. The per-clock count is checked after each phase, so a lost or leftover item
 * from a race shows up as a wrong count.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenneLia.Communicators.IdClass.Interfaces;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Communicators.IPointLine.Interfaces;

namespace Tests.ZenneLia.Services;

/// <summary>The clocks' queues, one per family, shared by the commands, scrapers and status reports of every clock</summary>
public class DeviceQueueTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public DeviceQueueTests(ServiceFixture fixture) => _fixture = fixture;

    [Theory]
    [InlineData(typeof(IIdClassQueue))]
    [InlineData(typeof(IIdClassFacialQueue))]
    [InlineData(typeof(IIdXQueue))]
    [InlineData(typeof(IIPointLineQueue))]
    public void QueueAndDispose_FromManyThreads_KeepEveryClocksItems(Type type)
    {
        // The four queue interfaces share no type used here, so calls go through dynamic and bind
        // at run time to whichever queue the theory row names.
        dynamic queue = _fixture.Services.GetRequiredService(type);
        // The queues print every call; a silent console lets the threads meet in the queue itself
        var previous = Console.Out;
        // Restored in the finally block, so later tests get console output back even when an
        // assertion here throws.
        Console.SetOut(TextWriter.Null);
        try
        {
            for (var round = 0; round < 200; round++)
            {
                // Round numbers in the names keep each round's clocks apart; i % 500 gives every
                // clock 4 items, e.g. clock-0-7 gets i = 7, 507, 1007 and 1507.
                var items = Enumerable.Range(0, 2000).Select(i => (clock: $"clock-{round}-{i % 500}", guid: Guid.NewGuid())).ToList();
                var clocks = items.Select(i => i.clock).Distinct().ToList();

                Parallel.ForEach(items, item => queue.Queue(item.clock, item.guid, 60000));
                // Exactly 4 per clock means no concurrent Queue call overwrote or dropped
                // another's item.
                Assert.All(clocks, clock => Assert.Equal(4, (int)queue.Count(clock)));

                Parallel.ForEach(items, item => queue.Dispose(item.clock, item.guid));
                Assert.All(clocks, clock => Assert.Equal(0, (int)queue.Count(clock)));
            }
        }
        finally
        {
            Console.SetOut(previous);
        }
    }
}

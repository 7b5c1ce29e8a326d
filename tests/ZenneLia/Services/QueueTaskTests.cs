/*
 * Checks the shared task queue in two ways. Tasks run one at a time in queue order, and a queued
 * machine-service call waits until the earlier tasks are disposed. The hosted orchestrator, once
 * started, drops a current task that has expired and writes the service status file with the
 * current time.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PSWCore;
using ZenneLia.Services;
using ZenneLia.Services.Interfaces;

namespace Tests.ZenneLia.Services;

public class QueueTaskTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public QueueTaskTests(ServiceFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Queue_RunsInOrder_AndQueuedServiceCallsWaitTheirTurn()
    {
        var queue = _fixture.Services.GetRequiredService<IQueueTask>();
        using var scope = _fixture.Services.CreateScope();
        var machineService = scope.ServiceProvider.GetRequiredService<IMachineService>();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        queue.Queue(first);
        queue.Queue(second);

        // Called while two tasks are queued, this returns a task that must stay incomplete until
        // both are disposed.
        var queued = machineService.GetAllQueued();
        Assert.False(queue.CanRun(second));
        Assert.True(queue.CanRun(first));
        await Task.Delay(500);
        Assert.False(queued.IsCompleted);

        queue.Dispose(first);
        // Disposing the head hands the turn to the next task in order.
        Assert.True(queue.CanRun(second));
        queue.Dispose(second);
        // The wait is capped at 5 seconds, so a service call that never resumes fails the test
        // instead of hanging it.
        await queued.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, queue.Count());
    }

    [Fact]
    public async Task Orchestrator_RemovesAnExpiredCurrentTask_AndWritesTheStatusFile()
    {
        var queue = _fixture.Services.GetRequiredService<IQueueTask>();
        var orchestrator = _fixture.Services.GetServices<IHostedService>().OfType<QueueTaskOrchestrator>().Single();
        File.Delete(Constant.SERVICE_STATUS_FILE);
        Guid stuck = Guid.NewGuid(), waiting = Guid.NewGuid();
        // An expiration of 0 makes "stuck" expire at once, so the orchestrator should drop it and
        // leave "waiting" as the current task.
        queue.Queue(stuck, expiration: 0);
        queue.Queue(waiting, expiration: 60000);

        await orchestrator.StartAsync(CancellationToken.None);
        try
        {
            // Polls for up to 50 × 100 ms, about 5 seconds, for the orchestrator's first status
            // write.
            for (var i = 0; i < 50 && !File.Exists(Constant.SERVICE_STATUS_FILE); i++) await Task.Delay(100);
            // The file's timestamp is parsed with pt-BR culture and must be no more than 5 seconds
            // old.
            var written = DateTime.Parse(File.ReadAllText(Constant.SERVICE_STATUS_FILE), new CultureInfo("pt-BR", false));
            Assert.InRange((DateTime.Now - written).TotalSeconds, 0, 5);
            Assert.Equal(waiting, queue.CurrentTask?.Id);
        }
        finally
        {
            await orchestrator.StopAsync(CancellationToken.None);
            // Clears the fixture-wide queue so other tests start with it empty.
            queue.Dispose(waiting);
        }
    }
}

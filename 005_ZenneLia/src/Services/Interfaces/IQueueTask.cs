/*
 * Declares a single queue of Guids with no identifier key and a default expiration of 5000.
 * CurrentTask may be null.
 */
namespace ZenneLia.Services.Interfaces;

public interface IQueueTask
{
    int Interval { get; }
    CancellationToken StoppingToken {get;}
    QueueItem? CurrentTask {get;}
    void Queue(Guid guid, int expiration = 5000);
    bool CanRun(Guid guid);
    void Dispose(Guid guid);
    int Count();
    List<QueueItem> Items();
}

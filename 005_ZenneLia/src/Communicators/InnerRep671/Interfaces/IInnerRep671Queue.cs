/*
 * Declares a queue with the same shape as IInnerRepQueue but with a default expiration of 35000.
 * It reuses InnerRepQueueItem, which is why the InnerRep namespace is imported.
 */
using ZenneLia.Communicators.InnerRep;

namespace ZenneLia.Communicators.InnerRep671.Interfaces;

public interface IInnerRep671Queue
{
    int Interval { get; }
    CancellationToken StoppingToken { get; }
    void Queue(string identifier, Guid guid, int expiration = 35000);
    bool CanRun(string identifier,Guid guid);
    void Dispose(string identifier, Guid guid);
    void Reset(string identifier);
    int Count(string identifier);
    List<InnerRepQueueItem> Items(string identifier);
}

/*
 * Declares a queue with the same shape as IInnerRepQueue, with a default expiration of 15000. Its
 * items are InnerRepLegacyQueueItem, not the shared InnerRep item type.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Interfaces;

public interface IInnerRepLegacyQueue
{
    int Interval { get; }
    CancellationToken StoppingToken { get; }
    void Queue(string identifier,Guid guid, int expiration = 15000);
    bool CanRun(string identifier,Guid guid);
    void Dispose(string identifier, Guid guid);
    void Reset(string identifier);
    int Count(string identifier);
    List<InnerRepLegacyQueueItem> Items(string identifier);
}

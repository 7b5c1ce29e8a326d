/*
 * Declares a queue whose Guid entries are grouped under a string identifier, with a default
 * expiration of 15000. Every other member takes that identifier too.
 */
namespace ZenneLia.Communicators.InnerRep.Interfaces;

public interface IInnerRepQueue
{
    int Interval { get; }
    CancellationToken StoppingToken { get; }
    void Queue(string identifier,Guid guid, int expiration = 15000);
    bool CanRun(string identifier,Guid guid);
    void Dispose(string identifier, Guid guid);
    void Reset(string identifier);
    int Count(string identifier);
    List<InnerRepQueueItem> Items(string identifier);
}

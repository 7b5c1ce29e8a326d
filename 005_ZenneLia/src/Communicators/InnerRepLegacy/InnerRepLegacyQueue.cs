using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.InnerRep;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;

namespace ZenneLia.Communicators.InnerRepLegacy
{
    /// <summary>
    /// The InnerRep family's FIFO per clock, called through IInnerRepLegacyQueue, which lists the
    /// items in its own queue item type.
    /// </summary>
    public class InnerRepLegacyQueue : InnerRepQueue, IInnerRepLegacyQueue
    {
        public InnerRepLegacyQueue(ILogger<InnerRepQueue> logger) : base(logger)
        {
        }

        List<InnerRepLegacyQueueItem> IInnerRepLegacyQueue.Items(string identifier)
        {
            return Items(identifier).Select(item => new InnerRepLegacyQueueItem { Id = item.Id, ExpiresAt = item.ExpiresAt }).ToList();
        }
    }
}

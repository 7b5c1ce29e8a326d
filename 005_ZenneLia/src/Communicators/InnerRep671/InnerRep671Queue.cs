using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.InnerRep;
using ZenneLia.Communicators.InnerRep671.Interfaces;

namespace ZenneLia.Communicators.InnerRep671
{
    /// <summary>
    /// The InnerRep family's FIFO per clock; called through IInnerRep671Queue, its default expiration
    /// is that interface's longer one.
    /// </summary>
    public class InnerRep671Queue : InnerRepQueue, IInnerRep671Queue
    {
        public InnerRep671Queue(ILogger<InnerRepQueue> logger) : base(logger)
        {
        }
    }
}

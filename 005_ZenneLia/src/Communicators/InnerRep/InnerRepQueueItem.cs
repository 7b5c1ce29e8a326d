/*
 * Pairs a Guid identifier with the moment that entry expires.
 */
namespace ZenneLia.Communicators.InnerRep
{
    public class InnerRepQueueItem
    {
        public Guid Id { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}

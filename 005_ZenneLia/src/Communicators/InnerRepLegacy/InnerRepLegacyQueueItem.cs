/*
 * A queue entry's stamp and expiry, copied from InnerRepQueue's items.
 */
namespace ZenneLia.Communicators.InnerRepLegacy
{
    public class InnerRepLegacyQueueItem
    {
        public Guid Id { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}

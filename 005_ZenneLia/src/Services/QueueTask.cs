namespace ZenneLia.Services;

/// <summary>
/// One waiting service task, identified by its Guid; it expires a fixed time after it was queued.
/// </summary>
public class QueueItem
{
    public Guid Id { get; set; }
    public DateTime ExpiresAt { get; set; }
}

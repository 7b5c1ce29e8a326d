namespace ZenneLia.Communicators.IPointLine;

/// <summary>
/// One waiting command, identified by its Guid; it expires a fixed time after it was queued.
/// </summary>
public class IPointLineQueueItem
{
    public Guid Id { get; set; }
    public DateTime ExpiresAt { get; set; }
}

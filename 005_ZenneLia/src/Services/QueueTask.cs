using Microsoft.Extensions.Logging;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Services;

/// <summary>
/// One waiting service task, identified by its Guid; it expires a fixed time after it was queued.
/// </summary>
public class QueueItem
{
    public Guid Id { get; set; }
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// One FIFO shared by every service: only the task at the head may run, the others poll CanRun
/// every Interval ms. An expired head is removed by the QueueTaskOrchestrator.
/// </summary>
public class QueueTask : IQueueTask
{
    private readonly ILogger<QueueTask> _logger;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Callers queue from several threads (socket events, senders, the orchestrator), so every
    /// access is under a lock on this list.
    /// </summary>
    private readonly List<QueueItem> _queue = new();

    public QueueTask(ILogger<QueueTask> logger)
    {
        _logger = logger;
    }

    public int Interval => 150;

    public CancellationToken StoppingToken => _cancellationTokenSource.Token;

    public QueueItem? CurrentTask
    {
        get { lock (_queue) return _queue.FirstOrDefault(); }
    }

    public void Queue(Guid guid, int expiration = 5000)
    {
        lock (_queue)
        {
            _queue.Add(new QueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
        }
    }

    /// <summary>
    /// True when guid is at the head. A guid no longer in the queue was removed by the
    /// orchestrator at the head, so it has nothing left to wait for and runs as well.
    /// </summary>
    public bool CanRun(Guid guid)
    {
        lock (_queue)
        {
            if (_queue.FirstOrDefault()?.Id == guid) return true;

            if (_queue.All(x => x.Id != guid))
            {
                _logger.LogWarning("[QueueTask] Task {guid} não se encontra mais na fila e será executada", guid);
                return true;
            }

            return false;
        }
    }

    public void Dispose(Guid guid)
    {
        lock (_queue)
        {
            var item = _queue.FirstOrDefault(x => x.Id == guid);
            if (item != null)
            {
                _queue.Remove(item);
            }
            else
            {
                _logger.LogWarning("[QueueTask] Item {guid} não encontrado na fila", guid);
            }
        }
    }

    public int Count()
    {
        lock (_queue) return _queue.Count;
    }

    public List<QueueItem> Items()
    {
        lock (_queue) return _queue.ToList();
    }
}

public static class QueueTaskExtensions
{
    /// <summary>
    /// Runs action when its turn in the shared queue comes, and leaves the queue afterwards.
    /// </summary>
    public static async Task<T> RunQueuedAsync<T>(this IQueueTask queueTask, Func<T> action)
    {
        var guid = Guid.NewGuid();
        queueTask.Queue(guid);

        while (!queueTask.CanRun(guid))
        {
            await Task.Delay(queueTask.Interval, queueTask.StoppingToken).SafeDelay();
        }

        try
        {
            return action();
        }
        finally
        {
            queueTask.Dispose(guid);
        }
    }

    public static Task RunQueuedAsync(this IQueueTask queueTask, Action action)
    {
        return queueTask.RunQueuedAsync(() =>
        {
            action();
            return true;
        });
    }
}

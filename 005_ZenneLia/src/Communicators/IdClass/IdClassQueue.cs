/*
 * Serializes work per identifier: each caller adds its guid to that identifier's list with Queue,
 * asks CanRun until it gets true, then calls Dispose to leave. CanRun returns true only to the
 * guid at the head of the list. Other callers get false, which is counted per guid, or a
 * CommunicatorTimeoutException when their item has expired, is gone, or the count reaches the
 * limit. An expired head is evicted by whichever waiter calls CanRun next. Every member except
 * Items locks the same dictionary, so the lists and counters change together.
 */
using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.IdClass.Interfaces;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.IdClass;

/// <summary>
/// One waiter: its guid and the local clock time after which it counts as expired.
/// </summary>
public class IdClassQueueItem
{
    public Guid Id { get; set; }
    public DateTime ExpiresAt { get; set; }

}

public class IdClassQueue : IIdClassQueue
{
    private readonly ILogger<IdClassQueue> _logger;
    private CancellationTokenSource _cancellationSendAllTokenSource;
    /// <summary>
    /// CanRun throws once a guid has received this many false answers.
    /// </summary>
    private readonly int _disasterLimit = 1500;
    /// <summary>
    /// Per identifier, items in arrival order; the first item is the one allowed to run.
    /// </summary>
    private Dictionary<string, List<IdClassQueueItem>> _queue = new Dictionary<string, List<IdClassQueueItem>>();
    /// <summary>
    /// This counts false returns per guid. Dispose removes the guid's entry.
    /// </summary>
    private Dictionary<Guid, int> _disasterControl = new Dictionary<Guid, int>();

    public IdClassQueue(ILogger<IdClassQueue> logger)
    {
        _logger = logger;
        _cancellationSendAllTokenSource = new CancellationTokenSource();
    }
    public int Interval => 150;

    public CancellationToken StoppingToken => _cancellationSendAllTokenSource.Token;

    /// <summary>
    /// Appends even if the guid is already present. The expiry is now plus expiration milliseconds,
    /// 35000 by default, which is 35 seconds.
    /// </summary>
    public void Queue(string identifier, Guid guid, int expiration = 35000)
    {
        lock (_queue)
        {
            Console.WriteLine("IdClassQueue: Add " + identifier + " - " + guid.ToString());
            var q = _queue.GetValueSafely(identifier);
            if (q == null)
            {
                q = new List<IdClassQueueItem>();
                _queue.Add(identifier, q);
            }

            q.Add(new IdClassQueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
        }
    }

    public bool CanRun(string identifier, Guid guid)
    {
        lock (_queue)
        {
            var i = _disasterControl.GetValueSafely(guid);
            Console.WriteLine("IdClassQueue: CanRun(" + i.ToString() +") "+identifier + " - " + guid.ToString());

            var queues = _queue.GetValueSafely(identifier) ?? new List<IdClassQueueItem>();
            if (queues.Count == 0)
            {
                _logger.LogWarning(
                    "[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)",
                    identifier);
                Dispose(identifier, guid);
                throw new
                    CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IDClassFacialQueue task {guid.ToString()} not found");
            }


            var q = queues.FirstOrDefault();
            if (q != null)
            {
                // The head runs even if its own expiry has passed, and its counter is left for
                // Dispose to clear.
                if (q.Id == guid)
                {
                    Console.WriteLine("IdClassQueue: Dispatched " + identifier + " - " + guid.ToString());
                    return true;
                }
                if (queues.Where(x => x.Id == guid && x.ExpiresAt.CompareTo(DateTime.Now) < 0).FirstOrDefault() != null)
                {
                    _logger.LogWarning(
                        "[IdClassQueue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
                    Dispose(identifier, guid);
                    throw new
                        CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IdClassQueue task {guid.ToString()} expired");
                }
                if (queues.Where(x => x.Id == guid).ToList().Count == 0)
                {
                    _logger.LogWarning(
                        "[IdClassQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava", identifier);
                    Dispose(identifier, guid);
                    throw new
                        CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IdClassQueue task {guid.ToString()} not found");
                }

                // A head past its expiry is removed so the next item can advance; this caller
                // still gets false on this call.
                if (q.ExpiresAt.CompareTo(DateTime.Now) < 0)
                {
                    _logger.LogWarning("[IdClassQueue] Forçando a remoção de item {task} preso na fila {queue}",
                        q.Id, identifier);
                    Dispose(identifier, q.Id);
                }
            }

            // i is the count before this call, so after 1500 false answers the 1501st call throws,
            // unless the guid has reached the head.
            if (i >= _disasterLimit)
            {
                _logger.LogWarning(
                    "[IdClassQueue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre ", identifier);
                Dispose(identifier, guid);
                throw new
                    CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IdClassQueue task {guid.ToString()} timeout");
            }

            _disasterControl.AddOrUpdate(guid, i + 1);
            return false;
        }
    }

    /// <summary>
    /// Clears the counter first, then removes the first item with this guid. The list stays in the
    /// dictionary even when emptied. A head that is never disposed blocks the others until its
    /// expiry lets CanRun evict it.
    /// </summary>
    public void Dispose(string identifier, Guid guid)
    {
        lock (_queue)
        {
            Console.WriteLine("IdClassQueue: Dispose " + identifier + " - " + guid.ToString() );
            _disasterControl.Remove(guid);
            var q = _queue.GetValueSafely(identifier) ?? new List<IdClassQueueItem>();
            var item = q.Where(x => (x.Id == guid)).FirstOrDefault();
            if (item != null)
            {
                if (!q.Remove(item))
                {
                    _logger.LogError("[IdClassQueue] Não foi possível remover item {guid} da fila {identifier}",
                        guid, identifier);
                    return;
                }
            }
            else
            {
                _logger.LogWarning("[IdClassQueue] Item {guid} não encontrado na fila {identifier}",
                    guid, identifier);
            }
        }
    }


    /// <summary>
    /// Drops the whole list; guids that were waiting then hit the empty-list branch in CanRun and
    /// throw.
    /// </summary>
    public void Reset(string identifier)
    {
        lock (_queue)
        {
            Console.WriteLine("IdClassQueue: Reset " + identifier );
            try
            {
                _queue.Remove(identifier);
            }
            catch { }
        }
    }

    public int Count(string identifier)
    {
        lock (_queue)
        {
            return (_queue.GetValueSafely(identifier) ?? new List<IdClassQueueItem>()).Count;
        }
    }
    
    /// <summary>
    /// Reads without taking the lock, unlike the other members.
    /// </summary>
    public List<IdClassQueueItem> Items(string machineId)
    {
        return _queue.GetValueSafely(machineId) ?? new List<IdClassQueueItem>();
    }
    
}

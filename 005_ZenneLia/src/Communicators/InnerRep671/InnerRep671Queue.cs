using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.InnerRep;
using ZenneLia.Communicators.InnerRep671.Interfaces;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.InnerRep671
{
    /// <summary>
    /// FIFO per clock identifier: only the item at the head of a list may run; the others poll CanRun
    /// until their turn comes, they expire or they reach the poll limit. Shared by every communicator,
    /// so each member locks the lists.
    /// </summary>
    public class InnerRep671Queue : IInnerRep671Queue
    {
        private readonly ILogger<InnerRep671Queue> _logger;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// At the 150 ms interval, 1500 refused polls is about 225 seconds of waiting.
        /// </summary>
        private readonly int _disasterLimit = 1500;
        private readonly Dictionary<string, List<InnerRepQueueItem>> _queue = new Dictionary<string, List<InnerRepQueueItem>>();
        private readonly Dictionary<Guid, int> _disasterControl = new Dictionary<Guid, int>();

        public InnerRep671Queue(ILogger<InnerRep671Queue> logger)
        {
            _logger = logger;
        }

        public int Interval => 150;

        public CancellationToken StoppingToken => _cancellationTokenSource.Token;

        public void Queue(string identifier, Guid guid, int expiration = 35000)
        {
            lock (_queue)
            {
                var q = _queue.GetValueSafely(identifier);
                if (q == null)
                {
                    q = new List<InnerRepQueueItem>();
                    _queue.Add(identifier, q);
                }

                q.Add(new InnerRepQueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
            }
        }

        /// <summary>
        /// True only for the head of the identifier's list; a missing, expired or over-polled item is
        /// removed and throws CommunicatorTimeoutException.
        /// </summary>
        public bool CanRun(string identifier, Guid guid)
        {
            lock (_queue)
            {
                var i = _disasterControl.GetValueSafely(guid);
                var queue = _queue.GetValueSafely(identifier) ?? new List<InnerRepQueueItem>();

                var head = queue.FirstOrDefault();
                if (head?.Id == guid)
                {
                    _disasterControl.Remove(guid);
                    return true;
                }

                if (!queue.Any(x => x.Id == guid))
                {
                    _logger.LogWarning("[InnerRep671Queue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)", identifier);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRep671Queue task {guid} not found");
                }

                if (queue.Any(x => x.Id == guid && x.ExpiresAt < DateTime.Now))
                {
                    _logger.LogWarning("[InnerRep671Queue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRep671Queue task {guid} expired");
                }

                // A stuck head that has expired is evicted so the next item can move up.
                if (head != null && head.ExpiresAt < DateTime.Now)
                {
                    _logger.LogWarning("[InnerRep671Queue] Forçando a remoção de item {task} preso na fila {queue}", head.Id, identifier);
                    Dispose(identifier, head.Id);
                }

                if (i >= _disasterLimit)
                {
                    _logger.LogWarning("[InnerRep671Queue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRep671Queue task {guid} timeout");
                }

                _disasterControl.AddOrUpdate(guid, i + 1);
                return false;
            }
        }

        public void Dispose(string identifier, Guid guid)
        {
            lock (_queue)
            {
                _disasterControl.Remove(guid);
                var q = _queue.GetValueSafely(identifier) ?? new List<InnerRepQueueItem>();
                var item = q.FirstOrDefault(x => x.Id == guid);
                if (item == null)
                {
                    _logger.LogWarning("[InnerRep671Queue] Item {guid} não encontrado na fila {identifier}", guid, identifier);
                    return;
                }

                q.Remove(item);
            }
        }

        /// <summary>
        /// Drops the identifier's list; pending callers fail with "not found" on their next CanRun.
        /// </summary>
        public void Reset(string identifier)
        {
            lock (_queue)
            {
                _queue.Remove(identifier);
            }
        }

        public int Count(string identifier)
        {
            lock (_queue)
            {
                return (_queue.GetValueSafely(identifier) ?? new List<InnerRepQueueItem>()).Count;
            }
        }

        public List<InnerRepQueueItem> Items(string identifier)
        {
            lock (_queue)
            {
                return _queue.GetValueSafely(identifier) ?? new List<InnerRepQueueItem>();
            }
        }
    }
}

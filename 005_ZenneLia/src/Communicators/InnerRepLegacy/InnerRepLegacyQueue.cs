using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.InnerRepLegacy
{
    /// <summary>
    /// FIFO per clock identifier: only the item at the head of a list may run; the others poll CanRun
    /// until their turn comes, they expire or they reach the poll limit. Shared by every communicator,
    /// so each member locks the lists.
    /// </summary>
    public class InnerRepLegacyQueue : IInnerRepLegacyQueue
    {
        private readonly ILogger<InnerRepLegacyQueue> _logger;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// At the 150 ms interval, 1500 refused polls is about 225 seconds of waiting.
        /// </summary>
        private readonly int _disasterLimit = 1500;
        private readonly Dictionary<string, List<InnerRepLegacyQueueItem>> _queue = new Dictionary<string, List<InnerRepLegacyQueueItem>>();
        private readonly Dictionary<Guid, int> _disasterControl = new Dictionary<Guid, int>();

        public InnerRepLegacyQueue(ILogger<InnerRepLegacyQueue> logger)
        {
            _logger = logger;
        }

        public int Interval => 150;

        public CancellationToken StoppingToken => _cancellationTokenSource.Token;

        public void Queue(string identifier, Guid guid, int expiration = 15000)
        {
            lock (_queue)
            {
                var q = _queue.GetValueSafely(identifier);
                if (q == null)
                {
                    q = new List<InnerRepLegacyQueueItem>();
                    _queue.Add(identifier, q);
                }

                q.Add(new InnerRepLegacyQueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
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
                var queue = _queue.GetValueSafely(identifier) ?? new List<InnerRepLegacyQueueItem>();

                var head = queue.FirstOrDefault();
                if (head?.Id == guid)
                {
                    _disasterControl.Remove(guid);
                    return true;
                }

                if (!queue.Any(x => x.Id == guid))
                {
                    _logger.LogWarning("[InnerRepLegacyQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)", identifier);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRepLegacyQueue task {guid} not found");
                }

                if (queue.Any(x => x.Id == guid && x.ExpiresAt < DateTime.Now))
                {
                    _logger.LogWarning("[InnerRepLegacyQueue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRepLegacyQueue task {guid} expired");
                }

                // A stuck head that has expired is evicted so the next item can move up.
                if (head != null && head.ExpiresAt < DateTime.Now)
                {
                    _logger.LogWarning("[InnerRepLegacyQueue] Forçando a remoção de item {task} preso na fila {queue}", head.Id, identifier);
                    Dispose(identifier, head.Id);
                }

                if (i >= _disasterLimit)
                {
                    _logger.LogWarning("[InnerRepLegacyQueue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: InnerRepLegacyQueue task {guid} timeout");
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
                var q = _queue.GetValueSafely(identifier) ?? new List<InnerRepLegacyQueueItem>();
                var item = q.FirstOrDefault(x => x.Id == guid);
                if (item == null)
                {
                    _logger.LogWarning("[InnerRepLegacyQueue] Item {guid} não encontrado na fila {identifier}", guid, identifier);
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
                return (_queue.GetValueSafely(identifier) ?? new List<InnerRepLegacyQueueItem>()).Count;
            }
        }

        public List<InnerRepLegacyQueueItem> Items(string identifier)
        {
            lock (_queue)
            {
                return _queue.GetValueSafely(identifier) ?? new List<InnerRepLegacyQueueItem>();
            }
        }
    }
}

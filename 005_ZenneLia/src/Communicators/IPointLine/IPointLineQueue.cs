/*
 * Runs work one ticket at a time per identifier: callers Queue a GUID ticket, poll CanRun until it
 * returns true or throws CommunicatorTimeoutException, then call Dispose to leave the list. Only
 * the head ticket can run, and only after an 11-second cooldown that every Dispose restarts and
 * that all identifiers share. CanRun also removes expired tickets and counts refusals per GUID.
 * Queue, CanRun, Dispose, Reset and Count lock on the queue dictionary.
 */
using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.IPointLine.Interfaces;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZenneLia.Communicators.IPointLine
{
    public class IPointLineQueue : IIPointLineQueue
    {
        /// <summary>
        /// Keeps each identifier's tickets in arrival order. Only the ticket at index 0 can be
        /// dispatched.
        /// </summary>
        private Dictionary<string, List<IPointLineQueueItem>> _queue = new Dictionary<string, List<IPointLineQueueItem>>();
        private readonly ILogger<IPointLineQueue> _logger;
        private CancellationTokenSource _cancellationSendAllTokenSource;
        private readonly int _disasterLimit = 1500;
        /// <summary>
        /// Counts, per GUID, the CanRun calls that returned false. Only Dispose clears an entry, so
        /// a dispatched ticket keeps its count until it is disposed.
        /// </summary>
        private Dictionary<Guid, int> _disasterControl = new Dictionary<Guid, int>();
        /// <summary>
        /// Starts at construction time, so the first head can be dispatched at once.
        /// </summary>
        private DateTime _nextIterationAvailability = DateTime.Now;

        public IPointLineQueue (ILogger<IPointLineQueue> logger)
        {
            _logger = logger;
            _cancellationSendAllTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// At 150 ms per poll, the 1500-refusal limit is reached after about 1500 × 150 ms = 225 s,
        /// which is longer than the default 90 s expiry.
        /// </summary>
        public int Interval { get => 150; }
        public CancellationToken StoppingToken { get => _cancellationSendAllTokenSource.Token; }

        /// <summary>
        /// The expiration is in milliseconds from now, so the default gives a ticket 90 seconds. If
        /// the same GUID is queued twice, it appears twice in the list.
        /// </summary>
        public void Queue(string identifier, Guid guid, int expiration = 90000)
        {
            lock (_queue)
            {
                Console.WriteLine("IPointLineQueue: Add " + identifier + " - " + guid);
                var queue = _queue.GetValueSafely(identifier);

                if (queue is null)
                {
                    queue = new List<IPointLineQueueItem>();
                    _queue.Add(identifier, queue);
                }

                queue.Add(new IPointLineQueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
            }
        }

        public bool CanRun(string identifier, Guid guid)
        {
            lock (_queue)
            {
                var disasterControl = _disasterControl.GetValueSafely(guid);
                Console.WriteLine("IPointLineQueue: CanRun(" + disasterControl + ") " + identifier + " - " + guid);
                var taskQueue = _queue.GetValueSafely(identifier) ?? new List<IPointLineQueueItem>();

                // A missing or empty list, for example after Reset, means this ticket can no
                // longer be served.
                if (taskQueue.Count == 0)
                {
                    _logger.LogWarning("[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IDClassFacialQueue task {guid} not found");
                }

                var firstItem = taskQueue.FirstOrDefault();

                // The head, expiry and presence checks run only after the cooldown. During the
                // cooldown, the call goes straight to refusal counting.
                if (firstItem is not null && DateTime.Now >= _nextIterationAvailability)
                {
                    if (firstItem.Id == guid)
                    {
                        Console.WriteLine("IPointLineQueue: Dispatched " + identifier + " - " + guid);
                        return true;
                    }

                    // A waiting ticket whose own expiry has passed is removed, even when the head
                    // is still valid.
                    if (taskQueue.Where(x => x.Id == guid && x.ExpiresAt.CompareTo(DateTime.Now) < 0).FirstOrDefault() is not null)
                    {
                        _logger.LogWarning("[IPointLineQueue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
                        Dispose(identifier, guid);
                        throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IPointLineQueue task {guid} expired");
                    }

                    if (taskQueue.Where(x => x.Id == guid).ToList().Count == 0)
                    {
                        _logger.LogWarning("[IPointLineQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava", identifier);
                        Dispose(identifier, guid);
                        throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IPointLineQueue task {guid} not found");
                    }

                    // An expired head is dropped so later tickets can advance. This Dispose
                    // restarts the cooldown, and the caller still gets false on this call.
                    if (firstItem.ExpiresAt.CompareTo(DateTime.Now) < 0)
                    {
                        _logger.LogWarning("[IPointLineQueue] Forçando a remoção de item {task} preso na fila {queue}", firstItem.Id, identifier);
                        Dispose(identifier, firstItem.Id);
                    }
                }

                // This check runs on every refusal path, including during the cooldown. A ticket
                // refused 1500 times fails whatever its expiry.
                if (disasterControl >= _disasterLimit)
                {
                    _logger.LogWarning("[IPointLineQueue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre ", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException($"[GATEWAY_ISSUE]: IPointLineQueue task {guid} timeout");
                }

                // The count is incremented only here, so a true result or a throw leaves it
                // unchanged.
                _disasterControl.AddOrUpdate(guid, disasterControl + 1);
                return false;
            }
        }

        /// <summary>
        /// Clears the refusal count and restarts the cooldown before it looks at the list. Both
        /// happen even when the identifier or the GUID is unknown. Only the first ticket with that
        /// GUID is removed.
        /// </summary>
        public void Dispose(string identifier, Guid guid)
        {
            lock (_queue)
            {
                Console.WriteLine("IPointLineQueue: Dispose " + identifier + " - " + guid);
                _disasterControl.Remove(guid);
                DefineNextIterationAvailability();
                var taskQueue = _queue.GetValueSafely(identifier) ?? new List<IPointLineQueueItem>();
                var item = taskQueue.Where(x => x.Id == guid).FirstOrDefault();

                if (item is not null)
                {
                    var removed = taskQueue.Remove(item);
                
                    if (!removed)
                    {
                        _logger.LogError("[IPointLineQueue] Não foi possível remover item {guid} da fila {identifier}", guid, identifier);
                    }
                } 
                else
                {
                    _logger.LogWarning("[IPointLineQueue] Item {guid} não encontrado na fila {identifier}", guid, identifier);
                }
            }
        }

        public void Reset(string identifier)
        {
            lock (_queue)
            {
                Console.WriteLine("IPointLineQueue: Reset " + identifier);
                try
                {
                    // The refusal counts of this list's tickets remain until CanRun finds the list
                    // empty and disposes each ticket.
                    _queue.Remove(identifier);
                }
                catch { }

            }
        }

        public int Count(string identifier)
        {
            lock (_queue)
            {
                var taskQueue = _queue.GetValueSafely(identifier) ?? new List<IPointLineQueueItem>(); 
                return taskQueue.Count;
            }
        }

        /// <summary>
        /// An unknown machineId gives a new empty list that is not stored, so adding to it queues
        /// nothing.
        /// </summary>
        public List<IPointLineQueueItem> Items(string machineId)
        {
            return _queue.GetValueSafely(machineId) ?? new List<IPointLineQueueItem>();
        }

        /// <summary>
        /// Define o próximo horário em que a API do biométrico pode ser requisitada, considerando o período mínimo
        /// de 11 segundos desde a resposta da última requisição
        /// </summary>
        private void DefineNextIterationAvailability()
        {
            _nextIterationAvailability = DateTime.Now.AddMilliseconds(11000);
        }
    }
}

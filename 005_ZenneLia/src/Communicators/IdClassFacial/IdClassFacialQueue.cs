/*
 * Makes work take turns per device. A caller queues a Guid under a device identifier, asks CanRun
 * whether its item is at the head, and calls Dispose when done so the next item can move up. Every
 * method except Items takes a lock on _queue before touching the lists or the refusal counters. An
 * item can be removed because it expired, went missing, or was refused too often; when that item
 * is the caller's own, the caller gets a CommunicatorTimeoutException.
 */
using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZenneLia.Communicators.IdClassFacial;


/// <summary>
/// Pairs a caller's Guid with an absolute local-time deadline fixed when it is queued.
/// </summary>
public class IdClassFacialQueueItem {
	public Guid Id { get; set; }
	public DateTime ExpiresAt { get; set; }
}

public class IdClassFacialQueue : IIdClassFacialQueue {
	private readonly ILogger<IdClassFacialQueue> _logger;
	/// <summary>
	/// Maps a device identifier to its FIFO list. The dictionary also serves as the lock object.
	/// </summary>
	private Dictionary<string, List<IdClassFacialQueueItem>> _queue = new();
	private CancellationTokenSource _cancellationSendAllTokenSource;
	/// <summary>
	/// Counts CanRun calls per guid that returned false; Dispose removes the guid's entry.
	/// </summary>
	private Dictionary<Guid, int> _disasterControl = new();
	/// <summary>
	/// After 1500 false answers for one guid, CanRun throws instead. If a caller waits Interval
	/// between calls, that is 1500 × 150 ms = 225 s of waiting.
	/// </summary>
	private readonly int _disasterLimit = 1500;

	public IdClassFacialQueue(ILogger<IdClassFacialQueue> logger) {
		_logger = logger;
		_cancellationSendAllTokenSource = new CancellationTokenSource();
	}

	public int Interval { get { return 150; } }
	public CancellationToken StoppingToken { get { return _cancellationSendAllTokenSource.Token; } }

	/// <summary>
	/// Appends to the tail, so order of Queue calls is order of service. The expiration is
	/// relative: the default 35000 queued at 10:00:00 gives ExpiresAt 10:00:35. Queuing the same
	/// guid twice adds two entries.
	/// </summary>
	public void Queue(string identifier, Guid guid, int expiration = 35000) {
		lock (_queue) {
			Console.WriteLine("IDClassFacialQueue: Add " + identifier + " - " + guid.ToString());
			List<IdClassFacialQueueItem>? queue = _queue.GetValueSafely(identifier);
			if (queue == null) {
				queue = new();
				_queue.Add(identifier, queue);
			}

			queue.Add(new IdClassFacialQueueItem {
				Id = guid,
				ExpiresAt = DateTime.Now.AddMilliseconds(expiration),
			});
		}
	}

	/// <summary>
	/// Checks run in a fixed order: empty list throws, caller at head returns true, caller expired
	/// throws, caller absent throws, head expired is evicted. Then the refusal limit is checked,
	/// and only after that is the count bumped and false returned.
	/// </summary>
	public bool CanRun(string identifier, Guid guid) {
		lock (_queue) {
			int disasterCount = _disasterControl.GetValueSafely(guid);
			Console.WriteLine("IDClassFacialQueue: CanRun(" + disasterCount + ") " + identifier + " - " + guid.ToString());

			// An unknown identifier is treated as an empty list, so after Reset every waiting
			// caller lands in the first throw.
			List<IdClassFacialQueueItem>? queue = _queue.GetValueSafely(identifier) ?? new();
			if (queue.Count == 0) {
				_logger.LogWarning("[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)", identifier);
				// Dispose also clears this guid's refusal counter, so the throw leaves no counter
				// behind.
				this.Dispose(identifier, guid);
				throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IDClassFacialQueue task " + guid.ToString() + " not found");                                                 
			}

			// The list is known non-empty here, so first is set. The head's owner gets true
			// without its own expiry being checked.
			IdClassFacialQueueItem? first = queue.FirstOrDefault();
			if (first != null) {
				if (first.Id == guid) {
					Console.WriteLine("IDClassFacialQueue: Dispatched " + identifier + " - " + guid.ToString());
					return true;

				} else if (queue.Where(x => x.Id == guid && x.ExpiresAt.CompareTo(DateTime.Now) < 0).FirstOrDefault() != null) {
					_logger.LogWarning("[IDClassFacialQueue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
					this.Dispose(identifier, guid);
					throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IDClassFacialQueue task " + guid.ToString() + " expired");

				} else if (queue.Where(x => x.Id == guid).ToList().Count == 0) {
					_logger.LogWarning("[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava", identifier);
					this.Dispose(identifier, guid);
					throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IDClassFacialQueue task " + guid.ToString() + " not found");
				
				} else if (first.ExpiresAt.CompareTo(DateTime.Now) < 0) {
					_logger.LogWarning("[IDClassFacialQueue] Forçando a remoção de item {task} preso na fila {queue}", first.Id, identifier);
					this.Dispose(identifier, first.Id);

				}
			}
			// A caller at the head returns earlier, so this limit only stops waiting callers.
			// Their count equals the number of earlier false answers.
			if (disasterCount >= _disasterLimit) {
				_logger.LogWarning("[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre ", identifier);
				this.Dispose(identifier, guid);
				throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IDClassFacialQueue task " + guid.ToString() + " timeout");
			}

			// Records one more refusal for this guid before telling the caller to wait.
			_disasterControl.AddOrUpdate(guid, disasterCount + 1);
			return false;
		}
	}

	/// <summary>
	/// Removes only the first entry matching the guid, so a duplicate stays queued. The refusal
	/// counter is cleared even when no entry is found, in which case only a warning is logged.
	/// </summary>
	public void Dispose(string identifier, Guid guid) {
		lock (_queue) {
			Console.WriteLine("IDClassFacialQueue: Dispose " + identifier + " - " + guid.ToString());
			_disasterControl.Remove(guid);
			List<IdClassFacialQueueItem>? queue = _queue.GetValueSafely(identifier) ?? new();
			IdClassFacialQueueItem? toDispose = queue.Where(x => x.Id == guid).FirstOrDefault();
			if (toDispose != null) {
				if (!queue.Remove(toDispose)) {
					_logger.LogError("[IDClassFacialQueue] Não foi possível remover item {guid} da fila {identifier}", guid, identifier);
					return;
				}
			
			} else {
				_logger.LogWarning("[IDClassFacialQueue] Item {guid} não encontrado na fila {identifier}", guid, identifier);
			}
		}
	}

	/// <summary>
	/// Drops the whole identifier list at once. Callers still waiting then throw on their next
	/// CanRun via the empty-list branch.
	/// </summary>
	public void Reset(string identifier) {
		lock (_queue) {
			Console.WriteLine("IDClassFacialQueue: Reset " + identifier);
			try {
				_queue.Remove(identifier);
			} catch {}
		}
	}

	/// <summary>
	/// Returns 0 for an identifier that has no list.
	/// </summary>
	public int Count(string identifier) {
		lock (_queue) {
			List<IdClassFacialQueueItem> queue = _queue.GetValueSafely(identifier) ?? new();
			return queue.Count;
		}
	}

	/// <summary>
	/// Falls back to a new empty list when the lookup yields null, so callers never receive null.
	/// </summary>
	public List<IdClassFacialQueueItem> Items(string machineId) {
		List<IdClassFacialQueueItem> queue = _queue.GetValueSafely(machineId) ?? new();
		return queue;
	}
}

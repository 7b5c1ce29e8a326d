/*
 * Per-device queue contract for IdX work, with the same members as the other queues. The default
 * expiration is 15000 ms, shorter than the 35000 ms used by the IdClass queues.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenneLia.Communicators.IdX.Interfaces;


public interface IIdXQueue {
	int Interval { get; }
	CancellationToken StoppingToken { get; }

	public void Queue(string identifier, Guid guid, int expiration = 15000);
	public bool CanRun(string identifier, Guid guid);
	void Dispose(string identifier, Guid guid);
	void Reset(string identifier);
	int Count(string identifier);
	public List<IdXQueueItem> Items(string identifier);
}

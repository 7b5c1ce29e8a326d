/*
 * Per-device queue contract for IdClass work. Queue adds a guid under an identifier with a default
 * expiration of 35000 ms. CanRun answers whether that guid may proceed, Dispose releases it, and
 * Reset clears the whole identifier.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenneLia.Communicators.IdClass.Interfaces;

public interface IIdClassQueue {
	int Interval { get; }
	CancellationToken StoppingToken { get; }

	public void Queue(string identifier, Guid guid, int expiration = 35000);
	public bool CanRun(string identifier, Guid guid);
	void Dispose(string identifier, Guid guid);
	void Reset(string identifier);
	int Count(string identifier);
	public List<IdClassQueueItem> Items(string identifier);
}

/*
 * Contract implemented by IdClassFacialQueue. Queue appends a guid with a default expiration of
 * 35000 ms, CanRun is true only when that guid heads the identifier's list, Dispose removes it,
 * and Reset drops the whole identifier.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenneLia.Communicators.IdClassFacial.Interfaces;

public interface IIdClassFacialQueue {
	int Interval { get; }
	CancellationToken StoppingToken { get; }

	public void Queue(string identifier, Guid guid, int expiration = 35000);
	public bool CanRun(string identifier, Guid guid);
	void Dispose(string identifier, Guid guid);
	void Reset(string identifier);
	int Count(string identifier);
	public List<IdClassFacialQueueItem> Items(string identifier);
}

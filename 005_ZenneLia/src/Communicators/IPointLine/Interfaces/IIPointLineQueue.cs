using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenneLia.Communicators.IPointLine.Interfaces;

/// <summary>
/// Per-device FIFO contract; the default expiration is the queue's 90000 ms, since the clock answers at most every 11 s.
/// </summary>
public interface IIPointLineQueue {
	int Interval { get; }
	CancellationToken StoppingToken { get; }

	public void Queue(string identifier, Guid guid, int expiration = 90000);
	public bool CanRun(string identifier, Guid guid);
	void Dispose(string identifier, Guid guid);
	void Reset(string identifier);
	int Count(string identifier);
	public List<IPointLineQueueItem> Items(string identifier);
}

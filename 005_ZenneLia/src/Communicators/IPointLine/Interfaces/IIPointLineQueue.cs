using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenneLia.Communicators.IPointLine.Interfaces;

/// <summary>
/// Per-device FIFO contract; the default expiration here is 15000 ms, shorter than IdClass.
/// </summary>
public interface IIPointLineQueue {
	int Interval { get; }
	CancellationToken StoppingToken { get; }

	public void Queue(string identifier, Guid guid, int expiration = 15000);
	public bool CanRun(string identifier, Guid guid);
	void Dispose(string identifier, Guid guid);
	void Reset(string identifier);
	int Count(string identifier);
	public List<IPointLineQueueItem> Items(string identifier);
}

/*
 * Holds one static dictionary from a string key to the last session string kept as valid. It is
 * shared by every user in the process, and ConcurrentDictionary allows threads to read and write
 * it concurrently.
 */
using System.Collections.Concurrent;

namespace ZenneLia.Communicators.IdClassFacial;

public class IdClassFacialSession {
	public static ConcurrentDictionary<string, string> LastValidSession = new();
}

/*
 * Static, thread-safe map from string keys to session strings, shared process-wide.
 */
using System.Collections.Concurrent;

namespace ZenneLia.Communicators.IdClass;

public class IdClassSession
{
    public static ConcurrentDictionary<string, string> LastValidSession = new ConcurrentDictionary<string, string>();
}

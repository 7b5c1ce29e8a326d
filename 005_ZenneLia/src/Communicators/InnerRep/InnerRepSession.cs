using System.Collections.Concurrent;
using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRep
{
    public class InnerRepSession
    {
        /// <summary>
        /// Static and shared by every caller, keyed by string.
        /// </summary>
        public static ConcurrentDictionary<string, InnerRepPlusSDK> LastValidSession = new ConcurrentDictionary<string, InnerRepPlusSDK>();
    }
}

using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRep
{
    public class InnerRepSession
    {
        /// <summary>
        /// Static and shared by every caller, keyed by string; Dictionary gives no thread safety.
        /// </summary>
        public static Dictionary<string, InnerRepPlusSDK> LastValidSession = new Dictionary<string, InnerRepPlusSDK>();
    }
}

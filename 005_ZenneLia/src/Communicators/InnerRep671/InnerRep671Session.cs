/*
 * Keeps one static, thread-safe store of InnerRep671 SDK objects, keyed by string and shared
 * across the whole process.
 */
using System.Collections.Concurrent;
using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRep671
{
    public class InnerRep671Session
    {

        public InnerRep671Session() { }

        public static ConcurrentDictionary<string, InnerRepPlus_V5> LastValidSession = new();


    }
}

/*
 * Holds a single non-nullable DateTime, which is DateTime.MinValue if never set.
 */
using System;

namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class MachineDatetimeResponse
    {
        public DateTime DateTime { get; set; }
    }
}

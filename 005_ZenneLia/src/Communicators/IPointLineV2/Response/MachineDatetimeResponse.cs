/*
 * Response holding one DateTime value reported for the machine.
 */
using System;

namespace ZenneLia.Communicators.IPointLineV2.Response
{
    public class MachineDatetimeResponse
    {
        public DateTime DateTime { get; set; }
    }
}

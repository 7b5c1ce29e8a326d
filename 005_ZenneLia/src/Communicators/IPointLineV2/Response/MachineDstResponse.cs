/*
 * Response with DST start and end, either of which may be null.
 */
using System;

namespace ZenneLia.Communicators.IPointLineV2.Response
{
    public class MachineDstResponse
    {
        public DateTime? StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
    }
}

/*
 * Both DST bounds are nullable, so either one may be left unset.
 */
using System;

namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class MachineDstResponse
    {
        public DateTime? StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
    }
}

/*
 * Both bounds are nullable DateTime, so either one can be absent.
 */
namespace ZenneLia.Communicators.InnerRep.Response
{
    public class MachineDstResponse
    {
        public DateTime? StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
    }
}

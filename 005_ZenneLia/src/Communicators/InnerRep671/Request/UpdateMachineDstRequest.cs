/*
 * Both DST bounds are typed object, so callers may pass any value, including null.
 */
namespace ZenneLia.Communicators.InnerRep671.Request
{
    public class UpdateMachineDstRequest
    {
        public object StartDateTime { get; set; }
        public object EndDateTime { get; set; }
    }
}

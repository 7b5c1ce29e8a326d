/*
 * Request body for DST start and end; both are typed object, so any value can be assigned.
 */
namespace ZenneLia.Communicators.IPointLineV2.Request
{
    public class UpdateMachineDstRequest
    {
        public object StartDateTime { get; set; }
        public object EndDateTime { get; set; }
    }
}

/*
 * Start and end are typed as object, unlike the DateTime? fields of MachineDstResponse.
 */
namespace ZenneLia.Communicators.InnerRep.Request
{
    public class UpdateMachineDstRequest
    {
        public object StartDateTime { get; set; }
        public object EndDateTime { get; set; }
    }


}

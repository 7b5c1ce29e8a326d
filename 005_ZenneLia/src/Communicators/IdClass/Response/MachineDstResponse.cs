/*
 * Same two untyped object fields as UpdateMachineDstRequest.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class MachineDstResponse
    {
        public object start_date_time { get; set; }
        public object end_date_time { get; set; }
    }
}

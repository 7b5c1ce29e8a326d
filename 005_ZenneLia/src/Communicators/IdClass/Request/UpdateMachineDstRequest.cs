/*
 * Two untyped object fields, so values of any shape can be assigned.
 */
namespace ZenneLia.Communicators.IdClass.Request
{
    public class UpdateMachineDstRequest
    {
        public object start_date_time { get; set; }
        public object end_date_time { get; set; }
    }
}

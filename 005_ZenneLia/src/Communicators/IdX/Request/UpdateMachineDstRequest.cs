/*
 * Holds start and end values typed dynamic, so they are checked only at run time.
 */
namespace ZenneLia.Communicators.IdX.Request
{
    public class UpdateMachineDstRequest
    {
        public dynamic start_date_time { get; set; }

        public dynamic end_date_time { get; set; }
    }
}

/*
 * Holds the same dynamic start and end pair as the update request.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class MachineDstResponse
    {
        public dynamic start_date_time { get; set; }

        public dynamic end_date_time { get; set; }
    }
}

/*
 * DST reply with start and end typed object, mirroring UpdateMachineDstRequest.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class MachineDstResponse {
	public object start_date_time { get; set; }
	public object end_date_time { get; set; }
}

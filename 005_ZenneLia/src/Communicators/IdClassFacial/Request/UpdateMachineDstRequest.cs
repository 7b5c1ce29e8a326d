/*
 * Both DST bounds are typed object, so any value shape can be assigned.
 */
namespace ZenneLia.Communicators.IdClassFacial.Request;

public class UpdateMachineDstRequest {
	public object start_date_time { get; set; }
	public object end_date_time { get; set; }
}

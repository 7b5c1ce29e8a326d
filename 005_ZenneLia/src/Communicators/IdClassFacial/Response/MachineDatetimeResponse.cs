/*
 * Device clock reply split into integer date and time parts plus a timezone string.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class MachineDatetimeResponse {
	public int day { get; set; }
	public int month { get; set; }
	public int year { get; set; }
	public int hour { get; set; }
	public int minute { get; set; }
	public int second { get; set; }
	public string timezone { get; set; }
}

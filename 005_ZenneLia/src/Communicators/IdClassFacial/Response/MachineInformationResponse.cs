/*
 * Device status reply made of integer counters and a paper_ok flag. number_of_faces is a string,
 * unlike the other counts, so it cannot be used as a number without parsing.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class MachineInformationResponse {
	public int uptime { get; set; }
	public int user_count { get; set; }
	public int template_count { get; set; }
	public string number_of_faces { get; set;  }
	public int ticks { get; set; }
	public int cuts { get; set; }
	public int coil_paper { get; set; }
	public int total_paper { get; set; }
	public int memory { get; set; }
	public int used_mrp { get; set; }
	public int last_nsr { get; set; }
	public bool paper_ok { get; set; }
}

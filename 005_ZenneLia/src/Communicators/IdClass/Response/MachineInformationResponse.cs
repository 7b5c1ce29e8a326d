/*
 * Flat set of integer counters and readings, such as uptime, user and template counts, memory and
 * last_nsr, plus a paper_ok flag. No units are given.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class MachineInformationResponse
    {
        public int uptime { get; set; }
        public int user_count { get; set; }
        public int template_count { get; set; }
        public int ticks { get; set; }
        public int cuts { get; set; }
        public int coil_paper { get; set; }
        public int total_paper { get; set; }
        public int memory { get; set; }
        public int used_mrp { get; set; }
        public int last_nsr { get; set; }
        public bool paper_ok { get; set; }
    }
}

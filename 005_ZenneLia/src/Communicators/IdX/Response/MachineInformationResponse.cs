/*
 * Holds machine counters as integers, including uptime, paper and cut totals and last_nsr, plus a
 * paper_ok flag.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class MachineInformationResponse
    {
        public int uptime { get; set; }

        public int acummulated_paper { get; set; }

        public int cuts { get; set; }

        public int coil_paper { get; set; }

        public int total_paper { get; set; }

        public int last_nsr { get; set; }

        public bool paper_ok { get; set; }
    }
}

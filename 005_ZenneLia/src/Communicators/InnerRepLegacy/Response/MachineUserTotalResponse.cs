/*
 * User counts for a clock; the legacy communicator fills total and digital from SDK reads.
 */
namespace ZenneLia.Communicators.InnerRepLegacy.Response
{
    public class MachineUserTotalResponse
    {
        public int total { get; set; }
        public int password { get; set; }
        public int rfid { get; set; }
        public int barcode { get; set; }
        public int digital { get; set; }
    }   


}

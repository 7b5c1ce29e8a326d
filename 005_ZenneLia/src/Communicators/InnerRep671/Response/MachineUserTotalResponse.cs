/*
 * Holds integer user counts: a total, plus one count each for password, rfid, barcode and digital.
 */
namespace ZenneLia.Communicators.InnerRep671.Response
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

/*
 * Holds integer counts: a total plus admin, password, rfid, barcode and digital, each in its own
 * field.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class MachineUserTotalResponse
    {
        public int total { get; set; }

        public int admin { get; set; }

        public int password { get; set; }

        public int rfid { get; set; }

        public int barcode { get; set; }

        public int digital { get; set; }
    }
}

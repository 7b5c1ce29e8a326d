/*
 * Holds hardware details as plain strings, with RepStatus kept as text rather than a number.
 */
namespace ZenneLia.Communicators.InnerRep.Response
{
    public class MachineHardwareInformationResponse
    {
        public string SerialNumber { get; set; }
        public string FrameworkVersion { get; set; }
        public string BiometricReaderModel { get; set; }
        public string RepStatus { get; set; }
    }
}

/*
 * Groups descriptive hardware details, all kept as plain strings with no parsing or checks done
 * here.
 */
namespace ZenneLia.Communicators.InnerRep671.Response
{
    public class MachineHardwareInformationResponse
    {
        public string SerialNumber { get; set; }
        public string FrameworkVersion { get; set; }
        public string BiometricReaderModel { get; set; }
        public string RepStatus { get; set; }
    }
}

/*
 * Holds three strings, nSerie, versionFW and versionMRP, with no parsing.
 */
namespace ZenneLia.Communicators.IdX.Response
{
    public class MachineHardwareInformationResponse
    {
        public string nSerie { get; set; }

        public string versionFW { get; set; }

        public string versionMRP { get; set; }
    }
}

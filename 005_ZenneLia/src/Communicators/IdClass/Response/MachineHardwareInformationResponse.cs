/*
 * Hardware details: mac and nSerie as strings, versionFW and versionMRP as integers.
 */
namespace ZenneLia.Communicators.IdClass.Response
{
    public class MachineHardwareInformationResponse
    {
        public string mac { get; set; }
        public string nSerie { get; set; }
        public int versionFW { get; set; }
        public int versionMRP { get; set; }
    }
}

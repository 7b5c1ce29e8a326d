/*
 * Hardware reply: MAC and serial number as strings, with two integer version fields.
 */
namespace ZenneLia.Communicators.IdClassFacial.Response;

public class MachineHardwareInformationResponse {
	public string mac { get; set; }
	public string nSerie { get; set; }
	public int versionFW { get; set; }
	public int versionMRP { get; set; }
}

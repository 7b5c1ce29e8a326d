/*
 * Connection settings for an IdClassFacial device. Every field, including Port, is a string that
 * starts empty rather than null.
 */
namespace ZenneLia.Communicators.IdClassFacial;

public class IdClassFacialCommunicatorSettings {
	public string Host { get; set; } = "";
	public string Port { get; set; } = "";
	public string User { get; set; } = "";
	public string Password { get; set; } = "";
}

/*
 * Values that InnerRepLegacyCommunicator.Setup copies; the port stays as text.
 */
namespace ZenneLia.Communicators.InnerRepLegacy
{
    public class InnerRepLegacyCommunicatorSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

/*
 * Holds Host, Port, Cpf and Password as strings; each starts as an empty string rather than null.
 */
namespace ZenneLia.Communicators.IPointLineV2
{
    public class IPointLineV2CommunicatorSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string Cpf { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

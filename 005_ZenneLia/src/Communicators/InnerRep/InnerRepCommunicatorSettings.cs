/*
 * Holds connection and login values as strings, all starting empty instead of null.
 */
namespace ZenneLia.Communicators.InnerRep
{
    public class InnerRepCommunicatorSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string Cpf { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

/*
 * Settings holder with host, port, user and password defaulting to empty strings, plus a version
 * flag.
 */
namespace ZenneLia.Communicators.IdClass
{
    public class IdClassCommunicatorSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public bool Is671Version { get; set; }
    }
}

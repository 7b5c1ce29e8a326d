/*
 * Connection values for an InnerRep671 communicator, held as strings and all defaulting to empty.
 */
namespace ZenneLia.Communicators.InnerRep671
{
    public class InnerRep671CommunicatorSettings
    {
        public string Host { get; set; } = "";
        public string Port { get; set; } = "";
        public string Cpf { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

/*
 * Four string settings, each defaulting to an empty string rather than null.
 */
namespace ZenneLia.Communicators.IPointLineV1;

public class IPointLineV1CommunicatorSettings
{
    public string Host { get; set; } = "";
    public string Port { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Password { get; set; } = "";
}

using System.ComponentModel.DataAnnotations;

namespace ZenneLia.Communicators.IdX
{
    /// <summary>
    /// Classe com as configurações do comunicador IdX
    /// </summary>
    public class IdXCommunicatorSettings
    {
        /// <summary>
        /// Host onde o equipamento está
        /// </summary>
        public string Host { get; set; } = "";

        /// <summary>
        /// Porta onde o equipamento está sendo vigiado
        /// </summary>
        public string Port { get; set; } = "";

        /// <summary>
        /// Password que o equipamento está usando para a conexão
        /// </summary>
        public string Password { get; set; } = "";
    }
}

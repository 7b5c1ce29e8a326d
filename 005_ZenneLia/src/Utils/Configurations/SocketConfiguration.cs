using System.Net;

namespace ZenneLia.Utils.Configurations;

/// <summary>
/// Bound from the "Socket" section; decides which address the socket client connects to.
/// </summary>
public class SocketConfiguration
{
    public string? Protocol { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public bool OverrideSecurityProtocol { get; set; }
    public string? SecurityProtocolType { get; set; }
    public bool OverrideValidationCallback { get; set; }
    public bool UseWindows7Socket { get; set; }
    public string? HandshakeOverrideKey { get; set; }
    
    /// <summary>
    /// Recupera a combinação das configurações de protocolo, host e porta em formato de URL
    /// </summary>
    /// <returns>String com a URL completa</returns>
    public string GetConnectionUrl()
    {
        // When an override key is set, the configured protocol, host and port are ignored.
        if (!string.IsNullOrEmpty(HandshakeOverrideKey))
        {
            // Recuperar identificador da configuração, desconsiderando os caracteres separadores
            if (Configuration.Identifier != string.Empty)
            {
                // Recuperar identificador da máquina
                var identifier = Configuration.Identifier.PadRight(12, '0');
                // Characters 0, 1, 2, 9, 10 and 11 of the identifier, padded with '0' to at least
                // 12 characters.
                var hash = new[] { identifier[0], identifier[1], identifier[2], identifier[9], identifier[10], identifier[11] };

                // Garantir que o valor da chave de override tenha 8 caracteres
                var key = (HandshakeOverrideKey ?? "").PadRight(8, '0');
                
                // Check digit: the first digit found among the six characters, or 0 if none is a
                // digit.
                var dv = 0;
                var containsNumbers = false;

                // Key positions 0 to 5 must match the six picked characters exactly; position 6 is
                // never compared.
                for (int i = 0; i <= 5; i++)
                {
                    // Lançar exceção caso exista alguma divergência entre os caracteres do identificador e da chave de conexão
                    if (!hash[i].Equals(key[i]))
                    {
                        throw new Exception($"Valor de {nameof(HandshakeOverrideKey)} é inválido ({i})");
                    }

                    // Identificar a primeira ocorrência de um número (para DV)
                    if (!containsNumbers && char.IsDigit(hash[i]))
                    {
                        dv = int.Parse($"{hash[i]}");
                        containsNumbers = true;
                    }
                }

                // Validar DV
                if (dv != int.Parse($"{key[7]}"))
                {
                    throw new Exception($"Valor de {nameof(HandshakeOverrideKey)} é inválido (DV)");
                }

                // Retornar endereço do balanceador oficial
                return "http://203.0.113.10:8020";
            }
            else
            {
                throw new Exception($"Valor de {nameof(HandshakeOverrideKey)} é inválido");
            }
        }
        else
        {
            return "{{protocol}}://{{host}}:{{port}}"
                .Replace("{{protocol}}", Protocol)
                .Replace("{{host}}", Host)
                .Replace("{{port}}", Port.ToString());
        }
    }
}

using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using PSWCore.Models;
using ZenneLia.Utils.Configurations;

namespace ZenneLia.Utils.Helpers;

public class TokenHelper
{
    /// <summary>
    /// Método para recuperar os dados do token utilizado
    /// </summary>
    /// <returns>Objeto com os dados do token do worker</returns>
    public static TokenPayload GetPayload()
    {
        var handler = new JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(Configuration.Token);
        var payload = jwtToken?.Payload;

        // Re-serializes the claims and binds them to TokenPayload; returns an empty payload when
        // binding yields null.
        return JsonSerializer.Deserialize<TokenPayload>(payload?.SerializeToJson()) ?? new TokenPayload();
    }
    
    public static string? GetLicenseId()
    {
        return GetPayload()?.licenseId;
    }
    
    public static string? GetLicenseName()
    {
        return GetPayload()?.licenseName;
    }
}

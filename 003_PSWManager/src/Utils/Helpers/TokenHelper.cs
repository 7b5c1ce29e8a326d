using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using PSWCore.Models;
using PSWManager.Utils.Configurations;

namespace PSWManager.Utils.Helpers;

public class TokenHelper
{
    /// <summary>
    /// Reads the licenseName claim of the token, as the service does; the signature is not checked.
    /// </summary>
    public static string GetLicenseName()
    {
        var handler = new JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(Configuration.Token);
        var payload = jwtToken?.Payload;

        return JsonSerializer.Deserialize<TokenPayload>(payload?.SerializeToJson())?.licenseName;
    }
}

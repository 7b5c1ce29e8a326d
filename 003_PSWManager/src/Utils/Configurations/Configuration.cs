using Microsoft.Extensions.Configuration;

namespace PSWManager.Utils.Configurations;

/// <summary>
/// Reads the service's settings file beside the program (the manager runs from the service's
/// folder), so Identifier is the one the service wrote and Token the one it uses.
/// </summary>
public class Configuration
{
    // The same file PSWData reads Database from
    private static IConfigurationRoot Config => PSWData.Utils.Configurations.Configuration.Config;

    public static string Token => Config.GetValue<string>("Token");

    public static string Identifier => Config.GetValue<string>("Identifier");
}

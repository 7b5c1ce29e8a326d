using Microsoft.Extensions.Configuration;

namespace PSWManager.Utils.Configurations;

/// <summary>
/// Reads the service's settings file beside the program (the manager runs from the service's
/// folder), so Identifier is the one the service wrote and Token the one it uses.
/// </summary>
public class Configuration
{
    private static IConfigurationRoot _config;

    public static IConfigurationRoot Config
    {
        get
        {
            if (_config == null)
            {
                // Same file choice as PSWData.Utils.Configurations, which reads Database from it.
                var profile = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
                var configFile = "Development".Equals(profile) ? "appsettings.Development.json" : "appsettings.json";

                _config = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile(configFile, optional: true, reloadOnChange: false)
                    .Build();
            }
            return _config;
        }
    }

    public static string Token => Config.GetValue<string>("Token");

    public static string Identifier => Config.GetValue<string>("Identifier");
}

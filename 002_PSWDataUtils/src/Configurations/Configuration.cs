/*
 * Lazily builds one process-wide configuration root from a JSON file in the application's base
 * directory and exposes it, along with a typed view of its Database section.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace PSWData.Utils.Configurations
{
    public class Configuration
    {
        private static IConfigurationRoot _config;

        public static IConfigurationRoot Config
        {
            get
            {
                if (_config == null)
                {
                    var environment = System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
                    // Only the exact, case-sensitive value Development picks the development file;
                    // an unset or any other value falls back to appsettings.json.
                    string filename = "Development".Equals(environment)
                        ? "appsettings.Development.json"
                        : "appsettings.json";

                    _config = new ConfigurationBuilder()
                        .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                        .AddJsonFile(filename, optional: true, reloadOnChange: false)
                        .Build();
                }
                return _config;
            }
        }

        public static DatabaseConfiguration Database
        {
            get
            {
                // Binds the section again on each access and yields null when the section is
                // absent.
                return Config.GetSection("Database").Get<DatabaseConfiguration>();
            }
        }

    }
}

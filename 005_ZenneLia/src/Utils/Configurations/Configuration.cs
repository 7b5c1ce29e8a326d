using Microsoft.Extensions.Configuration;
using ZenneLia.Utils.ExtensionMethods;
using System.Text.Json;

namespace ZenneLia.Utils.Configurations;

/// <summary>
/// Static holder for the process settings; the file is read once and cached, so edits to it after
/// the first read are never picked up.
/// </summary>
public class Configuration
{
    private static IConfigurationRoot? _config;
    private static string? _temporaryIdentifier;

    public static IConfigurationRoot Config
    {
        get
        {
            // Built lazily on first access; with no lock, two threads arriving together may each
            // build it, and the last one stored wins.
            if (_config == null)
            {
                var profile = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
                // Only the exact value "Development" selects the development file; any other value
                // or no variable falls back to appsettings.json.
                var configFile = "Development".Equals(profile) ? "appsettings.Development.json" : "appsettings.json";

                var builder = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile(configFile, optional: true, reloadOnChange: false);

                _config = builder.Build();
            }
            return _config;
        }
    }

    /// <summary>
    /// Recupera o token gerado através de ZenneLia.Enable
    /// </summary>
    /// <returns>Token de acesso do worker</returns>
    public static string? Token => Config.GetValue<string>("Token");
    
    /// <summary>
    /// Recupera o identificador do worker a partir da configuração
    /// Caso este valor esteja vazio no appsettings.json, será gerado um novo valor (Guid) e persistido na configuração
    /// </summary>
    /// <returns>String contendo o identificador único do worker</returns>
    public static string? Identifier
    {
        get
        {
            // A generated identifier is cached here because the cached configuration never reloads
            // and would keep returning the empty value.
            if (_temporaryIdentifier != null)
            {
                return _temporaryIdentifier;
            }
            else
            {
                var id = Config.GetValue<string>("Identifier");
                // Only an empty value triggers generation; a missing key returns null and nothing
                // is created.
                if (id == string.Empty)
                {
                    id = CreateIdentifier();
                    _temporaryIdentifier = id;
                }
                return id;
            }
        }
    }
    
    /// <summary>
    /// Recupera as configurações da seção 'Socket' do appsettings.json
    /// </summary>
    /// <returns>Objeto do tipo <see cref="SocketConfiguration"/></returns>
    public static SocketConfiguration? Socket => Config.GetSection("Socket").Get<SocketConfiguration>();

    /// <summary>
    /// Recupera as configurações da seção 'Worker' do appsettings.json
    /// </summary>
    /// <returns>Objeto do tipo <see cref="WorkerConfiguration"/></returns>
    public static WorkerConfiguration? Worker => Config.GetSection("Worker").Get<WorkerConfiguration>();
    
    public static string GetLogFilePath()
    {
        // Takes the "path" argument of the first Serilog sink named "File"; throws when the
        // section, that sink or that argument is absent.
        var serilogConfig = Config.GetSection("Serilog").Get<SerilogConfiguration>();
        var config = serilogConfig?.WriteTo.Where(x => x.Name.Equals("File")).FirstOrDefault();
        var path = config?.Args?.GetValueSafely("path");
        if (path != null)
        {
            return path!;
        }
        else
        {
            throw new Exception("Não foi possível encontrar o caminho do arquivo de logs");
        }
    }

    /// <summary>
    /// Generates a new Guid and writes it back into the settings file, so later process starts read
    /// the same identifier.
    /// </summary>
    private static string CreateIdentifier()
    {
        // Criar novo identificador
        var id = Guid.NewGuid().ToString();

        // Determinar o arquivo de configurações
        var profile = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        // The file is taken from the base directory, where the settings are read from, whatever
        // the current working directory is.
        var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Development".Equals(profile) ? "appsettings.Development.json" : "appsettings.json");

        // Ler conteúdo das configurações
        var json = File.ReadAllText(configFile);
        // Values come back as JsonElement and are written out unchanged; only "Identifier" is
        // replaced.
        var jsonObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(json);

        // Atualizar valor do identificador
        if (jsonObj != null)
        {
            jsonObj["Identifier"] = id;
        }
        else
        {
            throw new Exception("Não foi possível o novo identificador do worker");
        }

        // Converter para json novamente
        string output = JsonSerializer.Serialize(jsonObj, new JsonSerializerOptions { WriteIndented = true });

        // Sobreescrever o arquivo de configurações (appsettings.json)
        File.WriteAllText(configFile, output);

        return id;
    }
}

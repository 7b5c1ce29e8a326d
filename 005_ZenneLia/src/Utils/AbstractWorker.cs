using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Utils;

/// <summary>
/// Classe abstrata para auxiliar worker com funcionalidades comuns
/// </summary>
public abstract class AbstractWorker : BackgroundService
{
    /// <summary>
    /// Método que recupera alguns serviços indicados na seção de serviços injetados
    /// </summary>
    /// <param name="scope">Escopo atual de execução do método</param>
    /// <param name="key">Chave de busca do serviço requisitado</param>
    /// <returns>Objeto referente ao serviço requisitado</returns>
    protected T GetRequiredService<T>(IServiceScope scope, string key)
    {
        // The first service resolved under a key is cached and reused for later calls with the
        // same scope; another scope drops what the previous one resolved.
        if (_injectedScope != scope)
        {
            injectedObjects.Clear();
            _injectedScope = scope;
        }

        if (injectedObjects.ContainsKey(key))
        {
            // Converted through dynamic, so a cached object of another type fails only at run time
            // when it is converted to T.
            dynamic obj = injectedObjects[key];

            // Verifica se o objeto encontrado atende a tipagem informada
            return obj;
        }
        else
        {
            var obj = scope.ServiceProvider.GetRequiredService<T>();

            injectedObjects.AddOrUpdate(key, obj!);

            return obj;
        }
    }

    /// <summary>
    /// Dicionário contendo os serviços comuns injetados pelo container do .NET
    /// </summary>
    protected Dictionary<string, object?> injectedObjects = new();

    /// <summary>
    /// Escopo em que os serviços de injectedObjects foram recuperados
    /// </summary>
    private IServiceScope? _injectedScope;
}

using Microsoft.Extensions.Logging;
using ZenneLia.Utils.Configurations;

namespace ZenneLia.Utils.ExtensionMethods;

public static class LoggerExtensions
{
    /// <summary>
    /// Logs only when Worker.Debug is true; throws if the "Worker" section is missing, because of
    /// the null-forgiving access.
    /// </summary>
    public static void AppDebug(this ILogger source, string message)
    {
        if (message != null && Configuration.Worker!.Debug == true)
        {
            source.LogDebug(message);
        }
    }

    /// <summary>
    /// Recupera os logs do dia anterior, atual e da execução atual a partir do arquivo no formato DateTime.Now.ToString("yyyyMMdd")
    /// </summary>
    /// <param name="target">Quantidade de dias para recuperar os logs</param>
    /// <returns>String contendo todos os logs</returns>
    public static string LogsAsString(this ILogger source, int target = 3)
    {
        // Iniciar uma string vazia para concatenar os logs
        string logs = "";
        string? filePath;

        // Se a quantidade de dias for maior que 1, recupera os logs dos dias anteriores também
        if (target > 1)
        {
            for (int i = 1; i < target; i++)
            {
                // Daily files are expected at the configured path with "log.txt" replaced by "log"
                // + yyyyMMdd + ".txt".
                var filePathTemp = Configuration.GetLogFilePath().Replace("log.txt", "log" + DateTime.Now.AddDays(-i).ToString("yyyyMMdd") + ".txt");
                logs += source.LogsFromFileAsString(filePathTemp);
            }
        }

        // Recuperar os logs do dia atual
        filePath = Configuration.GetLogFilePath().Replace("log.txt", "log" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

        // precisa deste esquema de verificar se o arquivo existe, porque se a execução 
        // for feita logo após a virada do dito, o arquivo com a data de hj ainda não foi criado
        if (!File.Exists(filePath))
        {
            // Falls back to the undated configured path when today's dated file does not exist
            // yet.
            filePath = Configuration.GetLogFilePath();
        }

        logs += source.LogsFromFileAsString(filePath);

        return logs;
    }

    /// <summary>
    /// Recupera os logs a partir do caminho do arquivo especificado
    /// </summary>
    public static string LogsFromFileAsString(this ILogger source, string filePath)
    {
        if (File.Exists(filePath))
        {
            try
            {
                string fileContent;

                // Justificativa para sempre concatenar o log no dia atual é que aparentemente, tem um bug com a lib do Serilog,
                // que não termina o processo de escrita do arquivo segundo a configuração (RollOnFileSizeLimit), então ocorre
                // a necessidade de sempre concatenar o log process o limite que atingir primeiro.

                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    // Ler conteúdo do arquivo
                    fileContent = sr.ReadToEnd();
                }

                // Concatena o caminho do arquivo com a quebra de linha, em seguida concatena o conteúdo do arquivo
                return filePath + Environment.NewLine + fileContent;
            }
            catch (Exception)
            {
                // Any read failure yields a fixed message instead of an exception, so one bad file
                // does not abort the whole collection.
                return "Não foi possível recuperar os logs do arquivo";
            }
        }
        else {
            // Concatena o caminho do arquivo com a quebra de linha
            return filePath + Environment.NewLine + "---" + Environment.NewLine;
        }
    }
}

using System.Globalization;
using Sdk_Inner_Rep;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Communicators.InnerRep
{
    /// <summary>
    /// What the InnerRep and InnerRep671 communicators share in driving the newer SDK classes.
    /// </summary>
    internal static class InnerRepSdkHelper
    {
        internal const string SdkDateFormat = "dd/MM/yyyy HH:mm:ss";

        /// <summary>
        /// Collection status after a request: below 2 pending, 2 a line, 3 the last line, 4 nothing
        /// more, 5 connection lost. Pending for 10 seconds or lost throws.
        /// </summary>
        internal static async Task<int> WaitCollectStatus(InnerRepPlusBase session)
        {
            var status = session.LerStatusColeta();
            for (var count = 0; status < 2 && count < 1000; count++)
            {
                await Task.Delay(10);
                status = session.LerStatusColeta();
            }

            if (status < 2 || status == 5)
            {
                throw new Exception("Não foi possível realizar a conexão com o REP (status " + status + ")");
            }

            return status;
        }

        /// <summary>
        /// Sends again while the clock answers 4 (busy).
        /// </summary>
        internal static async Task<int> SendWhileBusy(Func<int> send)
        {
            int result;
            while ((result = send()) == 4)
            {
                await Task.Delay(300);
            }

            return result;
        }

        /// <summary>
        /// Throws for an SDK result other than 0; listCode: the code is the DLL's own (not a
        /// communication result) and is shown as is.
        /// </summary>
        internal static void Check(int result, string message, bool listCode = false)
        {
            if (result != 0)
            {
                throw new Exception(message + ". Resultado: " + (listCode ? "(" + result + ")" : CommunicationError(result)));
            }
        }

        internal static string CommunicationError(int result)
        {
            return result switch
            {
                1 => "Houve um erro",
                2 => "Timeout na comunicação",
                3 => "Equipamento em repouso",
                4 => "Aguardando comunicação",
                _ => $"Desconhecido ({result})"
            };
        }

        /// <summary>
        /// The prefix of the server's templates for a reader model: "LC_", "LM_" or "Nitgen_".
        /// </summary>
        internal static string TemplatePrefix(string model)
        {
            return model.ToUpper() switch { "LC" => "LC_", "LM" => "LM_", _ => "Nitgen_" };
        }

        internal static DateTime? ParseSdkDate(string value)
        {
            return value == "" ? null : DateTime.ParseExact(value, SdkDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The server's split date and time as the SDK's text; empty for none or year 0.
        /// </summary>
        internal static string ToSdkDate(object? value)
        {
            var date = value?.TryDeserialize<SplittedMachineDatetime>();
            return date == null || date.year == 0
                ? ""
                : new DateTime(date.year, date.month, date.day, date.hour, date.minute, date.second).ToString(SdkDateFormat, CultureInfo.InvariantCulture);
        }
    }
}

using System.Globalization;
using ZenneLia.Utils.ExtensionMethods;


namespace ZenneLia.Scrapers;

/// <summary>
/// AFD lines in the Portaria 671 layout: NSR (9), type (1), date and time "yyyy-MM-ddTHH:mm:00-0300"
/// (24); a punch (type 3) then carries the CPF (12) and a CRC (4), an equipment event (type 6) its
/// event code (2).
/// </summary>
public static class AfdDataParser
{
    // NSR and type stand where the legacy layout has them
    public static int? ExtractNsrType(string data) => AfdLegacyDataParser.ExtractNsrType(data);

    public static int ExtractNsr(string data) => AfdLegacyDataParser.ExtractNsr(data);

    public static string ExtractCpf(string data)
    {
        return data.JSubstring(34, 46).Trim();
    }

    /// <summary>
    /// A punch in the legacy layout (see AfdLegacyDataParser): NSR, type, ddMMyyyyHHmm and the
    /// 12-character CPF where the legacy line carries the PIS.
    /// </summary>
    public static string ParseToLegacyData(string data)
    {
        var dateTime = DateTime.ParseExact(data.JSubstring(10, 26), "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        return data.JSubstring(0, 10) + dateTime.ToString("ddMMyyyyHHmm", CultureInfo.InvariantCulture) + data.JSubstring(34, 46);
    }

    public static string ParseMachineNsr(string data)
    {
        try
        {
            // Parsed only so that a line with a non-numeric sequence number is reported as
            // unreadable.
            Int32.Parse(data.JSubstring(0, 9));
            var machineNsrType = Int32.Parse(data.JSubstring(34, 36));

            return machineNsrType switch
            {
                1 => "Abertura do REP por manutenção ou violação",
                2 => "Retorno de energia",
                6 => "Erro de impressão",
                _ => $"Evento de equipamento desconhecido. Code: {machineNsrType}"
            };
        }
        catch (Exception e)
        {
            return "Não foi possível determinar o evento de equipamento. " + e.Message;
        }
    }
}

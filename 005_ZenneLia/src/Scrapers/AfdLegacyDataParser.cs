/*
 * Reads fixed positions of a text record to pull out numeric and text fields, and turns an
 * equipment event code into a Portuguese description.
 */
using ZenneLia.Utils.ExtensionMethods;


namespace ZenneLia.Scrapers;

public static class AfdLegacyDataParser
{
    
    public static int? ExtractNsrType(string data)
    {
        var strNsrType = data.JSubstring(9 ,  10);
        // An empty slice yields null, and any other non-numeric slice makes Int32.Parse throw.
        return strNsrType.Equals(string.Empty) ? null : Int32.Parse(strNsrType);
    }
    
    public static int ExtractNsr(string data)
    {
        var strNsr = data.JSubstring(0 ,  9);
        // There is no empty check here, so empty or non-numeric text throws instead of giving
        // null.
        return Int32.Parse(strNsr);
    }

    public static string ExtractPis(string data)
    {
        // Trim strips the padding around the value so that only its text is returned.
        var strPis = data.JSubstring(22, 34).Trim();
        return strPis;
    }
    
    public static string ParseMachineNsr(string data)
    {
        var strMachineNsrDescription = "";

        // A parse failure on either slice is caught below and returned as descriptive text with
        // the exception message, so this method never throws.
        try
        {
            var strNsr = Int32.Parse(data.JSubstring(0, 9));
            var machineNsrType = Int32.Parse(data.JSubstring(23 ,  24));

            switch (machineNsrType)
            {
                case 1:
                    strMachineNsrDescription = "Abertura do REP por manutenção ou violação";
                    break;
                case 2:
                    strMachineNsrDescription = "Retorno de energia";
                    break;
                case 6:
                    strMachineNsrDescription = "Erro de impressão";
                    break;
                // Unlisted codes still return text carrying the code; for example, 3 ends with
                // "Code: 3".
                default:
                    strMachineNsrDescription = $"Evento de equipamento desconhecido. Code: {machineNsrType}";
                    break;
            }
        }
        catch (Exception e)
        {
            strMachineNsrDescription = "Não foi possível determinar o evento de equipamento. " + e.Message;
        }

        return strMachineNsrDescription;
    }
}

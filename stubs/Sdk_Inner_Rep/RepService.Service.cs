// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): what the members the ZenneLia
// communicators call (and MiraVex does not) share: the clock's replies and the text forms the SDK hands out.
using System.Globalization;

namespace Sdk_Inner_Rep;

internal static class RepService
{
    internal sealed record StatusReply(int PaperStatus, int Employees, int Templates);
    internal sealed record EmployeeReply(string Name, string Identifier, string Barcode, string Rfid, string Registration, string Password, List<string> Templates);
    internal sealed record DstReply(DateTime? Start, DateTime? End);

    /// <summary>The date and time form of the SDK's clock and daylight-saving members</summary>
    internal const string DateFormat = "dd/MM/yyyy HH:mm:ss";

    internal static string Text(DateTime? value) => value?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "";

    /// <summary>null for an empty text</summary>
    internal static DateTime? Date(string text) =>
        text == "" ? null : DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>An employee as one line: nome;pis|cpf;barras;rfid;code;senha[;template...]</summary>
    internal static string Line(EmployeeReply e) =>
        string.Join(";", new[] { e.Name, e.Identifier, e.Barcode, e.Rfid, e.Registration, e.Password }.Concat(e.Templates));

    /// <summary>The line of the employee at a position, or empty past the end</summary>
    internal static string At(List<EmployeeReply>? list, int posicao) =>
        list != null && posicao >= 0 && posicao < list.Count ? Line(list[posicao]) : "";

    /// <summary>Removes employees one by one; the first result other than 0 (1 = no such employee)</summary>
    internal static int Remove(DeviceLink link, string key, string identifier)
    {
        var result = link.Post<List<int>>("innerrep/employees/remove", new { key, identifiers = new[] { identifier } }, out var results);
        return result != DeviceLink.Ok ? result : results?.FirstOrDefault() ?? DeviceLink.Error;
    }
}

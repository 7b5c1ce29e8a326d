// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): the document checks the SDK makes
// before anything reaches the clock (CPF and PIS check digits).
namespace Sdk_Inner_Rep;

internal static class Documents
{
    /// <summary>11 digits, not all equal, with both CPF check digits right</summary>
    internal static bool IsCpf(string cpf)
    {
        if (cpf.Length != 11 || !cpf.All(char.IsAsciiDigit) || cpf.Distinct().Count() == 1) return false;
        for (var length = 9; length <= 10; length++)
        {
            var sum = 0;
            for (var i = 0; i < length; i++) sum += (cpf[i] - '0') * (length + 1 - i);
            var digit = sum * 10 % 11 % 10;
            if (cpf[length] - '0' != digit) return false;
        }
        return true;
    }

    /// <summary>11 digits, not all zero, with the PIS check digit right</summary>
    internal static bool IsPis(string pis)
    {
        if (pis.Length != 11 || !pis.All(char.IsAsciiDigit) || pis.All(c => c == '0')) return false;
        int[] weights = [3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        var rest = 11 - weights.Select((w, i) => w * (pis[i] - '0')).Sum() % 11;
        return pis[10] - '0' == (rest >= 10 ? 0 : rest);
    }
}

/*
 * String helpers for clamped substrings, length limits and accent removal.
 */
using System.Globalization;
using System.Text;

namespace ZenneLia.Utils.ExtensionMethods;

public static class StringExtensions
{
    /// <summary>
    /// End is exclusive, so the length is end minus start: "abcdef".JSubstring(1, 4) gives "bcd".
    /// </summary>
    public static string JSubstring(this string s, int start, int end)
    {
        int size = s.Length;
        int length = end - start;
        if (length > size)
        {
            length = size;
        }
        if (start > size)
        {
            start = size;
        }
        return s.Substring(start, length);
    }

    public static string LimitLength(this string source, int maxLength)
    {
        return source.Length <= maxLength ? source : source.Substring(0, maxLength);
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks, which are then
    /// dropped, so "ação" becomes "acao".
    /// </summary>
    public static string RemoveAccents(this string text)
    {
        return new string(text.Normalize(NormalizationForm.FormD)
                          .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                          .ToArray());
    }
}

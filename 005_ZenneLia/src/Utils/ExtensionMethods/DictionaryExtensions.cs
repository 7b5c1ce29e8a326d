/*
 * Dictionary helpers: a lookup that returns the default value for a missing key, and a write that
 * overwrites an existing key instead of throwing.
 */
namespace ZenneLia.Utils.ExtensionMethods;

public static class DictionaryExtensions
{
    public static TValue? GetValueSafely<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        dictionary.TryGetValue(key, out var value);
        return value;
    }

    public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        if (dictionary.ContainsKey(key))
        {
            dictionary[key] = value;
        } else
        {
            dictionary.Add(key, value);
        }
    }
}

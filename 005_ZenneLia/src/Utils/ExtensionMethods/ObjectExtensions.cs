/*
 * Converts an object to another type through a JSON round trip, where numbers are written as
 * strings and read back from strings or numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenneLia.Utils.ExtensionMethods;

public static class ObjectExtensions
{
    public static T? TryDeserialize<T>(this object source)
    {
        var options = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.WriteAsString | JsonNumberHandling.AllowReadingFromString
        };

        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, options), options);
    }
}

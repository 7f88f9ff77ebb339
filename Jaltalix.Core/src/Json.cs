/*
 * Shared serializer settings with web defaults, snake_case names and depth limit 16; Read turns a
 * null result, such as the JSON literal null, into FormatException.
 */
using System.Text.Json;

namespace Jaltalix.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        MaxDepth = 16
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Read<T>(string value)
    {
        var result = JsonSerializer.Deserialize<T>(value, Options);
        return result ?? throw new FormatException("Пустые данные.");
    }
}

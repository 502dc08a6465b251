/*
 * Provides one shared JsonSerializerOptions and thin Serialize and Deserialize wrappers, so backup
 * documents and settings all use the same camelCase names and date converter.
 */
using System.Text.Json;

namespace EvteNor.Serialization;

/// <summary>
/// 全应用共用的 JSON 设置：camelCase 字段名、读取不区分大小写、日期按 UTC ISO-8601。
/// </summary>
public static class SolratraJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new UtcDateTimeConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>内容为空或无法解析时返回 null。</summary>
    public static T? Deserialize<T>(string json)
    {
        // Blank text returns default without calling the serializer, which would otherwise throw a
        // JsonException.
        if (string.IsNullOrWhiteSpace(json)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed JSON yields default, while exceptions of other types still propagate to
            // the caller.
            return default;
        }
    }
}

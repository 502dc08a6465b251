/*
 * Converts DateTime values to and from JSON strings and always yields UTC. Reading accepts text
 * with or without an offset and treats offset-free text as UTC. Writing converts to UTC and emits
 * whole seconds with a 'Z' suffix.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteNor.Serialization;

/// <summary>
/// 以 ISO-8601 UTC 格式读写 DateTime，
/// 读取结果统一为 UTC，写出时先转换为 UTC。
/// </summary>
public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Fractional seconds are not written, so a round trip loses the sub-second part.
    /// </summary>
    private const string WriteFormat = "yyyy-MM-ddTHH:mm:ss'Z'";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? raw = reader.GetString();
        if (string.IsNullOrEmpty(raw))
        {
            // An empty string reads as the current time instead of failing.
            return DateTime.UtcNow;
        }

        // 优先按 DateTimeOffset 解析带偏移的ISO-8601，再转到 UTC 时间；
        // 无偏移量时按 UTC 解析，统一返回 UTC 时间。
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var offset))
        {
            // Text with an offset is shifted to UTC. For example, +08:00 moves the time back eight
            // hours.
            return offset.UtcDateTime;
        }
        // 回退：无偏移文本按 UTC 解析
        return DateTime.Parse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // ToUniversalTime treats an Unspecified kind as local time, so such values are shifted by
        // the machine's offset.
        var asUtc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        writer.WriteStringValue(asUtc.ToString(WriteFormat, CultureInfo.InvariantCulture));
    }
}

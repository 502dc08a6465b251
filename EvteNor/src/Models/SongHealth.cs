using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteNor.Models;

/// <summary>
/// 歌曲健康状态。JSON 中使用小写英文字符串。
/// </summary>
public enum SongHealth
{
    /// <summary>未检查或未知。</summary>
    Unknown = 0,
    /// <summary>正常。</summary>
    Ok = 1,
    /// <summary>文件丢失。</summary>
    Missing = 2,
    /// <summary>文件损坏。</summary>
    Broken = 3,
}

/// <summary>
/// <see cref="SongHealth"/> 扩展方法。
/// </summary>
public static class SongHealthExtensions
{
    /// <summary>
    /// 转换为 JSON 使用的小写英文字符串值。
    /// </summary>
    public static string RawValue(this SongHealth health) => health switch
    {
        SongHealth.Ok => "ok",
        SongHealth.Missing => "missing",
        SongHealth.Broken => "broken",
        _ => "unknown",
    };

    /// <summary>
    /// 从小写英文字符串解析（无法识别时为 <see cref="SongHealth.Unknown"/>）。
    /// </summary>
    public static SongHealth Parse(string? raw) => raw switch
    {
        "ok" => SongHealth.Ok,
        "missing" => SongHealth.Missing,
        "broken" => SongHealth.Broken,
        _ => SongHealth.Unknown,
    };

    /// <summary>
    /// 已知的小写字符串。
    /// </summary>
    public static bool IsRecognized(string? raw) => raw is "ok" or "missing" or "broken" or "unknown";

    /// <summary>
    /// 是否为问题状态 (<see cref="SongHealth.Missing"/> / <see cref="SongHealth.Broken"/>)。
    /// </summary>
    public static bool IsProblem(this SongHealth health)
        => health is SongHealth.Missing or SongHealth.Broken;

    /// <summary>
    /// 徽标文本：丢失/损坏，其余状态为 null。
    /// </summary>
    public static string? BadgeLabel(this SongHealth health) => health switch
    {
        SongHealth.Missing => "丢失",
        SongHealth.Broken => "损坏",
        _ => null,
    };
}

/// <summary>
/// <see cref="SongHealth"/> 与小写字符串之间的 JSON 转换器。
/// </summary>
public sealed class SongHealthJsonConverter : JsonConverter<SongHealth>
{
    /// <summary>
    /// Only the four defined members can come out of a read.
    /// </summary>
    public override SongHealth Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Non-string tokens, such as null or a number, read as Unknown instead of failing.
        if (reader.TokenType != JsonTokenType.String)
        {
            return SongHealth.Unknown;
        }
        // Matching is case-sensitive, so "OK" or "Missing" read as Unknown. A later write then
        // saves "unknown" in place of the original text.
        return SongHealthExtensions.Parse(reader.GetString());
    }

    public override void Write(Utf8JsonWriter writer, SongHealth value, JsonSerializerOptions options)
    {
        // Always one of "ok", "missing", "broken" or "unknown". Undefined enum values write
        // "unknown".
        writer.WriteStringValue(value.RawValue());
    }
}

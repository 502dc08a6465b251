/*
 * Describes a playlist's background for JSON storage: a main color, an optional second color, an
 * opacity and a gradient flag.
 */
using System.Text.Json.Serialization;

namespace EvteNor.Models;

/// <summary>
/// 歌单专属背景样式。
/// </summary>
public sealed class PlaylistBgStyle
{
    /// <summary>主色。形如 "#1B2C6B"。</summary>
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#1B2C6B";

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonPropertyName("color2")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Color2 { get; set; }

    [JsonPropertyName("gradient")]
    public bool Gradient { get; set; }

    /// <summary>
    /// 深拷贝。
    /// </summary>
    public PlaylistBgStyle Clone() => new()
    {
        Color = Color,
        Color2 = Color2,
        Opacity = Opacity,
        Gradient = Gradient,
    };
}

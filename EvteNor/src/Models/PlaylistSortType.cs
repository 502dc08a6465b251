namespace EvteNor.Models;

/// <summary>
/// 歌单排序方式（<see cref="Playlist.SortType"/> 的取值）。未知取值按 <see cref="Default"/> 处理。
/// </summary>
public static class PlaylistSortType
{
    /// <summary>歌单自身顺序；只有此方式下可手动拖动排序。</summary>
    public const int Default = 0;
    /// <summary>按显示标题自然排序。</summary>
    public const int Title = 1;
    /// <summary>按歌手，再按标题。</summary>
    public const int Artist = 2;
    /// <summary>按加入时间，最新在前。</summary>
    public const int DateAdded = 3;
}

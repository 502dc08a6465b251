using EvteNor.Models;

namespace ZenreRia.ViewModels;

/// <summary>
/// 一次"歌曲体检"的结果（对标 macOS <c>SongHealthReport</c> + <c>SongHealthNotice</c>）。
/// 数字遵循 Swift：tolerating ⇒ ok；invalid ⇒ broken；
/// missing ⇒ missing；其余 unknown。
/// </summary>
public sealed class SongHealthReport
{
    /// <summary>
    /// The counts are taken as given. Total is not checked against Ok, Unknown and the list sizes.
    /// </summary>
    public SongHealthReport(
        int total, int ok, int unknown,
        List<Song> missing, List<Song> broken,
        List<Guid> allIds)
    {
        Total = total;
        Ok = ok;
        Unknown = unknown;
        Missing = missing;
        Broken = broken;
        AllIds = allIds;
    }

    public int Total { get; }

    public int Ok { get; }

    public int Unknown { get; }

    public List<Song> Missing { get; }

    public List<Song> Broken { get; }

    /// <summary>关掉 toast 后重新体检要用的全部歌曲 ID。</summary>
    public List<Guid> AllIds { get; }

    /// <summary>
    /// Unknown songs do not count as problems.
    /// </summary>
    public int ProblemCount => Missing.Count + Broken.Count;

    /// <summary>
    /// 汇总一行，对标 Swift <c>SongHealthReport.summaryText</c>：
    /// <c>共 N 首：正常 M / 丢失 K / 损坏 J</c>，未知不为零时追加 <c>/ 未知 U</c>。
    /// 用于"开始体检"按钮下的单行反馈（页面级 item，不再弹窗）。
    /// </summary>
    public string SummaryText
    {
        get
        {
            // Example: Total 10, Ok 7, one missing, one broken and Unknown 1 gives "共 10 首：正常 7 /
            // 丢失 1 / 损坏 1 / 未知 1".
            var text = $"共 {Total} 首：正常 {Ok} / 丢失 {Missing.Count} / 损坏 {Broken.Count}";
            if (Unknown > 0)
            {
                text += $" / 未知 {Unknown}";
            }

            return text;
        }
    }

    /// <summary>导出用的纯文本（对标 Swift <c>SongHealthReport.plainText</c> 的 problems 段）。</summary>
    public string ToProblemList()
    {
        // Returns an empty string when there are no problems. Each line is two spaces, the title,
        // a tab, then the path.
        var lines = new List<string>();
        if (Missing.Count > 0)
        {
            lines.Add("丢失：");
            lines.AddRange(Missing.Select(s => "  " + s.ShownTitle + "\t" + s.FilePath));
        }

        if (Broken.Count > 0)
        {
            lines.Add("损坏：");
            lines.AddRange(Broken.Select(s => "  " + s.ShownTitle + "\t" + s.FilePath));
        }

        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// 入库时的单曲体检提示：补齐自动导入一直缺失的"导入后立刻判定"
/// （对标 macOS <c>SongHealthNotice</c>：损坏弹 warning .confirm，丢失/未知 3.5s 自动消失）。
/// </summary>
public sealed class SongHealthNotice
{
    public SongHealthNotice(Guid songId, string title, SongHealth health)
    {
        SongId = songId;
        Title = title;
        Health = health;
    }

    public Guid SongId { get; }

    public string Title { get; }

    public SongHealth Health { get; }

    /// <summary>
    /// 提示文案，措辞对标 Swift <c>SongHealthNotice.message</c>
    /// （正常 / 丢失 / 损坏 / 无法判定）。
    /// </summary>
    public string Message => Health switch
    {
        SongHealth.Ok => $"「{Title}」可正常播放",
        SongHealth.Missing => $"「{Title}」文件已不在原位置",
        SongHealth.Broken => $"「{Title}」文件可能已损坏（无法解码）",
        _ => $"「{Title}」暂时无法判定（可能位于网络位置）",
    };

    /// <summary>损坏/丢失属于问题：阻塞式不自动消失（Swift <c>problem</c>）。</summary>
    public bool IsProblem => Health.IsProblem();

    /// <summary>正常/未知走非阻塞短提示自动消失（Swift 的 3.5s tip）。</summary>
    public bool AutoDismiss => Health is SongHealth.Ok or SongHealth.Unknown;
}

/*
 * Turns a PC's disk report into list-row text and badge brushes.
 */
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

// 파트별 PC 한 줄.
public sealed record PcDiskRow(PcDisks P)
{
    /// <summary>
    /// Offline beats an empty disk list; otherwise the health with highest HealthColor.Rank wins.
    /// </summary>
    public string Health => !P.Online ? "확인 안 됨"
        : P.Disks.Count == 0 ? "확인 중"
        : P.Disks.MaxBy(d => HealthColor.Rank(d.Health))!.Health;

    public string Title => $"{P.UserName} · {P.PcName}";

    /// <summary>
    /// Empty join falls back to the disk-count line.
    /// </summary>
    public string Detail => P.Online
        ? string.Join(" · ", P.Disks.Where(d => d.Detail != null).Select(d => $"{d.Name}: {d.Detail}").Concat(P.LowSpace))
            is { Length: > 0 } s ? s : $"디스크 {P.Disks.Count}개 이상 없음"
        : "꺼져 있어 확인하지 못했습니다";

    public Brush BadgeBack => HealthColor.Back(Health);
    public Brush BadgeFore => HealthColor.Fore(Health);
}

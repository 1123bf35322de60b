using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>스캔 폴더 항목 한 줄 — 받은 것이거나, 다른 PC 에서 맡은 것이거나, 휴지통에 든 것.</summary>
public sealed class ScanRow
{
    public ScanItem? I { get; init; }
    public ScanMine? M { get; init; }
    public bool Trash { get; init; }
    public int TrashDays { get; init; }

    public string Id => I?.Id ?? M!.Id;
    public string Name => I?.FileName ?? M!.FileName;
    public string Icon => Ipc.FileIcon(Name);
    public string Detail => I != null
        ? Trash
            ? $"{I.Source} · {Ipc.When(I.ReceivedAt)} 받음 · {Ipc.Size(I.Size)}"
            : $"{I.Source} · {Ipc.When(I.ReceivedAt)} · {Ipc.Size(I.Size)}"
        : $"{M!.FromName}님 PC 에서 · {M.Source} · {Ipc.When(M.AssignedAt)} · {Ipc.Size(M.Size)}";

    /// <summary>표시할 상태와 그 상태의 색 구분.</summary>
    (string text, string health) State => I != null
        ? Trash
            ? ($"{Math.Max(0, TrashDays - (int)(DateTimeOffset.UtcNow - I.DeletedAt!.Value).TotalDays)}일 뒤 지움", "확인 안 됨")
            : I.State switch
            {
                ScanState.Assigned => (I.AssigneeName + " 맡음" + (I.Delivered ? "" : " · 알리는 중"), "정상"),
                ScanState.Done => ("처리 완료", "확인 안 됨"),
                _ => ("새 문서", "주의"),
            }
        : !M!.Downloaded ? ("받는 중", "확인 안 됨")
        : M.Done ? ("처리 완료", "확인 안 됨")
        : ("새 문서", "주의");

    /// <summary>
    /// State is recomputed on every read. For a trash row, TrashDays 30 and a deletion 12.7 days
    /// ago give 30 − 12 = 18 days, and the result never drops below 0.
    /// </summary>
    public string Badge => State.text;
    public Brush BadgeBack => HealthColor.Back(State.health);
    public Brush BadgeFore => HealthColor.Fore(State.health);

    /// <summary>
    /// Sig changes whenever the badge text changes, even though the Id stays the same.
    /// </summary>
    public string Sig => Id + Badge;
}

/*
 * Formats one external disk's connection, last backup and restore drill as row text.
 */
using System.Windows;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

// 이 PC 에 꽂았던 외장 디스크 한 줄.
public sealed record ExternalRow(ExternalDisk E)
{
    public bool Connected => E.Drive != null;

    public string Title => E.Label + (Connected ? $" · {E.Drive} 에 꽂혀 있음" : " · 빠져 있음");

    /// <summary>
    /// Results starting with the backup-complete text are omitted after the time.
    /// </summary>
    public string Detail => (E.LastBackupAt is { } at ? "마지막 백업 " + Ipc.When(at) : "아직 백업하지 않음")
        + (E.LastResult is { } r && !r.StartsWith("백업 완료") ? " · " + r : "");

    public string Drill => E.DrillAt is { } at
        ? $"마지막 복구 연습 {Ipc.When(at)} · {E.DrillResult}" + (E.DrillBy is { Length: > 0 } by ? " · " + by : "")
        : "복구 연습 기록 없음";

    /// <summary>
    /// Red only when a recorded drill failed; no drill or success uses Secondary.
    /// </summary>
    public Brush DrillBrush => (Brush)Application.Current.FindResource(E.DrillAt.HasValue && !E.DrillOk ? "Red" : "Secondary");
}

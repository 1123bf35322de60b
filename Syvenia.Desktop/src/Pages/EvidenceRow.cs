/*
 * Wraps one evidence item for display, turning its level into a label and a brush and joining its
 * details, while holding the user's check and memo.
 */
using System.Windows;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>확인 한 줄에 붙이는 항목 — 확인했나와 메모.</summary>
public sealed class EvidenceRow(PlanEvidenceItem i)
{
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xB2, 0x6B, 0x00));
    /// <summary>
    /// FindResource throws if the key is missing, so the Red, Tertiary and Accent resources must
    /// exist in the app.
    /// </summary>
    private static Brush R(string k) => (Brush)System.Windows.Application.Current.FindResource(k);

    public PlanEvidenceItem I { get; } = i;
    public bool Checked { get; set; }
    public string? Memo { get; set; }

    /// <summary>
    /// Any level other than these three, including null, falls to the default arm, as in
    /// LevelBrush.
    /// </summary>
    public string LevelText => I.Level switch
    {
        "bad" => "확인 필요",
        "look" => "살펴볼 것",
        "off" => "꺼져 있음",
        _ => "문제 없음",
    };

    public Brush LevelBrush => I.Level switch
    {
        "bad" => R("Red"),
        "look" => Amber,
        "off" => R("Tertiary"),
        _ => R("Accent"),
    };

    public string DetailText => string.Join("\n", I.Details);
    public Visibility DetailVisibility => I.Details.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
}

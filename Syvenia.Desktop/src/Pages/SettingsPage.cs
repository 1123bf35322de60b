/*
 * Wraps logon events and attendance days as rows whose properties compute display text, colors and
 * weights on each read. Times are converted to local time and dates are written with Korean
 * weekday names. Weekend days use the "Red" resource brush and other days "Ink".
 */
using System;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// 로그온 보기의 한 줄. 연달아 난 실패는 옅은 붉은색으로 칠한다.
public sealed record LogonRow(LogonEvent E, bool InBurst)
{
    /// <summary>
    /// FindResource throws if the application has no resource with this key.
    /// </summary>
    static System.Windows.Media.Brush R(string k) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(k);

    DateTime Local => E.At.ToLocalTime().DateTime;

    public string When => Local.ToString("M/d (ddd) HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
    public string Weekday => Local.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
    public System.Windows.Media.Brush DayBrush => Local.DayOfWeek is System.DayOfWeek.Sunday
        or System.DayOfWeek.Saturday ? R("Red") : R("Ink");

    public string Pc => E.Owner.Length > 0 ? $"{E.PcName} ({E.Owner})" : E.PcName;
    /// <summary>
    /// The method follows a dot for every kind except "unlock", and only when it is not null.
    /// </summary>
    public string Kind => LogonText.KindText(E.Kind)
        + (E.Method is { } m && E.Kind != "unlock" ? " · " + m : "");
    /// <summary>
    /// The kind alone, for the list whose method stands in its own column.
    /// </summary>
    public string KindText => LogonText.KindText(E.Kind);

    public bool Failed => E.Kind == "fail";
    public System.Windows.Media.Brush KindColor => Failed ? R("Red") : R("Ink");
    /// <summary>
    /// A failure with no reason still shows a fallback text.
    /// </summary>
    public string Result => Failed ? "실패 · " + (E.Reason ?? "이유 모름") : "성공";
    public System.Windows.Media.Brush ResultBrush => Failed ? R("Red") : R("Secondary");
    public System.Windows.FontWeight ResultWeight => Failed
        ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
    public string Burst => InBurst ? "반복 실패" : "";
    /// <summary>
    /// Each read creates a new pale red brush for rows inside a failure burst.
    /// </summary>
    public System.Windows.Media.Brush RowBack => InBurst
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFD, 0xE7, 0xE7))
        : System.Windows.Media.Brushes.Transparent;
}

/// 근태 보기의 한 줄.
public sealed record WorkRow(WorkDay D)
{
    static System.Windows.Media.Brush R(string k) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(k);

    /// <summary>
    /// Example: 0 or less gives "", 45 gives "45분", 125 gives "2시간 05분".
    /// </summary>
    public static string Hm(int minutes) => minutes <= 0 ? ""
        : minutes >= 60 ? $"{minutes / 60}시간 {minutes % 60:00}분" : $"{minutes}분";

    /// <summary>
    /// D.Date must match yyyy-MM-dd exactly; any other text throws FormatException when the row is
    /// read.
    /// </summary>
    DateTime Date => DateTime.ParseExact(D.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public string Day => Date.ToString("M/d (ddd)", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
    public string Weekday => Date.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
    public System.Windows.Media.Brush DayBrush => Date.DayOfWeek is System.DayOfWeek.Sunday
        or System.DayOfWeek.Saturday ? R("Red") : R("Ink");

    /// <summary>
    /// A missing first or last time shows as blank.
    /// </summary>
    public string First => D.First?.ToLocalTime().ToString("HH:mm") ?? "";
    public string Last => D.Last?.ToLocalTime().ToString("HH:mm") ?? "";
    public string Span => First.Length > 0 ? $"{First} ~ {Last}" : "";
    /// <summary>
    /// More than four hours used in the day with not one minute away.
    /// </summary>
    public bool NoBreak => D.ActiveMinutes > 240 && D.AwayMinutes == 0;
    public string Active => Hm(D.ActiveMinutes);
    public string Away => Hm(D.AwayMinutes);
}

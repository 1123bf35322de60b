/*
 * Shows this PC's latest check results and specs and, for admins, a table of every linked PC, all
 * filled from one CheckView fetched over Ipc. RefreshAsync, OnRun and OnCollect each send a
 * "pc-check" request and pass the returned view to Apply. Apply compares a signature of the data
 * with the one it last drew and rebuilds the lists only when that signature changes. CheckRow and
 * AssetLine wrap each record so that bindings read ready-made text and brushes. OnReport asks Ipc
 * to write an HTML report into the Documents folder and then opens that file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 점검 목록 한 줄. 바뀌는 문구는 여기서 미리 만들어 둔다
/// </summary>
public sealed record CheckRow(CheckItem I)
{
    /// <summary>고치는 방법 문구</summary>
    public string Advice => I.Advice == null ? "" : "고치는 방법: " + I.Advice;

    /// <summary>고치는 방법이 있는 항목만</summary>
    public Visibility AdviceVisible => I.Advice == null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Badge colours come from HealthColor, keyed by the item's level string.
    /// </summary>
    public System.Windows.Media.Brush BadgeBack => HealthColor.Back(I.Level);
    public System.Windows.Media.Brush BadgeFore => HealthColor.Fore(I.Level);
}

/// <summary>
/// 자산 표 한 줄. 마지막 결과를 화면에 보기 좋게 풀어 놓는다
/// </summary>
public sealed record AssetLine(AssetRow A)
{
    /// <summary>
    /// C is null when the device has sent no result, and each member falls back for that case. Os
    /// and Build split at the last " (", so "Windows 11 Pro (22631)" gives "Windows 11 Pro" and "빌드
    /// 22631".
    /// </summary>
    private PcCheck? C => A.Check;
    /// <summary>
    /// Returns 0 rather than null when there is no result, so the level tests below never need a
    /// null check.
    /// </summary>
    private int Count(string level) => C?.Items.Count(i => i.Level == level) ?? 0;

    /// <summary>Windows 판 (빌드 번호는 따로)</summary>
    public string Os => C?.Os is { } s
        ? s.LastIndexOf(" (") is > 0 and var k ? s[..k] : s
        : A.Online ? "아직 결과를 받지 못함" : "결과 없음";

    /// <summary>Windows 판의 빌드 번호</summary>
    public string Build => C?.Os is { } s && s.LastIndexOf(" (") is > 0 and var k
        ? "빌드 " + s[(k + 2)..].TrimEnd(')') : "";

    /// <summary>CPU 이름</summary>
    public string Cpu => C?.Cpu ?? "";

    /// <summary>사양의 윗줄</summary>
    public string Ram => C is { RamBytes: > 0 } c ? "메모리 " + Ipc.Size(c.RamBytes) : "";

    /// <summary>사양의 아랫줄</summary>
    public string Disk => C is { DiskBytes: > 0 } c
        ? Ipc.Size(c.DiskFree) + "\n/ " + Ipc.Size(c.DiskBytes) : "";

    /// <summary>점검 결과 한 줄 (세 칸)</summary>
    public string Check => C == null ? "—"
        : Count("위험") > 0 ? $"위험 {Count("위험")} · 주의 {Count("주의")}"
        : Count("주의") > 0 ? $"주의 {Count("주의")}" : "모두 정상";

    /// <summary>점검 결과 글자색</summary>
    public System.Windows.Media.Brush CheckFore =>
        HealthColor.Fore(Count("위험") > 0 ? "위험" : Count("주의") > 0 ? "주의" : C == null ? "확인 안 됨" : "정상");

    /// <summary>바로 볼 문제 한 줄, 위험 먼저</summary>
    public string IssueShort => string.Join(", ", (C?.Items
        .Where(i => i.Level is "위험" or "주의")
        .OrderByDescending(i => HealthColor.Rank(i.Level))
        .Select(i => i.Title.Split('(')[0])) ?? []);

    /// <summary>마우스를 올리면 보이는 전체 목록</summary>
    public string? Issues
    {
        get
        {
            // Unlike IssueShort, this keeps full titles with their results in item order, one per
            // line.
            var list = C?.Items.Where(i => i.Level is "위험" or "주의")
                              .Select(i => i.Title + ": " + i.Result);
            // Returns null rather than an empty string when there is no result or nothing at 주의 or
            // 위험.
            return list is { } s && s.Any() ? string.Join("\n", s) : null;
        }
    }

    /// <summary>본 때</summary>
    public string Seen => A.LastSeen is { } t ? Ipc.When(t) : "";

    /// <summary>전원 켜짐 여부</summary>
    public string State => A.Online ? "켜져 있음" : "꺼져 있음";
}

/// <summary>
/// PC 점검과 자산 대장
/// </summary>
public partial class CheckPage : UserControl, IPage
{
    public CheckPage() => InitializeComponent();

    /// <summary>
    /// An empty argument only reads the current state. On failure the error is shown and the
    /// earlier display stays as it was.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        var r = await Ipc.CallAsync("pc-check", "");
        if (!r.Ok) { ShowError(r.Error); return; }
        ShowError(null);
        Apply(r.As<CheckView>());
    }

    /// <summary>
    /// Both signatures start empty, so the first Apply always builds both lists.
    /// </summary>
    private string _mineSig = "";
    private string _assetSig = "";

    private void Apply(CheckView v)
    {
        RunButton.IsEnabled = !v.Running;
        RunButton.Content = v.Running ? "점검하는 중…" : "다시 점검";
        // The waiting text shows only when no earlier result exists. Otherwise the old list stays
        // on screen while the button reads as running.
        RunningText.Visibility = v.Running && v.Mine == null ? Visibility.Visible : Visibility.Collapsed;

        if (v.Mine is { } m)
        {
            // The round-trip "O" format keeps the full timestamp, so any new check time counts as
            // a change.
            var mineSig = m.CheckedAt.ToString("O");
            if (mineSig != _mineSig)
            {
                _mineSig = mineSig;
                // Items with a higher HealthColor.Rank come first.
                Items.ItemsSource = m.Items.OrderByDescending(i => HealthColor.Rank(i.Level))
                                           .Select(i => new CheckRow(i)).ToList();
                // Only these three exact level strings are counted, so an item at any other level
                // adds to none of the totals.
                GoodCount.Text = $"정상 {m.Items.Count(i => i.Level == "정상")}";
                WarnCount.Text = $"주의 {m.Items.Count(i => i.Level == "주의")}";
                BadCount.Text = $"위험 {m.Items.Count(i => i.Level == "위험")}";

                SpecTitle.Text = m.Os;
                // Memory and disk parts are dropped when their byte counts are zero.
                SpecText.Text = m.PcName + " · " + m.Cpu +
                    (m.RamBytes > 0 ? " · 메모리 " + Ipc.Size(m.RamBytes) : "") +
                    (m.DiskBytes > 0 ? " · 디스크 " + Ipc.Size(m.DiskFree) + " 남음 / " + Ipc.Size(m.DiskBytes) : "") +
                    " · " + Ipc.When(m.CheckedAt) + " 점검";
            }
        }
        else
        {
            // Only the spec texts change here; the item list, the counts and _mineSig keep their
            // earlier values.
            SpecTitle.Text = "아직 점검하지 않았습니다";
            SpecText.Text = "처음 점검은 수십 초 걸립니다.";
        }

        AssetSection.Visibility = v.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // For non-admins nothing below runs, so the asset controls keep whatever they last held.
        if (!v.IsAdmin) return;

        AssetNoticeBox.Visibility = v.AssetNotice == null ? Visibility.Collapsed : Visibility.Visible;
        AssetNotice.Text = v.AssetNotice != null ? v.AssetNotice + " 각 PC 의 보안 점검은 무료로 계속 쓸 수 있습니다." : "";
        // A notice replaces the asset view: the buttons and the table are hidden together while
        // the notice box shows.
        AssetButtons.Visibility = AssetTable.Visibility = v.AssetNotice == null ? Visibility.Visible : Visibility.Collapsed;
        CollectButton.IsEnabled = !v.Collecting;
        CollectButton.Content = v.Collecting ? "모으는 중…" : "지금 모으기";

        // With no asset rows, only the subtitle changes and the table keeps its earlier rows.
        if (v.Assets is not { } rows)
        {
            AssetSub.Text = "PC 마다 Windows·사양·점검 결과를 모아 한 장으로 봅니다.";
            return;
        }
        AssetSub.Text = $"PC {rows.Count}대 · 켜진 PC 에서 30분마다 모읍니다" +
            (v.CollectedAt is { } t ? " · 마지막으로 모은 때 " + Ipc.When(t) : "") + " · 꺼진 PC 는 마지막 결과";

        // Only the device id, online state, last-seen time and check time go into the signature. A
        // row whose other fields change while these stay the same is not rebuilt.
        var sig = string.Join("|", rows.Select(a => $"{a.DeviceId}{a.Online}{a.LastSeen:O}{a.Check?.CheckedAt:O}"));
        if (sig == _assetSig) return;
        _assetSig = sig;
        Assets.ItemsSource = rows.Select(a => new AssetLine(a)).ToList();
    }

    private async void OnRun(object sender, RoutedEventArgs e)
    {
        var r = await Ipc.CallAsync("pc-check", "run");
        if (!r.Ok) { ShowError(r.Error); return; }
        // While the returned view reports Running, Apply keeps RunButton disabled.
        Apply(r.As<CheckView>());
    }

    private async void OnCollect(object sender, RoutedEventArgs e)
    {
        var r = await Ipc.CallAsync("pc-check", "collect");
        if (!r.Ok) { ShowError(r.Error); return; }
        Apply(r.As<CheckView>());
    }

    private async void OnReport(object sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 보고서");
        // The file name carries only today's date, so every report made on the same day uses the
        // same path.
        var path = Path.Combine(dir, $"PC 자산 대장 {DateTime.Now:yyyy-MM-dd}.html");

        // The finally block re-enables the button on every path, including the early return and
        // any exception.
        ReportButton.IsEnabled = false;
        try
        {
            var r = await Ipc.CallAsync("asset-report", new AssetReportArgs(path));
            if (!r.Ok) { ShowError(r.Error); return; }
            // Shell execution opens the HTML file in its default handler. This runs only after the
            // call reports Ok.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        finally { ReportButton.IsEnabled = true; }
    }

    /// <summary>
    /// Passing null both hides the error and clears its text.
    /// </summary>
    private void ShowError(string? text)
    {
        Error.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        Error.Text = text ?? "";
    }
}

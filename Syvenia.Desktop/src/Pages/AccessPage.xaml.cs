/*
 * Gathers file access records and the USB and print rules from a background service through
 * Ipc.CallAsync, shows the records filtered by kind, and sends rule changes back as "set-rules"
 * calls. The fetched report is cached in _report with its load time, and the rules are cached in
 * _rules; every rule handler needs _rules before it sends anything. After each rule call the
 * controls are redrawn from the returned rules, or from the old _rules if the call failed, so a
 * rejected change snaps back. CSV export and the monthly HTML review work from the server's data,
 * and HealthColor with DiskRow turn health text into badge brushes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;
using Microsoft.Win32;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 접근 기록과 USB·인쇄 통제 규칙 화면. 기록은 각 PC 안에만 있어, 이 화면이 그것을 모아 보여 준다.
/// </summary>
public partial class AccessPage : UserControl, IPage
{
    public AccessPage()
    {
        InitializeComponent();
        // Months run newest first from the first of this month, so index 0 is this month and index
        // 1 is last month; on the 15th, Day is 15 and index 1 is picked.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        MonthPick.ItemsSource = Enumerable.Range(0, 12).Select(i => new MonthRow(first.AddMonths(-i))).ToList();
        // 20일까지는 지난달을, 그 뒤로는 이번 달을 고른다.
        MonthPick.SelectedIndex = DateTime.Today.Day <= 20 ? 1 : 0;
    }

    AccessReport? _report;
    AccessRulesView? _rules;
    bool _applying;              // 서버 값을 화면에 채우는 동안엔 변경 신호를 보내지 않는다
    /// <summary>
    /// Stamped even when the load fails, so an older cached report is kept and not retried for 30
    /// seconds.
    /// </summary>
    DateTime _loadedAt;
    /// <summary>
    /// Sent as text with "access-report" and replaced by OnDays from a radio button's Tag.
    /// </summary>
    int _days = 30;

    public async Task RefreshAsync()
    {
        // A failed rules call leaves _rules null, so the next refresh tries again and the rule
        // handlers do nothing until then.
        if (_rules == null) await LoadRulesAsync();
        // 이미 받아 둔 지 30초 안 됐으면 다시 돌리지 않는다.
        if (_report != null && DateTime.Now - _loadedAt < TimeSpan.FromSeconds(30)) return;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        var days = _days;
        var resp = await Ipc.CallAsync("access-report", days.ToString());
        if (days != _days) return;
        _loadedAt = DateTime.Now;
        if (!resp.Ok) { Notice(resp.Error); return; }

        var r = _report = resp.As<AccessReport>();
        ShowRows();
        // Depends on all fetched entries, not on the current filter, matching what OnExport
        // writes.
        ExportButton.IsEnabled = r.Entries.Count > 0;
        // 안내가 뜬 동안엔 월간 점검을 만들지 않는다.
        ReportButton.IsEnabled = r.Notice == null;

        var lines = new List<string>();
        if (r.Notice != null) lines.Add(r.Notice);
        if (r.MissingPcs.Count > 0)
            lines.Add("꺼져 있어 기록을 못 가져온 PC: " + string.Join(", ", r.MissingPcs));
        if (!r.AllIntact) lines.Add("일부 PC 의 기록이 바뀌거나 지워진 흔적이 있습니다. 해당 PC 를 확인해 주세요.");
        Notice(lines.Count > 0 ? string.Join("\n", lines) : null);

        Sub.Text = $"최근 {_days}일 · {r.Entries.Count:N0}건 · 기록은 각 PC 안에만 있습니다.";
    }

    void ShowRows()
    {
        var r = _report;
        if (r == null) return;
        var filter = FilterKey;
        var entries = r.Entries.Where(e => AccessRow.Match(filter, e.Action)).ToList();
        Rows.ItemsSource = entries.Select(e => new AccessRow(e)).ToList();
        Empty.Text = filter switch
        {
            "perm" => "이 기간에 권한 변경 기록이 없습니다.",
            "print" => "이 기간에 인쇄 기록이 없습니다.",
            "destroy" => "이 기간에 파기 기록이 없습니다.",
            _ => "이 기간에 기록이 없습니다.",
        };
        // Stays hidden while the report carries a notice, so the notice box is the only message
        // shown.
        Empty.Visibility = entries.Count == 0 && r.Notice == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Falls back to "all" when nothing is selected or the Tag is not a string.
    /// </summary>
    string FilterKey => (Filter.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";

    /// <summary>주어진 종류의 기록만 보이도록 필터를 고른다.</summary>
    public void SelectFilter(string key)
    {
        // The loop does not stop at a match, so the last item with that Tag wins; an unknown key
        // leaves the selection as it was.
        foreach (ComboBoxItem item in Filter.Items)
            if (item.Tag as string == key) Filter.SelectedItem = item;
    }

    /// <summary>
    /// IsLoaded keeps selection events raised during InitializeComponent from drawing rows.
    /// </summary>
    void OnFilter(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ShowRows(); }

    async Task LoadRulesAsync()
    {
        var resp = await Ipc.CallAsync("access-rules");
        if (resp.Ok) ApplyRules(resp.As<AccessRulesView>());
    }

    void ApplyRules(AccessRulesView v)
    {
        _rules = v;
        // Checking the radio button raises OnUsb; the flag makes it return instead of sending the
        // value back to the server.
        _applying = true;
        // Any mode other than Log or Block shows the Off button.
        var pick = v.Usb switch { UsbMode.Log => UsbLog, UsbMode.Block => UsbBlock, _ => UsbOff };
        pick.IsChecked = true;
        _applying = false;

        // A notice from the server replaces the usual description of the mode.
        UsbHint.Text = v.Notice ?? (v.Usb switch
        {
            UsbMode.Log => "USB 디스크에 새로 쓴 파일 이름·크기를 접근 기록에 남깁니다. 파일 내용은 보지 않습니다.",
            UsbMode.Block => "USB 디스크에 쓰지 못하게 막습니다(읽기는 됨). 이미 꽂힌 디스크는 다시 꽂을 때부터 막힙니다.",
            _ => "USB 메모리·외장 디스크로 파일을 가져가는 것을 기록하거나 막을 수 있습니다.",
        });
        AllowRow.Visibility = v.Usb == UsbMode.Block ? Visibility.Visible : Visibility.Collapsed;

        PrintMark.IsChecked = v.PrintMark;
        PrintLogAll.IsChecked = v.PrintLogAll;

        // Revoked devices are left out; each row is labeled user (name) and marked allowed when
        // its id is in UsbAllowed.
        AllowList.ItemsSource = v.Devices.Where(d => !d.Revoked)
            .Select(d => new AllowRow(d.DeviceId, d.UserName + " (" + d.Name + ")",
                v.UsbAllowed.Contains(d.DeviceId))).ToList();
    }

    async void OnUsb(object sender, RoutedEventArgs e)
    {
        if (_applying || !IsLoaded || sender is not RadioButton { Tag: string key } || _rules == null) return;
        // The button Tag must spell a UsbMode name exactly, or Enum.Parse throws.
        var mode = Enum.Parse<UsbMode>(key);
        if (mode == _rules.Usb) return;
        var resp = await Ipc.CallAsync("set-rules", new SetRulesArgs(Usb: mode));
        // Redrawing from the old rules puts the radio selection back to the mode the server still
        // holds.
        if (!resp.Ok) { Notice(resp.Error); ApplyRules(_rules); return; }
        Notice(null);
        ApplyRules(resp.As<AccessRulesView>());
    }

    async void OnAllow(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: AllowRow row } || _rules == null) return;
        // Every copy of the id is removed first, then it is added back only when row.Allowed is
        // false, so the list never holds it twice.
        var list = _rules.UsbAllowed.Where(x => x != row.DeviceId).ToList();
        if (!row.Allowed) list.Add(row.DeviceId);
        var resp = await Ipc.CallAsync("set-rules", new SetRulesArgs(UsbAllowed: list));
        if (!resp.Ok) { Notice(resp.Error); ApplyRules(_rules); return; }
        ApplyRules(resp.As<AccessRulesView>());
    }

    async void OnPrintMark(object sender, RoutedEventArgs e)
        => await SetPrintRuleAsync(new SetRulesArgs(PrintMark: PrintMark.IsChecked == true));

    async void OnPrintLogAll(object sender, RoutedEventArgs e)
        => await SetPrintRuleAsync(new SetRulesArgs(PrintLogAll: PrintLogAll.IsChecked == true));

    /// <summary>
    /// Shared by both print checkboxes; each sends only its own field in SetRulesArgs.
    /// </summary>
    async Task SetPrintRuleAsync(SetRulesArgs args)
    {
        if (_rules == null) return;
        var resp = await Ipc.CallAsync("set-rules", args);
        if (!resp.Ok) { Notice(resp.Error); ApplyRules(_rules); return; }
        Notice(null);
        ApplyRules(resp.As<AccessRulesView>());
    }

    void Notice(string? text)
    {
        NoticeBox.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = text ?? "";
    }

    async void OnDays(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string v }) _days = int.Parse(v);
        // Each day change reloads immediately and bypasses the 30-second cache in RefreshAsync.
        if (IsLoaded) await LoadAsync();
    }

    /// <summary>받아 둔 기록 전체를 CSV 로. 엑셀에서 여는 것을 전제로 BOM 을 붙인다.</summary>
    void OnExport(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        var dlg = new SaveFileDialog
        {
            FileName = $"Syvenia 접근 기록 {DateTime.Today:yyyy-MM-dd}.csv",
            Filter = "CSV|*.csv",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        var csv = new StringBuilder("시각,사람,한 일,파일,크기(바이트),파일이 있던 PC\r\n");
        // Writes every cached entry, whatever filter is selected.
        foreach (var en in _report.Entries)
            csv.Append($"{en.At.ToLocalTime():yyyy-MM-dd HH:mm:ss},{CsvQuote(en.UserName)},{CsvQuote(AccessRow.ActionText(en.Action))},"
                     + $"{CsvQuote(en.Target)},{en.Size},{CsvQuote(en.Owner)}\r\n");
        // UTF8Encoding(true) writes the BOM the summary above mentions.
        try { File.WriteAllText(dlg.FileName, csv.ToString(), new UTF8Encoding(true)); }
        catch (IOException ex) { Notice(ex.Message); }
    }

    /// <summary>
    /// Wraps a value in quotes and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string CsvQuote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    // ----- 월간 접근기록 점검 ----------------------------------------------------

    async void OnReport(object sender, RoutedEventArgs e)
    {
        if (MonthPick.SelectedItem is not MonthRow m) return;
        // Disabled during the call to block a second click; finally re-enables it even on an early
        // return.
        ReportButton.IsEnabled = false;
        try
        {
            var resp = await Ipc.CallAsync("access-month", new AccessMonthArgs(m.Month.ToString("yyyy-MM")));
            if (!resp.Ok) { Notice(resp.Error); return; }
            var report = resp.As<AccessReport>();
            // A notice in the monthly report stops the run before any file is written.
            if (report.Notice != null) { Notice(report.Notice); return; }

            // An unsuccessful company call or a null result gives an empty company name.
            var company = (await Ipc.CallAsync("company")).As<CompanyView>()?.CompanyName ?? "";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 보고서");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"접근 기록 월간 점검 {m.Month:yyyy-MM}.html");
            var (logon, backup, plan) = await AccessMonthReport.ExtrasAsync(m.Month);
            // Written without a BOM and overwrites any earlier review for the same month.
            File.WriteAllText(path, AccessMonthReport.Build(company, m.Month, report, logon, backup, plan), new UTF8Encoding(false));
            // Marked done only after the HTML has been written.
            AccessMonthReport.MarkDone(m.Month);
            // UseShellExecute opens the file in whatever program the system uses for .html.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        finally { ReportButton.IsEnabled = true; }
    }
}

/// <summary>건강 상태 글자(위험·주의·확인 안 됨)에 맞춘 배지 색과 순위.</summary>
internal static class HealthColor
{
    /// <summary>
    /// Looks a brush up by resource key in the application resources.
    /// </summary>
    static System.Windows.Media.Brush R(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);
    /// <summary>
    /// Unrecognized health text falls to the accent colors; "위험" uses a fixed light red brush
    /// instead of a resource.
    /// </summary>
    public static System.Windows.Media.Brush Back(string h) => h switch
    {
        "위험" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 231, 231)),
        "주의" => R("OrangeSoft"),
        "확인 안 됨" => R("Group"),
        _ => R("AccentSoft"),
    };
    public static System.Windows.Media.Brush Fore(string h) => h switch
    {
        "위험" => R("Red"),
        "주의" => R("Orange"),
        "확인 안 됨" => R("Secondary"),
        _ => R("AccentPressed"),
    };
    /// <summary>
    /// "위험" ranks 2 and "주의" 1; "확인 안 됨" and any other text rank 0.
    /// </summary>
    public static int Rank(string h) => h switch { "위험" => 2, "주의" => 1, _ => 0 };
}

/// <summary>
/// 디스크 건강 상태 한 줄. 크기를 알면 종류·용량을 제목에 붙인다.
/// </summary>
public sealed record DiskRow(Syvenia.Core.DiskHealth D)
{
    /// <summary>
    /// Kind and size are added only when Size is above zero, otherwise the title is the name alone.
    /// </summary>
    public string Title => D.Size > 0 ? $"{D.Name} · {D.Kind} {Ipc.Size(D.Size)}" : D.Name;
    /// <summary>
    /// A null Detail shows the fixed "이상 없음" text.
    /// </summary>
    public string Detail => D.Detail ?? "이상 없음";
    public System.Windows.Media.Brush BadgeBack => HealthColor.Back(D.Health);
    public System.Windows.Media.Brush BadgeFore => HealthColor.Fore(D.Health);
}

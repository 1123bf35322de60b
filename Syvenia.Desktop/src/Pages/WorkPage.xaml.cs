/*
 * Shows one calendar month of either per-day PC usage or Windows sign-in events, fetched with Ipc
 * calls and drawn into the page's lists, summary line and notice boxes. The current tab and month
 * are held in fields. LoadAsync requests that month's date range, caches the result in _report or
 * _logon, and hands off to Apply or ApplyLogon. Picking a person or PC re-filters the cached
 * result without another call. The admin box switches recording through "set-rules" and will not
 * switch it on until the consent box is ticked. Export writes the filtered rows to a CSV file.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;
using Microsoft.Win32;

namespace Syvenia.Desktop.Pages;

public partial class WorkPage : UserControl, IPage
{
    /// <summary>
    /// Always the first day of a month, and navigation moves in whole months, so the day stays 1.
    /// </summary>
    DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// These values must match the Tag values of the two tab radio buttons, because OnTab copies
    /// the Tag into this field.
    /// </summary>
    string _tab = "work"; // work | logon
    bool IsLogon => _tab == "logon";
    /// <summary>
    /// Each tab keeps its own last result, so switching tabs leaves the other tab's data in place.
    /// </summary>
    WorkReport? _report;
    LogonView? _logon;
    /// <summary>
    /// Null means everyone; on the work tab this holds a user name, on the logon tab a PC name.
    /// </summary>
    string? _person;
    /// <summary>
    /// Set while SetPeople rebuilds the picker, so the SelectionChanged it raises does not re-run
    /// Apply through OnPerson.
    /// </summary>
    bool _applying;
    /// <summary>
    /// When, and for which month, the last load ran; RefreshAsync uses these for its one-minute
    /// reuse.
    /// </summary>
    DateTime _loadedAt;
    DateTime _loadedMonth;

    public WorkPage() => InitializeComponent();

    public async Task RefreshAsync()
    {
        var cached = IsLogon ? _logon != null : _report != null;
        // Reuses data only when the active tab has a result for the same month under a minute old:
        // loaded at 10:00:00, a refresh at 10:00:40 returns, one at 10:01:05 reloads.
        if (cached && _loadedMonth == _month && DateTime.Now - _loadedAt < TimeSpan.FromMinutes(1)) return;
        await LoadAsync();
    }

    /// <summary>다른 화면에서 이동할 때 탭과 "실패만" 보기를 미리 맞춘다.</summary>
    public async Task SelectTabAsync(string tab, bool failsOnly)
    {
        // Set before the tab, so the load that follows already sends the right fails-only flag.
        FailsOnly.IsChecked = failsOnly;
        (tab == "logon" ? TabLogon : TabWork).IsChecked = true;
        // Checking the radio raises OnTab, which loads only if the tab changed and the page is
        // loaded; this call covers an already selected tab or a page not yet loaded.
        await LoadAsync();
    }

    async void OnTab(object sender, RoutedEventArgs e)
    {
        // Also absorbs the Checked event the XAML's initial IsChecked raises for "work", which
        // equals the starting _tab.
        if (sender is not RadioButton { Tag: string t } || t == _tab) return;
        _tab = t;
        // Before the page is loaded, only the tab is recorded; the first RefreshAsync or
        // SelectTabAsync does the load.
        if (!IsLoaded) return;
        // A filter name means a user on one tab and a PC on the other, and consent belongs to one
        // kind of recording, so both are reset.
        _person = null;
        Consent.IsChecked = false;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        MonthText.Text = $"{_month:yyyy년 M월}";
        var from = _month.ToString("yyyy-MM-dd");
        // The last day is the first of the next month minus one, so a leap-year February ends on
        // the 29th.
        var to = _month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
        WorkPanel.Visibility = IsLogon ? Visibility.Collapsed : Visibility.Visible;
        LogonPanel.Visibility = IsLogon ? Visibility.Visible : Visibility.Collapsed;
        FailsOnly.Visibility = IsLogon ? Visibility.Visible : Visibility.Collapsed;
        // Fails-only is sent as part of the query rather than filtered here, which is why toggling
        // it reloads.
        var logon = IsLogon;
        var res = logon
            ? await Ipc.CallAsync("logon-log", new LogonQuery(from, to, FailsOnly.IsChecked == true))
            : await Ipc.CallAsync("work-report", new WorkQuery(from, to));
        // Stamped before Ok is checked, so a failed call still counts as recent while older cached
        // data exists.
        _loadedAt = DateTime.Now;
        _loadedMonth = _month;
        // On failure the previous result and lists stay on screen and only the notice shows the
        // error.
        if (!res.Ok)
        {
            Notice(res.Error);
            return;
        }
        if (logon)
        {
            _logon = res.As<LogonView>();
            if (IsLogon) ApplyLogon();
        }
        else
        {
            _report = res.As<WorkReport>();
            if (!IsLogon) Apply();
        }
    }

    void SetToggle(bool isAdmin, bool enabled, string what, string hint)
    {
        AdminBox.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        ToggleTitle.Text = enabled ? $"{what}이 켜져 있습니다" : $"{what}이 꺼져 있습니다";
        ToggleHint.Text = hint;
        ToggleButton.Content = enabled ? "끄기" : "켜기";
        ToggleButton.Style = (Style)FindResource(enabled ? "Plain" : "Primary");
        // Consent is needed only to switch recording on, so it is hidden while recording is
        // already on.
        Consent.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    void SetPeople(bool isAdmin, List<string> people)
    {
        _applying = true;
        PersonPick.Visibility = isAdmin && people.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PersonPick.ItemsSource = new[] { "모든 사람" }.Concat(people).ToList();
        // Keeps the earlier choice if it is still in the new list; otherwise it clears _person
        // and shows everyone.
        if (_person != null && !people.Contains(_person)) _person = null;
        PersonPick.SelectedItem = _person != null && people.Contains(_person) ? _person : "모든 사람";
        _applying = false;
    }

    void Apply()
    {
        var v = _report!;
        AlertBox.Visibility = Visibility.Collapsed;
        SetToggle(v.IsAdmin, v.Enabled,
            "근무시간 기록", "켜면 회사 PC 모두가 1분마다 '사용 중 · 자리 비움 · 잠금'만 각 PC 안에 남깁니다. 기록은 3년 뒤 지워집니다.");
        // Names come from all days before the person filter, so the picker keeps every choice.
        SetPeople(v.IsAdmin, v.Days.Select(d => d.UserName).Distinct().OrderBy(x => x).ToList());
        var days = Filtered();
        Rows.ItemsSource = days.Select(d => new WorkRow(d)).ToList();
        Empty.Visibility = days.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ExportButton.IsEnabled = days.Count > 0;
        var active = days.Sum(d => d.ActiveMinutes);
        // Counts distinct (user, date) pairs: one person on two PCs in a day counts once, two
        // people on one day count twice.
        var personDays = days.Select(d => (d.UserName, d.Date)).Distinct().Count();
        Sub.Text = days.Count == 0
            ? "PC 를 처음·마지막으로 쓴 시각과 사용한 시간입니다. 화면·키 입력 내용은 기록하지 않습니다."
            : $"{_month:M월} · {personDays}일 · 사용 {WorkRow.Hm(active)} · 화면·키 입력 내용은 기록하지 않습니다.";
        var notice = new List<string>();
        if (v.Notice is { } n) notice.Add(n);
        if (v.MissingPcs.Count > 0) notice.Add($"꺼져 있어 기록을 못 가져온 PC: {string.Join(", ", v.MissingPcs)}");
        Notice(notice.Count > 0 ? string.Join("\n", notice) : null);
    }

    void ApplyLogon()
    {
        var v = _logon!;
        SetToggle(v.IsAdmin, v.Enabled,
            "로그인 기록", "켜면 회사 PC 모두가 Windows 보안 로그에서 로그인·로그아웃·로그인 실패·화면 잠금만 읽어 각 PC 안에 남깁니다(Windows 설정은 바꾸지 않음). 기록은 3년 뒤 지워집니다.");
        SetPeople(v.IsAdmin, v.Items.Select(i => i.PcName).Distinct().OrderBy(x => x).ToList());
        var entries = FilteredLogon();
        // A failure is flagged when it falls inside any alert window for the same PC, with both
        // ends inclusive.
        var burst = new HashSet<LogonEvent>(entries.Where(e => e.Kind == "fail"
            && v.Alerts.Any(a => a.PcName == e.PcName && e.At >= a.From && e.At <= a.To)));
        // Only the first 3000 rows are shown; the counts and the export use every filtered entry.
        LogonRows.ItemsSource = entries.Take(3000).Select(e => new LogonRow(e, burst.Contains(e))).ToList();
        LogonEmpty.Text = FailsOnly.IsChecked == true ? "이 달에 로그인 실패가 없습니다." : "이 달에 로그인 기록이 없습니다.";
        LogonEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ExportButton.IsEnabled = entries.Count > 0;
        var fails = entries.Count(e => e.Kind == "fail");
        Sub.Text =
            $"{_month:M월} · 로그인 {entries.Count(e => e.Kind == "logon"):N0}번 · 실패 {fails:N0}번 · Windows 보안 로그를 읽기만 합니다.";
        // Alerts follow the PC filter, and at most five are listed.
        var alerts = v.Alerts.Where(a => _person == null || a.PcName == _person).ToList();
        AlertBox.Visibility = alerts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AlertText.Text = alerts.Count == 0 ? ""
            : $"짧은 시간에 로그인 실패가 반복되었습니다(5번 이상/{LogonText.BurstWindow.TotalMinutes:0}분). 본인이 비밀번호를 잊은 것인지, 다른 사람이 시도한 것인지 확인해 주세요.\n"
              + string.Join("\n", alerts.Take(5).Select(a => $"· {a.From.ToLocalTime():M/d HH:mm}~{a.To.ToLocalTime():HH:mm} {a.PcName} — {a.Count}번 ({a.Accounts})"));
        var notice = new List<string>();
        if (v.Notice is { } n) notice.Add(n);
        if (v.MissingPcs.Count > 0) notice.Add($"꺼져 있어 기록을 못 가져온 PC: {string.Join(", ", v.MissingPcs)}");
        Notice(notice.Count > 0 ? string.Join("\n", notice) : null);
    }

    List<WorkDay> Filtered() => _report == null
        ? new() : _report.Days.Where(d => _person == null || d.UserName == _person).ToList();

    List<LogonEvent> FilteredLogon() => _logon == null
        ? new() : _logon.Items.Where(e => _person == null || e.PcName == _person).ToList();

    /// <summary>
    /// Null hides the box; several messages arrive joined by newlines.
    /// </summary>
    void Notice(string? text)
    {
        NoticeBox.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = text ?? "";
    }

    async void OnPrev(object sender, RoutedEventArgs e)
    {
        _month = _month.AddMonths(-1);
        await LoadAsync();
    }

    async void OnNext(object sender, RoutedEventArgs e)
    {
        // Blocks months after the current one: from the current month, the next month's first day
        // is after today.
        if (_month.AddMonths(1) > DateTime.Today) return;
        _month = _month.AddMonths(1);
        await LoadAsync();
    }

    async void OnFailsOnly(object sender, RoutedEventArgs e) => await LoadAsync();

    void OnPerson(object sender, SelectionChangedEventArgs e)
    {
        if (_applying) return;
        // The everyone entry maps back to null.
        _person = PersonPick.SelectedItem is string s && s != "모든 사람" ? s : null;
        if (IsLogon && _logon != null) ApplyLogon();
        else if (!IsLogon && _report != null) Apply();
    }

    async void OnToggle(object sender, RoutedEventArgs e)
    {
        // Null when the current tab has not loaded yet, so there is no state to flip.
        var cur = IsLogon ? _logon?.Enabled : _report?.Enabled;
        if (cur == null) return;
        var enable = !cur.Value;
        var what = IsLogon ? "로그인 기록" : "근무시간 기록";
        // Only switching on needs consent; switching off goes straight through.
        if (enable && Consent.IsChecked != true)
        {
            Notice(what + "을 켜기 전에 직원에게 알려 주세요. 알렸으면 '직원에게 기록한다는 사실을 알렸습니다'를 체크해 주세요.");
            return;
        }
        // Only the argument for the current tab's recording gets a value; every other argument is
        // null.
        var res = IsLogon
            ? await Ipc.CallAsync("set-rules", new SetRulesArgs(null, null, null, null, null, null, enable))
            : await Ipc.CallAsync("set-rules", new SetRulesArgs(enable, null, null, null, null, null, null));
        if (!res.Ok)
        {
            Notice(res.Error);
            return;
        }
        // Cleared after success, so each later switch-on needs a fresh tick.
        Consent.IsChecked = false;
        await LoadAsync();
    }

    void OnExport(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        string fileName;
        if (IsLogon)
        {
            var entries = FilteredLogon();
            // An empty list returns before any dialog appears.
            if (entries.Count == 0) return;
            fileName = $"Syvenia 로그인 기록 {_month:yyyy-MM}.csv";
            sb.Append("시각,PC,Syvenia 사용자,Windows 계정,종류,방식,결과,실패 이유,주소\r\n");
            // Sorted by time for the file, while the screen keeps the order received.
            foreach (var x in entries.OrderBy(x => x.At))
                sb.Append($"{x.At.ToLocalTime():yyyy-MM-dd HH:mm:ss},{CsvQuote(x.PcName)},{CsvQuote(x.Owner)},{CsvQuote(x.Account)},{CsvQuote(LogonText.KindText(x.Kind))},{CsvQuote(x.Method)},{(x.Kind == "fail" ? "실패" : "성공")},{CsvQuote(x.Reason)},{CsvQuote(x.Address)}\r\n");
        }
        else
        {
            var days = Filtered();
            if (days.Count == 0) return;
            fileName = $"Syvenia 근무시간 {_month:yyyy-MM}.csv";
            sb.Append("날짜,사람,PC,처음 사용,마지막 사용,사용(분),자리 비움(분)\r\n");
            foreach (var d in days)
                sb.Append($"{d.Date},{CsvQuote(d.UserName)},{CsvQuote(d.PcName)},{d.First?.ToLocalTime():HH:mm},{d.Last?.ToLocalTime():HH:mm},{d.ActiveMinutes},{d.AwayMinutes}\r\n");
        }

        var dlg = new SaveFileDialog { FileName = fileName, Filter = "CSV|*.csv" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs read the
        // Korean text as UTF-8; rows end in CRLF.
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes every text field and doubles inner quotes, so a"b becomes "a""b" and null becomes "".
    /// </summary>
    internal static string CsvQuote(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}

/*
 * Edits and reviews an internal management plan through requests sent with Ipc.CallAsync: "plan"
 * loads a view, "plan-save" stores the form, "plan-evidence" gathers one period's records,
 * "plan-check" records a finished review, and "plan-report" writes an HTML draft or result report
 * that is then opened. RefreshAsync drives the page: it hides the body when a notice is present,
 * fills the info form once, and rebuilds the history list and period picker. On the check tab it
 * also loads evidence that has not been fetched yet. _view holds the latest plan view,
 * _evidenceKey names the period whose evidence is shown (null meaning load again), and _tab names
 * the open tab; ShowDue reads the last two to hide the due button. Most handlers expect
 * RefreshAsync to have filled the lists first and return early otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfMsgBox = System.Windows.MessageBox;
using WMsg = System.Windows.MessageBoxResult;

namespace Syvenia.Desktop.Pages;

public partial class PlanPage : UserControl, IPage
{
    /// <summary>
    /// Latest plan view from "plan" or "plan-check"; null until the first successful refresh, and
    /// read by the check, due and tab handlers.
    /// </summary>
    private PlanView? _view;
    /// <summary>
    /// Set once the form has been filled, so later refreshes keep the user's unsaved edits; OnSave
    /// clears it to refill from the saved plan.
    /// </summary>
    private bool _formLoaded;
    /// <summary>
    /// Period key whose evidence request last returned, failed or not; null means the check tab
    /// must load again.
    /// </summary>
    private string? _evidenceKey;
    /// <summary>
    /// Stops a second LoadEvidenceAsync while one is awaiting; the later call returns at once
    /// instead of queuing.
    /// </summary>
    private bool _loadingEvidence;
    /// <summary>
    /// Raised while code changes PeriodPick's selection, so OnPeriod does not start its own
    /// evidence load.
    /// </summary>
    private bool _settingPeriod;

    /// <summary>
    /// Tag of the selected tab; starts as "info", matching the only panel that is visible before
    /// any tab is clicked.
    /// </summary>
    private string _tab = "info";

    public PlanPage()
    {
        InitializeComponent();
        // 주기를 바꾸면 그 즉시 안내 문구도 바꾼다.
        foreach (var r in new[]
                 {
                     CycleMonthly,
                     CycleQuarterly,
                     CycleHalf
                 })
            r.Checked += (_, _) => ShowCycleHint();
    }

    public async Task RefreshAsync()
    {
        // On failure the page stays locked with the error, and _view keeps whatever the last
        // successful call returned.
        var r = await Ipc.CallAsync("plan", null).ConfigureAwait(true);
        if (!r.Ok)
        {
            Notice(r.Error);
            Lock(true);
            return;
        }

        var v = r.As<PlanView>()!;
        _view = v;

        // A notice hides the body and disables the tabs, but the due box is still updated before
        // returning.
        Notice(v.Notice);
        Lock(v.Notice != null);
        ShowDue(v);
        if (v.Notice != null) return;

        // The form is filled only on the first refresh that is not blocked by a notice, so a
        // refresh after a notice clears still fills it.
        if (!_formLoaded)
        {
            _formLoaded = true;
            FillForm(v);
        }

        // 점검 이력 (아래쪽 이력 탭)
        HistoryList.ItemsSource = v.Checks.Select(c => new HistoryRow(c)).ToList();
        HistoryEmpty.Visibility = v.Checks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        FillPeriods(v);
        // Evidence loads here only while the check tab is open and the key has been cleared, for
        // example by a save.
        if (_tab == "check" && _evidenceKey == null) await LoadEvidenceAsync();
    }

    private void Lock(bool locked)
    {
        Body.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        Tabs.IsEnabled = !locked;
    }

    private void Notice(string? text)
    {
        NoticeBox.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = text ?? "";
    }

    // ---------- 기한 ----------

    private void ShowDue(PlanView v)
    {
        // Level picks the colours: "late" gets a fixed light red background with the Red resource,
        // "soon" the orange pair, and any other level, null included, the accent pair.
        var due = v.Due;
        if (due == null)
        {
            DueBox.Visibility = Visibility.Collapsed;
            return;
        }

        DueBox.Visibility = Visibility.Visible;
        (Brush bg, Brush fg) = due.Level switch
        {
            "late" => (new SolidColorBrush(Color.FromRgb(0xfd, 0xe7, 0xe7)), (Brush)FindResource("Red")),
            "soon" => ((Brush)FindResource("OrangeSoft"), (Brush)FindResource("Orange")),
            _ => ((Brush)FindResource("AccentSoft"), (Brush)FindResource("Accent"))
        };
        DueBox.Background = bg;
        DueIcon.Foreground = fg;
        DueText.Text = due.Text;
        // 이미 이 항목을 점검하는 중이면 버튼을 숨긴다.
        DueButton.Visibility = _tab == "check" && _evidenceKey == due.Key ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------- 기본 정보 ----------

    private void FillForm(PlanView v)
    {
        // p is null until a plan has been saved, so each field falls back to empty text, except
        // the access-keep period, which takes the view's default; a null cycle selects monthly.
        var p = v.Plan;
        OfficerName.Text = p?.OfficerName ?? "";
        OfficerTitle.Text = p?.OfficerTitle ?? "";
        OfficerContact.Text = p?.OfficerContact ?? "";
        Checker.Text = p?.Checker ?? "";
        AccessKeep.Text = p?.AccessKeep ?? v.DefaultAccessKeep;
        EffectiveDate.Text = p?.EffectiveDate ?? "";
        Memo.Text = p?.Memo ?? "";

        (p?.Cycle switch
        {
            PlanCycle.Quarterly => CycleQuarterly,
            PlanCycle.HalfYearly => CycleHalf,
            _ => CycleMonthly
        }).IsChecked = true;

        // 전산담당자 후보 = 이 회사에서 발견된 사람들 + 저장돼 있던 사람들
        var saved = p?.Handlers ?? new List<PlanHandler>();
        // A person is ticked when a saved handler has the same DeviceId, or has no DeviceId and
        // the same name; the duty comes from the first saved handler that matches by DeviceId or
        // by name alone.
        var rows = v.People.Select(x => new HandlerRow
        {
            Name = x.Name,
            DeviceId = x.DeviceId,
            Picked = saved.Any(h => h.DeviceId == x.DeviceId || (h.DeviceId == null && h.Name == x.Name)),
            Duty = saved.FirstOrDefault(h => h.DeviceId == x.DeviceId || h.Name == x.Name)?.Duty
        })
            .ToList();
        // 저장돼 있던 사람 중 요즘 하나도 안 보이는 사람도 남겨 둔다. 거기서 빼지 않는다.
        rows.AddRange(saved.Where(h => !rows.Any(r => r.Name == h.Name || (h.DeviceId != null && r.DeviceId == h.DeviceId)))
            .Select(h => new HandlerRow { Name = h.Name, Picked = true, Duty = h.Duty }));
        // Rows are a plain List, which OnAddHandler and OnSave read back by casting ItemsSource.
        HandlerList.ItemsSource = rows;

        InfoStatus.Text = p?.SavedAt is { } at
            ? $"마지막 저장 {at.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "아직 저장하지 않았습니다. 책임자 이름을 적고 [저장]을 누르세요.";
        // 책임자 이름이 비면 문서도 비니 저장하기 전에는 누르지 못한다.
        DraftButton.IsEnabled = p != null;
        // Setting IsChecked on a cycle button that is already checked raises no Checked event, so
        // the hint is set directly as well.
        ShowCycleHint();
    }

    /// <summary>
    /// Quarterly and half-yearly are tested first; with neither checked, the cycle reads as
    /// monthly.
    /// </summary>
    private PlanCycle Cycle =>
        CycleQuarterly.IsChecked == true ? PlanCycle.Quarterly :
        CycleHalf.IsChecked == true ? PlanCycle.HalfYearly : PlanCycle.Monthly;

    private void ShowCycleHint()
    {
        CycleHint.Text = Cycle switch
        {
            PlanCycle.Quarterly =>
                "분기가 끝나면 다음 분기 첫 달(1·4·7·10월) 안에 지난 분기를 점검합니다. 그 달 1일부터 알리고, 기한이 지나면 빨갛게 표시합니다.",
            PlanCycle.HalfYearly =>
                "반기가 끝나면 1월·7월 안에 지난 반기를 점검합니다. 그 달 1일부터 알리고, 기한이 지나면 빨갛게 표시합니다.",
            _ =>
                "매달 1일부터 그달 안에 지난달을 점검합니다(접근 기록 월간 보고서 알림과 하나로 알림). 기한 7일 전 주황, 지나면 빨강."
        };
    }

    private void OnAddHandler(object sender, RoutedEventArgs e)
    {
        var name = NewHandler.Text.Trim();
        // Does nothing for a blank name, or before FillForm has supplied the list.
        if (name.Length == 0 || HandlerList.ItemsSource is not List<HandlerRow> rows) return;
        // Names are compared exactly after trimming; a listed name is ticked again instead of
        // being added twice.
        var existing = rows.FirstOrDefault(r => r.Name == name);
        if (existing != null) { existing.Picked = true; }
        else rows.Add(new HandlerRow { Name = name, Picked = true });
        // 목록이 바뀌었음을 알리려면 원본을 다시 꽂는다.
        HandlerList.ItemsSource = null;
        HandlerList.ItemsSource = rows;
        NewHandler.Text = "";
    }

    private void OnNewHandlerKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) OnAddHandler(sender, e);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Only ticked rows are saved, and hand-added rows carry a null DeviceId; text fields are
        // sent untrimmed.
        var handlers = (HandlerList.ItemsSource as List<HandlerRow> ?? new List<HandlerRow>())
            .Where(r => r.Picked)
            .Select(r => new PlanHandler(r.Name, r.DeviceId, r.Duty))
            .ToList();
        var plan = new PlanInfo(
            OfficerName.Text,
            OfficerTitle.Text,
            OfficerContact.Text,
            handlers,
            Cycle,
            Checker.Text,
            AccessKeep.Text,
            Memo.Text,
            EffectiveDate.Text);

        // The button stays disabled through the save and the refresh; finally re-enables it even
        // when the save fails.
        SaveButton.IsEnabled = false;
        try
        {
            var r = await Ipc.CallAsync("plan-save", plan).ConfigureAwait(true);
            if (!r.Ok)
            {
                InfoStatus.Text = r.Error;
                InfoStatus.Foreground = (Brush)FindResource("Red");
                return;
            }

            // Restores the normal colour that an earlier failure may have turned red.
            InfoStatus.Foreground = (Brush)FindResource("Secondary");
            // 주기가 바뀌면 점검할 항목도 달라지니 다시 불러온다.
            _formLoaded = false;
            _evidenceKey = null;
            await RefreshAsync();
            // FillForm has just rewritten InfoStatus with the save time, so the confirmation is
            // put in front of that text.
            InfoStatus.Text = "저장했습니다. " + InfoStatus.Text;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Plan drafts and check reports are both written to this subfolder of the user's Documents
    /// folder.
    /// </summary>
    private static string ReportDir =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Syvenia 보고서");

    private async void OnDraft(object sender, RoutedEventArgs e)
    {
        DraftButton.IsEnabled = false;
        try
        {
            // The minute-level timestamp keeps drafts made at different times apart; two drafts
            // made in the same minute get the same path.
            var path = System.IO.Path.Combine(ReportDir,
                $"내부 관리계획 초안 {DateTime.Now:yyyy-MM-dd HHmm}.html");
            // A null check id asks for the plan draft rather than a check result report.
            var r = await Ipc.CallAsync("plan-report",
                    new PlanReportArgs(path, null))
                .ConfigureAwait(true);
            if (!r.Ok)
            {
                InfoStatus.Text = r.Error;
                return;
            }

            // Opens the path the service returns, or the requested path if it returns none, with
            // the shell's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(r.As<string>() ?? path)
            { UseShellExecute = true });
            InfoStatus.Text = "계획서 초안을 문서\\Syvenia 보고서 에 저장하고 열었습니다. 회사 사정에 맞게 고쳐 쓰고 책임자가 승인하세요.";
        }
        finally
        {
            DraftButton.IsEnabled = true;
        }
    }

    // ---------- 점검 ----------

    private void FillPeriods(PlanView v)
    {
        // Only the first period is built with true as PeriodRow's second argument.
        var rows = v.Periods.Select((p, i) => new PeriodRow(p, i == 0)).ToList();

        // Priority order: current pick, the period whose evidence is loaded, the due period, then
        // the second listed period. Example: periods A, B, C with no selection, no loaded evidence
        // and no due item give B's key.
        var keep = (PeriodPick.SelectedItem as PeriodRow)?.P.Key
                   ?? _evidenceKey
                   ?? v.Due?.Key
                   ?? rows.Skip(1).FirstOrDefault()?.P.Key;
        // When the labels are unchanged, the old list and its selection are kept, so a refresh
        // does not reset the user's choice.
        var previous = PeriodPick.ItemsSource as List<PeriodRow>;
        if (previous != null &&
            previous.Select(o => o.Text).SequenceEqual(rows.Select(r => r.Text))) return;

        // The flag keeps this change from loading evidence. If keep matches no row, the second row
        // is chosen, and a single-period list ends with nothing selected.
        _settingPeriod = true;
        PeriodPick.ItemsSource = rows;
        PeriodPick.SelectedItem = rows.FirstOrDefault(r => r.P.Key == keep) ?? rows.Skip(1).FirstOrDefault();
        _settingPeriod = false;
    }

    private async void OnPeriod(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code and any made before the page is loaded.
        if (_settingPeriod || !IsLoaded) return;
        _evidenceKey = null;
        await LoadEvidenceAsync();
    }

    private async void OnReload(object sender, RoutedEventArgs e) => await LoadEvidenceAsync();

    /// <summary>
    /// 고른 점검기간의 기록을 회사의 가동 PC 들에서 모은다.
    /// </summary>
    private async Task LoadEvidenceAsync()
    {
        if (_loadingEvidence) return;
        if (PeriodPick.SelectedItem is not PeriodRow row) return;

        _loadingEvidence = true;
        // The placeholder text serves as the progress message and, on failure, as the error
        // display.
        EvidenceEmpty.Visibility = Visibility.Visible;
        EvidenceEmpty.Text = "회사 PC 들에서 이 기간의 기록을 모으는 중…";
        EvidenceList.ItemsSource = null;
        try
        {
            var r = await Ipc.CallAsync("plan-evidence",
                    new PlanEvidenceArgs(row.P.Key))
                .ConfigureAwait(true);
            if (PeriodPick.SelectedItem is PeriodRow now && now.P.Key != row.P.Key)
            {
                _loadingEvidence = false;
                await LoadEvidenceAsync();
                return;
            }

            // The key is recorded even on failure, so RefreshAsync and OnTab do not retry on their
            // own; the reload button does.
            _evidenceKey = row.P.Key;
            if (!r.Ok)
            {
                EvidenceEmpty.Text = r.Error ?? "기록을 모으지 못했습니다.";
                return;
            }

            var ev = r.As<PlanEvidence>()!;
            EvidenceList.ItemsSource = ev.Items.Select(i => new EvidenceRow(i)).ToList();
            EvidenceEmpty.Visibility = Visibility.Collapsed;

            // Fills the checker box only when it is empty, from the plan's checker or else the
            // officer's name, so a name the user typed survives reloads.
            if (CheckerNow.Text.Length == 0)
                CheckerNow.Text = _view?.Plan?.Checker ?? _view?.Plan?.OfficerName ?? "";

            // An earlier check of the same period replaces the due-date part, and PCs that could
            // not be reached are listed at the end.
            var prior = _view?.Checks.FirstOrDefault(c => c.PeriodKey == row.P.Key);
            CheckState.Text = $"{row.P.From} ~ {row.P.To}" +
                              (prior == null
                                  ? $" · 기한 {row.P.DueBy}"
                                  : $" · {prior.At.ToLocalTime():M월 d일} {prior.Checker} 점검함") +
                              (ev.MissingPcs.Count > 0
                                  ? $" · 꺼져 있어 못 모은 PC: {string.Join(", ", ev.MissingPcs)}"
                                  : "");

            // Redraws the due box so its button hides once this period's evidence is on screen.
            if (_view != null) ShowDue(_view);
        }
        finally
        {
            _loadingEvidence = false;
        }
    }

    private async void OnDone(object sender, RoutedEventArgs e)
    {
        if (EvidenceList.ItemsSource is not List<EvidenceRow> rows) return;
        if (PeriodPick.SelectedItem is not PeriodRow row) return;

        // Every item must be ticked; otherwise the unticked titles are shown in red and nothing is
        // sent.
        var notChecked = rows.Where(r => !r.Checked).Select(r => r.I.Title).ToList();
        if (notChecked.Count > 0)
        {
            CheckState.Text = "확인하지 않은 항목이 있습니다: " + string.Join(", ", notChecked);
            CheckState.Foreground = (Brush)FindResource("Red");
            return;
        }

        CheckState.Foreground = (Brush)FindResource("Secondary");
        // Items with a non-blank memo count as findings in the confirmation, and any answer other
        // than OK cancels.
        var noted = rows.Count(r => !string.IsNullOrWhiteSpace(r.Memo));
        if (WpfMsgBox.Show(Window.GetWindow(this),
                $"{row.P.Label} 점검을 마칠까요?\n\n점검자: {CheckerNow.Text.Trim()}\n발견 사항: {noted}건\n(점검 기록과 접근 기록에 남고 바꿀 수 없습니다)",
                "점검 완료", MessageBoxButton.OKCancel, MessageBoxImage.Question) != WMsg.OK)
            return;

        DoneButton.IsEnabled = false;
        try
        {
            // Every row goes out with its item key, tick and memo, together with the free note.
            var args = new PlanCheckArgs(row.P.Key, CheckerNow.Text,
                rows.Select(r => new PlanCheckMark(r.I.Key, r.Checked, r.Memo)).ToList(),
                NoteNow.Text);
            var r = await Ipc.CallAsync("plan-check", args).ConfigureAwait(true);
            if (!r.Ok) { CheckState.Text = r.Error; CheckState.Foreground = (Brush)FindResource("Red"); return; }

            // Keeping the view returned by "plan-check" lets the lookup below see the new check
            // even if the following refresh fails.
            _view = r.As<PlanView>()!;
            NoteNow.Text = "";
            await RefreshAsync();

            // 막 저장한 점검 결과서를 바로 보여 준다.
            var check = _view?.Checks.FirstOrDefault(c => c.PeriodKey == row.P.Key);
            if (check != null) await OpenCheckReportAsync(check);
            SelectTab("history");
        }
        finally
        {
            DoneButton.IsEnabled = true;
        }
    }

    private void OnDueCheck(object sender, RoutedEventArgs e)
    {
        // Without a due item there is nothing to jump to.
        if (_view?.Due is not { } due) return;
        // The due period is selected under _settingPeriod, and the key is cleared so that OnTab
        // performs the load when the check tab becomes selected. If the due period is not listed,
        // the current selection stays.
        if (PeriodPick.ItemsSource is List<PeriodRow> rows &&
            rows.FirstOrDefault(r => r.P.Key == due.Key) is { } row)
        {
            _settingPeriod = true;
            PeriodPick.SelectedItem = row;
            _settingPeriod = false;
        }

        _evidenceKey = null;
        var wasCheck = _tab == "check";
        SelectTab("check");
        if (wasCheck) OnReload(sender, e);
    }

    // ---------- 근거 묶음으로 가기 ----------

    private async void OnDetail(object sender, RoutedEventArgs e)
    {
        // The button's Tag is bound to its row; if the host window is not a MainWindow, the click
        // has no effect.
        if (sender is not Button { Tag: EvidenceRow row }) return;
        if (Window.GetWindow(this) is not MainWindow w) return;
        await w.OpenPageAsync(row.I.Page, row.I.PageArg);
    }

    /// <summary>월간 보고서 버튼 — 접근 기록 화면으로 간다.</summary>
    private async void OnMonthReport(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow w)
            await w.OpenPageAsync("access", null);
    }

    private async void OnCheckReport(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HistoryRow row }) return;
        await OpenCheckReportAsync(row.C);
    }

    private async Task OpenCheckReportAsync(PlanCheck c)
    {
        // The file name joins the first space-separated word of the label, the period key and the
        // check's local time to the minute.
        var path = System.IO.Path.Combine(ReportDir,
            $"점검 결과서 {c.Label.Split(' ')[0]} {c.PeriodKey} {c.At.ToLocalTime():yyyy-MM-dd HHmm}.html");
        // Passing the check's Id requests that check's result report; errors go to the notice
        // banner.
        var r = await Ipc.CallAsync("plan-report",
                new PlanReportArgs(path, c.Id))
            .ConfigureAwait(true);
        if (!r.Ok) { Notice(r.Error); return; }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(r.As<string>() ?? path)
        { UseShellExecute = true });
    }

    // ---------- 탭 ----------

    private async void OnTab(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tab }) return;
        _tab = tab;
        InfoPanel.Visibility = tab == "info" ? Visibility.Visible : Visibility.Collapsed;
        CheckPanel.Visibility = tab == "check" ? Visibility.Visible : Visibility.Collapsed;
        HistoryPanel.Visibility = tab == "history" ? Visibility.Visible : Visibility.Collapsed;

        // Entering the check tab loads evidence only when the page is loaded, nothing is loaded
        // yet and a plan has been saved.
        if (tab == "check" && IsLoaded && _evidenceKey == null && _view?.Plan != null)
            await LoadEvidenceAsync();
        // The due button depends on the open tab, so the due box is redrawn on every switch.
        if (_view != null) ShowDue(_view);
    }

    /// <summary>
    /// A tag other than "check" or "history" selects the info tab. Checking the radio button runs
    /// OnTab through its Checked event, which does not fire if that tab is already checked.
    /// </summary>
    public void SelectTab(string tab)
    {
        (tab == "check" ? TabCheck : tab == "history" ? TabHistory : TabInfo).IsChecked = true;
    }

    /// <summary>EXE 스모크 확인용: 점검 화면을 열고 자동 항목까지 체크한 상태로 만든다.</summary>
    public async Task PrefillCheckAsync()
    {
        await RefreshAsync();
        SelectTab("check");
        // Polls every 250 ms, at most 40 times (about 10 seconds), for OnTab's evidence load; a
        // failed load leaves the list empty and the method returns.
        for (var i = 0; i < 40 && EvidenceList.ItemsSource == null; i++)
            await Task.Delay(250);
        if (EvidenceList.ItemsSource is not List<EvidenceRow> rows) return;
        // Ticks the first three items.
        foreach (var r in rows.Take(3)) r.Checked = true;
        // 눈으로 볼 항목 하나에는 이렇게 적으면 될 것.
        var look = rows.FirstOrDefault(r => r.I.Level is "bad" or "look");
        if (look != null)
        {
            look.Checked = true;
            look.Memo = "본인에게 확인함 — 업무상 필요, 문제 없음";
        }
        // Resetting the source rebuilds the items, so the new ticks and memo are shown.
        EvidenceList.ItemsSource = null;
        EvidenceList.ItemsSource = rows;
    }
}

/*
 * Runs the scanner-inbox screen. RefreshAsync, or any button, gets a ScanView from Ipc and passes
 * it to Apply. Apply picks the visible tabs, falls back to a valid tab, builds the notice, and
 * fills either the document list or the setup pane. The list path wraps inbox, trash or own items
 * in ScanRow objects and rebuilds only when a signature string changes. Selection drives the
 * detail panel and an async preview guarded by _previewFor. Every command goes through RunAsync,
 * which clears both signatures so the returned view is redrawn. ScanDeviceRow and ScanRuleRow are
 * display wrappers for the setup lists.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;
using MessageBox = System.Windows.MessageBox;

namespace Syvenia.Desktop.Pages;

/// <summary>스캐너 받기의 화면. 세 탭이다:
///  · 정비 담당 PC 만 보이는 「받은 문서」 — 전원의 받은 문서함이다. 문서를
///    맡을 사람을 정한다.
///  · 지금 PC 에 맡겨진 문서를 받는 「내게 온 문서」
///  · 받기 설정을 하는 「스캐너 설정」 — 받을 PC(=정비 담당 PC), 허용 복합기,
///    배분 규칙.
///
/// 실제 동작은 전부 Worker 가 한다 — 이 화면은 보여 주고 눌러 시키는 일만 한다.</summary>
public partial class ScanPage : UserControl, IPage
{
    /// <summary>
    /// Last applied view, read by OnTab, OnDelete, OnEmptyTrash, OnAddRule, OnRemoveRule and
    /// OnHost; it stays null until the first successful Apply, and those handlers then return early
    /// or use fallbacks.
    /// </summary>
    private ScanView? _view;
    /// <summary>
    /// The empty value also works as a guard: OnTab ignores Checked events while it is empty, so
    /// Apply can set IsChecked in code without re-entering itself.
    /// </summary>
    private string _tab = ""; // Apply 전까지는 선택이 없음
    /// <summary>같은 모양이면 목록을 새로 만들지 않는다 — 폴링마다 다시 그리지 않아 깜빡이지 않는다.</summary>
    private string _sig = "", _setupSig = "";
    /// <summary>미리보기가 지금 누구 것인가 — 다른 줄로 옮겨 갔는데 늦게 온 답이 그 줄 것을 망치게 하지 않는다.</summary>
    private string? _previewFor;

    public ScanPage() => InitializeComponent();

    /// <summary>목록을 다시 읽는다.</summary>
    public async Task RefreshAsync()
    {
        var r = await Ipc.CallAsync("scan");
        // On failure the previous view and list stay on screen and only the error line changes.
        if (!r.Ok) { ShowError(r.Error); return; }
        Apply(r.As<ScanView>());
    }

    private void Apply(ScanView v)
    {
        _view = v;
        // host means this PC receives and there is no notice; a notice hides the inbox and trash
        // tabs even on the receiving PC.
        var host = v.IsHost && v.Notice is null;
        TabInbox.Visibility = TabTrash.Visibility = host ? Visibility.Visible : Visibility.Collapsed;
        // Setup shows for the host, or for an admin when there is no notice; the tab strip follows
        // it, so a plain user on another PC sees no tabs and only the own-documents list.
        TabSetup.Visibility = host || (v.IsAdmin && v.Notice is null) ? Visibility.Visible : Visibility.Collapsed;
        Tabs.Visibility = TabSetup.Visibility;
        // A count appears only when above zero, e.g. 3 new inbox items give "받은 문서 3" and none
        // gives the bare caption.
        TabInbox.Content = v.Inbox.Count(static i => i.State == ScanState.New) is > 0 and var n
            ? $"받은 문서 {n}" : "받은 문서";
        TabMine.Content = v.Mine.Count(static m => !m.Done) is > 0 and var c
            ? $"내게 온 문서 {c}" : "내게 온 문서";

        // Fall back when no tab is chosen yet, when inbox or trash is selected on a PC that is not
        // the host, or when setup is selected but the tab strip is hidden.
        if (_tab == "" || (!host && _tab is "inbox" or "trash") // 받는 PC 가 아닌데 받은 문서·휴지통 탭에 있다
            || (Tabs.Visibility != Visibility.Visible && _tab == "setup"))
        {
            _tab = ""; // 아래 IsChecked 로 불리는 OnTab 은 아무것도 하지 않는다
            (host ? (System.Windows.Controls.Primitives.ToggleButton)TabInbox : TabMine).IsChecked = true;
            // _tab is set only after IsChecked, so OnTab still sees the empty value; the fallback
            // is inbox on the host and mine elsewhere.
            _tab = host ? "inbox" : "mine";
        }

        // The host, or a view with no host name, gets the general text; otherwise the text names
        // the receiving PC.
        Sub.Text = host || v.HostName is null
            ? "복합기·팩스에서 스캔해 보낸 문서가 여기에 모입니다. 맡을 사람을 정하면 그 사람 PC 로 바로 갑니다. 문서는 회사 PC 사이에서만 오갑니다."
            : $"복합기·팩스 문서는 {v.HostName} PC 의 받은 문서함으로 들어옵니다. 나에게 맡긴 문서가 여기에 오고 ‘문서\\Syvenia 받은 문서’ 폴더에도 저장됩니다.";

        // The first non-null message wins: server notice, then problem, then on the host a
        // "receiving off" hint, then an enabled setup with no devices and anonymous sending off.
        var notice = v.Notice
            ?? v.Problem
            ?? (host && v.Setup is { Enabled: false } ? "아직 받기가 꺼져 있습니다. ‘복합기 설정’에서 기기를 추가하고 받기를 켜 주세요." : null)
            ?? (host && v.Setup is { Enabled: true, Devices.Count: 0, AllowAnonymous: false }
                ? "복합기를 하나 이상 추가해야 받을 수 있습니다. ‘복합기 설정’에서 기기를 추가해 주세요." : null);
        NoticeBox.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = notice ?? "";

        // Only one pane is visible; setup returns early, so list and detail are not touched while
        // setup is shown.
        ListPane.Visibility = _tab == "setup" ? Visibility.Collapsed : Visibility.Visible;
        SetupPane.Visibility = _tab == "setup" ? Visibility.Visible : Visibility.Collapsed;
        if (_tab == "setup") { ApplySetup(v); return; }
        ApplyList(v);
    }

    private void ApplyList(ScanView v)
    {
        // Trash rows get TrashDays from the view so their subtitle can count down; the other rows
        // keep ScanRow's default.
        IEnumerable<ScanRow> rows = _tab switch
        {
            "inbox" => v.Inbox.Select(static i => new ScanRow { I = i }),
            "trash" => v.Trash.Select(i => new ScanRow { I = i, Trash = true, TrashDays = v.TrashDays }),
            _ => v.Mine.Select(static m => new ScanRow { M = m }),
        };
        var list = rows.ToList();
        // The empty-trash bar appears only on the trash tab with at least one row.
        TrashBar.Visibility = _tab == "trash" && list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // 목록이 실제로 바뀌었을 때만 새로 만든다. 폴링마다 목록을 통째로 갈면 고른 줄이
        // 한순간 사라지며 깜빡인다. 내용이 같으면 건드리지 않고, 분이 바뀌면 시간 표시만 새로 그린다.
        var sig = _tab + string.Join("|", list.Select(static r => r.Sig)) + DateTime.Now.Minute;
        // The empty text is updated on every call, even when the list itself is not rebuilt.
        Empty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Empty.Text = _tab switch
        {
            "inbox" => "아직 받은 문서가 없습니다. 복합기에서 ‘스캔해서 보내기’로 이 PC 를 고르면 여기에 나타납니다.",
            "trash" => $"휴지통이 비어 있습니다. 지운 문서는 {v.TrashDays}일 동안 여기에 있다가 저절로 지워집니다.",
            _ => "아직 나에게 맡긴 문서가 없습니다. 받은 문서함에서 나를 맡을 사람으로 정하면 여기에 옵니다.",
        };
        if (sig != _sig)
        {
            _sig = sig;
            var keep = (Items.SelectedItem as ScanRow)?.Id; // 고치던 줄을 잃지 않는다
            // The leading entry with an empty id means no assignee; OnAssign turns it into null.
            People.ItemsSource = new[] { new ScanPerson("", "맡기지 않음") }.Concat(v.People).ToList();
            Items.ItemsSource = list;
            // Restore the previous row by Id, else the first row, else null for an empty list;
            // setting SelectedItem raises OnSelect, which redraws the preview.
            Items.SelectedItem = list.FirstOrDefault(r => r.Id == keep) ?? list.FirstOrDefault();
        }
        // Detail runs on every call so it stays current even when the list was not rebuilt.
        ShowDetail();
    }

    private void OnTab(object? sender, RoutedEventArgs e)
    {
        // Skip events without a string Tag, events raised while _tab is empty (Apply's own
        // selection) and re-selecting the current tab.
        if (sender is not System.Windows.Controls.RadioButton rb || rb.Tag is not string tab
            || _tab == "" || tab == _tab) return;
        _tab = tab;
        _sig = _setupSig = ""; // 다른 모양은 반드시 그린다
        // Clearing the selection stops ApplyList from carrying a row over from the previous tab;
        // this also raises OnSelect.
        Items.SelectedItem = null;
        if (_view is not null) Apply(_view);
    }

    /// <summary>목록을 새로 읽고 주어진 탭을 고른다.</summary>
    public async Task SelectTabAsync(string tab)
    {
        // Refresh first so tab visibility matches the current view; a hidden tab is not checked,
        // which leaves Apply's fallback choice.
        await RefreshAsync();
        // Any unknown name maps to the inbox tab.
        var btn = tab switch
        {
            "mine" => TabMine,
            "trash" => TabTrash,
            "setup" => TabSetup,
            _ => (UIElement)TabInbox,
        };
        if (btn.Visibility == Visibility.Visible) ((System.Windows.Controls.Primitives.ToggleButton)btn).IsChecked = true;
    }

    /// <summary>
    /// Every selection change, including ones made in code by ApplyList and OnTab, reaches
    /// ShowPreviewAsync.
    /// </summary>
    private async void OnSelect(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => await ShowPreviewAsync();

    private ScanRow? Picked => Items.SelectedItem as ScanRow;

    private void ShowDetail()
    {
        var s = Picked;
        // With no selection only the placeholder shows, and the detail fields keep their old text.
        NoPick.Visibility = s is null ? Visibility.Visible : Visibility.Collapsed;
        Detail.Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is null) return;

        DName.Text = s.Name;
        // Rows with I (inbox and trash) describe source, receipt, assignment and completion. Own
        // rows describe who assigned the item and the save path, or that it is still being
        // fetched.
        DInfo.Text = s.I is { } i
            ? $"{i.Source} · {Ipc.When(i.ReceivedAt)} 받음 · {Ipc.Size(i.Size)}"
              + (i.Assignee is null ? "" : $"\n{i.AssignedBy}{(i.AssignedBy == "규칙" ? "" : "님")}이 {i.AssigneeName}님에게 맡김" + (i.Rule is null ? "" : $" ({i.Rule})") + (i.Delivered ? "" : " · PC 가 켜지면 보냅니다"))
              + (i.DoneAt is { } d ? $"\n{Ipc.When(d)} 처리 완료" : "")
            : $"{s.M!.FromName}님 PC 에서 맡김 · {Ipc.When(s.M.AssignedAt)}\n{s.M.Source} · {Ipc.Size(s.M.Size)}"
              + (s.M.SavedPath is { } p ? $"\n저장한 곳: {p}" : s.M.Downloaded ? "" : "\n받는 PC 에서 가져오는 중입니다.");

        // Only inbox rows outside the trash can be assigned.
        var assignable = s.I is not null && !s.Trash;
        AssignBox.Visibility = assignable ? Visibility.Visible : Visibility.Collapsed;
        // The combo is not reset while open or focused, so a polling refresh does not undo a
        // choice in progress.
        if (assignable && !People.IsDropDownOpen && !People.IsKeyboardFocusWithin)
            People.SelectedValue = s.I!.Assignee ?? "";
        AssignButton.Content = s.I?.Assignee is null ? "맡기기" : "다시 맡기기";

        OpenButton.Visibility = s.Trash ? Visibility.Collapsed : Visibility.Visible;
        // Own rows not yet downloaded cannot be opened; inbox rows have no such check.
        OpenButton.IsEnabled = s.M?.Downloaded ?? true;
        FolderButton.Visibility = s.M?.SavedPath is null ? Visibility.Collapsed : Visibility.Visible;
        DoneButton.Visibility = s.Trash ? Visibility.Collapsed : Visibility.Visible;
        // The button toggles: an item already done offers to go back to not done.
        DoneButton.Content = s.I?.State == ScanState.Done || s.M?.Done == true ? "처리 전으로" : "처리 완료";
        RestoreButton.Visibility = s.Trash ? Visibility.Visible : Visibility.Collapsed;
        DeleteButton.Visibility = s.Trash ? Visibility.Collapsed : Visibility.Visible;
        // Inbox items move to the trash; own items are only removed from this user's list.
        DeleteButton.Content = s.M is null ? "휴지통으로" : "내 목록에서 지우기";
    }

    private async Task ShowPreviewAsync()
    {
        ShowDetail();
        var s = Picked;
        if (s is null || s.Id == _previewFor) return; // 처리 표시만 바뀐 자리는 다시 그리지 않는다
        // Claim the row before the await so a later selection invalidates this request.
        _previewFor = s.Id;
        Preview.Source = null;
        PreviewNone.Visibility = Visibility.Visible;
        PreviewIcon.Text = s.Icon;
        PreviewText.Text = s.M?.Downloaded == false ? "받는 중입니다" : "미리보기를 만드는 중…";
        if (s.M?.Downloaded == false) { _previewFor = null; return; } // 아직 받는 중이다 — 미리보기도 만들지 않는다

        // The second argument is true for own rows and false for inbox rows.
        var r = await Ipc.CallAsync("scan-preview", new ScanItemArgs(s.Id, s.M is not null));
        if (_previewFor != s.Id) return; // 답이 오는 사이 다른 줄을 골랐다
        // A failed call and an empty answer both count as no preview.
        var b64 = r.Ok ? r.As<string>() : null;
        if (string.IsNullOrEmpty(b64))
        {
            PreviewText.Text = "미리보기가 없는 형식입니다.\n[열기]로 확인해 주세요.";
            return;
        }
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // 파일을 붙들지 않는다
        // The answer is base64 bytes, decoded into an in-memory stream.
        img.StreamSource = new MemoryStream(Convert.FromBase64String(b64));
        img.EndInit();
        Preview.Source = img;
        PreviewNone.Visibility = Visibility.Collapsed;
    }

    private async void OnAssign(object sender, RoutedEventArgs e)
    {
        if (Picked?.I is not { } it) return;
        // The empty id of the "맡기지 않음" entry is sent as null.
        var to = People.SelectedValue as string;
        await RunAsync(AssignButton, "scan-assign", new ScanAssignArgs(it.Id, string.IsNullOrEmpty(to) ? null : to));
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        var s = Picked;
        if (s is null) return;
        // 저장한 파일이 있으면 그것을 쓴다 — 이미 열어 본 것을 다시 받아 오지 않는다.
        if (s.M?.SavedPath is { } saved && File.Exists(saved)) { Launch(saved); return; }

        // 임시 폴더 안 문서마다 같은 자리로 받는다 — 열 때마다 새로 받아 덮어쓴다.
        var temp = Path.Combine(Path.GetTempPath(), "Syvenia 받은 문서", SafeNames.FileName(s.Id, "문서"),
                                SafeNames.FileName(s.Name, "스캔 문서.pdf"));

        // Disabled during the transfer so a second click cannot start another download to the same
        // temp path; finally restores caption and state even on failure.
        OpenButton.IsEnabled = false;
        try
        {
            // Progress is an integer percentage, e.g. Done 3 of Total 4 gives 75%; a zero Total
            // shows plain text.
            var r = await Ipc.CallAsync("scan-open", new ScanOpenArgs(s.Id, temp, s.M is not null, false),
                new Progress<JobProgress>(p =>
                    OpenButton.Content = p.Total > 0 ? $"여는 중 {p.Done * 100 / p.Total}%" : "여는 중…"));
            if (!r.Ok) { ShowError(r.Error); return; }
            // Clears any earlier error before launching.
            ShowError(null);
            Launch(temp);
        }
        finally
        {
            OpenButton.IsEnabled = true;
            OpenButton.Content = "열기";
        }
    }

    private void OnFolder(object sender, RoutedEventArgs e)
    {
        var p = Picked?.M?.SavedPath;
        if (p is not null && File.Exists(p))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{p}\""));
        else ShowError("저장한 파일을 찾을 수 없습니다. 옮기거나 지웠다면 [열기]로 다시 받을 수 있습니다.");
    }

    private void Launch(string path)
    {
        try
        {
            // 실행될 수 있는 파일은 열지 않고 탐색기에서 그 파일을 가리켜 준다.
            if (SafeNames.IsRisky(path)) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only Win32Exception and InvalidOperationException become this message; other
            // exceptions are not caught here.
            ShowError($"이 파일을 열 프로그램이 없습니다: {Path.GetFileName(path)}");
        }
    }

    private async void OnDone(object sender, RoutedEventArgs e)
    {
        if (Picked is { } s) await RunAsync(DoneButton, "scan-done", new ScanItemArgs(s.Id, s.M is not null));
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var s = Picked;
        if (s is null) return;
        // Without a loaded view the message uses 30 days.
        var msg = s.M is null
            ? $"‘{s.Name}’ 을(를) 휴지통으로 옮길까요?\n{_view?.TrashDays ?? 30}일 안에는 되살릴 수 있습니다."
            : $"‘{s.Name}’ 을(를) 내 목록에서 지울까요?\n받은 문서함과 이미 저장한 파일은 그대로 남습니다.";
        if (MessageBox.Show(Window.GetWindow(this), msg, "받은 문서함",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunAsync(DeleteButton, "scan-delete", new ScanItemArgs(s.Id, s.M is not null));
    }

    private async void OnEmptyTrash(object sender, RoutedEventArgs e)
    {
        var n = _view?.Trash.Count ?? 0;
        // Cancel is the default result, so pressing Enter does not empty the trash.
        if (MessageBox.Show(Window.GetWindow(this),
                $"휴지통의 문서 {n}개를 모두 완전히 지웁니다. 비우면 되살릴 수 없습니다.\n\n"
                + "한 번 덮어쓴 뒤 삭제하고 ‘파기 기록’에 남깁니다. SSD 는 덮어쓰기로 완전 복구 불가를 보장하지 않습니다.\n\n"
                + "정말 비울까요?", "휴지통 비우기", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
            != MessageBoxResult.OK) return;
        // The empty-string argument takes RunAsync's string branch.
        await RunAsync(EmptyTrashButton, "scan-trash-empty", "");
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        if (Picked is { } s) await RunAsync(RestoreButton, "scan-restore", s.Id);
    }

    // ── 받기 설정 ──────────────────────────────────────────────────────

    private void ApplySetup(ScanView v)
    {
        // A null Setup hides the receiving settings; the host picker depends only on IsAdmin.
        var s = v.Setup;
        HostSetup.Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        HostPick.Visibility = v.IsAdmin ? Visibility.Visible : Visibility.Collapsed;

        // 설정 칸이 다시 그려지면 적던 글자나 열린 선택을 잃는다. 모양이 같으면 다시 그리지
        // 않아 고르던 것을 지킨다. 추가·빼기 같은 실제 바뀜은 항상 그린다.
        var sig = JsonSerializer.Serialize(s) + v.HostDevice + v.Running + v.Problem;
        // With an equal signature nothing is touched, including the host combo.
        if (sig == _setupSig) return;
        _setupSig = sig;

        HostBox.ItemsSource = v.People;
        HostBox.SelectedValue = v.HostDevice;
        // The host combo is filled even when there is no setup to show.
        if (s is null) return;

        EnabledBox.IsChecked = s.Enabled;
        AnonBox.IsChecked = s.AllowAnonymous;
        if (!PortBox.IsKeyboardFocusWithin) PortBox.Text = s.Port.ToString(); // 적던 숫자를 되돌리지 않는다
        // Several addresses are joined with "또는"; none gives a not-found text in place of the
        // address.
        var address = s.Addresses.Count > 0 ? string.Join(" 또는 ", s.Addresses) : "(이 PC 의 사내 IP 를 찾지 못했습니다)";
        // Enabled but not running shows the problem, or a starting text when there is none.
        RunText.Text = s.Enabled
            ? (v.Running ? $"받는 중 · 주소 {address} · 포트 {s.Port}" : v.Problem ?? "켜는 중…")
            : "꺼져 있습니다. 켜면 복합기에서 이 PC 로 보낼 수 있습니다.";
        // Every device row shows the same address and port.
        Devices.ItemsSource = s.Devices.Select(d => new ScanDeviceRow(d, address, s.Port)).ToList();

        // A rule whose assignee is not among People shows as an unknown person.
        string Name(string? id) => v.People.FirstOrDefault(p => p.DeviceId == id)?.Name ?? "알 수 없는 사람";
        // Rules are numbered from 1 in list order, e.g. a device rule first reads "1.  ‘name’ 에서
        // 보낸 문서는 → person".
        Rules.ItemsSource = s.Rules.Select((r, i) => new ScanRuleRow(r, $"{i + 1}.  "
            + (r.Kind == ScanRuleKind.Device
                ? $"‘{s.Devices.FirstOrDefault(d => d.Id == r.Match)?.Name}’ 에서 보낸 문서는"
                : $"파일 이름이 ‘{r.Match}’ 로 시작하면")
            + $" → {Name(r.Assignee)}")).ToList();
        RulesEmpty.Visibility = s.Rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        RuleDevice.ItemsSource = s.Devices;
        // Keep the user's choice; default to the first entry only when nothing is selected.
        if (RuleDevice.SelectedIndex < 0 && s.Devices.Count > 0) RuleDevice.SelectedIndex = 0;
        RulePerson.ItemsSource = v.People;
        if (RulePerson.SelectedIndex < 0 && v.People.Count > 0) RulePerson.SelectedIndex = 0;
    }

    /// <summary>
    /// Each setup call sets one field and passes null for the other two.
    /// </summary>
    private async void OnEnabled(object sender, RoutedEventArgs e) =>
        await RunAsync(EnabledBox, "scan-setup", new ScanSetupArgs(EnabledBox.IsChecked == true, null, null));

    private async void OnAnon(object sender, RoutedEventArgs e) =>
        await RunAsync(AnonBox, "scan-setup", new ScanSetupArgs(null, null, AnonBox.IsChecked == true));

    private async void OnPort(object sender, RoutedEventArgs e)
    {
        // Only the number format is checked here before sending.
        if (!int.TryParse(PortBox.Text.Trim(), out var p)) { ShowError("포트는 숫자로 적어 주세요."); return; }
        await RunAsync(PortBox, "scan-setup", new ScanSetupArgs(null, p, null));
    }

    private async void OnAddDevice(object sender, RoutedEventArgs e)
    {
        // The name box is cleared only on success, so a rejected name stays for correction.
        if (await RunAsync((Control)sender, "scan-device-add", DeviceName.Text.Trim())) DeviceName.Text = "";
    }

    private async void OnRemoveDevice(object sender, RoutedEventArgs e)
    {
        // The button's Tag is its bound ScanDeviceRow.
        if (sender is not Button { Tag: ScanDeviceRow row }) return;
        if (MessageBox.Show(Window.GetWindow(this),
                $"‘{row.D.Name}’ 을(를) 뺄까요?\n그 기기에서는 더 이상 보낼 수 없고, 그 기기 규칙도 함께 빠집니다.",
                "복합기 빼기", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunAsync((Control)sender, "scan-device-remove", row.D.Id);
    }

    private void OnRuleKind(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RulePrefix is null) return; // 화면을 짜는 중에 먼저 불린다
        // 종류를 바꾸면 기기 칸과 글머리 칸을 바꿔 보여 준다.
        var isPrefix = (RuleKind.SelectedItem as ComboBoxItem)?.Tag is "Prefix";
        // The prefix box shows when the Prefix item is chosen; otherwise the device combo shows.
        RulePrefix.Visibility = isPrefix ? Visibility.Visible : Visibility.Collapsed;
        RuleDevice.Visibility = isPrefix ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnAddRule(object sender, RoutedEventArgs e)
    {
        // Rules are sent as one whole list: the current rules from the last view plus the new one
        // at the end, so it ranks last.
        if (_view?.Setup is not { } s) return;
        var kind = (RuleKind.SelectedItem as ComboBoxItem)?.Tag is "Prefix" ? ScanRuleKind.Prefix : ScanRuleKind.Device;
        // With no device selected the match is an empty string.
        var match = kind == ScanRuleKind.Prefix ? RulePrefix.Text.Trim() : RuleDevice.SelectedValue as string ?? "";
        var to = RulePerson.SelectedValue as string;
        if (to is null) { ShowError("맡을 사람을 골라 주세요."); return; }
        var rules = new List<ScanRule>(1 + s.Rules.Count);
        rules.AddRange(s.Rules);
        rules.Add(new ScanRule(kind, match, to));
        // The prefix box is cleared only on success.
        if (await RunAsync((Button)sender, "scan-rules", new ScanRulesArgs(rules)))
            RulePrefix.Text = "";
    }

    private async void OnRemoveRule(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ScanRuleRow row } || _view?.Setup is not { } s) return;
        // Sends the remaining rules as the full new list.
        var rules = s.Rules.Where(r => r != row.R).ToList();
        await RunAsync((Button)sender, "scan-rules", new ScanRulesArgs(rules));
    }

    private async void OnHost(object sender, RoutedEventArgs e)
    {
        var to = HostBox.SelectedValue as string;
        if (to is null || to == _view?.HostDevice) return; // 다시 고른 것과 같은 자리
        if (MessageBox.Show(Window.GetWindow(this),
                "받은 문서함 PC 를 바꿀까요?\n지금 PC 의 받기는 꺼지고, 새 PC 에서 복합기 기기·규칙을 다시 만들어야 합니다. 이미 받은 문서는 지금 PC 에 남습니다.",
                "받은 문서함 PC", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunAsync((Control)sender, "scan-host", to);
    }

    /// <summary>
    /// Shared path for every command: disable the control, call the worker, apply the returned view
    /// on success, and re-enable the control in finally.
    /// </summary>
    private async Task<bool> RunAsync<T>(Control c, string command, T arg)
    {
        c.IsEnabled = false;
        try
        {
            // String arguments go to CallAsync's string overload; everything else goes to the
            // generic one.
            var r = arg is string s
                ? await Ipc.CallAsync(command, s)
                : await Ipc.CallAsync(command, arg);
            _sig = _setupSig = ""; // 그린 적 없는 모양으로 둔다 — 다음 Apply 가 반드시 다시 그린다
            if (!r.Ok) { ShowError(r.Error); return false; }
            ShowError(null);
            // An answer without a view still returns true and leaves the screen as it was until
            // the next refresh.
            if (r.As<ScanView>() is { } v) Apply(v);
            return true;
        }
        finally { c.IsEnabled = true; }
    }

    /// <summary>
    /// Null hides the error line; any text shows it.
    /// </summary>
    private void ShowError(string? text) { Error.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible; Error.Text = text ?? ""; }
}

public sealed class ScanRow
{
    public ScanItem? I { get; init; }
    public ScanMine? M { get; init; }
    public bool Trash { get; init; }
    public int TrashDays { get; init; } = 30;

    public string? Id => I?.Id ?? M?.Id;
    /// <summary>
    /// Base name plus extension; missing parts become empty.
    /// </summary>
    public string Name => I?.FileName ?? M?.FileName ?? "";
    /// <summary>지운 문서는 남은 시간을 보여 준다 — 시간이 지나면 스스로 지워진다는 것을 화면으로 알린다.</summary>
    public string Sub => Trash
        ? $"{Math.Max(0, (int)((I?.ReceivedAt ?? DateTimeOffset.Now).AddDays(TrashDays) - DateTimeOffset.Now).TotalDays)}일 뒤에 자동으로 지워짐"
        : I is { } i
            ? $"{i.Source} · {Ipc.When(i.ReceivedAt)} 받음" + (i.Delivered ? "" : " · 보내는 중")
            : $"{M!.FromName}님 · {Ipc.When(M.AssignedAt)}" + (M.Downloaded ? "" : " · 받는 중");
    /// <summary>
    /// Trash overrides any state; own rows show either done or new.
    /// </summary>
    public string State => I?.State switch
    {
        _ when Trash => "휴지통",
        ScanState.Done => "처리 완료",
        ScanState.Assigned => "맡김",
        _ when M is not null => M.Done ? "처리 완료" : "새 문서",
        _ => "받음",
    };
    /// <summary>
    /// Bold when an own row is not done, or an inbox row is New and not in the trash.
    /// </summary>
    public bool Alert => I is null ? !(M?.Done ?? true) : I.State == ScanState.New && !Trash;
    /// <summary>문서 종류 아이콘.</summary>
    public string Icon => Path.GetExtension(Name).ToLowerInvariant() switch { ".pdf" => "Pdf", ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp" => "Img", ".doc" or ".docx" or ".xls" or ".xlsx" or ".hwp" or ".hwpx" => "Doc", _ => "File" };
    /// <summary>
    /// Size is shown only for rows with I.
    /// </summary>
    public string Mark => I is null ? "" : Ipc.Size(I.Size);

    /// <summary>줄의 내용을 나타내는 값 — 같으면 목록을 다시 그리지 않는다.</summary>
    public string Sig => ((object?)I ?? M)?.ToString() ?? "";
}

/// <summary>
/// Device row for the setup list, pairing the device with the address and port text shown under its
/// name.
/// </summary>
public sealed class ScanDeviceRow
{
    public ScanDeviceRow(ScanDevice d, string address, int port)
    {
        D = d;
        Box = $"{address} 의 {port}번";
    }

    public ScanDevice D { get; }
    public string Box { get; }
}

public sealed class ScanRuleRow
{
    /// <summary>
    /// The suffix reminds users that rules are checked from the top down.
    /// </summary>
    public ScanRuleRow(ScanRule r, string text) { R = r; Text = text + "  (위에서부터 먼저)"; }
    public ScanRule R { get; }
    public string Text { get; }
}

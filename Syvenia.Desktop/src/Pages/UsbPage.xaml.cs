/*
 * Fetches a USB view through Ipc and draws three sections from it: an administrator inbox of
 * requests, a file and reason form shown when writing is blocked, and the user's own requests with
 * a drive picker for copying. Refresh, send, decide and copy all end by passing a fresh UsbView to
 * Apply, so Apply is the one place that sets visibility and builds rows. Apply rebuilds a list
 * only when its signature string changes, and carries typed minutes, notes and chosen drives over
 * to the new rows by request Id. Picked paths live in _picked, which ShowPicked redraws after
 * every change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// USB 반출 — 서버가 입구를 막은 PC 에서 요청·승인·복사를 한 데 모은다.
public partial class UsbPage : UserControl, IPage
{
    public UsbPage() => InitializeComponent();

    /// <summary>
    /// Picked paths in pick order; OnPick keeps it at 50 entries at most and skips paths already
    /// present, ignoring case.
    /// </summary>
    readonly List<string> _picked = [];

    // 승인함의 줄을 다시 만들면 보이는 시간·적어 둔 분·사유·열린 입력칸이
    // 초기화된다. 내용이 그대로면 건드리지 않는다.
    string _inboxSig = "";
    /// <summary>
    /// Besides Id, state and Sent, this signature includes copy counts and the drive list, so
    /// plugging in a stick rebuilds the rows and their drive choices.
    /// </summary>
    string _mineSig = "";

    public async Task RefreshAsync()
    {
        var r = await Ipc.CallAsync("usb");
        // On failure the previous view stays on screen and only the error line changes.
        if (!r.Ok) { ShowError(r.Error); return; }
        Apply(r.As<UsbView>());
    }

    void Apply(UsbView v)
    {
        // Example: Blocked=false, IsAdmin=false and no Notice shows the built-in explanation,
        // while Blocked=true with no Notice hides the box and the text falls through to "".
        NoticeBox.Visibility = v.Notice is not null || (!v.Blocked && !v.IsAdmin)
            ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = v.Notice
            ?? (!v.Blocked && !v.IsAdmin
                ? "이 PC 는 USB 쓰기가 막혀 있지 않아 승인 없이 복사할 수 있습니다. "
                  + "회사에서 USB 막기를 켜면 여기서 반출 승인을 요청합니다."
                : null)
            ?? "";

        InboxSection.Visibility = v.IsAdmin && v.Notice is null ? Visibility.Visible : Visibility.Collapsed;
        var waiting = v.Inbox.Count(r => r.State == UsbRequestState.Pending);
        InboxLabel.Text = waiting > 0 ? $"승인할 요청 · {waiting}건 기다리는 중" : "받은 요청";
        InboxEmpty.Visibility = v.Inbox.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Whole minutes since the Unix epoch, appended to both signatures so rows built from v.Now
        // are rebuilt at most once a minute even when no request changed.
        var min = v.Now.ToUnixTimeSeconds() / 60;
        var inboxSig = string.Join("|", v.Inbox.Select(r => $"{r.Id}{r.State}{r.Sent}")) + min;
        if (inboxSig != _inboxSig)
        {
            _inboxSig = inboxSig;
            // Rows now on screen keyed by request Id, or empty on first render; ToDictionary
            // throws if an Id repeats.
            var keep = (Inbox.ItemsSource as List<UsbInboxRow>)?.ToDictionary(x => x.R.Id) ?? [];
            Inbox.ItemsSource = v.Inbox.Select(r =>
            {
                var row = new UsbInboxRow(r, v.Now);
                // Only requests still in the inbox keep what the admin typed; vanished requests
                // lose their input.
                if (keep.TryGetValue(r.Id, out var k)) { row.Minutes = k.Minutes; row.Note = k.Note; }
                return row;
            }).ToList();
        }

        RequestSection.Visibility = v.Blocked ? Visibility.Visible : Visibility.Collapsed;

        MineSection.Visibility = v.Mine.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var mineSig = string.Join("|", v.Mine.Select(r => $"{r.Id}{r.State}{r.Sent}{r.Copies}"))
                 + string.Join(",", v.Drives) + min;
        if (mineSig != _mineSig)
        {
            _mineSig = mineSig;
            var keep = (Mine.ItemsSource as List<UsbMineRow>)?.ToDictionary(x => x.R.Id) ?? [];
            // A remembered drive survives only while it is still in the drive list, so pulling the
            // stick resets the choice to null.
            Mine.ItemsSource = v.Mine.Select(r =>
                new UsbMineRow(r, v.Now, v.Drives)
                {
                    Drive = keep.TryGetValue(r.Id, out var k) && k.Drive is { } d && v.Drives.Contains(d) ? d : null,
                }).ToList();
        }
    }

    void OnPick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "USB 로 가져갈 파일 고르기" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // With 48 already picked and 5 new files chosen, only the first 2 are added; the rest are
        // dropped without a message.
        foreach (var f in dlg.FileNames)
            if (!_picked.Contains(f, StringComparer.OrdinalIgnoreCase) && _picked.Count < 50)
                _picked.Add(f);
        ShowPicked();
    }

    void OnUnpick(object sender, RoutedEventArgs e)
    {
        // List.Remove drops the first entry equal to the path by ordinal comparison.
        if (sender is Button { Tag: PickedFile p }) _picked.Remove(p.Path);
        ShowPicked();
    }

    /// 고른 파일과 반출 사유를 미리 채운다.
    public void Prefill(IEnumerable<string> files, string reason)
    {
        // Only paths that exist now are added, with no duplicate or count check, and the reason
        // replaces any text already typed.
        _picked.AddRange(files.Where(File.Exists));
        Reason.Text = reason;
        ShowPicked();
    }

    void ShowPicked()
    {
        Picked.ItemsSource = _picked.Select(p => new PickedFile(p)).ToList();
        PickHint.Text = _picked.Count == 0 ? "USB 로 가져갈 파일을 고르세요. 한 번에 50개까지."
                                           : $"고른 파일 {_picked.Count}개";
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        if (_picked.Count == 0) { ShowError("반출할 파일을 골라 주세요."); return; }
        if (string.IsNullOrWhiteSpace(Reason.Text)) { ShowError("반출 사유를 적어 주세요."); return; }
        // The finally block restores the button and its label whether the call fails, succeeds or
        // throws.
        SendButton.IsEnabled = false;
        try
        {
            // Progress shows an integer percent, e.g. 3 of 8 done gives 37%; with Total 0 it shows
            // a plain waiting label.
            var r = await Ipc.CallAsync("usb-request", new UsbRequestArgs([.. _picked], Reason.Text.Trim()),
                new Progress<JobProgress>(p => SendButton.Content =
                    p.Total > 0 ? $"파일 확인 중 {p.Done * 100 / p.Total}%" : "파일 확인 중…"));
            // On failure the picked files and reason stay in place for another try.
            if (!r.Ok) { ShowError(r.Error); return; }
            ShowError(null);
            _picked.Clear();
            Reason.Text = "";
            ShowPicked();
            Apply(r.As<UsbView>());
        }
        finally { SendButton.IsEnabled = true; SendButton.Content = "승인 요청 보내기"; }
    }

    Task OnDecideAsync(object sender, bool approve)
    {
        if (sender is not Button b || b.Tag is not UsbInboxRow row) return Task.CompletedTask;
        return DecideAsync(b, row, approve);
    }

    async Task DecideAsync(Button b, UsbInboxRow row, bool approve)
    {
        b.IsEnabled = false;
        // Minutes and Note go as typed in the row, also when rejecting.
        var r = await Ipc.CallAsync("usb-decide", new UsbDecideArgs(row.R.Id, approve, row.Minutes, row.Note));
        b.IsEnabled = true;
        if (!r.Ok) { ShowError(r.Error); return; }
        ShowError(null);
        Apply(r.As<UsbView>());
    }

    async void OnApprove(object sender, RoutedEventArgs e) => await OnDecideAsync(sender, true);

    async void OnReject(object sender, RoutedEventArgs e)
    {
        // Only rejection asks for confirmation; Cancel or closing the box stops it, while approval
        // goes straight through.
        if (sender is Button { Tag: UsbInboxRow row }
            && MessageBox.Show(Window.GetWindow(this),
                $"{row.R.UserName}님의 반출 요청을 거절할까요?", "USB 반출 거절",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        await OnDecideAsync(sender, false);
    }

    async void OnCopy(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not UsbMineRow row) return;
        // Drive stays null until the user picks one.
        if (row.Drive is not string d) { ShowError("USB 를 꽂고 골라 주세요."); return; }
        b.IsEnabled = false;
        try
        {
            var r = await Ipc.CallAsync("usb-copy", new UsbCopyArgs(row.R.Id, d),
                new Progress<JobProgress>(p => b.Content =
                    p.Total > 0 ? $"복사 중 {p.Done * 100 / p.Total}%" : "복사 중…"));
            if (!r.Ok) { ShowError(r.Error); return; }
            var res = r.As<UsbCopyResult>();
            // Per-file failures fill the error line even when some files were copied; with no
            // failures the line is cleared.
            ShowError(res.Failed.Count > 0 ? string.Join("\n", res.Failed) : null);
            if (res.Saved.Count > 0)
                MessageBox.Show(Window.GetWindow(this),
                    $"USB 에 {res.Saved.Count}개를 복사했습니다.\n\n"
                    + string.Join("\n", res.Saved.Select(Path.GetFileName)), "USB 반출",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            // A new view is fetched because the copy result carries only the Saved and Failed
            // lists.
            await RefreshAsync();
        }
        finally { b.IsEnabled = true; b.Content = "USB 로 복사"; }
    }

    void ShowError(string? text)
    {
        // Null hides the error line; any string, even an empty one, shows it.
        Error.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        Error.Text = text ?? "";
    }
}

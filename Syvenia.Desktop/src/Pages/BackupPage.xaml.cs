/*
 * Fetches the backup state over Ipc as a BackupView and pushes it into the page's controls through
 * Apply. Each write handler sends one command and applies the view that comes back. _full caches
 * the last full response: company disks and restorable backups are read only from it, and
 * RefreshAsync reuses it for up to one minute before asking for a full load again. The two drill
 * buttons share one _drilling flag, so only one drill round runs at a time. Each round streams
 * progress into its box and then does a light reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;
using System.Windows.Media;
using Microsoft.Win32;

namespace Syvenia.Desktop.Pages;

public partial class BackupPage : UserControl, IPage {
    /// <summary>
    /// Replaced only when Apply gets full = true, so light loads and most writes keep the older
    /// company and restore lists; until the first full load it is null, which hides the company
    /// section and leaves the restore list empty.
    /// </summary>
    private BackupView? _full;    // last full response: company disks and restorable backups
    /// <summary>
    /// Local time of the last full apply; RefreshAsync measures the cache age from it.
    /// </summary>
    private DateTime _fullAt;
    private bool _applying;       // suppress change events while loading
    private bool _drilling;       // a backup-drill round is running
    private bool _peerDrillShown; // a peer drill result (live or seeded) is on screen

    public BackupPage() => InitializeComponent();

    /// <summary>
    /// Example: a full load at 10:00:00 and a refresh at 10:00:45 gives a light load; a refresh at
    /// 10:01:05 is more than a minute later, so it asks for a full load.
    /// </summary>
    public async Task RefreshAsync() =>
        await LoadAsync(full: _full is null || DateTime.Now - _fullAt > TimeSpan.FromMinutes(1));

    /// <summary>
    /// A full load sends the argument "full" and a light load sends null; either way an error
    /// leaves the current screen untouched except for the error line.
    /// </summary>
    private async Task LoadAsync(bool full) {
        var response = await Ipc.CallAsync("backup", full ? "full" : null);
        if (!response.Ok) { ShowError(response.Error); return; }
        Apply(response.As<BackupView>(), full);
    }

    private void Apply(BackupView v, bool full) {
        // Only full responses refresh the cache and its timestamp, which keeps the one-minute rule
        // in RefreshAsync correct.
        if (full) { _full = v; _fullAt = DateTime.Now; }
        ShowError(null);

        // 내 백업 상태 (항상 최신)
        MyDisks.ItemsSource = v.MyDisks.Select(d => new DiskRow(d)).ToList();
        MyDisksEmpty.Visibility = v.MyDisks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LowSpace.Text = v.MyLowSpace.Count > 0
            ? "공간이 부족합니다: " + string.Join(", ", v.MyLowSpace) : "";
        LowSpace.Visibility = v.MyLowSpace.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Read from the cache rather than from v, because light responses are not relied on to
        // carry company disks.
        var companyDisks = _full?.CompanyDisks;
        CompanySection.Visibility =
            companyDisks is { Count: > 0 }
                ? Visibility.Visible : Visibility.Collapsed;
        CompanyDisks.ItemsSource =
            companyDisks?.Select(p => new PcDiskRow(p)).ToList();

        // 맡아 둔 곳 — 항상 최신이라 백그라운드 새로고침에서도 따라온다
        ExternalSection.Visibility = v.IsSpaceHost ? Visibility.Visible : Visibility.Collapsed;
        ExternalDisks.ItemsSource = v.ExternalDisks.Select(e => new ExternalRow(e)).ToList();

        // Drives already registered as external backup disks are left out of the add list, and
        // entries with no drive are skipped. Example: with E: and F: present and E: registered,
        // only F: is offered.
        var registered = v.ExternalDisks.Select(e => e.Drive)
            .Where(d => d is not null).ToHashSet()!;
        var choices = v.Drives.Where(d => !registered.Contains(d.Drive))
            .Select(d => new DriveRow(d)).ToList();
        // Keeps the user's pick across refreshes by drive letter. If that drive is gone, the first
        // choice is selected, or nothing when the list is empty.
        var keep = (DrivePick.SelectedItem as DriveRow)?.D.Drive;
        DrivePick.ItemsSource = choices;
        DrivePick.SelectedItem = choices.FirstOrDefault(d => d.D.Drive == keep)
                                 ?? choices.FirstOrDefault();
        ExternalStatusBox.Visibility = v.ExternalStatus is null ? Visibility.Collapsed : Visibility.Visible;
        ExternalStatus.Text = v.ExternalStatus ?? "";
        ExternalConfirm.Visibility = v.ExternalNeedsConfirm ? Visibility.Visible : Visibility.Collapsed;
        StaleBox.Visibility = v.ExternalWarning is null ? Visibility.Collapsed : Visibility.Visible;
        StaleText.Text = v.ExternalWarning ?? "";
        DrillHint.Text = v.DrillHint ?? "";
        DrillHint.Visibility = v.DrillHint is null ? Visibility.Collapsed : Visibility.Visible;

        // Setting SelectedItem in code raises SelectionChanged; the flag makes OnStaleDays ignore
        // it so a load never writes the value straight back. The choice list is built only once.
        _applying = true;
        StalePick.ItemsSource ??= BackupRules.StaleChoices.Select(d => $"{d}일").ToList();
        StalePick.SelectedItem = $"{v.StaleDays}일";
        _applying = false;

        // 복구 연습은 1분 새로고침(full=null)에도 화면에 남아 있고 진행 중이던 라운드는
        // 안 건드린다. 집에 적혀 있던 연습은 화면이 한 번도 그 결과를 보여 주지 않았을
        // 때만 그려서 새 라운드의 진행 표시를 덮지 않는다.
        PeerDrillButton.IsEnabled = v.Holders.Any(h => h.Online) && !_drilling;
        if (!_peerDrillShown && v.PeerDrillAt is { } peerAt) {
            PeerDrillBox.Visibility = Visibility.Visible;
            PeerDrillText.Text = $"마지막 복구 연습 {Ipc.When(peerAt)} · {v.PeerDrillResult}";
            PeerDrillText.Foreground = (Brush)FindResource(v.PeerDrillOk ? "Ink" : "Red");
        }

        // 백업할 폴더
        Folders.ItemsSource = v.Folders;
        // Each holder shows its last sync time, or "보내는 중" when it has none, plus "· 꺼짐" when it
        // is offline.
        var holders = v.Holders.Count == 0
            ? "아직 맡긴 PC 없음"
            : "맡긴 PC: " + string.Join(", ", v.Holders.Select(h =>
                h.UserName + (h.SyncedAt is { } at ? " (" + Ipc.When(at) + ")" : " (보내는 중)") +
                (h.Online ? "" : " · 꺼짐")));
        // With no folders, the prompt to add one replaces the holder list, and the run button is
        // disabled.
        PeerSummary.Text = v.Folders.Count == 0
            ? "백업할 폴더를 추가해 주세요."
            : holders;
        RunButton.IsEnabled = v.Folders.Count > 0;
        PeerStatusBox.Visibility = v.Status is null ? Visibility.Collapsed : Visibility.Visible;
        PeerStatus.Text = v.Status ?? "";
        PeerConfirm.Visibility = v.NeedsConfirm ? Visibility.Visible : Visibility.Collapsed;

        // 돌려받기
        var restorable = _full?.Restorable ?? [];
        Restorable.ItemsSource = restorable.Select(h => new RestoreRow(h)).ToList();
        RestoreEmpty.Visibility = restorable.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RestoreStatus.Text = v.RestoreStatus ?? "";
        RestoreStatus.Visibility = v.RestoreStatus is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = v.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = v.Notice is null ? "" : "동료 PC 에 맡기기·복구: " + v.Notice;
    }

    private void ShowError(string? msg) {
        Error.Text = msg ?? "";
        // Both null and an empty string hide the error line.
        Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>IPC 결과가 와도 새로 읽어 오지 않는 쓰기는 여기로 — 응답에는 전체 상태가 담겨 온다.</summary>
    private async Task CallAsync(string command, string? arg, bool full = false) {
        var response = await Ipc.CallAsync(command, arg);
        if (!response.Ok) { ShowError(response.Error); return; }
        // full defaults to false, so write responses leave the cached company and restore lists as
        // they are; restore passes true.
        Apply(response.As<BackupView>(), full);
    }

    private async void OnReload(object sender, RoutedEventArgs e) => await LoadAsync(full: true);

    private async void OnAddFolder(object sender, RoutedEventArgs e) {
        var dialog = new OpenFolderDialog {
            Title = "동료 PC 에 맡길 폴더 고르기",
        };
        // Cancelling the dialog sends nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // 어느 폴더인지는 컨테이너가 판별한다 — 여기서 거르면 거부 규칙이 두 벌이 된다.
        await CallAsync("backup-add-folder", dialog.FolderName);
    }

    private async void OnRemoveFolder(object sender, RoutedEventArgs e) {
        // The button's Tag is bound to the folder path string the row shows.
        if (sender is Button { Tag: string path })
            await CallAsync("backup-remove-folder", path);
    }

    private async void OnRun(object sender, RoutedEventArgs e) =>
        await CallAsync("backup-run", null);

    private async void OnPeerConfirm(object sender, RoutedEventArgs e) =>
        await CallAsync("backup-run", "confirm");

    private async void OnExternalAdd(object sender, RoutedEventArgs e) {
        // With no eligible drive in the list there is nothing selected, so the user gets a prompt
        // and no command is sent.
        if (DrivePick.SelectedItem is not DriveRow d) {
            ShowError("백업에 쓸 외장 디스크를 꽂아 주세요.");
            return;
        }
        await CallAsync("external-add", d.D.Drive);
    }

    private async void OnExternalRemove(object sender, RoutedEventArgs e) {
        if (sender is Button { Tag: ExternalRow row })
            await CallAsync("external-remove", row.E.Id);   // 빼내도 Z: 이 다른 PC 를 가리킬 수 있다 — Drive 가 아니라 Id 로
    }
    private async void OnExternalRun(object sender, RoutedEventArgs e) =>
        await CallAsync("external-run", null);

    private async void OnExternalConfirm(object sender, RoutedEventArgs e) =>
        await CallAsync("external-run", "confirm");

    private async void OnStaleDays(
        object sender, SelectionChangedEventArgs e) {
        if (_applying || StalePick.SelectedItem is not string s) return;
        // Strips the day suffix from the shown item, so an item "7일" sends "7".
        await CallAsync("external-stale-days", s.TrimEnd('일'));
    }

    /// <summary>
    /// Each drill restores into its own timestamped folder under the temp path.
    /// </summary>
    private static string DrillFolder() =>
        Path.Combine(Path.GetTempPath(), "Syvenia 복구 연습",
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));

    private async void OnExternalDrill(object sender, RoutedEventArgs e) {
        // 행마다 버튼이 있으니, 누른 행의 디스크를 대조한다 — 그 디스크가 사라진 것은 버튼도 같이 사라진 것이다.
        var row = (sender as Button)?.Tag as ExternalRow;
        // 자동 경로는 이 버튼을 누르지 않고 직접 부른다 — 사용자가 연 화면을 제품이 대신 누르지 않도록.
        await RunExternalDrillAsync(row?.E.Id);
    }

    /// <summary>외장 디스크 복구 연습을 돌린다 — 버튼과 자동 경로가 함께 쓴다.</summary>
    public async Task RunExternalDrillAsync(string? diskId = null) =>
        await DrillAsync("external-drill", new DrillArgs(DrillFolder(), diskId),
            ExternalDrillBox, ExternalDrillText, ExternalDrillOpen);

    private async void OnPeerDrill(object sender, RoutedEventArgs e) {
        // Set before the round starts so later Apply passes stop drawing the stored peer drill
        // result over this round's progress and result.
        _peerDrillShown = true;
        await DrillAsync("backup-drill", new DrillArgs(DrillFolder(), null),
            PeerDrillBox, PeerDrillText, PeerDrillOpen);
    }

    private async Task DrillAsync(string command, DrillArgs args, Border box,
                                  TextBlock text, Button open) {
        // Both drill kinds share this flag; a second call while a round is running returns without
        // any message.
        if (_drilling) return;
        _drilling = true;
        ShowError(null);
        box.Visibility = Visibility.Visible;
        open.Visibility = Visibility.Collapsed;
        text.Foreground = (Brush)FindResource("Ink");
        text.Text = "복구 연습 중… 백업 파일을 다시 읽어 대조하고 있습니다.";
        try {
            var response = await Ipc.CallAsync(command, args,
                new Progress<JobProgress>(p =>
                    text.Text = p.Total > 0 ? $"복구 연습 중… {p.Done * 100 / p.Total}%" : "복구 연습 중…"));
            // On failure the box is hidden and the error shown; finally still clears the flag.
            if (!response.Ok) { box.Visibility = Visibility.Collapsed; ShowError(response.Error); return; }
            var r = response.As<DrillResultView>();
            // The round counts as passing only when every checked file matched. Example: 10
            // checked and 9 matched shows the result in red.
            var ok = r.Matched == r.Checked;
            text.Text = $"복구 연습 결과 · {r.Summary}"
                        + (r.Problems.Count > 0 ? "\n" + string.Join("\n", r.Problems.Select(x => "· " + x)) : "")
                        + (r.Restored is not null ? $"\n되살린 파일: {r.Restored} (확인한 뒤 지워도 됩니다)" : "");
            text.Foreground = (Brush)FindResource(ok ? "Ink" : "Red");
            // The restored file path rides on the open button's Tag for OnDrillOpen.
            open.Tag = r.Restored;
            open.Visibility = r.Restored is null ? Visibility.Collapsed : Visibility.Visible;
            _drilling = false;
            await LoadAsync(full: false);   // 마지막 연습 시각이 상태에 반영된다
        } finally {
            _drilling = false;
        }
    }

    private void OnDrillOpen(object sender, RoutedEventArgs e) {
        // Opens Explorer with the restored file selected; nothing happens once the file has been
        // deleted.
        if (sender is Button { Tag: string path } && File.Exists(path))
            Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    private async void OnRestore(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: RestoreRow row }) return;
        var dialog = new OpenFolderDialog {
            Title = row.H.OwnerName + "님의 백업을 풀어 놓을 폴더 (원래 폴더에 덮어쓰지 않도록 빈 폴더를 고르세요)",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The owner's device id and the chosen folder travel as one JSON string serialized with
        // Signing.Json. full: true refreshes the cached restore list from the response.
        await CallAsync("backup-restore",
            System.Text.Json.JsonSerializer.Serialize(
                new RestoreArgs(row.H.OwnerDeviceId, dialog.FolderName), Signing.Json),
            full: true);
    }
}

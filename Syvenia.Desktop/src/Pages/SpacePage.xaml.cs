/*
 * Runs the shared-space page ("저장 공간"). RefreshAsync reads the current folder with "space" and,
 * on the trash tab, the trash with "space-trash"; Apply and ApplyTrash rebuild their lists only
 * when a signature string changes, so the 3-second poll keeps the selection and scroll position.
 * Every button sends one space command through RunAsync, which shows a refusal in the error line.
 * Files are opened through SpaceEdit, which locks, downloads and uploads them back.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Syvenia.Core;
using MessageBox = System.Windows.MessageBox;

namespace Syvenia.Desktop.Pages;

/// <summary>공용 공간 화면. 두 탭이다: 폴더를 둘러보는 「공용 공간」과 지운 것을 되살리는 「휴지통」.</summary>
public partial class SpacePage : UserControl, IPage
{
    /// <summary>지금 보는 폴더 — 공용 공간 안의 상대 경로, "" 는 맨 위다.</summary>
    private string _dir = "";
    private string _tab = "files";
    private SpaceView? _view;
    private SpaceTrashView? _trash;
    /// <summary>같은 모양이면 목록을 새로 만들지 않는다 — 폴링마다 고른 줄을 잃지 않는다.</summary>
    private string _sig = "", _trashSig = "";

    public SpacePage() => InitializeComponent();

    /// <summary>"docs" 안의 "a.txt" 는 "docs\a.txt" — SpaceRow.Path 와 같은 모양이다.</summary>
    private string Join(string name) => _dir.Length > 0 ? _dir + "\\" + name : name;

    /// <summary>지금 폴더를, 휴지통 탭이면 휴지통도 다시 읽는다.</summary>
    public async Task RefreshAsync()
    {
        var r = await Ipc.CallAsync("space", _dir);
        // 사라진 폴더도 여기서 거절로 온다 — 화면은 그대로 두고 [위로] 로 돌아갈 수 있다.
        if (!r.Ok) { ShowError(r.Error); return; }
        Apply(r.As<SpaceView>()!);
        if (_tab != "trash") return;
        var t = await Ipc.CallAsync("space-trash");
        if (!t.Ok) { ShowError(t.Error); return; }
        ApplyTrash(t.As<SpaceTrashView>()!);
    }

    private void Apply(SpaceView v)
    {
        _view = v;
        _dir = v.Path ?? "";
        Sub.Text = v.IsHost
            ? string.IsNullOrEmpty(v.HostPath)
                ? "이 PC 가 관리자 PC 입니다. 공용 공간으로 쓸 폴더를 정하면 회사 사람들이 함께 씁니다."
                : $"이 PC 의 ‘{v.HostPath}’ 폴더를 회사 사람들이 함께 씁니다."
            : $"{v.HostName}님 PC(관리자 PC)의 공용 공간";

        // 멈춤 사유가 먼저다. 멈춘 공간은 관리자 PC 에서 다시 켤 수 있다.
        var notice = !string.IsNullOrEmpty(v.Paused) ? v.Paused : v.Notice;
        NoticeBox.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = notice ?? "";
        ResumeButton.Visibility = v.IsHost && !string.IsNullOrEmpty(v.Paused) ? Visibility.Visible : Visibility.Collapsed;

        var onFilesTab = _tab == "files";
        SetupPane.Visibility = onFilesTab && v.IsHost && !v.Enabled && string.IsNullOrEmpty(v.Notice)
            ? Visibility.Visible : Visibility.Collapsed;
        FilesPane.Visibility = onFilesTab && v.Enabled ? Visibility.Visible : Visibility.Collapsed;
        TrashPane.Visibility = onFilesTab ? Visibility.Collapsed : Visibility.Visible;

        // 관리자 PC 가 꺼졌거나 공간이 멈췄으면 바꾸는 단추를 잠근다.
        UploadButton.IsEnabled = MkdirButton.IsEnabled = RenameButton.IsEnabled = NameBox.IsEnabled =
            v.Enabled && v.HostOnline && string.IsNullOrEmpty(v.Paused);
        UpButton.IsEnabled = _dir != "";
        PathText.Text = string.Join(" › ", new[] { "공용 공간" }.Concat(_dir.Split('\\', StringSplitOptions.RemoveEmptyEntries)));

        var rows = (v.Entries ?? []).Select(e => new SpaceRow(e, _dir)).ToList();
        Empty.Visibility = v.HostOnline && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 분이 바뀌면 시간 표시만 새로 그린다.
        var sig = _dir + string.Join("|", rows.Select(r =>
            $"{r.Name}/{r.E.Version}/{r.E.LockedBy}/{r.E.Size}/{r.E.Modified}/{SpaceEdit.IsEditing(r.Path)}")) + DateTime.Now.Minute;
        if (sig == _sig) return;
        _sig = sig;
        var keep = (Rows.SelectedItem as SpaceRow)?.Path;
        Rows.ItemsSource = rows;
        Rows.SelectedItem = rows.FirstOrDefault(r => r.Path == keep);
    }

    private void ApplyTrash(SpaceTrashView t)
    {
        _trash = t;
        // 휴지통의 알림(요금제, 아직 공간 없음)은 공간의 알림 자리에 보인다.
        if (!string.IsNullOrEmpty(t.Notice)) { NoticeText.Text = t.Notice; NoticeBox.Visibility = Visibility.Visible; }
        TrashInfo.Text = $"{t.Items.Count}개 · 지운 것은 {t.RetentionDays}일 동안 여기 있다가 저절로 비워집니다.";
        EmptyTrashButton.Visibility = t.CanPurge && t.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TrashEmpty.Visibility = t.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var sig = string.Join("|", t.Items.Select(i => i.Id)) + t.CanPurge + DateTime.Now.Minute;
        if (sig == _trashSig) return;
        _trashSig = sig;
        TrashRows.ItemsSource = t.Items.Select(i => new TrashRow(i, t.CanPurge, t.RetentionDays)).ToList();
    }

    private async void OnTab(object sender, RoutedEventArgs e)
    {
        // XAML 의 IsChecked 로 불리는 첫 Checked 는 건너뛴다 — 첫 읽기는 MainWindow 가 한다.
        if (!IsLoaded || sender is not RadioButton { Tag: string tab }) return;
        _tab = tab;
        _sig = _trashSig = "";
        Status.Text = "";
        ShowError(null);
        await RefreshAsync();
    }

    /// <summary>다른 폴더로 옮겨 간다.</summary>
    private async Task GoAsync(string dir)
    {
        _dir = dir;
        _sig = "";
        ShowError(null);
        await RefreshAsync();
    }

    private async void OnUp(object sender, RoutedEventArgs e) => await GoAsync(Path.GetDirectoryName(_dir) ?? "");

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SpaceRow row }) await OpenAsync(row);
    }

    private async void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 줄 안의 단추를 두 번 누른 것은 열기가 아니다.
        for (var d = e.OriginalSource as DependencyObject; d is Visual and not ListBoxItem; d = VisualTreeHelper.GetParent(d))
            if (d is ButtonBase) return;
        if (Rows.SelectedItem is SpaceRow row) await OpenAsync(row);
    }

    private async Task OpenAsync(SpaceRow row)
    {
        if (row.E.IsFolder) { await GoAsync(row.Path); return; }
        Status.Text = $"‘{row.Name}’ 여는 중…";
        var error = await SpaceEdit.OpenAsync(row.Path, false);
        // 다른 사람이 고치는 중이면 읽기 전용으로 열지 묻는다.
        if (error is not null && error.Contains("수정 중"))
        {
            Status.Text = "";
            var choice = MessageBox.Show(Window.GetWindow(this),
                error + "\n\n읽기 전용으로 열까요? (고쳐도 공용 공간에 저장되지 않습니다)",
                "수정 중인 파일", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (choice != MessageBoxResult.Yes) return;
            Status.Text = $"‘{row.Name}’ 여는 중…";
            error = await SpaceEdit.OpenAsync(row.Path, true);
        }
        Status.Text = "";
        ShowError(error);
        // "내가 수정 중" 표시가 보이도록 다시 그린다.
        _sig = "";
        await RefreshAsync();
    }

    private async void OnUpload(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "공용 공간에 올릴 파일 고르기" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // 올릴 자리와 덮어쓸지를 먼저 정한다 — 올리는 동안 다른 폴더로 가도 고른 폴더에 올라간다.
        var picks = dlg.FileNames.Select(f => (File: f, To: Join(Path.GetFileName(f)), Base: BaseVersion(Path.GetFileName(f)))).ToList();
        UploadButton.IsEnabled = false;
        var notes = new List<string>();
        try
        {
            foreach (var p in picks)
            {
                var name = Path.GetFileName(p.File);
                var r = await Ipc.CallAsync("space-upload", new SpaceUploadArgs(p.File, p.To, p.Base),
                    new Progress<JobProgress>(j => Status.Text =
                        j.Total > 0 ? $"‘{name}’ 올리는 중 {j.Done * 100 / j.Total}%" : $"‘{name}’ 올리는 중…"));
                if (!r.Ok) { ShowError(r.Error); return; }
                ShowError(null);
                if (r.As<SpaceUploadResult>() is { Conflict: true } u)
                    notes.Add($"같은 이름이 있어 ‘{Path.GetFileName(u.SavedPath)}’ 로 저장했습니다.");
            }
        }
        finally
        {
            UploadButton.IsEnabled = true;
            Status.Text = string.Join("\n", notes);
            _sig = "";
            await RefreshAsync();
        }
    }

    /// <summary>
    /// 같은 이름의 파일이 있고 덮어쓰기로 하면 그 파일의 버전을, 아니면 0 을 돌려준다. 0 이면
    /// 서비스가 사본으로 따로 저장한다.
    /// </summary>
    private long BaseVersion(string name)
    {
        var same = _view?.Entries?.FirstOrDefault(x => !x.IsFolder && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (same is null) return 0;
        return MessageBox.Show(Window.GetWindow(this),
                $"‘{name}’ 이(가) 이미 있습니다. 덮어쓸까요?\n지금 파일은 이전 버전으로 남습니다. [아니요]를 누르면 사본으로 따로 저장합니다.",
                "올리기", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
            ? same.Version : 0;
    }

    private async void OnMkdir(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { ShowError("새 폴더 이름을 적어 주세요."); return; }
        if (await RunAsync(MkdirButton, "space-mkdir", Join(name)) is null) return;
        NameBox.Text = "";
        await RefreshAsync();
    }

    private async void OnRename(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (Rows.SelectedItem is not SpaceRow row || name.Length == 0)
        {
            ShowError("바꿀 파일이나 폴더를 고르고 새 이름을 적어 주세요.");
            return;
        }
        // 잠긴 파일이나 이미 있는 이름은 서비스가 거절하고 그 글을 보여 준다.
        if (await RunAsync(RenameButton, "space-rename", new SpaceRenameArgs(row.Path, Join(name))) is null) return;
        NameBox.Text = "";
        await RefreshAsync();
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SpaceRow row } b) return;
        if (MessageBox.Show(Window.GetWindow(this),
                $"‘{row.Name}’ 을(를) 휴지통으로 옮깁니다. 보관 기간 안에 되살릴 수 있습니다.",
                "지우기", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        if (await RunAsync(b, "space-delete", row.Path) is null) return;
        await RefreshAsync();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SpaceRow row } b) return;
        var target = SafeNames.UniqueIn(SearchPage.Downloads(), row.Name, "받은 파일");
        if (await RunAsync(b, "space-download", new SpaceDownloadArgs(row.Path, target, false)) is not { } r) return;
        Status.Text = $"‘{row.Name}’ 받는 중…";
        var error = await SpaceEdit.WaitTransferAsync(r.Data!.Value.GetProperty("transferId").GetString()!);
        Status.Text = "";
        if (error is not null) { ShowError(error); return; }
        Status.Text = $"‘{Path.GetFileName(target)}’ 을(를) 다운로드 폴더에 받았습니다.";
        Process.Start("explorer.exe", $"/select,\"{target}\"");
    }

    private async void OnVersions(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SpaceRow row } b) return;
        if (await RunAsync(b, "space-versions", row.Path) is not { } r) return;
        var list = r.As<List<SpaceVersion>>() ?? [];
        if (list.Count == 0) { ShowError("이전 버전이 없습니다."); return; }
        var w = new VersionsWindow(row.Name, list) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() != true || w.Picked is not { } v) return;
        if (await RunAsync(b, "space-restore", new SpaceRestoreArgs(row.Path, v.Id)) is null) return;
        Status.Text = $"‘{row.Name}’ 을(를) 고른 버전으로 되살렸습니다.";
        await RefreshAsync();
    }

    private async void OnTrashRestore(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TrashRow row } b) return;
        if (await RunAsync(b, "space-trash-restore", row.T.Id) is not { } r) return;
        Status.Text = r.As<SpaceTrashRestoreResult>() is { Renamed: true } t
            ? $"같은 이름이 있어 ‘{t.RestoredPath}’ 로 되살렸습니다." : $"‘{row.Name}’ 을(를) 되살렸습니다.";
        await RefreshAsync();
    }

    private async void OnPurge(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TrashRow row } b) return;
        if (!ConfirmPurge($"‘{row.Name}’ 을(를) 완전히 지웁니다.", "완전히 지우기")) return;
        if (await RunAsync(b, "space-purge", row.T.Id) is { } r) ApplyTrash(r.As<SpaceTrashView>()!);
    }

    private async void OnEmptyTrash(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPurge($"휴지통의 {_trash?.Items.Count ?? 0}개를 모두 완전히 지웁니다.", "휴지통 비우기")) return;
        if (await RunAsync(EmptyTrashButton, "space-trash-empty", (string?)null) is { } r) ApplyTrash(r.As<SpaceTrashView>()!);
    }

    /// <summary>되돌릴 수 없는 지우기를 묻는다. 취소가 기본이라 Enter 로는 지워지지 않는다.</summary>
    private bool ConfirmPurge(string what, string title) =>
        MessageBox.Show(Window.GetWindow(this),
            what + " 지우면 되살릴 수 없습니다.\n\n"
            + "한 번 덮어쓴 뒤 삭제하고 ‘파기 기록’에 남깁니다. SSD 는 덮어쓰기로 완전 복구 불가를 보장하지 않습니다.\n\n"
            + "정말 지울까요?", title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
        == MessageBoxResult.OK;

    private async void OnSetup(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "공용 공간으로 쓸 폴더 고르기" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        if (await RunAsync(SetupButton, "space-setup", new SpaceSetupArgs(dlg.FolderName)) is not { } r) return;
        _dir = "";
        Apply(r.As<SpaceView>()!);
    }

    private async void OnResume(object sender, RoutedEventArgs e)
    {
        if (await RunAsync(ResumeButton, "space-resume", (string?)null) is { } r) Apply(r.As<SpaceView>()!);
    }

    /// <summary>
    /// 단추를 잠그고 명령 하나를 보낸다. 글이나 null 은 그대로, 기록은 JSON 으로 간다. 거절이면
    /// 오류 줄에 보이고 null 을, 되면 답을 돌려준다.
    /// </summary>
    private async Task<IpcResponse?> RunAsync<T>(Control c, string command, T arg)
    {
        c.IsEnabled = false;
        try
        {
            var r = arg is null or string
                ? await Ipc.CallAsync(command, arg as string)
                : await Ipc.CallAsync(command, arg);
            _sig = _trashSig = ""; // 다음 Apply 가 반드시 다시 그린다
            if (!r.Ok) { ShowError(r.Error); return null; }
            ShowError(null);
            return r;
        }
        finally { c.IsEnabled = true; }
    }

    /// <summary>null 이면 오류 줄을 숨긴다.</summary>
    private void ShowError(string? text) { Error.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible; Error.Text = text ?? ""; }
}

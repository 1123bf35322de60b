/*
 * Runs a search over IPC from the query box, shows the hits as rows, and starts downloads either
 * into the Downloads folder (save) or into a new temp folder (open). Shared-space hits take their
 * own path: saving calls space-download, while opening hands off to SpaceEdit and polls the
 * transfer list only to show progress, with a read-only retry. The field _openingTarget ties the
 * opening banner to the latest open request, so a newer open or HideOpening makes older watcher
 * loops stop without hiding the newer banner. Transfer refreshes also launch finished
 * open-when-done files, once per transfer id.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>검색 한 줄 안에서 "찾기 → 결과 → 받기" 까지.</summary>
public partial class SearchPage : UserControl, IPage
{
    /// <summary>
    /// Ids of transfers already launched; Add returns false for a repeat, so a finished transfer is
    /// not reopened on each refresh while a watcher polls every 300 ms.
    /// </summary>
    private readonly HashSet<string> _opened = [];
    /// <summary>
    /// Ids of failed transfers already checked for a leftover file, so each one is checked only
    /// once.
    /// </summary>
    private readonly HashSet<string> _cleaned = [];
    /// <summary>
    /// Owner key of the opening banner: the target file path for peer downloads, or "space:" plus
    /// the path for shared-space files; null while the banner is hidden.
    /// </summary>
    private string? _openingTarget;

    public SearchPage()
    {
        InitializeComponent();
        Loaded += (_, _) => Query.Focus();
    }

    /// <summary>
    /// A page refresh reloads only the transfer list; the search results stay as they are.
    /// </summary>
    public Task RefreshAsync() => RefreshTransfersAsync();

    private async void OnQueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await SearchAsync();
        // Escape restores the same starting text that the XAML sets by default.
        if (e.Key == Key.Escape)
        {
            Query.Clear();
            ShowEmpty("무엇을 찾을까요?",
                "켜져 있는 회사 PC 의 공유 폴더와 공용 공간을 한 번에 찾습니다. "
                + "파일 이름이나 폴더 이름 일부만 입력해도 됩니다.");
        }
    }

    /// <summary>
    /// The result header, columns, divider and list are collapsed together so that none of them
    /// stays half shown.
    /// </summary>
    private void ShowEmpty(string title, string body)
    {
        Empty.Visibility = Visibility.Visible;
        ResultHead.Visibility = Columns.Visibility = HeadLine.Visibility = Results.Visibility
            = Visibility.Collapsed;
        EmptyTitle.Text = title;
        EmptyBody.Text = body;
    }

    public async Task SearchAsync()
    {
        var query = Query.Text.Trim();
        // A blank or whitespace-only query does nothing and leaves the current view in place.
        if (query.Length == 0) return;
        ShowEmpty("찾는 중…", "켜져 있는 회사 PC 에 물어보고 있습니다.");

        var response = await Ipc.CallAsync("search", query);
        // A failed call is reported as an error in the response; its text, or an empty body, goes
        // into the empty state.
        if (!response.Ok)
        {
            ShowEmpty("찾을 수 없습니다", response.Error ?? "");
            return;
        }

        var view = response.As<SearchView>()!;
        // The notice is set on every successful search, so an old notice goes away when the new
        // view has none.
        NoticeBox.Visibility = view.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = view.Notice ?? "";

        if (view.Hits.Count == 0)
        {
            ShowEmpty($"‘{query}’ 와 맞는 파일이 없습니다",
                view.OfflinePeers.Count > 0
                    ? "응답하지 않은 PC: " + string.Join(", ", view.OfflinePeers)
                      + ". 그 PC 가 켜지면 다시 찾아 보세요."
                    : "다른 낱말로 찾아 보세요.");
            return;
        }

        // Each hit is wrapped in HitRow, which turns it into the strings the row template binds
        // to.
        Results.ItemsSource = view.Hits.Select(h => new HitRow(h)).ToList();
        Empty.Visibility = Visibility.Collapsed;
        ResultHead.Visibility = Columns.Visibility = HeadLine.Visibility = Results.Visibility
            = Visibility.Visible;
        // The PC count is AnsweredPeers plus one, so 2 answering peers shows 3. N0 adds group
        // separators, as in 1,234.
        Summary.Text = $"{view.Hits.Count:N0}개 · PC {view.AnsweredPeers + 1}대에서 찾음"
                       + (view.OfflinePeers.Count > 0
                           ? " · 응답 없음: " + string.Join(", ", view.OfflinePeers) : "");
    }

    internal static string Downloads()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Unique(string dir, string name) => SafeNames.UniqueIn(dir, name, "받은 파일");

    private async Task StartAsync(SearchHit h, bool open)
    {
        // Hits with a SpacePath come from the shared space; all other hits are fetched from a peer
        // by device id and file id.
        if (h.SpacePath is { } spacePath)
        {
            await StartSpaceAsync(spacePath, h.FileName, open);
            return;
        }

        // "열기" 는 임시 폴더에 받고, "저장" 은 다운로드 폴더에 받습니다.
        var dir = open
            ? Path.Combine(Path.GetTempPath(), "Syvenia", Guid.NewGuid().ToString("N")[..8])
            : Downloads();
        // The temp folder name is the first 8 characters of a new GUID, so each open gets its own
        // folder and its own target path.
        Directory.CreateDirectory(dir);
        var target = Unique(dir, h.FileName);

        // On failure the banner is hidden again and the error is shown in a warning box.
        if (open) ShowOpening($"‘{h.FileName}’ 여는 중…");
        var started = await Ipc.CallAsync("download",
            new DownloadArgs(h.DeviceId, h.FileId, h.FileName, target, open));
        if (!started.Ok)
        {
            HideOpening();
            MessageBox.Show(Window.GetWindow(this), started.Error,
                "받기", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An open is polled until it ends, while a save refreshes the list only once here.
        if (open)
            await WatchOpeningAsync(target, h.FileName);
        else
            await RefreshTransfersAsync();
    }

    private async Task StartSpaceAsync(string spacePath, string name, bool open)
    {
        var owner = Window.GetWindow(this);
        // When saving, the transfer list is refreshed even if the call failed, after the warning
        // is shown.
        if (!open)
        {
            var target = Unique(Downloads(), name);
            var started = await Ipc.CallAsync("space-download",
                new SpaceDownloadArgs(spacePath, target, false));
            if (!started.Ok)
                MessageBox.Show(owner, started.Error, "받기",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshTransfersAsync();
            return;
        }

        // Claiming the banner first makes any older watcher loop see another target and stop.
        _openingTarget = "space:" + spacePath;
        ShowOpening($"‘{name}’ 여는 중…");
        var opening = SpaceEdit.OpenAsync(spacePath, false);
        // Waits on the open task in 300 ms slices and uses a running transfer with the same file
        // name for a percentage: 3 MB of 12 MB shows 25%. With no match or no size the bar stays
        // indeterminate.
        while (!opening.IsCompleted)
        {
            await Task.WhenAny(opening, Task.Delay(300));
            if (opening.IsCompleted) break;
            if (_openingTarget != "space:" + spacePath) continue;

            var transfers = (await Ipc.CallAsync("transfers", null))
                .As<List<TransferView>>() ?? [];
            var fetching = transfers.FirstOrDefault(t =>
                t.State == TransferState.Running && t.FileName == name);
            ShowOpening($"‘{name}’ 받아서 여는 중…",
                fetching?.Size is > 0 ? fetching.Received * 100.0 / fetching.Size : null);
        }

        var error = await opening;
        // When the error contains the editing text, the user may retry with the read-only flag
        // set; declining leaves the banner hidden.
        if (error is not null && error.Contains("수정 중"))
        {
            HideOpening();
            var choice = MessageBox.Show(owner,
                error + "\n\n읽기 전용으로 열까요? (고쳐도 공용 공간에 저장되지 않습니다)",
                "수정 중인 파일", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (choice != MessageBoxResult.Yes) return;
            // The target is claimed again because HideOpening above cleared it.
            _openingTarget = "space:" + spacePath;
            ShowOpening($"‘{name}’ 여는 중…");
            error = await SpaceEdit.OpenAsync(spacePath, true);
        }
        // A failure stays on screen for 4 seconds and a success for 1.5 seconds at 100%; after
        // that the banner is hidden only if no newer open has taken it.
        if (_openingTarget != "space:" + spacePath)
        {
            if (error is not null)
                MessageBox.Show(owner, $"‘{name}’을(를) 열지 못했습니다: {error}", "열기",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (error is not null)
        {
            ShowOpening($"‘{name}’을(를) 열지 못했습니다: {error}", 0, failed: true);
            await Task.Delay(4000);
        }
        else
        {
            ShowOpening($"‘{name}’ 여는 중…", 100);
            await Task.Delay(1500);
        }
        if (_openingTarget == "space:" + spacePath) HideOpening();
    }

    /// <summary>[열기] 로 받는 파일의 진행을 보여 줍니다.</summary>
    private async Task WatchOpeningAsync(string target, string name)
    {
        _openingTarget = target;
        // The loop runs only while this target owns the banner; any other assignment ends it at
        // the next check.
        while (_openingTarget == target)
        {
            var transfers = (await Ipc.CallAsync("transfers", null))
                .As<List<TransferView>>() ?? [];
            // A transfer is matched by target path, which differs for every open because each open
            // gets its own temp folder.
            var view = transfers.FirstOrDefault(t => t.TargetPath == target);
            // The same snapshot updates the list, and that update is what launches the file once
            // it is Done.
            await RefreshTransfersAsync(transfers);

            // A transfer that is missing from the list counts as a failure, just like the Failed
            // state.
            if (view is null || view.State == TransferState.Failed)
            {
                ShowOpening($"‘{name}’을(를) 열지 못했습니다"
                            + (view?.Error is { } e ? $": {e}" : "."), 0, failed: true);
                await Task.Delay(4000);
                break;
            }
            if (view.State == TransferState.Done)
            {
                ShowOpening($"‘{name}’ 여는 중…", 100);
                await Task.Delay(1500);
                break;
            }
            // 512 of 2048 bytes gives 25%; a size of zero keeps the bar indeterminate.
            ShowOpening($"‘{name}’ 받아서 여는 중…",
                view.Size > 0 ? view.Received * 100.0 / view.Size : null);
            await Task.Delay(300);
        }
        if (_openingTarget == target) HideOpening();
    }

    /// <summary>
    /// A null percent makes the bar indeterminate and keeps its old Value. A failure swaps the
    /// background, hides the bar and blanks the percentage. A value of 37.6 shows as 38%.
    /// </summary>
    private void ShowOpening(string text, double? percent = null, bool failed = false)
    {
        OpeningBox.Visibility = Visibility.Visible;
        OpeningBox.Background = (System.Windows.Media.Brush)FindResource(
            failed ? "OrangeSoft" : "AccentSoft");
        OpeningText.Text = text;
        OpeningBar.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
        OpeningBar.IsIndeterminate = percent is null;
        if (percent is { } value) OpeningBar.Value = value;
        OpeningPercent.Text = percent is { } shown && !failed ? $"{shown:0}%" : "";
    }

    private void HideOpening()
    {
        // Clearing the target ends any watcher loop that is still waiting on it.
        _openingTarget = null;
        OpeningBox.Visibility = Visibility.Collapsed;
    }

    // ---- 결과 줄 ------------------------------------------------------

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // Tag holds the row bound in the template; any other sender is ignored.
        if (sender is Button { Tag: HitRow row })
            await StartAsync(row.Hit, open: false);
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: HitRow row })
            await StartAsync(row.Hit, open: true);
    }

    /// <summary>고른 줄을 두 번 누르면 엽니다.</summary>
    private async void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Uses the selected item, so a double click with nothing selected does nothing.
        if (Results.SelectedItem is HitRow row)
            await StartAsync(row.Hit, open: true);
    }

    // ---- 받기 목록 ----------------------------------------------------

    public async Task RefreshTransfersAsync()
    {
        var list = ((await Ipc.CallAsync("transfers", null))
            .As<List<TransferView>>()) ?? [];
        await RefreshTransfersAsync(list);
    }

    /// <summary>받기 목록을 보여 주고, 열려고 받은 파일이 다 받아지면 엽니다.</summary>
    private Task RefreshTransfersAsync(List<TransferView> list)
    {
        // Only the first five transfers are shown, but every transfer is checked for launching and
        // cleanup.
        TransfersBox.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TransferList.ItemsSource = list.Take(5).Select(t => new TransferRow(t)).ToList();

        foreach (var t in list)
        {
            if (t.State == TransferState.Done && t.OpenWhenDone && _opened.Add(t.Id))
                Launch(t.TargetPath);
            // 실패한 받기가 남긴 0 바이트 파일만 지웁니다.
            if (t.State == TransferState.Failed && _cleaned.Add(t.Id))
            {
                try
                {
                    var info = new FileInfo(t.TargetPath);
                    // Only an existing file of length 0 is deleted, and IO errors are swallowed so
                    // the refresh goes on.
                    if (info is { Exists: true, Length: 0 }) info.Delete();
                }
                catch (IOException) { }
            }
        }
        // The work is synchronous, and the completed task matches the async overload.
        return Task.CompletedTask;
    }

    private static void Launch(string path)
    {
        try
        {
            // 위험한 파일은 바로 열지 않고 탐색기에서 직접 확인하게 합니다.
            if (SafeNames.IsRisky(path))
            {
                Process.Start("explorer.exe", $"/select,\"{path}\"");
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"‘{Path.GetFileName(path)}’을(를) 열지 못했습니다: {ex.Message}", "열기",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenTransfer(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TransferRow row })
            Launch(row.T.TargetPath);
    }

    private void OnRevealTransfer(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TransferRow row })
            Process.Start("explorer.exe", $"/select,\"{row.T.TargetPath}\"");
    }
}

/// <summary>검색 결과 한 줄.</summary>
public sealed record HitRow(SearchHit Hit)
{
    public string Icon => Ipc.FileIcon(Hit.FileName);
    public string FileName => Hit.FileName;
    public string WhereIcon => Hit.SpacePath is null ? "\uE7F8" : "\uE8B7";
    /// <summary>
    /// For a space hit, the directory segments follow the space label and the file name is left
    /// out: "a\b\c.txt" gives "공용 공간 › a › b". Peer hits show the device and user name.
    /// </summary>
    public string Where => Hit.SpacePath is { } space
        ? string.Join(" › ", new[] { "공용 공간" }
            .Concat((Path.GetDirectoryName(space) ?? "")
                .Split('\\', StringSplitOptions.RemoveEmptyEntries)))
        : $"{Hit.DeviceName} · {Hit.UserName}";
    /// <summary>
    /// The tooltip keeps the full space path with the file name, or the device, share and relative
    /// path for a peer hit.
    /// </summary>
    public string WhereFull => Hit.SpacePath is { } space
        ? $"공용 공간 › {space.Replace("\\", " › ")}  ({Hit.UserName}님의 관리자 PC)"
        : $"{Hit.DeviceName}({Hit.UserName}) › {Hit.ShareName} › {Hit.RelativePath}";
    public string SizeText => Ipc.Size(Hit.Size);
    public string WhenText => Ipc.When(Hit.Modified);
}

/// <summary>받기 목록의 한 줄. 진행률·상태는 보여 줄 문구로 풀어 둡니다.</summary>
public sealed record TransferRow(TransferView T)
{
    public string Icon => Ipc.FileIcon(T.FileName);
    public string Name => T.FileName + "  ·  " + T.DeviceName;
    /// <summary>
    /// The value is zero when the size is zero, which avoids dividing by zero; 50 of 200 gives 25.
    /// </summary>
    public double Percent => T.Size > 0 ? T.Received * 100.0 / T.Size : 0;

    /// <summary>
    /// A running transfer shows its percentage when the size is known and otherwise the bytes
    /// received so far, with a prefix when it opens when done.
    /// </summary>
    public string StateText => T.State switch
    {
        TransferState.Done => Ipc.Size(T.Received),
        TransferState.Failed => T.Error ?? "실패",
        _ => (T.OpenWhenDone ? "여는 중 " : "") +
             (T.Size > 0 ? $"{Percent:0}%" : Ipc.Size(T.Received)),
    };
    /// <summary>
    /// The brush is looked up from application resources each time the property is read.
    /// </summary>
    public System.Windows.Media.Brush StateBrush => (System.Windows.Media.Brush)
        System.Windows.Application.Current.FindResource(
            T.State == TransferState.Failed ? "Red" : "Secondary");
    /// <summary>
    /// Running shows the progress bar; Done shows the open and reveal buttons.
    /// </summary>
    public Visibility RunningVisibility => T.State == TransferState.Running
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DoneVisibility => T.State == TransferState.Done
        ? Visibility.Visible : Visibility.Collapsed;
}

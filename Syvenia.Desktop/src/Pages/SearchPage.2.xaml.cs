/*
 * Searches the shared folders of other PCs through the background service, lets the user download
 * or open a hit, and then follows those transfers. SearchAsync sends the query over Ipc and either
 * shows the empty panel with a reason or fills the result list and summary. Download, open and
 * double-click all go through StartAsync, which picks a target path, asks the service to transfer
 * the file and then calls RefreshTransfersAsync. That refresh lists up to five transfers and,
 * keyed by transfer id, opens finished open-when-done files and deletes empty files left by
 * failures, each at most once per page instance.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 회사 안을 한 번에 찾는 곳. 응답하지 않은 PC 는 <see cref="SearchView.OfflinePeers"/> 로 알려 줍니다.
/// </summary>
public partial class SearchPage : UserControl, IPage
{
    /// <summary>받는 대로 열기로 한 전송 가운데 이미 연 항목. 같은 파일을 두 번 열지 않게 메모리에 잡아 둡니다.</summary>
    private readonly HashSet<string> _opened = new();
    /// <summary>
    /// Transfer ids whose failure cleanup has already run; like _opened, it lives only as long as
    /// this page object.
    /// </summary>
    private readonly HashSet<string> _cleaned = new();

    public SearchPage()
    {
        InitializeComponent();
        // Puts the cursor in the search box as soon as the page is shown, so typing can start at
        // once.
        Loaded += (_, _) => Query.Focus();
    }

    public Task RefreshAsync() => RefreshTransfersAsync();

    private async void OnQueryKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SearchAsync();
        // Escape clears the box and brings back the starting hint instead of leaving old results
        // on screen.
        if (e.Key == Key.Escape) { Query.Clear(); ShowEmpty("무엇을 찾을까요?", "켜져 있는 회사 PC 의 공유 폴더를 한 번에 찾습니다. 파일 이름이나 폴더 이름 일부만 입력해도 됩니다."); }
    }

    private void ShowEmpty(string title, string body)
    {
        Empty.Visibility = Visibility.Visible;
        // Hides the result list, header, columns and header line together; SearchAsync makes the
        // same four visible again when there are hits.
        Results.Visibility = ResultHead.Visibility = Columns.Visibility = HeadLine.Visibility = Visibility.Collapsed;
        EmptyTitle.Text = title;
        EmptyBody.Text = body;
    }

    public async Task SearchAsync()
    {
        var q = Query.Text.Trim();
        // A blank or all-space query sends nothing and leaves the screen as it was.
        if (q.Length == 0) return;
        // The waiting message goes up first, so old results are hidden while the call is in
        // flight.
        ShowEmpty("찾는 중…", "켜져 있는 회사 PC 에 물어보고 있습니다.");

        var res = await Ipc.CallAsync("search", q);
        if (!res.Ok) { ShowEmpty("찾을 수 없습니다", res.Error ?? ""); return; }
        var view = res.As<SearchView>();

        // The notice box is reset on each successful reply and shows only when the service sends a
        // notice.
        NoticeBox.Visibility = view.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = view.Notice ?? "";

        // With no hits, the message names any PCs that did not answer, since the file may be on
        // one of them.
        if (view.Hits.Count == 0)
        {
            ShowEmpty($"‘{q}’ 와 맞는 파일이 없습니다",
                view.OfflinePeers.Count > 0
                    ? $"응답하지 않은 PC: {string.Join(", ", view.OfflinePeers)}. 그 PC 가 켜지면 다시 찾아 보세요."
                    : "다른 낱말로 찾아 보세요.");
            return;
        }

        Results.ItemsSource = view.Hits.Select(h => new HitRow(h)).ToList();
        Empty.Visibility = Visibility.Collapsed;
        Results.Visibility = ResultHead.Visibility = Columns.Visibility = HeadLine.Visibility = Visibility.Visible;
        // The count uses thousands separators, and the PC figure is AnsweredPeers plus one; for
        // example, 1234 hits with AnsweredPeers 2 reads as 1,234 hits from 3 PCs.
        Summary.Text =
            $"{view.Hits.Count:N0}개 · PC {view.AnsweredPeers + 1}대에서 찾음" +
            (view.OfflinePeers.Count > 0 ? " · 응답 없음: " + string.Join(", ", view.OfflinePeers) : "");
    }

    // ---------------------------------------------------------- 받기 / 열기

    private static string Downloads()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // CreateDirectory does nothing when the folder already exists, so each call can make sure
        // it is there.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>(1), (2)…로 피해 저장. 같은 이름이 이미 있으면 덮어쓰지 않습니다.</summary>
    private static string Unique(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var i = 1;
        while (File.Exists(path)) path = Path.Combine(dir, $"{stem} ({i++}){ext}");
        return path;
    }

    private async Task StartAsync(SearchHit h, bool open)
    {
        // Opening saves into a new temp subfolder named after 8 hex characters of a fresh GUID, so
        // opening the same file twice gives two copies; plain downloads go to Downloads.
        var folder = open ? Path.Combine(Path.GetTempPath(), "Syvenia", Guid.NewGuid().ToString("N")[..8]) : Downloads();
        // GetFileName drops any folder part of the remote name, so sub\a.txt is saved as a.txt.
        var name = Path.GetFileName(h.FileName);
        var target = Unique(folder, name);
        // Rejects an empty name and any name whose full path does not sit directly in the chosen
        // folder; the name .. resolves to the parent folder and fails here.
        if (name.Length == 0 ||
            !string.Equals(Path.GetDirectoryName(Path.GetFullPath(target)), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Window.GetWindow(this), "받을 수 없는 파일 이름입니다.", "받기", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The folder is created only after the name passes the check; the temp subfolder does not
        // exist before this line.
        Directory.CreateDirectory(folder);
        var res = await Ipc.CallAsync("download", new DownloadArgs(h.DeviceId, h.FileId, h.FileName, target, open));
        if (!res.Ok) MessageBox.Show(Window.GetWindow(this), res.Error, "받기", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Refreshes the transfer list even after a failed call, so the new or failed entry shows
        // at once.
        await RefreshTransfersAsync();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag; any other sender does nothing.
        if (sender is Button { Tag: HitRow h }) await StartAsync(h.Hit, open: false);
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: HitRow h }) await StartAsync(h.Hit, open: true);
    }

    private async void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click acts like the open button on the selected row and does nothing when no row
        // is selected.
        if (Results.SelectedItem is HitRow h) await StartAsync(h.Hit, open: true);
    }

    // --------------------------------------------------------------- 진행 중

    public async Task RefreshTransfersAsync()
    {
        // When As gives null, an empty list is used, which hides the transfers box.
        var list = (await Ipc.CallAsync("transfers")).As<List<TransferView>>() ?? new();
        TransfersBox.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only the first five transfers are listed, but the loop below checks every one.
        TransferList.ItemsSource = list.Take(5).Select(t => new TransferRow(t)).ToList();

        // A finished transfer keeps appearing on later refreshes; the id sets make the open and
        // the cleanup happen only once per id.
        foreach (var t in list)
        {
            // 받는 대로 열기로 한 항목은 끝나면 한 번만 연다.
            if (t.State == TransferState.Completed && t.OpenWhenDone && _opened.Add(t.Id)) Launch(t.TargetPath);

            // 실패하면 0바이트 파일을 남기지 않음
            if (t.State == TransferState.Failed && _cleaned.Add(t.Id))
            {
                // Deletes the file only when it exists and is zero bytes, so a partly written file
                // with data stays; an IOException is ignored so the refresh goes on.
                try { var info = new FileInfo(t.TargetPath); if (info is { Exists: true, Length: 0 }) info.Delete(); }
                catch (IOException) { }
            }
        }
    }

    private static void Launch(string path)
    {
        // UseShellExecute has Windows open the file with its associated program; any exception
        // becomes a warning box.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("파일을 열 수 없습니다.\n" + ex.Message, "열기", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OnOpenTransfer(object sender, RoutedEventArgs e)
    {
        // Opens the target path again on every click, unlike the one-time automatic open in the
        // refresh.
        if (sender is Button { Tag: TransferRow { T: var t } }) Launch(t.TargetPath);
    }

    private void OnRevealTransfer(object sender, RoutedEventArgs e)
    {
        // Explorer's /select switch opens the containing folder with the file highlighted.
        if (sender is Button { Tag: TransferRow { T: var t } })
            Process.Start("explorer.exe", "/select,\"" + t.TargetPath + "\"");
    }
}

/*
 * Shows a conversation list and the thread for one selected colleague or room, with all data
 * coming from Ipc calls whose MessagesView responses are rendered by Apply. _peer holds the
 * selected conversation and is sent with every call; _attach holds a pending file path until a
 * send succeeds. Sending takes typed text, a dialog-picked file, or clipboard content, where a
 * clipboard image is first saved as a PNG. Receiving asks for a transfer and then polls the
 * transfer list until it finishes. The newest must-read notice in the thread is pinned above the
 * messages with read counts and a re-notify action.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Syvenia.Core;
using Microsoft.Win32;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// 쪽지 — 왼쪽에 사람별 줄지어선 줄, 오른쪽에 골라 앉은 사람과 나눈 메시지.
/// </summary>
public partial class MessagesPage : UserControl, IPage
{
    /// <summary>
    /// Device id of the open conversation, or null for none; null disables the input controls
    /// through Apply.
    /// </summary>
    private string _peer;
    /// <summary>
    /// Full path of the file that goes with the next send; null means no attachment.
    /// </summary>
    private string _attach;
    /// <summary>
    /// True while Apply replaces the list items, so OnPick ignores the SelectionChanged events that
    /// code raises.
    /// </summary>
    private bool _applying;
    private bool _sending;
    private MessageView _notice;
    /// <summary>
    /// Ids of notices the user hid, kept only in memory, so a hidden notice stays hidden across
    /// refreshes.
    /// </summary>
    private readonly HashSet<string> _hiddenNotices = new();

    public MessagesPage() => InitializeComponent();

    /// <summary>대화를 다시 읽고, 고른 대화에 안 읽은 쪽지가 있으면 읽음으로 표시한다.</summary>
    public async Task RefreshAsync()
    {
        // The list is rendered before the unread check, so it also appears when nothing is
        // selected.
        var res = await Ipc.CallAsync("messages", _peer);
        Apply(res);
        if (_peer == null) return;
        // A null from the lifted comparison is false, so a peer missing from the list counts as
        // read.
        var unread = res.As<MessagesView>()?.Conversations.FirstOrDefault(c => c.DeviceId == _peer)?.Unread > 0;
        if (!unread) return;
        // mark-read returns a fresh view, which is applied again so the unread counts update.
        Apply(await Ipc.CallAsync("mark-read", _peer));
    }

    private void Apply(IpcResponse res)
    {
        // On failure the current list and thread stay as they were.
        if (!res.Ok) { ShowError(res.Error); return; }
        var view = res.As<MessagesView>();
        _applying = true;
        var rows = view.Conversations.Select(c => new PersonRow(c)).ToList();
        People.ItemsSource = rows;
        // The selection is restored by device id; if _peer is no longer listed, nothing is
        // selected.
        People.SelectedItem = rows.FirstOrDefault(r => r.DeviceId == _peer);
        _applying = false;
        NoPeople.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // current is null when there is no peer or the peer is gone, which disables sending below.
        var current = view.Conversations.FirstOrDefault(c => c.DeviceId == _peer);
        PeerName.Text = current?.UserName ?? "동료나 쪽지방을 고르세요";
        PeerState.Text = current == null ? "" :
            current.IsRoom ? current.Name : $"{current.Name} · {(current.Online ? "연결됨" : "꺼져 있음 — 켜지면 전달됩니다")}";
        PeerState.ToolTip = current?.IsRoom == true ? string.Join(", ", current.Members ?? new()) : null;
        Input.IsEnabled = SendButton.IsEnabled = AttachButton.IsEnabled = ClipButton.IsEnabled = current != null;
        NoticeCheck.Visibility = current?.IsRoom == true ? Visibility.Visible : Visibility.Collapsed;
        // Leaving a room clears the must-read box so the flag does not carry over to a one-to-one
        // chat.
        if (current?.IsRoom != true) NoticeCheck.IsChecked = false;

        // 가장 최근에 건너온 필독을 짚어 둔다.
        ShowNotice(view.Thread.LastOrDefault(m => m.Notice));

        Thread.ItemsSource = view.Thread.Select(m => new BubbleRow(m)).ToList();
        // Scrolls only when the message count changes, so a refresh with the same 5 messages keeps
        // the reader's position while a 6th message scrolls down; -1 never matches a count, so it
        // forces the scroll.
        if (view.Thread.Count != _lastCount) { _lastCount = view.Thread.Count; ThreadScroll.ScrollToEnd(); }
    }

    private int _lastCount = -1;

    /// <summary>필독 한 건을 위 띠에 올린다. 없거나 숨겼으면 내린다.</summary>
    private void ShowNotice(MessageView m)
    {
        // Stored even when hidden, so hide and re-notify act on the current notice.
        _notice = m;
        if (m == null || _hiddenNotices.Contains(m.Id))
        {
            NoticeBar.Visibility = Visibility.Collapsed;
            return;
        }
        NoticeBar.Visibility = Visibility.Visible;
        // A file-only notice shows its file name; newlines are flattened for the one-line bar
        // while the tooltip keeps the full text.
        NoticeText.Text = m.Text.Length > 0 ? m.Text.Replace('\n', ' ') : $"파일 {m.FileName}";
        NoticeText.ToolTip = m.Text;

        if (m.Outgoing)
        {
            // A null name list shows the plan message, an empty one means everyone has read it.
            // With ReadCount 3 and Recipients 5 the bar shows 3/5 and offers re-notify.
            var who = m.UnreadNames == null ? "읽은 사람 명단은 Team 요금제부터 볼 수 있습니다"
                   : m.UnreadNames.Count == 0 ? "모두 읽었습니다"
                   : $"안 읽은 사람: {string.Join(", ", m.UnreadNames)}";
            NoticeMeta.Text = $"읽음 {m.ReadCount}/{m.Recipients} · {who}";
            NoticeMeta.ToolTip = $"내가 보낸 필독 · {Ipc.When(m.SentAt)}";
            // 아직 안 읽은 사람이 있을 때만 보낸다 — 끝이면 보낼 사람이 없다.
            RenotifyButton.Visibility = m.ReadCount < m.Recipients ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            NoticeMeta.Text = $"{m.SenderName}님의 필독 · {Ipc.When(m.SentAt)} · 읽었다고 보낸 사람에게 알렸습니다";
            RenotifyButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnHideNotice(object sender, RoutedEventArgs e)
    {
        // Hiding is by id, so a newer notice with another id appears again.
        if (_notice != null) _hiddenNotices.Add(_notice.Id);
        NoticeBar.Visibility = Visibility.Collapsed;
    }

    private async void OnRenotify(object sender, RoutedEventArgs e)
    {
        if (_notice == null) return;
        // Disabled during the call so a second click cannot send twice.
        RenotifyButton.IsEnabled = false;
        var res = await Ipc.CallAsync("renotify", _notice.Id);
        RenotifyButton.IsEnabled = true;
        if (!res.Ok) { ShowError(res.Error); return; }
        ShowError(null);
        Apply(res);
        // Apply rewrites NoticeMeta through ShowNotice, so the suffix has to be appended
        // afterwards.
        NoticeMeta.Text += " · 다시 알렸습니다(꺼진 PC 는 켜지면 알립니다)";
    }

    private async void OnNewRoom(object sender, RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("company", null);
        var view = res.As<CompanyView>();
        // A failed call gives a null view and falls into the same message.
        if (view?.State != CompanyState.Approved) { ShowError("먼저 회사를 만들거나 참가해 주세요."); return; }
        var dlg = new PickDialog("새 쪽지방", "방 이름과 함께할 사람·팀을 고르세요. 꺼져 있는 PC 에는 켜지면 전달됩니다.",
            PickItem.From(view, true, false), Array.Empty<string>(), "방 만들기", "방 이름", null)
                  { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        res = await Ipc.CallAsync("create-room", new CreateRoomArgs(dlg.NameText, dlg.Devices, dlg.Teams));
        if (!res.Ok) { ShowError(res.Error); return; }
        ShowError(null);
        // The response's Current names the new room; Apply then selects it in the list.
        _peer = res.As<MessagesView>()?.Current;
        _lastCount = -1;                            // 대화가 바뀌었으니 아래까지 따라간다.
        Apply(res);
        Input.Focus();
    }

    private void ShowError(string msg)
    {
        Error.Text = msg ?? "";
        Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnPick(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes made by Apply and a click on the conversation that is already
        // open.
        if (_applying) return;
        if (People.SelectedItem is not PersonRow r || r.DeviceId == _peer) return;
        await OpenAsync(r.DeviceId);
        Input.Focus();
    }

    // Enter 보내기 — Shift+Enter 는 줄바꿈
    private async void OnInputKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Shift+Enter falls through so the TextBox inserts a newline; plain Enter is marked
        // handled so no newline is added.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
        e.Handled = true;
        await SendAsync();
    }

    private async void OnSend(object sender, RoutedEventArgs e) => await SendAsync();

    private async Task SendAsync()
    {
        // Whitespace-only text with no attachment is ignored; text that passes is sent untrimmed.
        if (_sending || _peer == null || (Input.Text.Trim().Length == 0 && _attach == null)) return;
        _sending = true;
        SendButton.IsEnabled = false;
        var res = await Ipc.CallAsync("send-message", new SendMessageArgs(_peer, Input.Text, _attach, NoticeCheck.IsChecked == true));
        _sending = false;
        SendButton.IsEnabled = true;
        if (!res.Ok) { ShowError(res.Error); return; }
        ShowError(null);
        // Input, must-read flag and attachment are cleared only on success, so a failed send keeps
        // them for retry.
        Input.Clear();
        NoticeCheck.IsChecked = false;
        OnClearAttach(this, new RoutedEventArgs());
        Apply(res);
        Input.Focus();
    }

    private void OnAttach(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "보낼 파일 고르기" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        SetAttach(dlg.FileName);
    }

    private void OnClearAttach(object sender, RoutedEventArgs e)
    {
        _attach = null;
        AttachRow.Visibility = Visibility.Collapsed;
    }

    private async void OnReceive(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not BubbleRow r || r.M.FileName == null) return;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var path = await ReceiveAsync(r, dir);
        // /select opens Explorer with the saved file highlighted.
        if (path != null) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>받은 파일을 <paramref name="dir"/> 에 저장하고 경로를 돌려준다.</summary>
    private async Task<string> ReceiveAsync(BubbleRow r, string dir)
    {
        Directory.CreateDirectory(dir);
        var target = SafeNames.UniqueIn(dir, r.M.FileName, "받은 파일");
        // The chosen target path is also the key used to find this transfer while polling.
        var res = await Ipc.CallAsync("receive-file", new ReceiveFileArgs(r.M.Id, target, false));
        if (!res.Ok) { ShowError(res.Error); return null; }
        ShowError(null);
        // Polls every 500 ms up to 120 times, about one minute, matching the transfer by
        // TargetPath.
        for (var i = 0; i < 120; i++)
        {
            await Task.Delay(500);
            var t = (await Ipc.CallAsync("transfers", null)).As<List<TransferView>>()?.FirstOrDefault(x => x.TargetPath == target);
            if (t?.State == TransferState.Completed) return target;
            if (t?.State == TransferState.Blocked)
            {
                ShowError(t.Error);
                // Removes a zero-length file left by a blocked transfer; any error while checking
                // or deleting is ignored.
                try { if (new FileInfo(target).Length == 0) File.Delete(target); } catch { }    // 빈 껍데기는 남기지 않는다
                return null;
            }
        }
        // After the wait the transfer may still finish, but the caller gets null.
        ShowError("받는 데 오래 걸리고 있습니다. 문서 검색 화면의 '받은 파일'에서 확인해 주세요.");
        return null;
    }

    /// <summary>그림 파일인지 확장자로 가른다.</summary>
    public static bool IsImage(string name)
    {
        // Compared in lower case, so "Photo.JPG" gives ".jpg" and counts as an image.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
    }

    /// <summary>클립보드 그림 저장 폴더 — 임시 폴더의 Syvenia 아래다.</summary>
    private static string ClipDir => Path.Combine(Path.GetTempPath(), "Syvenia", "clipboard");

    /// <summary>클립보드의 그림을 보낼 수 있는 파일로 저장해 경로를 돌려준다.</summary>
    private static string SaveClipboardImage()
    {
        var img = Clipboard.GetImage();
        if (img == null) return null;
        Directory.CreateDirectory(ClipDir);
        // The name carries the local time down to seconds.
        var path = Path.Combine(ClipDir, $"캡처 {DateTime.Now:yyyy-MM-dd HHmmss}.png");
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(img));
        using (var f = File.Create(path)) enc.Save(f);
        return path;
    }

    /// <summary>붙일 파일을 올려 둔다 — 이름·크기는 칸 위에 보인다.</summary>
    private void SetAttach(string path)
    {
        _attach = path;
        // The size is read from disk when the file is attached, not at send time.
        AttachName.Text = $"붙인 파일: {Path.GetFileName(path)} ({Ipc.Size(new FileInfo(path).Length)})";
        AttachRow.Visibility = Visibility.Visible;
    }

    /// <summary>클립보드의 글·파일을 그대로 보낸다.</summary>
    private async void OnClipboard(object sender, RoutedEventArgs e)
    {
        if (_peer == null) return;
        var ready = false;
        try
        {
            // Checked in order image, file list, text; the first source that yields something
            // wins.
            if (Clipboard.ContainsImage())                  // 캡처한 화면 — 그림으로 보낸다
            {
                var path = SaveClipboardImage();
                if (path != null) { SetAttach(path); ready = true; }
            }
            if (!ready && Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                // Only the first file of the list is taken, and only if it exists.
                if (files is { Count: > 0 } && File.Exists(files[0])) { SetAttach(files[0]); ready = true; }
            }
            if (!ready && Clipboard.ContainsText())         // 복사한 글 — 붙이기처럼 본문 칸에 넣어 둔다
            {
                // Replaces whatever was typed, then goes out through the normal send path.
                Input.Text = Clipboard.GetText();
                ready = true;
            }
            if (!ready) ShowError("복사한 글이나 이미지가 없습니다. 보낼 내용을 먼저 복사(Ctrl+C)해 주세요.");
        }
        catch (COMException) { ShowError("클립보드를 읽을 수 없습니다. 다시 눌러 주세요."); }
        // Sends outside the try, so a failed send leaves the attachment or text in place.
        if (ready)
            await SendAsync();     // 골라 둔 것을 그대로 보낸다
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Only a bitmap without text is intercepted, so mixed content pastes as text; the image
        // becomes an attachment but is not sent.
        if (e.DataObject.GetDataPresent(DataFormats.Bitmap) && !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            var path = SaveClipboardImage();
            if (path != null) SetAttach(path);
        }
    }

    private void OnCopyText(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not BubbleRow r) return;
        try { Clipboard.SetText(r.M.Text); ShowError(null); }
        catch (COMException) { ShowError("클립보드에 넣지 못했습니다. 다시 눌러 주세요."); }
    }

    private async void OnCopyImage(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not BubbleRow r || r.M.FileName == null) return;
        // The image is downloaded into the clipboard folder before being loaded.
        var path = await ReceiveAsync(r, ClipDir);
        if (path == null) return;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path);
            img.EndInit();
            Clipboard.SetImage(img);
            ShowError(null);
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException or IOException) { ShowError("이미지를 클립보드에 넣지 못했습니다."); }
    }

    public Task OpenAsync(string deviceId)
    {
        _peer = deviceId;
        // Resetting the count makes the newly opened conversation scroll to its end.
        _lastCount = -1;
        return RefreshAsync();
    }
}

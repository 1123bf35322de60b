/*
 * Lists shares fetched over IPC and lets the user add a folder shared with the company, turn a
 * share off after confirmation, or switch a share between company and owner-only. Every IPC reply
 * goes through Apply, which either shows the error or rebuilds the rows. The _applying flag keeps
 * radio handlers quiet while the rows are rebuilt.
 */
using Syvenia.Core;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syvenia.Desktop.Pages;

/// 새 공유 — 회사에 보여 줄 폴더를 고르고, 공유 끄기.
public partial class SharesPage : UserControl, IPage
{
    /// <summary>
    /// True only while Apply sets ItemsSource, so radio handlers fired by the new rows send no
    /// visibility change back.
    /// </summary>
    private bool _applying;

    public SharesPage() => InitializeComponent();

    public async Task RefreshAsync() => Apply(await Ipc.CallAsync("shares"));

    private void Apply(IpcResponse res)
    {
        if (!res.Ok) { ShowError(res.Error); return; }
        ShowError(null);
        // A null payload counts as an empty list, which shows the Empty panel.
        var all = res.As<List<ShareView>>() ?? new();

        _applying = true;
        List.ItemsSource = all.Select(s => new ShareRow(s)).ToList();
        _applying = false;

        Empty.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string? msg)
    {
        Error.Text = msg ?? "";
        Error.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "회사 사람들과 나눌 폴더 고르기" };
        // Cancelling the dialog returns without any IPC call.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        Apply(await Ipc.CallAsync("add-share", new AddShareArgs(dlg.FolderName, ShareVisibility.Company)));
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag; a sender without one is ignored.
        if ((sender as Button)?.Tag is not ShareRow r) return;
        var ok = MessageBox.Show(Window.GetWindow(this),
            $"‘{r.Name}’ 공유를 끕니다. 폴더와 파일은 그대로 남습니다.",
            "공유 끄기", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        if (!ok) return;
        Apply(await Ipc.CallAsync("remove-share", r.Id));
    }

    private async void OnCompany(object sender, RoutedEventArgs e)
        => await SetAsync(sender, ShareVisibility.Company);

    private async void OnPrivate(object sender, RoutedEventArgs e)
        => await SetAsync(sender, ShareVisibility.Owner);

    private async Task SetAsync(object sender, ShareVisibility v)
    {
        if (_applying) return;
        // Skips a call when the row already has that visibility, e.g. choosing Company on a
        // Company share.
        if ((sender as RadioButton)?.Tag is not ShareRow r || r.S.Visibility == v) return;
        Apply(await Ipc.CallAsync("set-share-visibility", new SetShareVisibilityArgs(r.Id, v)));
    }
}

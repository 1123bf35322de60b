/*
 * Lists the shared folders the service reports, each wrapped in a ShareRow whose "who can see"
 * text is built from cached company data, and sends add, remove and visibility changes back
 * through Ipc. Every reply goes through Apply, which keeps the last successful reply in _last and
 * redraws from it after a failure, so the radio buttons fall back to the service's state. Company
 * data comes from LoadCompanyAsync, reused for up to 30 seconds by RefreshAsync but fetched again
 * before the scope picker opens. _applying masks the Checked events raised while the rows are
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>The row is what the list displays, computed once so scope text does not allocate per render.</summary>
public sealed record ShareRow(ShareView S, string Scope)
{
    public string Id => S.Id;
    public string Name => S.Name;
    /// <summary>
    /// An error replaces the whole line; otherwise it is the path plus either a scanning note or
    /// the count formatted with N0 in the current culture, e.g. 1234 files as 1,234.
    /// </summary>
    public string Detail => S.Error ?? S.Path + "  ·  " + (S.Scanning ? "목록 만드는 중…" : $"파일 {S.FileCount:N0}개");
    public bool IsCompany => S.Visibility == ShareVisibility.Company;
    public bool IsPrivate => S.Visibility == ShareVisibility.Private;
    public bool IsSelected => S.Visibility == ShareVisibility.Selected;
    /// <summary>
    /// The scope text is visible only for rows whose visibility is Selected.
    /// </summary>
    public System.Windows.Visibility ScopeVisibility => IsSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
}

/// <summary>
/// What gets shared, and who can see it. "Only these people" needs Team, and choosing it pulls the company from the
/// server first so the picker offers the team's names rather than ids.
/// </summary>
public partial class SharesPage : System.Windows.Controls.UserControl, IPage
{
    private bool _applying;
    private CompanyView? _company;
    private DateTime _companyAt;
    private IpcResponse? _last;

    public SharesPage()
    {
        InitializeComponent();
    }

    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // Example: company data loaded 31 seconds ago is fetched again before the shares list;
        // data loaded 10 seconds ago is reused.
        if (_company is null || DateTime.Now - _companyAt > TimeSpan.FromSeconds(30)) await LoadCompanyAsync();
        Apply(await Ipc.CallAsync("shares"));
    }

    private async System.Threading.Tasks.Task LoadCompanyAsync()
    {
        // No throw: the page opens even when the service cannot reach the server, which is exactly when
        // the control tower would be useless without it.
        _company = (await Ipc.CallAsync("company")).As<CompanyView>();
        _companyAt = DateTime.Now;
    }

    private bool Paid
        => _company?.License is { Plan: not null, ExpiresAt: { } exp, Blocked: null } && exp > DateTimeOffset.Now;

    private string ScopeText(ShareView s)
    {
        // Teams are matched by Id against AllowedTeams and peers by DeviceId against
        // AllowedDevices, teams listed first; ids with no match in the cached company are left
        // out, so the text can name fewer than the share allows.
        var names = (_company?.Teams ?? []).Where(t => s.AllowedTeams?.Contains(t.Id) == true).Select(t => t.Name + "(팀)")
            .Concat((_company?.Peers ?? []).Where(p => s.AllowedDevices?.Contains(p.DeviceId) == true).Select(p => p.UserName))
            .ToList();
        return names.Count == 0 ? "볼 수 있는 사람: 아무도 없음" : "볼 수 있는 사람: " + string.Join(", ", names);
    }

    private void Apply(IpcResponse res)
    {
        if (!res.Ok)
        {
            ShowError(res.Error);
            // Redrawing from _last rebuilds the rows, which puts any radio button the user just
            // clicked back to the stored visibility; this cannot recurse further because _last
            // only holds successful replies.
            if (_last is not null) Apply(_last);
            return;
        }

        _last = res;
        // A successful reply with no list is shown as an empty list.
        var items = res.As<List<ShareView>>() ?? [];
        // Guards SetAsync and OnSelected against Checked events raised while ItemsSource is
        // replaced, which would otherwise send the current visibility back to the service.
        _applying = true;
        List.ItemsSource = items.Select(s => new ShareRow(s, ScopeText(s))).ToList();
        _applying = false;
        Empty.Visibility = items.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void ShowError(string? msg)
    {
        Error.Text = msg ?? "";
        Error.Visibility = string.IsNullOrEmpty(msg) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private async void OnAdd(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "회사 사람들과 나눌 폴더 고르기",
        };
        // Cancelling the dialog leaves the page and any shown error unchanged.
        if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;

        ShowError(null);
        // New folders start visible to the whole company; narrowing them is a separate step
        // through the row's choices.
        Apply(await Ipc.CallAsync("add-share",
            new AddShareArgs(dlg.FolderName, ShareVisibility.Company)));
    }

    private async void OnRemove(object sender, System.Windows.RoutedEventArgs e)
    {
        // The row comes from the button's Tag, and the share is removed only after the user
        // confirms with OK.
        if (sender is not System.Windows.Controls.Button { Tag: ShareRow row }) return;
        var ok = System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
            $"‘{row.Name}’ 공유를 끕니다. 폴더와 파일은 그대로 남습니다.", "공유 끄기",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
        if (ok != System.Windows.MessageBoxResult.OK) return;
        Apply(await Ipc.CallAsync("remove-share", row.Id));
    }

    private async void OnCompany(object sender, System.Windows.RoutedEventArgs e)
        => await SetAsync(sender, ShareVisibility.Company);

    private async void OnPrivate(object sender, System.Windows.RoutedEventArgs e)
        => await SetAsync(sender, ShareVisibility.Private);

    private async System.Threading.Tasks.Task SetAsync(object sender, ShareVisibility v)
    {
        if (_applying || sender is not System.Windows.Controls.RadioButton { Tag: ShareRow row }) return;
        // Re-ticking the current choice sends nothing.
        if (row.S.Visibility == v) return;
        ShowError(null);
        Apply(await Ipc.CallAsync("set-share-visibility", new SetShareVisibilityArgs(row.Id, v, null, null)));
    }

    private async void OnSelected(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_applying || sender is not System.Windows.Controls.RadioButton { Tag: ShareRow row }) return;
        // Only a switch into Selected opens the picker here; changing an existing selection goes
        // through OnChangeScope.
        if (!row.IsSelected) await PickScopeAsync(row);
    }

    private async void OnChangeScope(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: ShareRow row }) await PickScopeAsync(row);
    }

    private async System.Threading.Tasks.Task PickScopeAsync(ShareRow r)
    {
        // Reloads regardless of the 30-second cache, so the plan check and the names offered
        // reflect the server now.
        await LoadCompanyAsync();
        if (!Paid || _company is null)
        {
            // Free can hold ‘selected’ files it synced before, yet cannot be handed anything new that way.
            ShowError("사람·팀만 보게 하는 공유는 Team 요금제부터 쓸 수 있습니다. 무료로는 ‘회사 전체’와 ‘나만’을 고를 수 있습니다.");
            if (_last is not null) Apply(_last);
            return;
        }

        // Device ids go in as they are and each team id T becomes "team:T", so one list carries
        // the current selection of both kinds into the picker.
        var current = (r.S.AllowedDevices ?? []).Concat((r.S.AllowedTeams ?? []).Select(t => "team:" + t));
        var pick = new PickDialog(
            $"‘{r.Name}’을 볼 수 있는 사람",
            "고른 사람과 팀원만 이 폴더를 검색하고 받을 수 있습니다. 팀 구성원이 바뀌면 바로 따라 바뀝니다.",
            PickItem.From(_company, includeTeams: true), current, "저장")
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        // Both Cancel and a Save with nobody picked end here; only the empty Save shows a message,
        // and both redraw from _last so the Selected button unticks.
        if (pick.ShowDialog() != true || pick.Devices.Count + pick.Teams.Count == 0)
        {
            if (pick.DialogResult == true) ShowError("한 명 이상 골라야 합니다. 아무도 보지 않게 하려면 ‘나만’을 고르세요.");
            if (_last is not null) Apply(_last);
            return;
        }

        ShowError(null);
        // Devices and teams are sent as separate lists, exactly as picked.
        Apply(await Ipc.CallAsync("set-share-visibility",
            new SetShareVisibilityArgs(r.Id, ShareVisibility.Selected, pick.Devices, pick.Teams)));
    }
}

/*
 * Shows the licence and update state a service reports, and sends the user's licence key,
 * update-mode choice, check and install requests to it through Ipc calls whose replies all go
 * through Apply. RefreshAsync asks for "status", then reads the Explorer folder state straight
 * from CloudFolder.Instance. Each handler repaints from the reply it gets, so the page shows what
 * the service answered rather than what the user clicked. The _applying flag is set while Apply
 * ticks the update-mode radio buttons in code, so OnUpdateMode does not send those ticks back as
 * new choices.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Syvenia.Core;
using Syvenia.Desktop.Cloud;
using WpfControls = System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace Syvenia.Desktop.Pages;

/// <summary>
/// Settings, aimed at the office manager rather than at a sysadmin: the licence at the top in plain words,
/// then updates as one choice, then the cloud folder, and the promise that nothing leaves this PC.
/// </summary>
public partial class SettingsPage : System.Windows.Controls.UserControl, IPage
{
    private bool _applying;

    public SettingsPage()
    {
        InitializeComponent();
        Footer.Text = "Syvenia " + AppInfo.Version.ToString(3) + " · (주)예시상사 · syvenia.example";
    }

    public async System.Threading.Tasks.Task RefreshAsync()
    {
        var res = await Ipc.CallAsync("status");
        Apply(res);

        // The Explorer tree is a shell registration, not a service state, so it is asked of the folder itself.
        var cloud = CloudFolder.Instance;
        CloudOn.IsChecked = cloud.Enabled;
        CloudStatus.Text = cloud.StatusText;
        // Open is offered only when Connected, which can differ from the checkbox, since Enabled
        // and Connected are read separately.
        CloudOpen.IsEnabled = cloud.Connected;
    }

    /// <summary>The checkbox mirrors the applied value, so a declined UAC prompt shows up as unticking it.</summary>
    private async void OnCloud(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled while the change runs so a second click cannot start another SetEnabledAsync
        // before the first ends; RefreshAsync afterwards resets IsChecked to what CloudFolder
        // reports.
        CloudOn.IsEnabled = false;
        CloudStatus.Text = CloudOn.IsChecked == true ? "탐색기에 붙이는 중…" : "탐색기에서 빼는 중…";
        await CloudFolder.Instance.SetEnabledAsync(CloudOn.IsChecked == true);
        CloudOn.IsEnabled = true;
        await RefreshAsync();
    }

    private void OnCloudOpen(object sender, System.Windows.RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + CloudFolder.RootPath + "\"") { UseShellExecute = true });

    private void Apply(IpcResponse res)
    {
        var st = res.Status;
        // A reply without Status only puts its error in the update line; every other field keeps
        // what it showed before.
        if (st is null)
        {
            UpdateStatus.Text = res.Error;
            return;
        }

        var lic = st.License;
        LicCompany.Text = lic is null ? "등록되지 않음" : lic.Company;
        LicPlan.Text = lic is null ? "" : $"{lic.Plan} · {lic.Seats}명";
        LicExpires.Text = lic is null ? "-" : $"{lic.ExpiresAt.LocalDateTime:yyyy. M. d.} 까지";
        // The licence error is shown only when a licence exists; with none, LicError keeps
        // whatever it last showed.
        if (st.LicenseError is { } error && lic is not null) ShowLicError(error);

        // Example: Version 1.2.0 with LatestVersion 1.3.0 shows "1.2.0  →  1.3.0"; a null or equal
        // latest version shows just "1.2.0".
        Versions.Text = st.LatestVersion is null || st.LatestVersion == st.Version
            ? st.Version
            : st.Version + "  →  " + st.LatestVersion;

        UpdateStatus.Text = st.UpdateState switch
        {
            UpdateState.Off          => "꺼져 있습니다. 새 버전은 관리자가 설치 파일로 설치합니다.",
            UpdateState.Checking     => "확인 중…",
            UpdateState.UpToDate     => "최신 버전입니다" + (st.LastCheckedAt is { } last ? " · " + Ipc.When(last) + " 확인" : ""),
            UpdateState.Available    => st.UpdateMessage ?? "새 버전이 있습니다.",
            UpdateState.Downloading  => "새 버전을 받는 중…",
            UpdateState.Installing   => "설치 중입니다. 잠시 후 다시 열립니다.",
            UpdateState.Failed       => st.UpdateMessage ?? "확인하지 못했습니다.",
            _ => "",
        };
        // Install appears only in the Available state, and the check button is disabled only when
        // the mode is Off.
        InstallButton.Visibility = st.UpdateState == UpdateState.Available ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CheckButton.IsEnabled = st.UpdateMode != Syvenia.Core.UpdateMode.Off;

        // Without this flag, each IsChecked set below would raise OnUpdateMode and send the
        // service the mode it just reported, starting another round trip.
        _applying = true;
        foreach (var rb in UpdateMode.Children.OfType<WpfControls.RadioButton>())
            rb.IsChecked = (string)rb.Tag! == st.UpdateMode.ToString();
        _applying = false;

        ExternalBody.Text = st.UpdateMode == Syvenia.Core.UpdateMode.Off
            ? "업데이트 확인까지 꺼져 있어 이 PC 는 인터넷과 전혀 통신하지 않습니다."
            : "문서, 파일 목록, 계정, 검색어는 회사 PC 밖으로 나가지 않습니다. "
            + "인터넷 연결은 업데이트 확인 하나뿐이며, syvenia.example 의 공개 파일을 받기만 하고 "
            + "회사·기기·인증키 정보는 보내지 않습니다.";
    }

    private void ShowLicError(string? msg)
    {
        LicError.Text = msg ?? "";
        LicError.Visibility = string.IsNullOrEmpty(msg) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private async void OnLicense(object sender, System.Windows.RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("set-license", LicenseInput.Text);
        // On success the error is hidden and the box cleared; on failure the service's message is
        // shown under the licence.
        ShowLicError(res.Ok ? null : res.Error);
        if (res.Ok) LicenseInput.Clear();
        // Apply also runs on failure; if that reply carries no Status, its error appears in the
        // update line as well.
        Apply(res);
    }

    private void OnPricing(object sender, System.Windows.RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://syvenia.example/#pricing") { UseShellExecute = true });

    private async void OnCheck(object sender, System.Windows.RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("check-update");
        Apply(res);
        // Apply already shows res.Error when Status is missing; this line also replaces the state
        // text when a failed reply still carries a Status.
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }

    private async void OnInstall(object sender, System.Windows.RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("install-update");
        Apply(res);
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }

    private async void OnUpdateMode(object sender, System.Windows.RoutedEventArgs e)
    {
        // The Tag string is sent as the mode name, so each button's Tag must match an UpdateMode
        // name the service accepts.
        if (_applying || sender is not WpfControls.RadioButton rb || rb.Tag is not string mode) return;
        var res = await Ipc.CallAsync("set-update-mode", mode);
        Apply(res);
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }
}

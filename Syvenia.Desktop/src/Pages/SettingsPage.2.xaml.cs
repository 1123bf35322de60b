/*
 * Shows the license and update status reported by the background service and sends the user's
 * changes back to it. Each action calls Ipc and passes the reply to Apply, which redraws the
 * license, version and update text, the buttons and the update-mode radio buttons from the
 * returned status. The _applying flag stops the radio button changes that Apply itself makes from
 * being sent back as new choices.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

public partial class SettingsPage : UserControl, IPage
{
    public SettingsPage()
    {
        InitializeComponent();
        // The version is shown with three parts, for example 1.4.2.
        Footer.Text = $"Syvenia {AppInfo.Version.ToString(3)} · (주)dalrolio · vendor-site.example";
    }

    public async Task RefreshAsync()
    {
        var res = await Ipc.CallAsync("status");
        Apply(res);
    }

    private void Apply(IpcResponse res)
    {
        var s = res.Status;
        // A reply without a status only shows its error; the rest of the page keeps its earlier
        // values.
        if (s is null) { UpdateStatus.Text = res.Error; return; }

        var lic = s.License;
        LicCompany.Text = lic is null ? "등록되지 않음" : lic.Company;
        LicPlan.Text = lic is null ? "" : $"{lic.Plan} · {lic.Seats}명";
        LicExpires.Text = lic is null ? "-" : $"{lic.ExpiresAt.LocalDateTime:yyyy. M. d.} 까지";
        // A license error from the status is shown only when a license is present.
        if (s.LicenseError is { } msg && lic is not null) ShowLicError(msg);

        // The arrow form appears only when a latest version is known and differs, for example
        // 1.4.2 → 1.5.0.
        Versions.Text = s.LatestVersion != null && s.LatestVersion != s.Version
            ? $"{s.Version}  →  {s.LatestVersion}"
            : $"{s.Version}";
        UpdateStatus.Text = s.UpdateState switch
        {
            UpdateState.Off       => "꺼져 있습니다. 새 버전은 관리자가 설치 파일로 설치합니다.",
            UpdateState.Checking  => "확인 중…",
            UpdateState.Current   => "최신 버전입니다" + (s.LastCheckedAt is { } t ? $" · {Ipc.When(t)} 확인" : ""),
            UpdateState.Available => s.UpdateMessage ?? "새 버전이 있습니다.",
            UpdateState.Downloading => "새 버전을 받는 중…",
            UpdateState.Applying  => "설치 중입니다. 잠시 후 다시 열립니다.",
            UpdateState.Failed    => s.UpdateMessage ?? "확인하지 못했습니다.",
            _ => "",
        };
        // The install button appears only in the Available state, and checking is disabled while
        // update mode is Off.
        InstallButton.Visibility = s.UpdateState == UpdateState.Available ? Visibility.Visible : Visibility.Collapsed;
        CheckButton.IsEnabled = s.UpdateMode != Syvenia.Core.UpdateMode.Off;

        // Setting IsChecked raises Checked, which runs OnUpdateMode; the flag makes that handler
        // return, so the value from the service is not sent back to it.
        _applying = true;
        foreach (var rb in UpdateMode.Children.OfType<RadioButton>())
            rb.IsChecked = rb.Tag?.ToString() == s.UpdateMode.ToString();
        _applying = false;

        ExternalBody.Text = s.UpdateMode == Syvenia.Core.UpdateMode.Off
            ? "업데이트 확인까지 꺼져 있어 이 PC 는 인터넷과 전혀 통신하지 않습니다."
            : "문서, 파일 목록, 계정, 검색어는 회사 PC 밖으로 나가지 않습니다. 인터넷 연결은 업데이트 확인 하나뿐이며, vendor-site.example 의 공개 파일을 받기만 하고 회사·기기·인증키 정보는 보내지 않습니다.";
    }

    // -------------------------------------------------------------- 인증키

    private void ShowLicError(string? msg)
    {
        LicError.Text = msg ?? "";
        LicError.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnLicense(object sender, RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("set-license", LicenseInput.Text);
        ShowLicError(res.Ok ? null : res.Error);
        // The input is cleared only on success, so a mistyped key stays in the box to be fixed.
        if (res.Ok) LicenseInput.Clear();
        // Apply may show the status's license error again after the ShowLicError call above.
        Apply(res);
    }

    private void OnPricing(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://vendor-site.example/#pricing") { UseShellExecute = true });

    // ------------------------------------------------------------ 업데이트

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("check-update");
        Apply(res);
        // After Apply, the error from a failed call replaces whatever update text Apply set.
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        var res = await Ipc.CallAsync("install-update");
        Apply(res);
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }

    private bool _applying;

    private async void OnUpdateMode(object sender, RoutedEventArgs e)
    {
        // Returns at once for Checked events raised while Apply is setting the buttons.
        if (_applying) return;
        if (sender is not RadioButton { Tag: string tag }) return;
        var res = await Ipc.CallAsync("set-update-mode", tag);
        Apply(res);
        // 저장하지 못한 경우에는 상태줄에 사유가 남는다.
        if (!res.Ok) UpdateStatus.Text = res.Error;
    }
}

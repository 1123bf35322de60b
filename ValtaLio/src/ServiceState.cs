/*
 * Holds the service's update status in memory, and keeps its update mode, channel and local
 * license key in settings loaded once at construction, all behind one lock. Update checks report
 * through SetUpdate, and SetUpdateMode saves the mode. SetLicense validates a key before storing
 * it, and under a managed company only an admin PC may register one. Snapshot builds the status
 * from one locked read.
 */
using Syvenia.Core;
using ValtaLio.Config;
using ValtaLio.Net;

namespace ValtaLio;

/// <summary>서비스의 업데이트/라이선스 상태를 스레드 안전하게 보관한다.</summary>
public sealed class ServiceState(CompanyStore company)
{
    private readonly Lock _gate = new();
    private readonly ServiceSettings _settings = ServiceSettings.Load();

    public UpdateState UpdateState { get; private set; }
    public UpdateManifest? Latest { get; private set; }
    public DateTimeOffset? LastCheckedAt { get; private set; }
    public string? UpdateMessage { get; private set; }
    public UpdateMode UpdateMode
    {
        get
        {
            using var _ = _gate.EnterScope(); return _settings.UpdateMode;
        }
    }
    public string Channel
    { get { using var _ = _gate.EnterScope(); return _settings.Channel; } }

    public void SetUpdate(UpdateState state, string? message = null, UpdateManifest? latest = null)
    {
        using var _ = _gate.EnterScope();
        UpdateState = state;
        UpdateMessage = message;
        // A null manifest keeps the last known one, so a failed check does not erase the found
        // version.
        if (latest is not null) Latest = latest;
        // Only these two outcomes stamp the check time; errors and other states keep the previous
        // time.
        if (state is UpdateState.UpToDate or UpdateState.UpdateAvailable)
            LastCheckedAt = DateTimeOffset.Now;
    }

    public void SetUpdateMode(UpdateMode mode)
    {
        using var _ = _gate.EnterScope();
        _settings.UpdateMode = mode;
        _settings.Save();
        // Leaving ManualOnly turns Disabled back into Unknown until the next check reports.
        if (mode == UpdateMode.ManualOnly) { UpdateState = UpdateState.Disabled; UpdateMessage = null; }
        else if (UpdateState == UpdateState.Disabled) UpdateState = UpdateState.Unknown;
    }

    /// <summary>인증키 등록. 캐시(로컬)에서는 즉시 적용, 회사 정책은 관리자 PC 에서만.</summary>
    public string? SetLicense(string key)
    {
        if (!LicenseKey.TryParse(key, out var info, out var err)) return err;
        if (info.IsExpired(company.Now())) return "만료된 인증키입니다.";
        if (company.State == CompanyState.Managed)
        {
            if (!company.IsAdmin) return "인증키는 관리자 PC 에서 등록합니다.";
            company.SetLicense(key);
        }
        // The trimmed key is saved locally even after the company policy took it.
        using (_gate.EnterScope()) { _settings.LicenseKey = key.Trim(); _settings.Save(); }
        return null;
    }

    public string? LocalLicenseKey
    { get { using var _ = _gate.EnterScope(); return _settings.LicenseKey; } }

    public ServiceStatus Snapshot()
    {
        using var _ = _gate.EnterScope();
        LicenseInfo? licenseInfo = null;
        string? licError = null;
        var key = company.State == CompanyState.Managed ? company.Policy?.LicenseKey : _settings.LicenseKey;
        // A parse failure leaves the parser's message in licError, while an expired key keeps
        // licenseInfo and replaces the error.
        if (string.IsNullOrWhiteSpace(key)) licError = "인증키가 등록되지 않았습니다.";
        else if (LicenseKey.TryParse(key, out licenseInfo, out licError) && licenseInfo!.IsExpired(company.Now()))
            licError = "인증키 유효기간이 지났습니다.";

        // ManualOnly always reports Disabled, whatever state was last set.
        var ustate = _settings.UpdateMode == UpdateMode.ManualOnly ? UpdateState.Disabled : UpdateState;
        return new ServiceStatus(
            AppInfo.Version.ToString(3), _settings.UpdateMode, ustate,
            Latest?.Version, Latest?.Notes, LastCheckedAt, UpdateMessage,
            licenseInfo, licError);
    }
}

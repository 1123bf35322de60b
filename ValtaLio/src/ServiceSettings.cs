using Syvenia.Core;

namespace ValtaLio.Config;

/// <summary>이 PC 서비스의 설정 (DataDir/settings.json).</summary>
public sealed class ServiceSettings
{
    private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.json");

    public UpdateMode UpdateMode { get; set; } = UpdateMode.Auto;
    public string Channel { get; set; } = "stable";
    /// <summary>이 PC 에 등록한 인증키(회사에 들기 전 또는 사본).</summary>
    public string? LicenseKey { get; set; }
    /// <summary>업데이트 서버 주소 — 이 PC 에서 시험할 때는 stubs/update-server 를 가리킨다.</summary>
    public string UpdateServer { get; set; } = AppInfo.SiteUrl + "/updates";

    public static ServiceSettings Load() => JsonFile.Load<ServiceSettings>(FilePath) ?? new ServiceSettings();

    public void Save() => JsonFile.Save(FilePath, this);
}

/*
 * Holds process-wide settings that are read once, when the type is first used. The pipe name, peer
 * port and data folder each take an environment variable if it is set and a fixed default
 * otherwise, and the version comes from the entry assembly.
 */
using System.Reflection;

namespace Syvenia.Core;

/// <summary>앱 공통 상수.</summary>
public static class AppInfo
{
    /// <summary>로컬 서비스 파이프 이름. SYVENIA_PIPE 로 재정의.</summary>
    public static string PipeName { get; } =
        Environment.GetEnvironmentVariable("SYVENIA_PIPE") ?? "syvenia-service";

    /// <summary>Windows 서비스/프로그램 이름.</summary>
    public const string ServiceName = "ValtaLio";

    public const string Name = "Syvenia";
    public const string SiteUrl = "https://syvenia.example";

    /// <summary>기본 P2P 포트. SYVENIA_PORT 로 재정의(테스트 격리).</summary>
    public const int DefaultPeerPort = 7444;

    public const int DiscoveryPort = 7445;

    /// <summary>
    /// A missing or non-numeric SYVENIA_PORT makes TryParse fail, so the default port is used.
    /// </summary>
    public static int PeerPort { get; } =
        int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_PORT"), out var p) ? p : DefaultPeerPort;

    /// <summary>Major.Minor.Build 세 자리 버전.</summary>
    public static Version Version { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : new Version(0, 0, 0);

    /// <summary>데이터 폴더. SYVENIA_DATA_DIR 로 재정의.</summary>
    public static string DataDir { get; } =
        Environment.GetEnvironmentVariable("SYVENIA_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);

    /// <summary>
    /// Recomputed on each access, but it rests on DataDir, which stays fixed after first use.
    /// </summary>
    public static string UpdatesDir => Path.Combine(DataDir, "updates");
}

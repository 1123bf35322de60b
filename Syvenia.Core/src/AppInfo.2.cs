using System.Reflection;

namespace Syvenia.Core;

/// <summary>앱 공통 상수 — 이름 변경은 이 한 곳만 고치면 된다.</summary>
public static class AppInfo
{
    public const string Name = "Syvenia";
    public const string ServiceName = "ValtaLio";
    public const string SiteUrl = "https://product-home.example";
    public const int DefaultPeerPort = 7444;
    /// <summary>같은 LAN의 Syvenia 클라이언트가 내 포트를 찾는 UDP 검색 포트</summary>
    public const int DiscoveryPort = 7445;

    public static string DataDir { get; } =
        Environment.GetEnvironmentVariable("SYVENIA_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);

    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string PipeName { get; } =
        Environment.GetEnvironmentVariable("SYVENIA_PIPE") ?? "syvenia-service";
    public static int PeerPort { get; } =
        int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_PORT"), out var p) ? p : DefaultPeerPort;

    /// <summary>현재 실행 파일 버전 (assembly version).</summary>
    public static Version Version { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : new Version(0, 0, 0);
}

namespace Syvenia.Core;

/// <summary>
/// 서비스 상태. IPC 응답에 실린다.
/// </summary>
public sealed record ServiceStatus(
    string Version,
    UpdateMode UpdateMode,
    UpdateState UpdateState,
    string? LatestVersion,
    string? LatestNotes,
    DateTimeOffset? LastCheckedAt,
    string? UpdateMessage,
    LicenseInfo? License,
    string? LicenseError);

/*
 * Records sent over the service pipe: a request names a command with an optional string argument,
 * and a response carries success, an error, a status snapshot and optional JSON data.
 */
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>파이프 메시지 본체(요청/응답)</summary>
public sealed record IpcRequest(string Command, string? Arg = null);

public sealed record IpcResponse(bool Ok, string? Error, ServiceStatus? Status, JsonElement? Data = null)
{
    /// <summary>
    /// Returns default when Data is absent; otherwise it deserializes with the shared Signing.Json
    /// options.
    /// </summary>
    public T? As<T>() => Data is { } d ? JsonSerializer.Deserialize<T>(d, Signing.Json) : default;
}

/// <summary>서비스의 현재 상태 스냅샷</summary>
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

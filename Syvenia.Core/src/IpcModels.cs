/*
 * Defines the messages exchanged over the pipe. As reads the optional JSON payload with the shared
 * Signing.Json options and returns default when there is none.
 */
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>내부 IPC(명명 파이프) 요청 - 클라이언트 -> 서비스.</summary>
public sealed record IpcRequest(string Command, string? Arg = null);

/// <summary>서비스 -> 클라이언트 응답. Job 이 있으면 진행 중인 작업이다.</summary>
public sealed record IpcResponse(bool Ok, string? Error, ServiceStatus Status, JsonElement? Data = null, string? Job = null)
{
    public T? As<T>() => Data is { } d ? JsonSerializer.Deserialize<T>(d, Signing.Json) : default;
}

/// <summary>백그라운드 작업 진행률.</summary>
public sealed record JobProgress(long Done, long Total, string Text);

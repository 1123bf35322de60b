namespace Syvenia.Core;

/// <summary>등록된 외장 백업 디스크 한 대와 마지막 확인 결과.</summary>
public sealed record ExternalDisk(string Id, string Label, string Drive, DateTimeOffset? LastBackupAt, string LastResult,
    DateTimeOffset? DrillAt = null, string? DrillResult = null, bool DrillOk = false, string? DrillBy = null);

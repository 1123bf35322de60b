namespace Syvenia.Core;

/// <summary>One file taken into a Handover run: relative path, size and SHA-256.</summary>
public sealed record HandoverFile(string Path, long Size, string Sha256);

/// <summary>One file that could not be handed over, with the reason.</summary>
public sealed record HandoverFailure(string Path, long Size, string Error);

/// <summary>Persisted state of a Handover run.</summary>
public sealed record HandoverManifest(
    string Company,
    string UserName,
    string PcName,
    string DeviceId,
    string AdminName,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Folder,
    List<HandoverFile> Files,
    List<HandoverFailure> Failed,
    int SkippedShares);

/// <summary>Status view of the current Handover run.</summary>
public sealed record HandoverView(
    bool Running,
    string DeviceId,
    string UserName,
    string PcName,
    int Total,
    int Copied,
    long TotalBytes,
    long CopiedBytes,
    int FailedCount,
    List<string> FailedSample,
    string Folder,
    string Status,
    bool Finished,
    string Notice);

/// <summary>Arguments of a Handover report request.</summary>
public sealed record HandoverReportArgs(string TargetPath);

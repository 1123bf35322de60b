namespace Syvenia.Core;

/// <summary>Arguments for <see cref="IndexerHost.DownloadAsync"/>.</summary>
public sealed record DownloadArgs(
    string DeviceId,
    long FileId,
    string FileName,
    string TargetPath,
    bool OpenWhenDone);

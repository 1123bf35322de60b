namespace Syvenia.Core;

/// <summary>Args for setting a share's visibility.</summary>
public sealed record SetShareVisibilityArgs(
    string ShareId,
    ShareVisibility Visibility,
    List<string>? Devices = null,
    List<string>? Teams = null);

/// <summary>One search result row.</summary>
public sealed record SearchHit(
    string DeviceId,
    string DeviceName,
    string UserName,
    long FileId,
    string ShareName,
    string RelativePath,
    string FileName,
    long Size,
    DateTimeOffset Modified,
    string? SpacePath = null);

/// <summary>The results of a search across peers.</summary>
public sealed record SearchView(
    string Query,
    List<SearchHit> Hits,
    int AskedPeers,
    int AnsweredPeers,
    List<string> OfflinePeers,
    string? Notice = null);

/// <summary>Args for a download.</summary>
public sealed record DownloadArgs(
    string DeviceId,
    long FileId,
    string FileName,
    string TargetPath,
    bool OpenWhenDone);

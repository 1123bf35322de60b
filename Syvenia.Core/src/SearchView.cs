namespace Syvenia.Core;

/// <summary>
/// One search result, flattened from <see cref="SearchResultDto"/> with the owning
/// device's identity attached so the UI can label rows.
/// </summary>
public sealed record SearchHit(
    string DeviceId,
    string DeviceName,
    string UserName,
    long FileId,
    string ShareName,
    string RelativePath,
    string FileName,
    long Size,
    DateTimeOffset Modified);

/// <summary>
/// Aggregated search result for the UI's search window: every peer's hits pooled
/// into one stream, plus how many peers were asked, how many answered and which
/// peers were offline.
/// </summary>
public sealed record SearchView(
    string Query,
    List<SearchHit> Hits,
    int AskedPeers,
    int AnsweredPeers,
    List<string> OfflinePeers,
    string? Notice = null);

/*
 * Immutable records carry queued destruction entries, the user-facing list with missing computers,
 * and arguments for query, confirm and report requests; they hold data only.
 */
namespace Syvenia.Core;

/// <summary>
/// Completion, confirmation, computer-name and error fields default to null, so callers can leave
/// them out when constructing an entry.
/// </summary>
public sealed record DestroyEntry(
    string Id, DateTimeOffset At, string Source, string Name, string OriginalPath,
    bool IsFolder, int FileCount, long Size, string Method, string By, string Reason,
    string State,
    DateTimeOffset? DoneAt = null, string? ConfirmedBy = null, DateTimeOffset? ConfirmedAt = null,
    string? PcName = null, string? Error = null);

public sealed record DestroyView(List<DestroyEntry> Items, List<string> MissingPcs, string? Notice);

public sealed record DestroyQueryArgs(int Days);
public sealed record DestroyConfirmArgs(string Id, string Name);
public sealed record DestroyReportArgs(string TargetPath, int Days, List<string>? Ids = null);

/*
 * Immutable audit rows with a timestamp and long size are gathered into one report record.
 */
namespace Syvenia.Core;

public sealed record AccessEntry(
    DateTimeOffset At, string PcName, string Owner, string DeviceId,
    string UserName, string Action, string Target, long Size);

/// <summary>
/// Record equality compares both lists by reference, not by their contents.
/// </summary>
public sealed record AccessReport(
    List<AccessEntry> Entries, List<string> MissingPcs, bool AllIntact, string Notice);

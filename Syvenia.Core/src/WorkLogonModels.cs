/*
 * Immutable, value-compared records passed between the tool's parts, covering work reports, report
 * date ranges, partial rule changes, logon events and logon-burst summaries.
 */
namespace Syvenia.Core;

/// <summary>
/// Notice may be null, while Days and MissingPcs stay mutable lists even inside the record.
/// </summary>
public sealed record WorkReport(
    bool Enabled,
    bool IsAdmin,
    List<WorkDay> Days,
    List<string> MissingPcs,
    string? Notice);

/// <summary>근무보고 조회 — <paramref name="From"/>/<paramref name="To"/>는 yyyyMMdd.</summary>
public sealed record WorkQuery(string From, string To);

/// <summary>
/// Every field defaults to null, so callers name only what they set, e.g. new
/// SetRulesArgs(PrintMark: true).
/// </summary>
public sealed record SetRulesArgs(
    bool? WorkLog = null,
    UsbMode? Usb = null,
    List<string>? UsbAllowed = null,
    string? ScanHost = null,
    bool? PrintMark = null,
    bool? PrintLogAll = null,
    bool? LogonLog = null);

/// <summary>logon_log 한 건.</summary>
public sealed record LogonEvent(
    DateTimeOffset At,
    string Kind,
    string Account,
    string Method,
    string Address,
    string Reason,
    string PcName = "",
    string Owner = "");

/// <summary>로그온 급증 요약.</summary>
public sealed record LogonAlert(
    string PcName,
    string Accounts,
    DateTimeOffset From,
    DateTimeOffset To,
    int Count);

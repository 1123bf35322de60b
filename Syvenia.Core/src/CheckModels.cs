namespace Syvenia.Core;

/// <summary>보안 점검 한 항목</summary>
public sealed record CheckItem(
    string Key, string Title, string Level, string Result, string Advice);

/// <summary>보안 점검 한 번의 결과</summary>
public sealed record PcCheck(
    string PcName, string UserName, string Os, string Cpu,
    long RamBytes, long DiskBytes, long DiskFree,
    List<CheckItem> Items, DateTimeOffset CheckedAt);

namespace Syvenia.Core;

/// <summary>workping의 상태 한 줄</summary>
public sealed record WorkPing(string State);

/// <summary>표에 그릴 하루</summary>
public sealed record WorkDay(
    string Date,
    string UserName,
    string PcName,
    DateTimeOffset? First,
    DateTimeOffset? Last,
    int ActiveMinutes,
    int AwayMinutes);

namespace Syvenia.Core;

/// <summary>
/// 스캔 원천 매체. 스캐너가 스캔본을 보내는 지정 공유폴더.
/// </summary>
public sealed record ScanDevice(
    string Id,
    string Name,
    string User,          // "도메인\계정" 또는 "계정"
    string Password,
    DateTimeOffset CreatedAt
);

namespace Syvenia.Core;

/// <summary>
/// 방법1(pull) 스캔입수 항목. 매체에서 끌어온 파일 1개.
/// </summary>
public sealed record ScanItem(
    string Id,
    string FileName,
    long Size,
    string Sha256,
    string Source,        // "smb://10.0.1.5/scanner1"
    DateTimeOffset ReceivedAt,
    ScanState State = ScanState.New,
    string? Assignee = null,       // 다른 Syvenia 인스턴스 이름 (예: "관리PC")
    string? AssigneeName = null,   // 지정된 사용자명
    DateTimeOffset? AssignedAt = null,
    string? AssignedBy = null,     // 지정한 사용자
    bool Delivered = false,        // 상대 PC에 자동 배송 완료 여부
    DateTimeOffset? DoneAt = null,    // 지정자가 완료 처리한 시각
    DateTimeOffset? DeletedAt = null, // 지정자가 삭제 처리한 시각
    string? Rule = null            // 자동 지정에 쓴 규칙(있으면)
);

using Syvenia.Core;

namespace ValtaLio;

/// <summary>공유 미러가 1:1 로 따라가는 목록 책의 항목. 이동/이름 변경/서재 변경을 추종한다.</summary>
public sealed class ShareEntry
{
    public string Id { get; set; } = "";            // stdId (GUID 문자열)
    public string Name { get; set; } = "";          // 공유에 보일 파일 이름(.sqlite3)
    public ShareVisibility Visibility { get; set; }
    /// <summary>
    /// Compared with the current path to detect moves and renames.
    /// </summary>
    public string Path { get; set; } = "";          // 변동 감지용 원본 경로
    /// <summary>공유를 추가한 사람. 끄기와 공개 범위 바꾸기는 이 사람(또는 관리자)만.</summary>
    public string? OwnerSid { get; set; }
    /// <summary>Selected 일 때만 채운다: 볼 수 있는 PC(device id)와 팀(team id).</summary>
    public List<string>? AllowedDevices { get; set; }
    public List<string>? AllowedTeams { get; set; }
}

/*
 * One line in the handler picker, with a name, an optional device id, a picked flag and an
 * editable duty.
 */
namespace Syvenia.Desktop.Pages;

/// <summary>장치 관리의 기기 + 부서 배치 목록 선택창 한 줄.</summary>
public sealed class HandlerRow
{
    public string Name { get; init; } = "";
    /// <summary>장치 id == 컴퓨터 이름. 자동 추가된 장치만 있고 직접 추가한 사람에는 없다.</summary>
    public string? DeviceId { get; init; }
    /// <summary>이번 대상에 들어가는지 — 선택창의 체크.</summary>
    public bool Picked { get; set; }
    /// <summary>직무 — 이 부서에서 맡은 일(장치 관리의 취급 역할).</summary>
    public string Duty { get; set; } = null!;

    /// <summary>
    /// A null DeviceId gives the padded label, and any device id gives an empty string.
    /// </summary>
    public string Source => DeviceId is null ? "  직접 추가" : "";
}

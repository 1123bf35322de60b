namespace Syvenia.Core;

/// <summary>열람 기록 월 조회 인자</summary>
public sealed record AccessMonthArgs(string Month);

/// <summary>
/// 열람 규칙 관리 화면의 구성요소
/// </summary>
public sealed record AccessRulesView(
    UsbMode Usb,
    List<string> UsbAllowed,
    List<PeerView> Devices,
    string Notice,
    bool PrintMark = false,
    bool PrintLogAll = false,
    bool LogonLog = false
);

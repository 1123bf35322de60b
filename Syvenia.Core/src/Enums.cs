/*
 * The enums that the service, the desktop and the wire records share. Where two versions of the
 * program read one state under two names, both names stand here with the same value.
 */
namespace Syvenia.Core;

/// <summary>회사 참가 상태.</summary>
public enum CompanyState
{
    None,
    /// <summary>참가 요청을 보내고 관리자 승인을 기다리는 중.</summary>
    Pending,
    Joining = Pending,
    /// <summary>회사에 들어와 있다.</summary>
    Joined,
    InCompany = Joined, Managed = Joined, Member = Joined, Approved = Joined,
    InFam = Joined, On = Joined, Team = Joined, ready = Joined,
}

/// <summary>자동 업데이트 방식.</summary>
public enum UpdateMode
{
    /// <summary>확인한 뒤 설치.</summary>
    Auto,
    /// <summary>새 버전이 있는지 확인만.</summary>
    Check,
    /// <summary>꺼짐 — 새 버전은 관리자가 설치 파일로 설치한다.</summary>
    Off,
    None = Off, ManualOnly = Off,
}

/// <summary>업데이트 진행 상태.</summary>
public enum UpdateState
{
    Unknown,
    Checking,
    UpToDate,
    Current = UpToDate,
    Available,
    UpdateAvailable = Available,
    Downloading,
    Installing,
    Applying = Installing,
    Failed,
    Off,
    Disabled = Off,
}

/// <summary>USB 저장장치 규칙.</summary>
public enum UsbMode
{
    /// <summary>제한 없음.</summary>
    Off,
    Allow = Off,
    /// <summary>USB로 옮긴 파일 이름·크기를 접근 기록에 남긴다.</summary>
    Log,
    /// <summary>쓰기를 막고 반출은 요청 → 승인 → 서비스가 복사.</summary>
    Block,
    ReadOnly = Block, Active = Block,
}

/// <summary>USB 반출 요청 상태.</summary>
public enum UsbRequestState
{
    Waiting,
    Pending = Waiting,
    Approved,
    Rejected,
    Denied = Rejected,
}

/// <summary>공유 폴더를 볼 수 있는 범위.</summary>
public enum ShareVisibility
{
    /// <summary>회사 전체.</summary>
    Company,
    /// <summary>나만.</summary>
    Private,
    Owner = Private,
    /// <summary>고른 사람·팀만.</summary>
    Selected,
}

/// <summary>스캔 입수 항목 상태.</summary>
public enum ScanState
{
    /// <summary>아직 아무에게도 맡기지 않음.</summary>
    New,
    Unassigned = New, Pending = New,
    Assigned,
    Done,
}

/// <summary>스캔 자동 지정 규칙 종류.</summary>
public enum ScanRuleKind
{
    /// <summary>보낸 스캐너(매체)로.</summary>
    Device,
    /// <summary>파일 이름 앞부분으로.</summary>
    Prefix,
    FileName = Prefix,
}

/// <summary>받기 진행 상태.</summary>
public enum TransferState
{
    Running,
    Working = Running,
    Done,
    Completed = Done,
    Failed,
    Blocked,
}

/// <summary>관리 계획 점검 주기.</summary>
public enum PlanCycle
{
    Monthly,
    monthly = Monthly,
    Quarterly,
    HalfYearly,
    Biannual = HalfYearly,
}

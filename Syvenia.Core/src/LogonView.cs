namespace Syvenia.Core;

/// <summary>한 조회의 결과: 로그인 이벤트 표.</summary>
public sealed record LogonView(
    bool Enabled,
    bool IsAdmin,
    List<LogonEvent> Items,
    List<LogonAlert> Alerts,
    List<string> MissingPcs,
    string Notice);

/// <summary>조회 조건.</summary>
public sealed record LogonQuery(string From, string To, bool FailsOnly = false);

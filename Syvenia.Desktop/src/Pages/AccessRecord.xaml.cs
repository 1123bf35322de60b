/*
 * Turns access-log entries into display rows. AccessRow formats one AccessEntry's time, action
 * label and size, and its static helpers decide which entries a filter key keeps. Match sends the
 * key to IsPerm, PrintText.IsPrint or IsDestroy, and any other key keeps every entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

// 접근 기록.
public sealed record AccessRow(AccessEntry E)
{
    /// <summary>
    /// Converts to local time first, and the pattern leaves out the year, so 14:07 on the fifth of
    /// March shows as "3/5 14:07".
    /// </summary>
    public string When => E.At.ToLocalTime().ToString("M/d HH:mm");
    /// <summary>
    /// Codes missing from ActionText's table fall through its default arm and show unchanged.
    /// </summary>
    public string Action => ActionText(E.Action);
    /// <summary>
    /// A size of zero or less shows as an empty cell and never reaches Ipc.Size.
    /// </summary>
    public string Size => E.Size <= 0 ? "" : Ipc.Size(E.Size);

    // 동작 코드를 글로 — 기술 식별자가 그대로 보이지 않게.
    public static string ActionText(string a) => a switch
    {
        "download"       => "받기",
        "space-download" => "공용 공간 받기",
        "space-upload"   => "공용 공간 저장",
        "space-delete"   => "공용 공간 지우기",
        "space-rename"   => "공용 공간 이름 바꾸기·옮기기",
        "space-restore"  => "이전 버전 되살리기",
        "space-trash-restore" => "휴지통에서 되살리기",
        "space-purge"    => "휴지통에서 완전히 지우기",
        "handover-start" => "퇴사자 인수인계 시작",
        "handover-done"  => "퇴사자 인수인계 완료",
        "usb-copy"       => "USB 로 복사",
        "usb-request"    => "USB 반출 요청",
        "usb-approve"    => "USB 반출 승인",
        "usb-reject"     => "USB 반출 거절",
        "scan-receive"   => "스캔·팩스 받음",
        "scan-assign"    => "스캔 문서 맡기기",
        "scan-delete"    => "스캔 문서 지우기",
        "backup-restore" => "백업 복구",
        "backup-drill"   => "복구 연습",
        "print"          => "인쇄 출력",
        "print-send"     => "인쇄 보냄",
        "print-local"    => "인쇄(PC 프린터)",
        "destroy"        => "파기",
        "destroy-confirm"=> "파기 확인",
        "perm-share"     => "공유 범위 변경",
        "perm-team"      => "팀 변경",
        "perm-device"    => "PC 승인·차단",
        "plan-check"     => "관리 계획 점검",
        "access-tamper"  => "접근 기록 훼손 흔적",
        "usb-sneak"      => "승인 복사 중 다른 파일 쓰기",
        _                => a,
    };

    // 권한·접근 조치(perm-*)만.
    public static bool IsPerm(string a) => a.StartsWith("perm-");
    /// <summary>
    /// Only these two exact codes count as destruction.
    /// </summary>
    public static bool IsDestroy(string a) => a is "destroy" or "destroy-confirm";

    // 접근 기록 거르기 — 모든·권한·인쇄·파기.
    public static bool Match(string filter, string a) => filter switch
    {
        "perm"    => IsPerm(a),
        "print"   => PrintText.IsPrint(a),
        "destroy" => IsDestroy(a),
        _         => true,
    };
}

public sealed record AllowRow(string DeviceId, string Text, bool Allowed);
public sealed record MonthRow(DateTime Month)
{
    /// <summary>
    /// Shows the year, then the month without zero padding, and drops the day and time.
    /// </summary>
    public string Text => Month.ToString("yyyy년 M월");
}

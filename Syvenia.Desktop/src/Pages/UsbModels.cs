/*
 * Builds the display rows for USB copy requests: UsbInboxRow for an admin's inbox and UsbMineRow
 * for a staff member's own requests. Both take their state text and badge colours from
 * UsbText.State. That method compares the approval's end time with the now value given at
 * construction, so a row's state stays fixed to that moment until a new row is made. UsbText.Files
 * shortens a file list to at most five names. Inbox rows also carry the admin's chosen minutes and
 * note as settable values.
 */
namespace Syvenia.Desktop.Pages;

using System.Windows;
using System.Windows.Media;
using System.IO;

using Syvenia.Core;

public sealed record PickedFile(string Path)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Checks the disk on each read and gives an empty string once the file is gone.
    /// </summary>
    public string Size => File.Exists(Path) ? Ipc.Size(new FileInfo(Path).Length) : "";
}

public sealed record TimeChoice(int Minutes, string Text);

static class UsbText
{
    /// <summary>
    /// For example, seven files give the first five names with sizes, followed by " 외 2개".
    /// </summary>
    public static string Files(List<UsbFile> files) =>
        string.Join(", ", files.Take(5).Select(f => $"{f.Name} ({Ipc.Size(f.Size)})"))
        + (files.Count > 5 ? $" 외 {files.Count - 5}개" : "");

    /// <summary>신청 상태 글과 색.</summary>
    public static (string text, string color) State(UsbRequest r, DateTimeOffset now) =>
        r.State switch
        {
            UsbRequestState.Approved when r.Until is { } u && u > now => ($"승인 · {u.ToLocalTime():HH:mm}까지", "정상"),
            UsbRequestState.Approved => ("승인 시간 끝남", "확인 안 됨"),
            UsbRequestState.Denied => ("거절됨", "위험"),
            _ => ("기다리는 중", "주의")
        };
}

/// <summary>관리자 대기함 한 줄.</summary>
public sealed class UsbInboxRow(UsbRequest r, DateTimeOffset now)
{
    public UsbRequest R { get; } = r;
    /// <summary>
    /// One list is shared by every row; Choices hands that same list to each row for binding.
    /// </summary>
    public static readonly List<TimeChoice> TimeChoices =
    [
        new(30, "30분"), new(60, "1시간"), new(240, "4시간"), new(1440, "하루")
    ];
    public List<TimeChoice> Choices => TimeChoices;
    /// <summary>
    /// The default of 60 matches the "1시간" choice.
    /// </summary>
    public int Minutes { get; set; } = 60;
    public string Note { get; set; } = "";

    public string Who => $"{R.UserName} · {R.PcName} · {Ipc.When(R.RequestedAt)}";
    public string Reason => "사유: " + R.Reason;
    public string Files => $"파일 {R.Files.Count}개 · {Ipc.Size(R.Files.Sum(f => f.Size))} — {UsbText.Files(R.Files)}";

    public string StateText => UsbText.State(R, now).text;
    public Brush BadgeBack => HealthColor.Back(UsbText.State(R, now).color);
    public Brush BadgeFore => HealthColor.Fore(UsbText.State(R, now).color);

    /// <summary>
    /// The text appears only once DecidedAt is set. Any decided state other than Approved is worded
    /// as a denial, and an unsent decision gets the notice about the staff PC.
    /// </summary>
    public string Decided => R.DecidedAt is { } d
        ? $"{R.DecidedBy}님이 {Ipc.When(d)}에 {(R.State == UsbRequestState.Approved ? "승인" : "거절")}"
          + (R.Note is null ? "" : " · " + R.Note) + (R.Sent ? "" : " · 직원 PC 가 켜지면 알립니다")
        : "";
    public Visibility DecidedVisible => R.DecidedAt is not null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ActionsVisible => R.State == UsbRequestState.Pending ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>직원 신청 한 줄.</summary>
public sealed class UsbMineRow(UsbRequest r, DateTimeOffset now, List<string> drives)
{
    public UsbRequest R { get; } = r;
    public List<string> Drives { get; } = drives;
    /// <summary>
    /// With no drives the selection starts as null.
    /// </summary>
    public string Drive { get; set; } = drives.FirstOrDefault()!;

    public string Files => UsbText.Files(R.Files);
    /// <summary>
    /// A pending request that is not yet sent reads as sending, while its badge colour still
    /// follows the pending state.
    /// </summary>
    public string StateText => R.State != UsbRequestState.Pending || R.Sent ? UsbText.State(R, now).text : "보내는 중";
    public Brush BadgeBack => HealthColor.Back(UsbText.State(R, now).color);
    public Brush BadgeFore => HealthColor.Fore(UsbText.State(R, now).color);

    public string Detail =>
        $"{Ipc.When(R.RequestedAt)} 요청 · 사유: {R.Reason}"
        + (R.State == UsbRequestState.Pending && !R.Sent ? " · 관리자 PC 가 꺼져 있어 켜지면 보냅니다" : "")
        + (R.DecidedBy is null ? "" : " · " + R.DecidedBy + "님이 " + (R.State == UsbRequestState.Approved ? "승인" : "거절"))
        + (R.Note is null ? "" : $" · “{R.Note}”")
        + (R.Copies > 0 ? $" · {R.Copies}번 복사함" : "");

    /// <summary>
    /// This matches the first case of UsbText.State. An approval without an end time, or one whose
    /// end time is not after now, is not active, and the copy controls stay hidden.
    /// </summary>
    public bool Active => R.State == UsbRequestState.Approved && R.Until is { } u && u > now;
    public Visibility CopyVisible => Active ? Visibility.Visible : Visibility.Collapsed;
    public string CopyHint => Drives.Count == 0 ? "USB 를 꽂으면 여기에 나타납니다." : "고른 USB 맨 위 폴더에 복사합니다.";
}

/*
 * Wraps one message so a single list can bind each bubble's layout, brushes, element visibility
 * and status line. Every property is recomputed on read from the wrapped message and application
 * resources, so nothing is cached or stored.
 */
using System.Windows;
using System.Windows.Media;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>채팅 말풍선 한 줄. 내 메시지는 오른쪽·강조 배경, 받은 건 왼쪽·카드 배경.
/// Bindable 프로퍼티만 노출하므로 ItemsControl 한 개로 표시된다</summary>
public sealed record BubbleRow(MessageView M)
{
    /// <summary>
    /// FindResource throws when the key is missing, so each brush name used below must exist in the
    /// running application's resources.
    /// </summary>
    static Brush R(string k) => (Brush)Application.Current.FindResource(k);

    public HorizontalAlignment Align => M.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    // 내 말풍선은 전달 상태와 무관하게 항상 강조색으로 채운다. 공지는 주황, 받은 메시지는 카드 배경.
    public Brush Bubble => M.Notice ? R("OrangeSoft") : M.Outgoing ? R("AccentSoft") : R("Surface");
    public Brush BubbleStroke => M.Notice ? R("Orange") : R("Separator");
    /// <summary>
    /// Outgoing bubbles get zero thickness, so their stroke never shows. Notices get 1.2 and
    /// received bubbles get 1.
    /// </summary>
    public Thickness BubbleBorder => M.Notice ? new(1.2) : M.Outgoing ? new(0) : new(1);

    public string SenderName => M.SenderName;
    /// <summary>
    /// Hides the sender line for your own messages and when no sender name is set.
    /// </summary>
    public Visibility SenderVisibility => M.Outgoing || M.SenderName == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NoticeVisibility => M.Notice ? Visibility.Visible : Visibility.Collapsed;
    public string Text => M.Text;
    public Visibility TextVisibility => M.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string? FileName => M.FileName;
    public string FileSize => Ipc.Size(M.FileSize);
    public Visibility FileVisibility => M.FileName != null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ReceiveVisibility => !M.Outgoing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CopyTextVisibility => !M.Outgoing && M.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Image copy is offered only for received files whose name passes MessagesPage.IsImage.
    /// </summary>
    public Visibility CopyImageVisibility => !M.Outgoing && M.FileName is { } f && MessagesPage.IsImage(f) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Received messages show only the time. A positive Recipients count means the group path:
    /// delivered 3 of 5 shows "3/5명 전달…", and notices show read counts instead. Otherwise, read
    /// outranks delivered, which outranks pending.
    /// </summary>
    public string Meta => Ipc.When(M.SentAt) + (!M.Outgoing ? "" : M.Recipients > 0
        ? (M.Notice ? $" · 읽음 {M.ReadCount}/{M.Recipients}" : M.DeliveredCount == M.Recipients ? " · 전달됨"
           : $" · {M.DeliveredCount}/{M.Recipients}명 전달 — 꺼진 PC 는 켜지면 전달")
        : M.ReadAt != null ? " · 읽음" : M.Delivered ? " · 전달됨" : " · 상대 PC 가 켜지면 전달");
}

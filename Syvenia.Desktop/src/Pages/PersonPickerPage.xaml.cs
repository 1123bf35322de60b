/*
 * Wraps a ConversationView as a PersonRow for a person list: avatar, online dot, unread badge and
 * a one-line preview of the last message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syvenia.Core;

namespace Syvenia.Desktop.Pages;

/// <summary>사람 한 줄 — 대화방이면 이니셜 대신 방 마크로 그린다.</summary>
public sealed record PersonRow(ConversationView C)
{
    static System.Windows.Media.Brush R(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);

    public string DeviceId => C.DeviceId;
    public string UserName => C.UserName;
    /// <summary>
    /// An empty name shows "?", since slicing [..1] would throw.
    /// </summary>
    public string Initial => C.UserName.Length > 0 ? C.UserName[..1] : "?";
    public System.Windows.Media.Brush AvatarBrush => C.IsRoom ? R("Accent") : R("AccentSoft");
    public Visibility InitialVisibility => C.IsRoom ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RoomVisibility => C.IsRoom ? Visibility.Visible : Visibility.Collapsed;

    public string Preview
    {
        get
        {
            // Falls back to the conversation name with no last message. Otherwise the preview
            // starts with "나: " or the sender name and adds the notice tag unless the text already
            // has it. It reads "파일" plus the name only for a file with no text, and newlines
            // become spaces.
            var last = C.Last;
            if (last is null) return C.Name;
            string who = last.Outgoing ? "나: " : last.SenderName is { } s ? s + ": " : "";
            string pin = last.Notice && !last.Text.StartsWith("[필독]") ? "[필독] " : "";
            return who + pin + (last.FileName is { } f && last.Text.Length == 0 ? "파일 " + f : last.Text.Replace('\n', ' '));
        }
    }

    public System.Windows.Media.Brush DotBrush => C.Online ? R("Accent") : R("Tertiary");
    public int Unread => C.Unread;
    public Visibility UnreadVisibility => C.Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
}

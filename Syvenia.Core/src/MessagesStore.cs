/*
 * Declares immutable positional records for message and shared-folder data; each compares by
 * value, but List members compare by reference, so two views built from separate lists with equal
 * items are unequal.
 */
namespace Syvenia.Core;

public sealed record NoticeAlert(
    string MessageId,
    string Conversation,
    string Room,
    string From,
    string Text,
    DateTimeOffset Stamp);

/// <summary>
/// A with-expression on this view shares the same List instances, so changing one copy's lists
/// changes the other's.
/// </summary>
public sealed record MessagesView(
    List<ConversationView> Conversations,
    List<MessageView> Thread,
    int TotalUnread,
    string? Current = null,
    NoticeAlert? Alert = null);

public sealed record SendMessageArgs(
    string ToDeviceId,
    string Text,
    string FilePath,
    bool Notice = false);

public sealed record CreateRoomArgs(
    string Name,
    List<string> Devices,
    List<string>? Teams = null);

public sealed record ReceiveFileArgs(
    string MessageId,
    string TargetPath,
    bool OpenWhenDone);

public sealed record SpaceEntry(
    string Name,
    bool IsFolder,
    long Size,
    DateTimeOffset Modified,
    string LockedBy,
    long Version);

/*
 * Two immutable positional records describe a chat message and a conversation, and a conversation
 * holds its latest message as a nested MessageView or null.
 */
namespace Syvenia.Core;

/// <summary>
/// Parameters from SenderName onward are optional and default to null, false or zero.
/// </summary>
public sealed record MessageView(
    string Id,
    string PeerDeviceId,
    bool Outgoing,
    string Text,
    string FileName,
    long FileSize,
    DateTimeOffset SentAt,
    DateTimeOffset? ReadAt,
    bool Delivered,
    string? SenderName = null,
    bool Notice = false,
    int Recipients = 0,
    int DeliveredCount = 0,
    int ReadCount = 0,
    List<string>? UnreadNames = null);

/// <summary>
/// Record equality compares Members by list reference, not by contents.
/// </summary>
public sealed record ConversationView(
    string DeviceId,
    string Name,
    string UserName,
    bool Online,
    int Unread,
    MessageView? Last,
    bool IsRoom = false,
    List<string>? Members = null);

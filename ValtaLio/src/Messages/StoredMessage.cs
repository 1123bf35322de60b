/*
 * Holds one stored chat message, with its times kept as Unix seconds.
 */
using Syvenia.Core;

namespace ValtaLio.Messages;

public sealed record StoredMessage(
    string Id,
    string Peer,
    bool Outgoing,
    string Text,
    string? FileName,
    long FileSize,
    string? FileToken,
    long SentAt,
    long? ReadAt,
    bool Delivered,
    string? Sender = null,
    bool Notice = false,
    long? NudgedAt = null)
{
    /// <summary>
    /// Converts the times to DateTimeOffset and keeps a null ReadAt as null. Sender, FileToken and
    /// NudgedAt are left out of the view.
    /// </summary>
    public MessageView View() => new(Id, Peer, Outgoing, Text, FileName,
        FileSize, DateTimeOffset.FromUnixTimeSeconds(SentAt),
        ReadAt is { } r ? DateTimeOffset.FromUnixTimeSeconds(r) : null, Delivered, Notice: Notice);
}

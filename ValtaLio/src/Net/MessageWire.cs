/*
 * Immutable message record; the room fields and Notice default to null or false, so callers can
 * leave them out.
 */
namespace ValtaLio.Net;

using System.Collections.Generic;

public sealed record MessageWire(
    string Id, string? Text, string? FileName, long FileSize, string? FileToken, long SentAt,
    string? RoomId = null, string? RoomName = null, List<string>? RoomMembers = null,
    string? RoomOwner = null, bool Notice = false);

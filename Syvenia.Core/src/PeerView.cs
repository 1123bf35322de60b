/*
 * Positional record holding one peer device's identity, role, status flags, address and nullable
 * last-seen time.
 */
namespace Syvenia.Core;

public sealed record PeerView(
    string DeviceId,
    string Name,
    string UserName,
    bool IsAdmin,
    bool IsSelf,
    bool Online,
    bool Revoked,
    string Address,
    DateTimeOffset? LastSeen);

using System.Net.Http.Json;
using System.Text.Json;

namespace Syvenia.Core;

/// <summary>A peer that agreed to hold backup for someone, with whether it is online right now.</summary>
public sealed record PeerBackupHolder(string DeviceId, string UserName, bool Online, DateTimeOffset? SyncedAt);

/// <summary>
/// A backup another user's device is holding on this device, with the identity of
/// the user whose files these are (not just the device that stored them).
/// </summary>
public sealed record HeldBackup(string OwnerDeviceId, string OwnerName, string HolderDeviceId,
    string HolderName, long Size, DateTimeOffset UpdatedAt);

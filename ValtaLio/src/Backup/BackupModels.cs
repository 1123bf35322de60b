using System.Collections.Generic;

namespace ValtaLio.Backup;

/// <summary>
/// One file scanned for backup: its path relative to the backed-up folder,
/// size, modification time and the id of that folder.
/// </summary>
public sealed record BackupEntry(string Rel, long Size, long Mtime, string Id);

/// <summary>Wire shape: free bytes on the holder volume.</summary>
public sealed record BackupRoomWire(long Free);

/// <summary>
/// Wire shape: a list of backup folder <c>Id</c>s.
/// </summary>
public sealed record BackupIdsWire(List<string> Ids);

/// <summary>Wire shape: a single backup key.</summary>
public sealed record BackupKeyWire(string Key);

/// <summary>
/// Wire shape for a held backup blob: the owning device, its size and when it
/// was last updated.
/// </summary>
public sealed record HeldWire(string OwnerDeviceId, long Size, System.DateTimeOffset UpdatedAt);

/*
 * Sealed positional records give these requests and views value equality, but their List members
 * compare by reference, so two views are equal only when they share the same list instance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvenia.Core;

public sealed record SpaceRenameArgs(string From, string To);

public sealed record SpaceTreeEntry(string Path, bool IsFolder, long Size, DateTimeOffset Modified, long Version);
public sealed record SpaceTreeView(bool Allowed, bool Online, string Notice, long Stamp, List<SpaceTreeEntry> Entries, string Paused);

public sealed record SpaceTrashItem(string Id, string Name, string OriginalPath, bool IsFolder, string DeletedBy, DateTimeOffset DeletedAt, long Size, int FileCount);
public sealed record SpaceTrashView(List<SpaceTrashItem> Items, int RetentionDays, bool CanPurge, string Notice);
public sealed record SpaceTrashRestoreResult(string RestoredPath, bool Renamed);

/// <summary>
/// Callers that leave out RetryFailed get false.
/// </summary>
public sealed record HandoverArgs(string DeviceId, bool RetryFailed = false);

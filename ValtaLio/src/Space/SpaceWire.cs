/*
 * Sealed records with value equality, one per message shape.
 */
using Core = Syvenia.Core;

namespace ValtaLio.Space;

/// <summary>
/// Equality compares Entries by list reference, not by contents.
/// </summary>
public sealed record SpaceListWire(List<Core.SpaceEntry> Entries, string? Paused);
public sealed record SpacePathWire(string Path);
public sealed record SpaceLockWire(string? LockedBy);

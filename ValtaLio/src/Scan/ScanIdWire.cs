#nullable enable

using System.Text.Json.Serialization;

namespace ValtaLio.Scan;

/// <summary>
///     Request body carrying the scan device Id. Wire-format mirror of
///     <c>Syvenia.Core.Protocol.ScanRequest</c>.
/// </summary>
public sealed record ScanIdWire(string Id);

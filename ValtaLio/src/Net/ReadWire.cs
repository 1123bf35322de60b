/*
 * Immutable record wrapping a single list of id strings.
 */
namespace ValtaLio.Net;

using System.Collections.Generic;

public sealed record ReadWire(List<string> Ids);

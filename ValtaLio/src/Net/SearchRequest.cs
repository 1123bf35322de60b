/*
 * Immutable record of a query string, a limit, and a Space flag that defaults to false.
 */
namespace ValtaLio.Net;

public sealed record SearchRequest(string Query, int Limit, bool Space = false);

/*
 * One print job row whose two trailing flags default to false when omitted.
 */
namespace Syvenia.Core;

public sealed record PrintJobView(
    string Id, string Title, string Printer, string Peer, string State,
    DateTimeOffset At, string Error, bool Outgoing = false, bool CanCancel = false);

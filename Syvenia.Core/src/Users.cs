/*
 * Immutable records that carry the removable-drive copy view, the arguments for requesting,
 * deciding and copying, and each copy's saved and failed lists.
 */
namespace Syvenia.Core;

public sealed record UsbView(
	bool Blocked,
	bool IsAdmin,
	List<UsbRequest> Mine,
	List<UsbRequest> Inbox,
	List<string> Drives,
	DateTimeOffset Now,
	string? Notice);

public sealed record UsbRequestArgs(List<string>? Files, string? Reason);

/// <summary>
/// A caller that leaves out the last two arguments gets Minutes of 60 and a null Note.
/// </summary>
public sealed record UsbDecideArgs(string Id, bool Approve, int Minutes = 60, string? Note = null);

public sealed record UsbCopyArgs(string Id, string Drive);

public sealed record UsbCopyResult(List<string> Saved, List<string> Failed);

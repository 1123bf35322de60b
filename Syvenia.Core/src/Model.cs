/*
 * Immutable records carry one computer's view of the scan service: ScanView bundles role, run
 * status, messages, the host's ScanSetupView, inbox, trash, its own ScanMine entries and people. A
 * new ScanMine starts with Downloaded, Done and DoneSent false and SavedPath null unless given.
 */
namespace Syvenia.Core;

/// <summary>One scan handed to this computer, with who passed it on and whether it is fetched and done.</summary>
public sealed record ScanMine(string Id, string FileName, long Size, string Sha256, string Source, DateTimeOffset ReceivedAt, string FromDevice, string FromName, DateTimeOffset AssignedAt, bool Downloaded = false, string? SavedPath = null, bool Done = false, bool DoneSent = false);
/// <summary>What the host keeps: the address to live at, who is allowed, and who is who.</summary>
public sealed record ScanSetupView(bool Enabled, int Port, List<string> Addresses, bool AllowAnonymous, List<ScanDevice> Devices, List<ScanRule> Rules);

/// <summary>What one computer shows of the service: its role, the copies it holds, and the shared setup (host only).</summary>
public sealed record ScanView(bool IsHost, bool IsAdmin, string? HostDevice, string? HostName, bool Running, string? Problem, string? Notice, ScanSetupView Setup, List<ScanItem> Inbox, List<ScanItem> Trash, List<ScanMine> Mine, List<ScanPerson> People, int TrashDays);
/// <summary>
/// Pairs a device id with a display name; ScanView.People holds a list of these.
/// </summary>
public sealed record ScanPerson(string DeviceId, string Name);

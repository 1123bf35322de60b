/*
 * Immutable records holding a snapshot of a company: this device's identity and role, its peers,
 * pending join requests, local addresses, license usage and teams.
 */
namespace Syvenia.Core;

public sealed record CompanyView(
    CompanyState State,
    string? CompanyName,
    string? DeviceId,
    string? DeviceName,
    string? UserName,
    bool IsAdmin,
    int PolicyVersion,
    List<PeerView> Peers,
    List<JoinRequestView> PendingRequests,
    List<string> LocalAddresses,
    string? JoinMessage,
    LicenseUsage? License = null,
    List<PolicyTeam>? Teams = null);

/// <summary>
/// Holds the active and allowed device counts, with an optional plan, expiry time and blocked text.
/// </summary>
public sealed record LicenseUsage(
    int ActiveDevices,
    int AllowedDevices,
    string? Plan,
    DateTimeOffset? ExpiresAt,
    string? Blocked);

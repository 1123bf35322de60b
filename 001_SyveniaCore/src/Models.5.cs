namespace Syvenia.Core;

/// <summary>
/// LastSeen is nullable.
/// </summary>
public sealed record PeerView(
    string DeviceId,
    string Name,
    string UserName,
    bool IsAdmin,
    bool IsSelf,
    bool Online,
    bool Revoked,
    string Address,
    DateTimeOffset? LastSeen);

public sealed record JoinRequestView(
    string RequestId,
    string DeviceName,
    string UserName,
    string Address,
    DateTimeOffset RequestedAt);

/// <summary>
/// Record equality compares Addresses by reference, so equal address lists in separate instances
/// make two invites unequal; the list itself can still be changed after construction.
/// </summary>
public sealed record InviteView(string Code, DateTimeOffset ExpiresAt, List<string> Addresses, int Port);

public sealed record CreateCompanyArgs(string CompanyName, string UserName);

public sealed record JoinCompanyArgs(string Address, string InviteCode, string UserName);

public sealed record ShareView(
    string Id,
    string Name,
    string Path,
    ShareVisibility Visibility,
    int FileCount,
    bool Scanning,
    string Error);

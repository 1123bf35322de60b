/*
 * Declares immutable, value-compared records that carry join requests, invitations and
 * shared-folder state between components, plus argument records for the create, join, save-team
 * and add-share commands.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;

namespace Syvenia.Core;

public sealed record JoinRequestView(string RequestId, string DeviceName, string UserName, string Address, DateTimeOffset RequestedAt);
public sealed record InviteView(string Code, DateTimeOffset ExpiresAt, List<string> Addresses, int Port);

public sealed record CreateCompanyArgs(string CompanyName, string UserName);
public sealed record JoinCompanyArgs(string Address, string InviteCode, string UserName);
public sealed record SaveTeamArgs(string? Id, string Name, List<string> Members);
/// <summary>
/// The allowed device and team lists default to null, so callers may omit them, and a null list
/// stays distinct from an empty one.
/// </summary>
public sealed record ShareView(
    string Id, string Name, string Path, ShareVisibility Visibility, int FileCount, bool Scanning, string? Error,
    List<string>? AllowedDevices = null, List<string>? AllowedTeams = null);
public sealed record AddShareArgs(string Path, ShareVisibility Visibility);

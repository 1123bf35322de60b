namespace Syvenia.Core;

/// <summary>
/// Signed list of enrolled devices; Version distinguishes successive issues, and LicenseKey may be
/// absent.
/// </summary>
public sealed record Policy(
    string CompanyId,
    string CompanyName,
    int Version,
    DateTimeOffset IssuedAt,
    List<PolicyDevice> Devices,
    string? LicenseKey = null);

public sealed record PolicyDevice(
    string DeviceId,
    string Name,
    string UserName,
    string CertThumbprint,
    bool IsAdmin,
    bool Revoked,
    DateTimeOffset JoinedAt);

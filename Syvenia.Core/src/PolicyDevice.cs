/*
 * Immutable record of a device's identity, certificate thumbprint, admin and revoked flags, and
 * join time.
 */
namespace Syvenia.Core;

public sealed record PolicyDevice(
    string DeviceId,
    string Name,
    string UserName,
    string CertThumbprint,
    bool IsAdmin,
    bool Revoked,
    DateTimeOffset JoinedAt);

using System.Collections.Generic;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>
/// PolicyVersion travels beside the signed Policy envelope.
/// </summary>
public sealed record HelloResponse(string DeviceId, int PolicyVersion, SignedEnvelope Policy, List<PeerSeen> Peers);
public sealed record SearchRequest(string Query, int Limit);
public sealed record JoinHttpRequest(string Secret, string DeviceId, string DeviceName, string UserName, string PublicKeyPem);
public sealed record JoinHttpResponse(string RequestId, string CaCertPem, string CompanyId, string CompanyName);
/// <summary>
/// CertPem and Policy are nullable, so a status reply may omit the certificate and the signed
/// policy.
/// </summary>
public sealed record JoinStatusResponse(string Status, string? CertPem, SignedEnvelope? Policy);

using System.Collections.Generic;
using Syvenia.Core;

namespace ValtaLio.Net;

/// <summary>Hello 요청 — 내 정책 버전, 내가 듣는 포트, 내가 아는 PC 주소와 MAC.</summary>
public sealed record HelloRequest(string DeviceId, int PolicyVersion, int Port, List<PeerSeen> Peers, List<string>? Macs = null);
/// <summary>확인된 PC 주소 한 줄 — peers.json 에 저장되고 Hello 로 전해진다.</summary>
public sealed record PeerSeen(string DeviceId, string Address, DateTimeOffset LastSeen, List<string>? Macs = null);
public sealed record JoinCaResponse(string CaCertPem);
public sealed record JoinHttpRequest(string Secret, string DeviceId, string DeviceName, string UserName, string PublicKeyPem);
public sealed record JoinHttpResponse(string RequestId, string CaCertPem, string CompanyId, string CompanyName);
/// <summary>
/// CertPem and Policy are nullable, so a status reply may omit the certificate and the signed
/// policy.
/// </summary>
public sealed record JoinStatusResponse(string Status, string? CertPem, SignedEnvelope? Policy);

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvenia.Core;

/// <summary>
/// 회사 정책.
/// </summary>
public sealed record Policy(
    [property: JsonPropertyName("CompanyId")] string CompanyId,
    [property: JsonPropertyName("CompanyName")] string CompanyName,
    [property: JsonPropertyName("Version")] int Version,
    [property: JsonPropertyName("IssuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("Devices")] List<PolicyDevice> Devices,
    [property: JsonPropertyName("LicenseKey")] string? LicenseKey = null,
    [property: JsonPropertyName("Rules")] CompanyRules? Rules = null,
    [property: JsonPropertyName("Teams")] List<PolicyTeam>? Teams = null);

/// <summary>
/// 팀. Members는 팀원의 계정 목록.
/// </summary>
public sealed record PolicyTeam(
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("Members")] List<string> Members);

/// <summary>
/// 회사 정책 규칙.
/// </summary>
public sealed record CompanyRules(
    [property: JsonPropertyName("WorkLog")] bool WorkLog = false,
    [property: JsonPropertyName("Usb")] UsbMode Usb = UsbMode.Off,
    [property: JsonPropertyName("UsbAllowed")] List<string>? UsbAllowed = null,
    [property: JsonPropertyName("ScanHost")] string? ScanHost = null,
    [property: JsonPropertyName("PrintMark")] bool PrintMark = false,
    [property: JsonPropertyName("PrintLogAll")] bool PrintLogAll = false,
    [property: JsonPropertyName("LogonLog")] bool LogonLog = false);

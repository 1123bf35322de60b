using System.Text.Json.Serialization;

namespace Syvenia.Core;

/// <summary>What the user sees in the app: this machine's check, the state
/// of the service, and the collected inventory of the other machines.</summary>
public sealed record CheckView(PcCheck Mine,
                               bool Running,
                               bool IsAdmin,
                               List<AssetRow> Assets,
                               DateTimeOffset? CollectedAt,
                               bool Collecting,
                               string? AssetNotice);

/// <summary>One machine's inventory row.</summary>
public sealed record AssetRow(string DeviceId,
                              string UserName,
                              string PcName,
                              bool Online,
                              DateTimeOffset? LastSeen,
                              PcCheck Check);

/// <summary>What a machine sends each time someone asks for its USB.</summary>
public sealed record UsbRequest(string Id,
                                string DeviceId,
                                string UserName,
                                string PcName,
                                List<UsbFile> Files,
                                string Reason,
                                DateTimeOffset RequestedAt,
                                UsbRequestState State = UsbRequestState.Waiting,
                                DateTimeOffset? DecidedAt = null,
                                DateTimeOffset? Until = null,
                                string? Note = null,
                                string? DecidedBy = null,
                                bool Sent = false,
                                int Copies = 0);

/// <summary>One file inside a USB request, with its sha256.</summary>
public sealed record UsbFile(string Name,
                             string Path,
                             long Size,
                             string Sha256);

/// <summary>The path of the file to report on.</summary>
public sealed record AssetReportArgs(string TargetPath);

namespace Syvenia.Core;

// ---------------------------------------------------------------------------
// Models for the Shared Folders Space: a host shares a folder with peers.
//
// The serialized field/property names are a WIRE PROTOCOL. They are snake_case JSON
// and must not be renamed or restructured. A new field may be added; an existing one
// never changes name or convention.
// ---------------------------------------------------------------------------

/// <summary>
/// Everything the Space surface shows, in one snapshot. Paths of entries are relative
/// to the shared folder's root.
/// </summary>
public sealed record SpaceView(
    [property: System.Text.Json.Serialization.JsonPropertyName("enabled")] bool Enabled = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("is_host")] bool IsHost = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("host_online")] bool HostOnline = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("host_name")] string HostName = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("host_path")] string HostPath = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("entries")] List<SpaceEntry>? Entries = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("paused")] string Paused = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("notice")] string Notice = "");

/// <summary>One version of a file.</summary>
public sealed record SpaceVersion(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("saved_at")] DateTimeOffset SavedAt = default,
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size = 0,
    [property: System.Text.Json.Serialization.JsonPropertyName("by")] string By = "");

/// <summary>Choosing the shared folder.</summary>
public sealed record SpaceSetupArgs(
    [property: System.Text.Json.Serialization.JsonPropertyName("folder_path")] string FolderPath = "");

/// <summary>A file named only by its path within the shared folder — open, or list versions of.</summary>
public sealed record SpacePathArgs(
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path = "");

/// <summary>
/// Fetch a file from the shared folder to <c>TargetPath</c>, optionally opening it
/// when the download is done.
/// </summary>
public sealed record SpaceDownloadArgs(
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("target_path")] string TargetPath = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("open_when_done")] bool OpenWhenDone = false);

/// <summary>Send a file to the host.</summary>
/// <param name="LocalPath">The file being sent, on this machine</param>
/// <param name="Path">Where in the shared folder it lands — may already exist, which is what a conflict is</param>
/// <param name="BaseVersion">
/// The server version the sender's local copy was built on, checked by the host against
/// its own to detect that another copy moved the file on in the meantime.
/// </param>
public sealed record SpaceUploadArgs(
    [property: System.Text.Json.Serialization.JsonPropertyName("local_path")] string LocalPath = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("base_version")] long BaseVersion = 0);

/// <summary>
/// What an upload hands back. <c>Conflict</c> means differing bytes were already there and
/// the upload was saved to its own file rather than overwriting them. <c>SavedPath</c> is
/// where it was saved and <c>Version</c> the version it was saved at.
/// </summary>
public sealed record SpaceUploadResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("saved_path")] string SavedPath = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] long Version = 0,
    [property: System.Text.Json.Serialization.JsonPropertyName("conflict")] bool Conflict = false);

/// <summary>Bring a version back as the current copy.</summary>
public sealed record SpaceRestoreArgs(
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string Path = "",
    [property: System.Text.Json.Serialization.JsonPropertyName("version_id")] string VersionId = "");

namespace Syvenia.Core;

/// <summary>What the Backups screen shows.</summary>
public sealed record BackupView(
    List<DiskHealth> MyDisks,
    List<string> MyLowSpace,
    List<PcDisks> CompanyDisks,
    bool IsSpaceHost,
    string SpacePath,
    List<ExternalDisk> ExternalDisks,
    List<DriveChoice> Drives,
    string ExternalStatus,
    bool ExternalNeedsConfirm,
    List<string> Folders,
    List<PeerBackupHolder> Holders,
    DateTimeOffset? LastRunAt,
    string Status,
    bool NeedsConfirm,
    List<HeldBackup> Restorable,
    string RestoreStatus,
    string Notice,
    int StaleDays = 7,
    string? ExternalWarning = null,
    string? DrillHint = null,
    DateTimeOffset? PeerDrillAt = null,
    string? PeerDrillResult = null,
    bool PeerDrillOk = false);

/// <summary>Restore request body.</summary>
public sealed record RestoreArgs(string OwnerDeviceId, string TargetFolder);

/// <summary>Drill request body.</summary>
public sealed record DrillArgs(string TargetFolder, string? DiskId = null);

namespace Syvenia.Core;

/// <summary>받기 한 건의 진행 상황. Size 는 크기를 모를 때 -1.</summary>
public sealed record TransferView(
    string Id, string FileName, string DeviceName, string TargetPath,
    long Size, long Received, TransferState State, string? Error, bool OpenWhenDone);

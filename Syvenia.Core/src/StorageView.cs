namespace Syvenia.Core;

/// <summary>볼륨/디스크 상태 한 줄.</summary>
public sealed record DiskHealth(string Name, string Kind, long Size, string Health, string Detail);

/// <summary>PC 한 대의 디스크 현황.</summary>
public sealed record PcDisks(string UserName, string PcName, bool Online, List<DiskHealth> Disks, List<string> LowSpace);

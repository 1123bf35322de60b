namespace ValtaLio.Scan;

/// <summary>받은 문서함 PC 가 맡은 사람 PC 에 보내는 배분 한 건 (본문은 따로).</summary>
public sealed record ScanAssignedWire(string Id, string FileName, long Size, string Sha256, string? Source,
    DateTimeOffset ReceivedAt, DateTimeOffset AssignedAt);

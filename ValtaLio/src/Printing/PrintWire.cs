namespace ValtaLio.Printing;

/// <summary>프린터 PC 가 내어 주는 프린터 이름들 (/p2p/printers).</summary>
public sealed record RemotePrinterWire(List<string> Printers);

/// <summary>받은 인쇄의 id 와 상태 — /p2p/print 의 답, /p2p/print-status 의 답.</summary>
public sealed record PrintStatusWire(string Id, string? State);

namespace Syvenia.Core;

/// <summary>화면이 받는 묶음 — 어떤 프린터를 보여 줄까의 순수 계산을 화면과 떼어 둔다.</summary>
public sealed record PrintersView(
    List<LocalPrinter> Mine,
    List<RemotePrinter> Others,
    List<PrintJobView> Jobs,
    string Notice);

/// <summary>LocalPrinters.ClearQueue의 인자 — remote{ target, printer, restart } 계약의 로컬 형상.</summary>
public sealed record ClearQueueArgs(string Printer, bool RestartSpooler);

/// <summary>LocalPrinters.SetShare(+AckPending.Set)의 인자 — share{ printer, shared } 계약의 로컬 형상.</summary>
public sealed record SetPrinterShareArgs(string Name, bool Shared);

/*
 * Windows helpers for the printer code: the page count of a PDF (Windows' own PDF engine, as the
 * scan preview uses), the document name of the job a printer is spooling right now (through the
 * same PowerShell runner as LocalPrinters), and a person's name made fit to stand inside a printer
 * name. Where Windows is missing, the page count is 0 and the document name is read as none.
 */
namespace ValtaLio.Printing;

/// <summary>PDF 쪽 수 — Windows 내장 PDF 엔진.</summary>
public static class PrintHost
{
    /// <summary>쪽 수. 읽지 못하면 0.</summary>
    public static async Task<int> PageCountAsync(string path)
    {
        // Windows 가 없으면 WinRT 를 부르지 않는다 — 부르면 그 모듈의 뒷정리가 서비스를 멈춘다.
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            return (int)doc.PageCount;
        }
        catch (Exception) { return 0; }
    }
}

/// <summary>스풀러의 인쇄 작업.</summary>
public static class SpoolJobs
{
    /// <summary>그 프린터에 걸린 가장 최근 작업의 문서 이름. 없으면 null.</summary>
    public static string? CurrentDocument(string printer)
    {
        var (ok, _, output) = PowerShellRunner.RunAsync(
            "Get-PrintJob -PrinterName $env:SYVENIA_ARG0 | Sort-Object Id | Select-Object -Last 1 -ExpandProperty DocumentName",
            printer).GetAwaiter().GetResult();
        return ok && output.Length > 0 ? output : null;
    }
}

/// <summary>프린터 이름에 넣을 글자.</summary>
public static class SafeNames
{
    /// <summary>제어 문자와 프린터·경로 이름에 못 쓰는 글자를 빼고 max 자로 자릅니다.</summary>
    public static string Label(string text, int max)
    {
        var t = new string(text.Where(c => !char.IsControl(c) && c is not ('\\' or '/' or ',' or ':' or '*' or '?' or '"' or '<' or '>' or '|')).ToArray()).Trim();
        return t.Length > max ? t[..max].Trim() : t;
    }
}

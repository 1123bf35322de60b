/*
 * Turns PDFs dropped on a virtual printer's file port into pending jobs. The spool watcher calls
 * CaptureJob to grab the document name as printing starts. Later, the loop's CollectSpoolAsync
 * waits for each file to settle, moves it into the outbox and adds a Sent record to _sent. The
 * title comes from that captured name, else the PDF's own /Title, else the time.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Authentication;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using Microsoft.Extensions.Hosting;
using Windows.Data.Pdf;

namespace ValtaLio.Printing;

public sealed partial class VirtualPrinters : BackgroundService
{
    /// <summary>스풀 폴더의 PDF 를 「보냄」 폴더로 옮기고, 보낸 인쇄 목록에 적습니다.</summary>
    private async Task CollectSpoolAsync(CancellationToken ct)
    {
        // GetFiles is not recursive, so PDFs already moved into the out subfolder are not picked
        // up again.
        foreach (var f in Directory.GetFiles(_spool, "*.pdf"))
        {
            var entry = _made.FirstOrDefault(m => string.Equals(m.Port, f, StringComparison.OrdinalIgnoreCase))
                        ?? (Environment.GetEnvironmentVariable("SYVENIA_SPOOL_TEST") == "1" ? TestEntry(f) : null);
            if (entry == null) continue;
            // 쓰기가 끝난 뒤에 옮깁니다.
            if (!await StableAsync(f, ct)) continue;
            // The outbox name carries time, target device and the UTF-8 hex of the remote printer
            // name, e.g. remote HP gives 4850.
            var to = Path.Combine(_outbox, $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_{entry.DeviceId}_{Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(entry.Remote))}.pdf");
            try
            {
                // If the move throws IOException the file stays in the spool and is tried again on
                // a later pass.
                File.Move(f, to);
                string user = _company.Policy?.Devices.FirstOrDefault(d => d.DeviceId == entry.DeviceId)?.UserName ?? "";
                // The job Id is the first 10 hex digits of a new GUID.
                var stem = Guid.NewGuid().ToString("N")[..10];
                // 이름은 인쇄 시작 때 잡아 둔 값을 씁니다.
                _jobNames.TryRemove(f, out var captured);
                // The name CaptureJob stored is taken out of _jobNames just above, so the port's
                // next print starts without it; titles are then cut to 120 characters.
                string title = captured is { Length: > 0 } ? captured : PdfTitle(to) ?? $"인쇄 {DateTime.Now:M/d HH:mm}";
                var sent = new Sent
                {
                    Id = stem, DeviceId = entry.DeviceId, Printer = entry.Remote, Owner = user, File = to,
                    Title = title.Length > 120 ? title[..120] : title,
                };
                sent.Pages = await PrintHost.PageCountAsync(to);
                // 보낸 이(인쇄 원본) 쪽 기록은 파일 크기로 칩니다.
                sent.Size = new FileInfo(to).Length;
                _sent[stem] = sent;
            }
            catch (IOException) { }
        }
    }

    /// <summary>스풀 파일이 생기는 순간, 인쇄 작업의 문서 이름을 읽어 둡니다.</summary>
    private void CaptureJob(string port)
    {
        var entry = _made.FirstOrDefault(m => string.Equals(m.Port, port, StringComparison.OrdinalIgnoreCase));
        // Unknown ports are ignored, and a name already held for the port is kept until
        // CollectSpoolAsync takes it.
        if (entry == null || _jobNames.ContainsKey(port)) return;
        // Runs on the thread pool so the watcher's event handler returns at once; failures are
        // only logged at debug level.
        _ = Task.Run(() =>
        {
            try
            {
                var name = SpoolJobs.CurrentDocument(entry.PrinterName);
                if (name is { Length: > 0 }) _jobNames.TryAdd(port, name);
            }
            catch (Exception e) { _log.LogDebug(e, "인쇄 작업 이름을 읽지 못했습니다"); }
        });
    }

    /// <summary>PDF 문서 속성(/Title)을 읽습니다.</summary>
    internal static string? PdfTitle(string path)
    {
        static string Decode(byte[] b)
        {
            // UTF-16BE BOM(FE FF) — 엔코딩 확장 없이 디코드합니다.
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // PDFDocEncoding ≒ Latin-1 (ASCII 범위는 같음).
            return System.Text.Encoding.Latin1.GetString(b);
        }
        static byte[] Unescape(string s)
        {
            var outb = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { outb.Add((byte)s[i]); continue; }
                char c = s[++i];
                if (c is >= '0' and <= '7')
                {
                    int val = c - '0', n = 0;
                    // An octal escape takes up to three digits, e.g. \101 gives byte 65.
                    while (n < 2 && i + 1 < s.Length && s[i + 1] is >= '0' and <= '7') { val = val * 8 + (s[++i] - '0'); n++; }
                    outb.Add((byte)val);
                    continue;
                }
                outb.Add((byte)(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => c }));
            }
            return [.. outb];
        }
        try
        {
            using var fs = File.OpenRead(path);
            var len = fs.Length;
            // Files up to 2 MiB are read whole; larger ones give their first and last 1 MiB, e.g.
            // a 5 MiB file yields bytes 0–1 MiB and 4–5 MiB.
            var buf = new byte[(int)Math.Min(len, 2 * 1024 * 1024)];
            if (len <= buf.Length) fs.ReadExactly(buf);
            else
            {
                fs.ReadExactly(buf, 0, buf.Length / 2);
                fs.Seek(-(buf.Length / 2), SeekOrigin.End);
                fs.ReadExactly(buf, buf.Length / 2, buf.Length / 2);
            }
            // Latin-1 maps each byte to one char, so the regexes see the raw bytes and Unescape's
            // byte casts lose nothing.
            var body = System.Text.Encoding.Latin1.GetString(buf);
            var hex = System.Text.RegularExpressions.Regex.Match(body, @"/Title\s*<([0-9A-Fa-f\s]+)>");
            if (hex.Success)
            {
                // Whitespace inside the hex string is dropped first; an odd digit count throws
                // FormatException and the method returns null.
                var bytes = Convert.FromHexString(new string(hex.Groups[1].Value.Where(char.IsAsciiHexDigit).ToArray()));
                return Clean(Decode(bytes));
            }
            var lit = System.Text.RegularExpressions.Regex.Match(body, @"/Title\s*\(((?:\\.|[^\\)])*)\)", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (lit.Success) return Clean(Decode(Unescape(lit.Groups[1].Value)));
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>앞뒤의 NUL·공백을 걷어 냅니다 — 남는 것이 없으면 null.</summary>
    internal static string? Clean(string s)
    {
        // A null result lets the caller fall back to the next title source.
        s = s.Trim('\0', ' ');
        return s.Length != 0 ? s : null;
    }

    /// <summary>시험용 — 파일 이름(기기-16진 프린터 이름)에서 목적지를 읽습니다.</summary>
    private static Entry? TestEntry(string f)
    {
        // The name is split at the first '-', e.g. pc1-4850.pdf gives device pc1 and remote
        // printer HP; bad hex yields null.
        var parts = Path.GetFileNameWithoutExtension(f).Split('-', 2);
        if (parts.Length != 2) return null;
        try
        {
            return new()
            {
                DeviceId = parts[0],
                Remote = System.Text.Encoding.UTF8.GetString(Convert.FromHexString(parts[1])),
                Port = f,
            };
        }
        catch (FormatException) { return null; }
    }

    private static async Task<bool> StableAsync(string f, CancellationToken ct)
    {
        try
        {
            long size = new FileInfo(f).Length;
            await Task.Delay(800, ct);
            // An empty file, or one whose size changed during the 800 ms wait, is left for a later
            // pass.
            if (size == 0 || size != new FileInfo(f).Length) return false;
            // Opening with FileShare.None fails while another handle is still open on the file,
            // which also counts as not ready.
            using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
    }
}

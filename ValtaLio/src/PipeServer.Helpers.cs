/*
 * Part of the pipe service class: small static predicates, key selectors and grouping helpers
 * whose signatures fit LINQ calls over audit, print, destroy, chat, plan and asset records, plus
 * file helpers that report failure as a return value instead of throwing. The USB flow opens
 * source files first, then wraps them in ProgressStream tied to an IpcJob. Each wrapped operation
 * calls job.Expect with the total byte length before handing streams to usb, so progress is
 * measured against that total.
 */
using System.Text;
using Syvenia.Core;
using ValtaLio.Messages;
using Microsoft.Extensions.Hosting;

namespace ValtaLio;

public sealed partial class PipeServer : BackgroundService
{
    /// <summary>
    /// Prefix match, so any action starting with perm- counts, not only the three specific kinds
    /// below.
    /// </summary>
    static bool PermGrant(AccessEntry x) => x.Action.StartsWith("perm-");
    static System.DateTimeOffset PermAt(AccessEntry x) => x.At;
    static bool PermShare(AccessEntry x) => x.Action == "perm-share";
    static bool PermTeam(AccessEntry x) => x.Action == "perm-team";
    static bool PermDevice(AccessEntry x) => x.Action == "perm-device";
    static bool AccOut(AccessEntry x) => x.Action == "usb-copy";
    static System.DateTimeOffset AccOutAt(AccessEntry x) => x.At;
    static bool AccPrn(AccessEntry x) => PrintText.IsPrint(x.Action);
    static bool AccPrnOut(AccessEntry x) => PrintText.IsPrint(x.Action);
    static bool AccPrnAfter(AccessEntry x) => AuditRules.AfterHours(x.At);
    static System.DateTimeOffset AccPrnAfterAt(AccessEntry x) => x.At;

    /// <summary>
    /// Returns the entry, whether the target text parsed, total sheets and state; copies below 1
    /// count as 1, so 3 pages with 0 copies gives 3 and with 4 copies gives 12.
    /// </summary>
    static (AccessEntry, bool, int, string) PrintRow(AccessEntry x)
    {
        var ok = PrintText.TryParse(x.Target, out string _, out string _, out int pages, out int copies, out string state);
        return (x, ok, pages * Math.Max(1, copies), state);
    }
    static bool Printed((AccessEntry, bool, int, string) x) => x.Item4 == "출력됨";
    /// <summary>
    /// Converting to local time before taking the date puts a job near midnight UTC on the
    /// operator's calendar day.
    /// </summary>
    static (string, DateTime) UserDay((AccessEntry, bool, int, string) x) => (x.Item1.UserName, x.Item1.At.ToLocalTime().Date);
    /// <summary>
    /// Flags a user-day once its summed sheets reach 100, e.g. 60 plus 40 qualifies.
    /// </summary>
    static bool BulkDay(System.Linq.IGrouping<(string, DateTime), (AccessEntry, bool, int, string)> g) => g.Sum(x => x.Item3) >= 100;
    /// <summary>
    /// Requires a successful parse, so rows with unreadable targets are never counted here, unlike
    /// Printed which checks only the state.
    /// </summary>
    static bool NotPrinted((AccessEntry, bool, int, string) x) => x.Item2 && x.Item4 != "출력됨";

    /// <summary>
    /// Only unconfirmed entries qualify, and entries in the excluded state are skipped.
    /// </summary>
    static bool Destroyable(DestroyEntry x) => x.ConfirmedBy == null && x.State != "지우는 중";
    static bool DestroyPartial(DestroyEntry x) => x.State == "일부 실패";
    static bool LogFail(LogonEvent x) => x.Kind == "fail";
    static bool BackupDrill(AccessEntry x) => x.Action == "backup-drill";

    static DateTimeOffset? ExtLastBackup(ExternalDisk d) => d.LastBackupAt;
    static DateTimeOffset? ExtDrillAt(ExternalDisk d) => d.DrillAt;

    static bool HasPath(string p) => !string.IsNullOrWhiteSpace(p);
    static bool NotNull(string? x) => x != null;
    static string Same(string x) => x;
    static string First((string, string) x) => x.Item1;
    static string Second((string, string) x) => x.Item2;

    static long StreamLen((string, Stream) x) => x.Item2.Length;
    static long FileLen(FileStream s) => s.Length;

    /// <summary>
    /// A receipt counts here while ReadAt is unset, whatever its Delivered flag says.
    /// </summary>
    static bool IsUnread(Receipt r) => !r.ReadAt.HasValue;

    static string KeyOf(PlanCheckMark m) => m.Key;
    static string GroupKey(System.Linq.IGrouping<string, PlanCheckMark> g) => g.Key;
    /// <summary>
    /// Takes the last mark in each group, so the latest mark depends on the source order being
    /// chronological.
    /// </summary>
    static PlanCheckMark LatestMark(System.Linq.IGrouping<string, PlanCheckMark> g) => g.Last();
    static string TitleOf(PlanEvidenceItem i) => i.Title;

    static string DeviceOf(PeerView p) => p.DeviceId;
    static bool NowOnline(PeerView p) => p.Online;
    /// <summary>
    /// Conversations with no messages sort as the earliest possible time.
    /// </summary>
    static DateTimeOffset When(ConversationView c) => c.Last?.SentAt ?? DateTimeOffset.MinValue;
    /// <summary>
    /// Rooms map to 0, so an ascending sort lists rooms before direct chats.
    /// </summary>
    static int RoomFirst(ConversationView c) => c.IsRoom ? 0 : 1;
    static string NameOf(ConversationView c) => c.UserName;
    static bool IsOut(StoredMessage m) => m.Outgoing;
    static string MidOf(StoredMessage m) => m.Id;
    static bool Arrived(Receipt r) => r.Delivered;
    static bool WasDelivered(Receipt r) => r.Delivered;
    static bool StillUnread(Receipt r) => !r.ReadAt.HasValue;
    static int UnreadOf(ConversationView c) => c.Unread;

    static bool Danger(CheckItem i) => i.Level == "위험";
    static bool HasDanger(AssetRow a) => a.Check is { } c && c.Items.Any(Danger);
    /// <summary>
    /// Caution applies only when no item is at the danger level, so the two flags never overlap.
    /// </summary>
    static bool HasCaution(AssetRow a) =>
        a.Check is { } c && !c.Items.Any(Danger) && c.Items.Any(i => i.Level == "주의");
    static bool NotChecked(AssetRow a) => a.Check == null;
    /// <summary>
    /// Dereferences Check, so it expects rows that already passed HasDanger.
    /// </summary>
    static string DangerLine(AssetRow a) =>
        $"위험 {a.UserName} ({a.PcName}): {string.Join(", ", a.Check.Items.Where(Danger).Select(i => i.Title))}";

    /// <summary>
    /// These take the request as a second argument so a lambda can match on req.Arg; Live also
    /// excludes revoked devices.
    /// </summary>
    static bool JoinOf(JoinRequestView x, IpcRequest req) => x.RequestId == req.Arg;
    static bool IsArgDevice(PolicyDevice x, IpcRequest req) => x.DeviceId == req.Arg;
    static bool Live(PolicyDevice x, IpcRequest req) => x.DeviceId == req.Arg && !x.Revoked;
    string NameOf(string d) => _company.NameOf(d);
    /// <summary>
    /// Tolerates a missing File by comparing against null; the four below read _company.File directly and
    /// need it loaded.
    /// </summary>
    bool MineNow(PolicyDevice d) => d.DeviceId == _company.File?.DeviceId;
    bool IsThisDevice(PolicyDevice d) => d.DeviceId == _company.File.DeviceId;
    bool IsOwnDevice(PolicyDevice d) => d.DeviceId == _company.File.DeviceId;
    bool SelfNow(PolicyDevice d) => d.DeviceId == _company.File.DeviceId;
    bool IsThisPc(PolicyDevice d) => d.DeviceId == _company.File.DeviceId;

    /// <summary>
    /// Probes access by reading at most one entry; access or IO errors give false, while other
    /// exceptions propagate.
    /// </summary>
    static bool Readable(AddShareArgs a)
    {
        try
        {
            System.IO.Directory.EnumerateFileSystemEntries(a.Path).Take(1).ToList();
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on success or the caught exception; the file is written as UTF-8 with a
    /// byte-order mark and overwrites any existing file.
    /// </summary>
    static Exception? WriteHtml(string targetPath, string html)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetPath)!);
            System.IO.File.WriteAllText(targetPath, html, new UTF8Encoding(true));
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    /// <summary>
    /// Keeps opening after a failure and reports only the first failing file name; streams already
    /// added stay in the list for the caller to close.
    /// </summary>
    static string? OpenAll(List<string> paths, List<(string, Stream)> streams)
    {
        string? bad = null;
        foreach (var p in paths)
        {
            try
            {
                streams.Add((p, new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));
            }
            catch (Exception)
            {
                bad ??= System.IO.Path.GetFileName(p);
            }
        }
        return bad;
    }

    async Task<IpcResponse> RequestUsbAsync(IpcJob job, List<(string, Stream)> streams, string reason)
    {
        job.Text = "파일 확인 중";
        job.Expect(streams.Sum(StreamLen));
        var view = await usb.RequestAsync(
            streams.Select(x => (x.Item1, (Stream)new ProgressStream(x.Item2, job))).ToList(),
            reason, _stopping);
        return Data(view);
    }

    /// <summary>
    /// Files that fail to open are left out, so the copy sees only the paths present in the
    /// dictionary.
    /// </summary>
    Dictionary<string, FileStream> OpenForCopy(UsbCopyArgs a)
    {
        var opened = new Dictionary<string, FileStream>();
        foreach (var p in usb.PathsOf(a.Id))
        {
            try
            {
                opened[p] = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 262144, FileOptions.Asynchronous);
            }
            catch (Exception)
            {
            }
        }
        return opened;
    }

    async Task<IpcResponse> CopyUsbAsync(IpcJob job, UsbCopyArgs a, Dictionary<string, FileStream> opened)
    {
        job.Text = "USB 로 복사 중";
        // The expected total covers only the files that opened.
        job.Expect(opened.Values.Sum(FileLen));
        try
        {
            // Removing on lookup hands each stream out once; an unknown or already used path
            // yields null.
            var result = await usb.CopyAsync(a, path => opened.Remove(path, out var s) ? new ProgressStream(s, job) : null, _stopping);
            return Data(result);
        }
        finally
        {
            // Streams that were handed to CopyAsync are no longer in the dictionary and are not
            // disposed here.
            foreach (var s in opened.Values)
                await s.DisposeAsync();
        }
    }

    static (FileStream?, Exception?) OpenTarget(ScanOpenArgs a)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(a.TargetPath)!);
            // Keep selects CreateNew, which fails if the file exists; otherwise an existing file
            // is overwritten.
            return (new FileStream(a.TargetPath, a.Keep ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.Read, 262144, FileOptions.Asynchronous), null);
        }
        catch (Exception e)
        {
            return (null, e);
        }
    }
}

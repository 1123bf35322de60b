/*
 * Helper members of the pipe service that copy files to targets while reporting progress, run
 * external-disk and PC-to-PC backup drills and record a summary line for each, stage message
 * attachments, upload to a shared space, write HTML reports and probe folders. Most static helpers
 * catch exceptions and hand back null, false or the exception itself, so callers branch on results
 * instead of catching. Each async copy sets the job text and expected length before wrapping the
 * source in a ProgressStream. All async methods pass the service stopping token except
 * OpenSpaceAsync, which opens with CancellationToken.None.
 */
#nullable enable

using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting;
using ValtaLio.Backup;
using ValtaLio.Messages;
using Syvenia.Core;

namespace ValtaLio;

public sealed partial class PipeServer : BackgroundService
{
    // ── 받은 파일을 대상 경로로 옮겨 적고, 내 것이면서 보관이면 저장됨으로 표시한다 ──
    async Task<IpcResponse> OpenReceivedAsync(IpcJob job, Stream src, FileStream dst, string id, string targetPath, bool mine, bool keep)
    {
        job.Text = "여는 중";
        // Reading src.Length needs a seekable stream, so a non-seekable source throws here before
        // any copying starts.
        job.Expect(src.Length);
        await using (var source = new ProgressStream(src, job))
        {
            // The destination is disposed here even though the caller opened it, so the caller
            // must not use it afterwards.
            await using (dst)
            {
                await source.CopyToAsync(dst, this._stopping);
            }
        }
        // The saved mark is recorded only when both flags hold; otherwise the file is still
        // written but not marked.
        if (mine && keep) scanInbox.MarkSaved(id, targetPath);
        return Data(targetPath);
    }

    static string CurrentAccountName()
    {
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        return identity.Name;
    }

    static bool CanList(string path)
    {
        try
        {
            // FirstOrDefault forces the enumeration to start, so access denial surfaces here; an
            // empty folder still counts as listable.
            Directory.EnumerateFileSystemEntries(path).FirstOrDefault();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // 복원 대상 폴더를 만들고, 흉내 낼 수 있는 현재 계정 토큰을 잡는다.
    static (bool Ok, WindowsIdentity? Who) PrepareRestoreTarget(RestoreArgs a)
    {
        // Stays null when CreateDirectory throws, so a failed result never carries a token.
        WindowsIdentity? who = null;
        try
        {
            Directory.CreateDirectory(a.TargetFolder);
            // Duplicate and Impersonate are requested so the token can be used for impersonation
            // later; the caller owns and must dispose it.
            who = WindowsIdentity.GetCurrent(TokenAccessLevels.Duplicate | TokenAccessLevels.Impersonate | TokenAccessLevels.Query);
            return (true, who);
        }
        catch (Exception)
        {
            return (false, who);
        }
    }

    static SearchHit StampDevice(SearchHit h, PolicyDevice me)
        => h with { DeviceId = me.DeviceId, DeviceName = me.Name, UserName = me.UserName };

    // ── 백업 복구 훈련: 외장 디스크 ──
    async Task<IpcResponse> RunExternalDrillAsync(IpcJob job, ExternalBackup.DrillPlan plan, FileStream target, string path, string by)
    {
        var result = await this._external.RunDrillAsync(plan, target, path, by, job, this._stopping);
        // When File is null the device id falls back to an empty string rather than failing the
        // drill record.
        access.Add(this._company.File?.DeviceId ?? "", by, "backup-drill", "외장 디스크 " + plan.Label + " · " + result.Summary, 0L);
        return Data(result);
    }

    // ── 백업 복구 훈련: PC끼리 백업 ──
    async Task<IpcResponse> RunPeerDrillAsync(IpcJob job, PeerBackup.DrillPlan plan, FileStream target, string path, string by)
    {
        var result = await this._peerBack.RunDrillAsync(plan, target, path, job, this._stopping);
        access.Add(this._company.File?.DeviceId ?? "", by, "backup-drill", "PC끼리 백업 (" + plan.HolderName + "님 PC 에 맡김) · " + result.Summary, 0L);
        return Data(result);
    }

    static AccessEntry StampOwner(AccessEntry e, PolicyDevice self)
        => e with { PcName = self.Name, Owner = self.UserName };

    static bool Matches(DestroyEntry x, DestroyConfirmArgs a) => x.Id == a.Id;

    static bool IsSelected(DestroyEntry x, List<string> ids) => ids.Contains(x.Id);

    static bool IsCheck(PlanCheck x, string id) => x.Id == id;

    static Exception? WriteHtmlReport(string targetPath, string html)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(targetPath, html, new UTF8Encoding(true));
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    /// <summary>
    /// An item with no mark at all counts as unchecked, the same as one whose mark is unticked.
    /// </summary>
    static bool IsUnchecked(PlanEvidenceItem item, Dictionary<string, PlanCheckMark> marks)
        => !marks.TryGetValue(item.Key, out var mark) || !mark.Checked;

    static PlanCheckItem ToCheckedItem(PlanEvidenceItem item, Dictionary<string, PlanCheckMark> marks)
    {
        // The indexer throws for a missing key, so call this only for items that IsUnchecked
        // rejected. A memo of "  ok " is stored as "ok", while an all-blank memo becomes null.
        var memo = marks[item.Key].Memo;
        return new PlanCheckItem(item.Key, item.Title, item.Summary, item.Level, true,
            memo != null && memo.Trim().Length > 0 ? memo.Trim() : null);
    }

    static (FileStream? Target, Exception? Err) OpenTarget(string path, FileMode mode)
    {
        try
        {
            // FileShare.Read lets other readers open the file during the write; with
            // FileMode.CreateNew an existing file makes this throw, and the exception is returned.
            return (new FileStream(path, mode, FileAccess.Write, FileShare.Read, 262144, FileOptions.Asynchronous), null);
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// The recipient must match the requested id, be unrevoked and not be this device.
    /// </summary>
    static bool IsRecipient(PolicyDevice d, SendMessageArgs a, string self)
        => d.DeviceId == a.ToDeviceId && !d.Revoked && d.DeviceId != self;

    static FileStream? TryOpenSource(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the open succeed while another process is still writing the
            // file.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch
        {
            return null;
        }
    }

    // ── 메시지에 붙일 파일을 보낼 편지함에 복사한 뒤 보낸다 ──
    async Task<IpcResponse> SendFileAsync(IpcJob job, SendMessageArgs a, FileStream opened, string text, Room room, PolicyDevice to, string self)
    {
        job.Text = "파일 준비 중";
        job.Expect(opened.Length);
        // The "N" format yields 32 hex digits without dashes, used as the outbox file name; the
        // real name goes through SendAsync separately.
        var staged = Guid.NewGuid().ToString("N");
        await using (var source = new ProgressStream(opened, job))
        {
            await using (var outbox = File.Create(Path.Combine(messages.OutboxDir, staged)))
            {
                await source.CopyToAsync(outbox, this._stopping);
            }
        }
        // The size is read from the staged file after its stream has closed, so it counts every
        // copied byte.
        return await SendAsync(a, text, room, to, Path.GetFileName(a.FilePath),
            new FileInfo(Path.Combine(messages.OutboxDir, staged)).Length, staged, self, this._stopping);
    }

    static bool EnsureFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // A second check rather than assuming success, so the method returns true only when
            // the folder exists afterwards.
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    async Task<(Stream, long)> OpenSpaceAsync(string path, Action<long> setVersion)
    {
        var (stream, length, version) = await this._spaceClient.OpenAsync(path, CancellationToken.None);
        // The version leaves through the callback because the returned tuple carries only the
        // stream and its length.
        setVersion(version);
        return (stream, length);
    }

    async Task<IpcResponse> UploadSpaceAsync(IpcJob job, SpaceUploadArgs a, FileStream opened)
    {
        job.Text = "올리는 중";
        job.Expect(opened.Length);
        await using var source = new ProgressStream(opened, job);
        var result = await this._spaceClient.PutAsync(a.Path, source, a.BaseVersion, this._stopping);
        return Data(result);
    }
}

/*
 * Copies a departing employee's shared files from that PC into a new handover folder and records
 * the result. Start checks the device, creates or reuses the single Job under _gate, and runs
 * RunAsync in the background. RunAsync fetches the file list, maps each share to a subfolder and
 * copies files one by one through CopyAsync, retrying dropped transfers and recording failures
 * through Fail. Finish builds the manifest, writes the JSON and HTML records and adds an audit
 * entry. View and ReportHtml read the same Job under the lock, so the UI can poll progress while
 * the copy runs.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using ValtaLio.Space;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Handover;

/// <summary>
/// Id is what OpenRemoteFileAsync is asked for; Path is the peer-reported relative path, which
/// CopyAsync checks before writing.
/// </summary>
public sealed record HandoverFileWire(long Id, string ShareId, string Share, string Path, long Size);
public sealed record HandoverFilesWire(List<HandoverFileWire> Files, int SkippedShares);

/// <summary>퇴사 PC 에서 파일을 받아 공용 공간으로 옮기는 일꾼. 받는 곳이 링크인지도 다시 확인한다.</summary>
public sealed class HandoverWorker
{
    private CompanyStore _company;
    private PeerNetwork _peers;
    private SharedSpace _space;
    private SpaceClient _spaceClient;
    private AccessLog _audit;
    private ILogger<HandoverWorker> _log;

    /// <summary>한 파일을 받을 때 시도하는 횟수.</summary>
    private const int Tries = 3;

    /// <summary>(시험용) 받기를 늦추는 시간(밀리초). 0이면 그대로.</summary>
    private static readonly int SlowMs = int.TryParse(Environment.GetEnvironmentVariable("SYVENIA_HANDOVER_SLOW_MS"), out var ms) ? ms : 0;

    /// <summary>
    /// One handover run. A retry reuses the same Job, so Files and Copied carry over from the
    /// earlier run while Failed is cleared.
    /// </summary>
    private sealed class Job
    {
        public required string DeviceId, UserName, PcName, Folder, FolderLabel;
        public DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
        public DateTimeOffset? FinishedAt;
        public readonly List<HandoverFile> Files = [];
        public readonly List<HandoverFailure> Failed = [];
        public readonly HashSet<string> FailedKeys = new(StringComparer.OrdinalIgnoreCase);
        public int Total, Copied, Skipped;
        public long TotalBytes, CopiedBytes;
        public bool Running = true;
        public string Status;
        public HandoverManifest Manifest;
    }

    /// <summary>
    /// Guards _job and the Job fields shared between the request thread and the background RunAsync
    /// task.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Only the latest job is kept, and it stays after finishing so View, ReportHtml and a
    /// failed-file retry can use it.
    /// </summary>
    private Job _job;

    public HandoverWorker(CompanyStore company, PeerNetwork peers, SharedSpace space, SpaceClient spaceClient,
        AccessLog audit, ILogger<HandoverWorker> log)
    { _company = company; _peers = peers; _space = space; _spaceClient = spaceClient; _audit = audit; _log = log; }

    public HandoverView View()
    {
        // Only a joined admin PC gets BusinessFeature's text; any other PC gets the notice that
        // handover runs on the admin PC.
        var business = _company.State == CompanyState.Joined && _company.IsAdmin ? _company.BusinessFeature() : "퇴사 처리는 관리자 PC 에서 합니다.";
        // With no job yet this returns an idle view with zero counters. Otherwise the failure list
        // is capped at 20 entries of the form "path — error".
        lock (_gate)
            return _job is not { } j
                ? new(false, null, null, null, 0, 0, 0, 0, 0, [], null, null, false, business)
                : new(j.Running, j.DeviceId, j.UserName, j.PcName, j.Total, j.Copied, j.TotalBytes, j.CopiedBytes,
                    j.Failed.Count, j.Failed.Take(20).Select(f => $"{f.Path} — {f.Error}").ToList(),
                    j.FolderLabel, j.Status, j.Manifest is not null, business);
    }

    /// <summary>
    /// Every check throws InvalidOperationException with a user-facing message. Once the task is
    /// launched, errors reach the user only through Status.
    /// </summary>
    public void Start(string deviceId, bool retryFailed)
    {
        var p = _company.Policy?.Devices.FirstOrDefault(x => x.DeviceId == deviceId)
            ?? throw new InvalidOperationException("회사 PC 목록에 없는 PC 입니다.");
        if (p.DeviceId == _company.File?.DeviceId) throw new InvalidOperationException("관리자 PC 자신은 퇴사 처리할 수 없습니다.");
        if (p.Revoked) throw new InvalidOperationException("이미 차단한 PC 라 파일을 받아 올 수 없습니다.");
        if (!_peers.IsOnline(p.DeviceId))
            throw new InvalidOperationException(p.UserName +
                "님 PC 가 꺼져 있어 파일을 받아 올 수 없습니다. 그 PC 를 켜고(‘켜기’로 켤 수도 있습니다) 연결됨으로 바뀌면 다시 눌러 주세요.");

        HashSet<string> only = null;
        Job job;
        lock (_gate)
        {
            if (_job is { Running: true })
                throw new InvalidOperationException(_job.UserName + "님 PC 인수인계가 아직 진행 중입니다.");
            if (retryFailed)
            {
                // A retry is allowed only for the same device as the last job, and only if that
                // job has failures.
                if (_job is not { } last || last.DeviceId != deviceId || last.Failed.Count == 0)
                    throw new InvalidOperationException("다시 받을 실패한 파일이 없습니다.");
                // Failed share and path keys are collected case-insensitively before Failed is
                // cleared. RunAsync keeps only list entries whose share and Path are in this set.
                only = new HashSet<string>(last.FailedKeys, StringComparer.OrdinalIgnoreCase);
                last.FailedKeys.Clear();
                last.Failed.Clear();
                last.Running = true;
                last.Manifest = null;
                last.Status = "실패한 파일을 다시 받는 중…";
                // Reusing the job keeps its folder, so retried files land beside the files
                // received earlier.
                job = last;
            }
            else
            {
                var (folder, label) = NewFolder(p.UserName);
                job = new Job { DeviceId = p.DeviceId, UserName = p.UserName, PcName = p.Name,
                    Folder = folder, FolderLabel = label, Status = "파일 목록을 받는 중…" };
                _job = job;
            }
        }
        // Only a fresh run writes a start entry, but Finish writes a done entry after every run,
        // retries included.
        if (only is null) Audit("handover-start", $"{p.UserName} ({p.Name}) → {job.FolderLabel}", 0);
        // Not awaited. RunAsync catches its own exceptions and ends in Finish.
        _ = Task.Run(() => RunAsync(job, only));
    }

    /// <summary>받아 올 폴더 — 공용 공간의 “인수인계” 폴더 안에 “홍길동_2024-01-31”, 같은 날 또 하면 “홍길동_2024-01-31 (2)”. 공용 공간을 쓸 수 없으면 데이터 폴더의 인수인계에 만든다.</summary>
    private (string Full, string Label) NewFolder(string userName)
    {
        // Uses the local date, not UTC.
        var day = $"{Clean(userName)}_{DateTime.Now:yyyy-MM-dd}";
        string root, prefix;
        // The shared space is used only when this PC hosts it, it has a root and it is not paused.
        if (_spaceClient.IsHost && _space.Root is { } shared && _space.Paused is null)
        {
            root = Path.Combine(shared, "인수인계");
            prefix = "공용 공간\\인수인계\\";
        }
        else
        {
            root = Path.Combine(AppInfo.DataDir, "인수인계");
            Directory.CreateDirectory(root);
            prefix = root + "\\";
        }
        // 인수인계 폴더가 링크(바로 가기 폴더)이면 받지 않는다 — 실제 폴더로 고쳐 달라는 안내부터 한다.
        if (SafeFs.IsLink(root))
            throw new InvalidOperationException("‘인수인계’ 폴더가 링크(바로 가기 폴더)로 되어 있습니다. 공용 공간에서 그 폴더를 지운 뒤 다시 해 주세요.");
        var full = Path.Combine(root, day);
        // If the dated folder exists, "(2)", "(3)" and so on are tried until a free name is found.
        for (var n = 2; Directory.Exists(full); n++) full = Path.Combine(root, $"{day} ({n})");
        Directory.CreateDirectory(full);
        return (full, prefix + Path.GetFileName(full));
    }

    private static string Clean(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid filename characters become '_', then spaces and trailing dots are trimmed. For
        // example, "a/b. " becomes "a_b". Empty results get a fallback name, and the name is cut
        // to 60 characters.
        var t = new string(s.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return t.Length == 0 ? "이름 없음" : t[..Math.Min(t.Length, 60)];
    }

    private async Task RunAsync(Job job, HashSet<string> only)
    {
        try
        {
            // 한꺼번에 많이 쓰므로 받는 동안 그 폴더를 공용 공간의 변경 집계(랜섬웨어 멈춤)에서 뺀다. 공간 밖 폴더는 애초에 집계되지 않는다.
            using var quiet = _space.Quiet(job.Folder);
            job.Status = "파일 목록을 받는 중…";
            using var res = await _peers.PeerRequestAsync(job.DeviceId, HttpMethod.Get, "/p2p/handover/files", null, CancellationToken.None);
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await PeerNetwork.ErrorText(res, CancellationToken.None));
            var list = (await res.Content.ReadFromJsonAsync<HandoverFilesWire>(Signing.Json))!;
            var todo = list.Files.Where(f => only is null || only.Contains(f.ShareId + "\n" + f.Path)).ToList();

            // 공유 → 받을 폴더.
            var dirs = new Dictionary<string, string>();
            // A folder is created for every share in the list, even on a retry that copies none of
            // its files.
            foreach (var s in list.Files.Select(f => (f.ShareId, f.Share)).Distinct())
            {
                var dir = Path.Combine(job.Folder, Clean(s.Share));
                Directory.CreateDirectory(dir);
                dirs[s.ShareId] = dir;
            }
            // Slashes become backslashes and leading ones are stripped, so "/docs/a.txt" becomes
            // "docs\a.txt". Without this, Path.Combine would treat a rooted path as absolute.
            var items = todo.Select(f => (File: f, Target: Path.Combine(dirs[f.ShareId],
                f.Path.Replace('/', '\\').TrimStart('\\')))).ToList();

            // Total and TotalBytes cover only this run's items, not the earlier run's.
            lock (_gate) { job.Total = items.Count; job.TotalBytes = items.Sum(x => x.File.Size); }
            job.Status = only is null
                ? $"파일 {items.Count:N0}개({HandoverReport.Size(job.TotalBytes)}) 받는 중…"
                : $"실패한 파일 {items.Count:N0}개를 다시 받는 중…";

            foreach (var (f, target) in items)
            {
                // 받는 도중 끊기면 Tries 번까지 처음부터 다시 받는다.
                (long Size, string Sha)? copied = null;
                // Cancellation, IO and HTTP errors are retried. Attempt 1 fails, wait 3 s; attempt
                // 2 fails, wait 4 s; attempt 3 fails, recorded. Any other exception, such as
                // UnauthorizedAccessException, fails the file at once.
                for (var attempt = 1; ; attempt++)
                {
                    try { copied = await CopyAsync(job.DeviceId, f.Id, target, job.Folder); break; }
                    catch (Exception e) when (e is OperationCanceledException or IOException or HttpRequestException)
                    {
                        if (attempt >= Tries) { Fail(job, f.Path, f.Size, e.Message); job.Status = e.Message; copied = null; break; }
                        job.Status = "받는 도중 끊겨 이어 받는 중…";
                        await Task.Delay(TimeSpan.FromSeconds(2 + attempt));
                    }
                    catch (Exception e) { Fail(job, f.Path, f.Size, e.Message); copied = null; break; }
                }
                // A failed file is skipped and the loop goes on with the next one.
                if (copied is null) { lock (_gate) job.FailedKeys.Add(f.ShareId + "\n" + f.Path); continue; }
                lock (_gate)
                {
                    job.Copied++;
                    job.CopiedBytes += f.Size;
                    // Records the listed size with the hash from CopyAsync.
                    job.Files.Add(new HandoverFile(f.Path, f.Size, copied.Value.Sha));
                    job.Status = $"{job.Copied:N0}/{job.Total:N0} 개 · {HandoverReport.Size(job.CopiedBytes)} / {HandoverReport.Size(job.TotalBytes)}";
                }
            }
            lock (_gate) job.Skipped = list.SkippedShares;
            Finish(job, error: null);
        }
        catch (Exception e)
        {
            // A failure to fetch the list or create folders ends the whole run, but Finish still
            // writes a manifest of what was done.
            Finish(job, "받지 못했습니다 — " + e.Message);
        }
    }

    private void Fail(Job job, string rel, long size, string error)
    { lock (_gate) job.Failed.Add(new HandoverFailure(rel, size, error)); }

    /// <summary>파일 한 개를 .syvenia-part 조각으로 끝까지 받고 끝 확인 뒤에야 제 이름으로 바꾼다.</summary>
    private async Task<(long Size, string Sha)> CopyAsync(string deviceId, long fileId, string target, string root)
    {
        // 상대 PC 가 알려 준 경로가 받는 폴더 밖(.. 이나 드라이브 경로)을 가리키면 받지 않는다.
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        // Resolving the full path collapses ".." before the prefix check. The trailing separator
        // on baseDir stops a sibling such as "X (2)" from matching "X".
        target = Path.GetFullPath(target);
        if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("받을 폴더 밖을 가리키는 경로라 받지 않았습니다.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The target keeps its real name only after a complete transfer. Until then the data lives
        // in this side file.
        var part = target + ".syvenia-part";
        // 통째로 받지 않는다(수만 파일이 메모리에) — 1MB 조각을 받을 때마다 파일에 쓴다.
        var (body, length) = await _peers.OpenRemoteFileAsync(deviceId, fileId, CancellationToken.None);
        long n = 0;
        byte[] h;
        await using (body)
        await using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        // 연 파일이 받는 폴더 안에 있는지 확인한다 — 그사이 받는 폴더가 링크로 바뀌었으면 거기에 쓰지 않는다.
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // Checks the opened handle, not just the path. On failure it closes and deletes the
            // part file, then throws UnauthorizedAccessException, which RunAsync does not retry.
            if (!SafeFs.HandleInside(stream.SafeFileHandle, root)) { stream.Dispose(); try { File.Delete(part); } catch (Exception d) when (d is IOException or UnauthorizedAccessException) { } throw new UnauthorizedAccessException("받을 폴더가 링크로 바뀌어 있어 쓰지 않았습니다."); }
            var buf = new byte[1 << 20];
            // 연결이 걸린 채 멈추면 영원히 기다리므로 1분 동안 움직임이 없으면 끊겨 이어 받는 것과 같은 길로 돌린다(받은 조각은 버린다).
            using (var idle = new CancellationTokenSource())
            {
                while (true)
                {
                    // The deadline is renewed before every read, so the 60 seconds apply to each
                    // read, not to the whole file. A timeout throws OperationCanceledException and
                    // takes the retry path. The next attempt recreates the part file.
                    idle.CancelAfter(TimeSpan.FromSeconds(60));
                    var read = await body.ReadAsync(buf, idle.Token);
                    if (read == 0) break;
                    // The hash is computed in the same pass as the write, over the bytes as
                    // received.
                    sha.AppendData(buf, 0, read);
                    await stream.WriteAsync(buf.AsMemory(0, read));
                    n += read;
                }
                h = sha.GetHashAndReset();
            }
        }
        // A negative length means the size is unknown and skips this check. A short transfer
        // becomes an IOException, which is retried.
        if (length >= 0 && n != length)
        { File.Delete(part); throw new IOException("받는 도중 끊겨 파일이 덜 왔습니다."); }
        // Overwrite replaces any file already at the target.
        File.Move(part, target, overwrite: true);
        // Lowercase hex SHA-256 of the received bytes.
        return (n, Convert.ToHexStringLower(h));
    }

    private void Finish(Job job, string error)
    {
        HandoverManifest manifest;
        lock (_gate)
        {
            // Clearing Running lets the next Start proceed.
            job.Running = false;
            job.FinishedAt = DateTimeOffset.UtcNow;
            // The admin's name comes from company records, then the file's user name, then empty.
            var by = _company.NameOf(_company.File?.DeviceId ?? "") ?? _company.File?.UserName ?? "";
            // Files are sorted ordinally by path. Failed is copied, so a later retry that clears
            // the list leaves this manifest unchanged.
            manifest = new HandoverManifest(_company.Policy?.CompanyName ?? "", job.UserName, job.PcName,
                job.DeviceId, by, job.StartedAt, job.FinishedAt, job.FolderLabel,
                job.Files.OrderBy(x => x.Path, StringComparer.Ordinal).ToList(), [.. job.Failed], job.Skipped);
            job.Manifest = manifest;
            // An error message takes priority over the success and partial-failure texts.
            job.Status = error ?? (job.Failed.Count == 0
                ? $"파일 {job.Files.Count:N0}개를 모두 받았습니다. 확인서를 열어 확인한 뒤 [PC 차단]을 눌러 마무리하세요."
                : $"파일 {job.Files.Count:N0}개를 받았고 {job.Failed.Count:N0}개는 받지 못했습니다. 그 PC 를 켠 채로 ‘실패한 파일 다시 받기’를 눌러 주세요.");
        }
        // A failed record write is only logged. The manifest stays in memory, so ReportHtml still
        // works.
        try
        {
            JsonFile.Save(Path.Combine(job.Folder, "handover.json"), manifest);
            // Written as UTF-8 with a byte-order mark.
            File.WriteAllText(Path.Combine(job.Folder, "인수인계 확인서.html"), HandoverReport.Build(manifest), new System.Text.UTF8Encoding(true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log.LogWarning(e, "인수인계 기록을 쓰지 못했습니다"); }
        // On a retry the size and count include files from the earlier run, because Files
        // accumulates.
        Audit("handover-done", $"{job.UserName} ({job.PcName}) · 파일 {manifest.Files.Count}개 · 실패 {manifest.Failed.Count}개 → {job.FolderLabel}",
            manifest.Files.Sum(x => x.Size));
    }


    /// <summary>마지막 인수인계의 확인서. 아직 없으면 null.</summary>
    public string ReportHtml()
    {
        // Returns null before the first run finishes and while a retry is running, since Start
        // clears the manifest.
        lock (_gate)
            return _job?.Manifest is { } m ? HandoverReport.Build(m) : null;
    }

    private void Audit(string action, string target, long size)
    {
        // The actor recorded is this PC's own identity.
        var by = _company.File;
        _audit.Add(by?.DeviceId ?? "", _company.NameOf(by?.DeviceId ?? "") ?? by?.UserName ?? "", action, target, size);
    }
}

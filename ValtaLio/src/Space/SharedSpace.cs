/*
 * Keeps one configured folder as a shared document space. Every client path goes through Resolve,
 * which returns a checked full path inside the root. Uploads land in a temp file first and are
 * then moved into place. Replaced or deleted content is copied under the hidden meta folder as
 * versions, and deletions go to a trash folder with a JSON ledger per item. A FileSystemWatcher
 * keeps the in-memory file index behind SearchFiles current and bumps a stamp on every event.
 * Changes that are not ignored go into a one-minute queue, and more than 300 in that window pauses
 * the space; the pause is saved in config and blocks mutating calls through EnsureOpen until
 * Resume or Setup. Paths the class writes itself are marked for 15 seconds so their watcher events
 * are not counted.
 */
using System.Collections.Concurrent;
using Syvenia.Core;
using ValtaLio.Audit;
using ValtaLio.Net;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Space;

/// <summary>
/// 관리자의 PC 에 두는 공용 공간. 이름·실행 중인 프로그램·접속 상태는 건드리지 않는 순수 문서 공간입니다.
/// </summary>
public sealed class SharedSpace : IDisposable
{
    /// <summary>파일별로 지난 버전을 몇 개까지 둘지. 랜섬웨어가 전부 암호화해도 되돌릴 수 있게 둡니다.</summary>
    public const int KeepVersions = 30;

    /// <summary>
    /// Hidden folder under the root that holds versions, trash, shred staging and upload temp
    /// files. Resolve rejects any path segment naming it, so clients cannot reach it.
    /// </summary>
    private const string MetaDir = ".syvenia";

    /// <summary>
    /// Holds the folder path and the pause reason, so a pause survives a service restart.
    /// </summary>
    private readonly string _configPath = Path.Combine(AppInfo.DataDir, "company", "space.json");
    /// <summary>
    /// Guards _config and serializes the disk-changing steps of Rename, PutAsync's final move,
    /// Restore, Delete and the trash operations.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by the normalized relative path from Key; the value is user, device and expiry.
    /// Expired entries are never swept. Every reader compares Expires with now, so an expired entry
    /// acts as absent until TryLock overwrites it or Unlock removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string User, string Device, DateTimeOffset Expires)> _locks
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Timestamps of counted changes. CountChange drops entries older than one minute, so Count is
    /// the number of changes in the last minute.
    /// </summary>
    private readonly ConcurrentQueue<DateTimeOffset> _changes = new();
    /// <summary>
    /// Keys are full directory paths ending in a backslash; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _quiet = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<SharedSpace> _log;
    /// <summary>
    /// Each TryLock, including a renewal by the same device, sets expiry to now plus 30 minutes.
    /// </summary>
    private static readonly TimeSpan LockTtl = TimeSpan.FromMinutes(30);

    /// <summary>목록·검색 캐시. 바뀐 파일마다 디스크를 또 훑지 않게 합니다. 크기·시각을 같이 봅니다.</summary>
    private readonly ConcurrentDictionary<string, (long Size, DateTime Modified)> _files
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Incremented on every watcher event, including events that are not counted, so Stamp moves
    /// even for the class's own writes.
    /// </summary>
    private long _stamp = DateTime.UtcNow.Ticks;
    private FileSystemWatcher? _watcher;
    /// <summary>내가 직접 쓰는 자리를 잠깐 조용히 해 둡니다.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _selfWrites = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read and replaced only under _gate, through Root, Paused, Setup, Resume and Pause.
    /// </summary>
    private Config _config;
    /// <summary>
    /// When JsonFile.Load gives null, a default Config with no folder and no pause is used. Watch
    /// then starts the watcher and the background scan only if that folder exists.
    /// </summary>
    public SharedSpace(ILogger<SharedSpace> log)
    {
        _log = log;
        _config = JsonFile.Load<Config>(_configPath) ?? new();
        Watch();
    }

    /// <summary>공용 공간으로 쓰는 폴더. 정해지지 않았으면 null.</summary>
    public string? Root
    {
        get { lock (_gate) return _config.Path; }
    }

    /// <summary>공간을 멈춘 까닭. 공간이 멎으면 여는 것보다 멈춘 이유가 앞에 떠야 합니다.</summary>
    public string? Paused
    {
        get { lock (_gate) return _config.Paused; }
    }

    /// <summary>위치를 바꿔도 보여 줄 목록이 즉시 달라지도록, 폴더가 바뀌는 곳에서 감시도 함께 다시 겁니다.</summary>
    public void Setup(string? folder)
    {
        lock (_gate)
        {
            if (folder is null)
            {
                _config.Path = null;
            }
            else
            {
                // Trailing backslashes are trimmed so "D:\Docs\" and "D:\Docs" store the same
                // value, and later prefix checks that append "\\" never see a doubled separator.
                var path = Path.GetFullPath(folder).TrimEnd('\\');
                // Compares the path with its own drive root, both trimmed. For "D:\" both sides
                // become "D:" and the call throws. For "D:\Docs" the root "D:" differs and the
                // folder is accepted.
                if (Path.GetPathRoot(path)!.TrimEnd('\\')
                        .Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "드라이브 전체는 공용 공간으로 쓸 수 없습니다. 폴더를 하나 만들어 골라 주세요.");
                }

                Directory.CreateDirectory(path);
                // The meta folder is marked hidden, and IndexWalk and List skip hidden entries, so
                // it stays out of listings even before the name checks run.
                Directory.CreateDirectory(Path.Combine(path, MetaDir));
                File.SetAttributes(Path.Combine(path, MetaDir),
                    FileAttributes.Hidden | FileAttributes.Directory);
                _config.Path = path;
            }

            // Picking a folder, even the same one or none, clears any pause.
            _config.Paused = null;
            JsonFile.Save(_configPath, _config);
        }
        // Rebuilds the watcher and empties and refills the index for the new root, so listings and
        // search follow the change at once.
        Watch();
    }

    /// <summary>공간을 다시 엽니다. 집계를 비우지 않으면 멈추기 직전 급증이 남아 있어 곧바로 다시 멈춥니다.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            _config.Paused = null;
            JsonFile.Save(_configPath, _config);
        }
        // The queue is cleared after the pause is lifted; otherwise the burst that caused the
        // pause would still be inside the one-minute window.
        _changes.Clear();
    }

    /// <summary>공간을 멈춥니다. 이미 멈춰 있으면 처음에 멈춘 이유를 그대로 둡니다.</summary>
    private void Pause(string reason)
    {
        lock (_gate)
        {
            // Only the first reason is kept; later bursts while paused neither overwrite it nor
            // save again.
            if (_config.Paused is not null) return;
            _config.Paused = reason;
            JsonFile.Save(_configPath, _config);
        }
        // Logged outside the lock, and only when the pause is new.
        _log.LogError("공용 공간을 멈췄습니다: {Reason}", reason);
    }

    /// <summary>폴더가 바뀌었을 때 실제 변경을 받아 둡니다. 바꿀 때마다 전체를 훑지 않게 합니다.</summary>
    private void Watch()
    {
        // Each call drops the old watcher and clears the index before anything is rebuilt, so an
        // unset or missing root ends with no watcher and an empty index.
        _watcher?.Dispose();
        _watcher = null;
        _files.Clear();
        var root = Root;
        if (root is null || !Directory.Exists(root)) return;
        try
        {
            // Watches the whole subtree. The 64 KB buffer limits how many events can queue before
            // the Error handler fires.
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024
            };
            // 폴더의 Changed 는 안의 파일이 바뀔 때마다 따라오므로 변경 집계에서 뺍니다.
            FileSystemEventHandler onEvent = (_, e) =>
            {
                // Bumped before any filtering, so a client comparing Stamp sees every disk event.
                Interlocked.Increment(ref _stamp);
                // Every event is counted except Changed on a path that is still a directory. A
                // Changed on "D:\Docs\Team" caused by a file inside is skipped. A Changed on a
                // file is counted, and a Deleted folder counts because the directory no longer
                // exists.
                if (e.ChangeType != WatcherChangeTypes.Changed || !Directory.Exists(e.FullPath))
                {
                    if (!Ignored(e.FullPath)) CountChange();
                }
                // Deleted removes the path and everything beneath it from the index; every other
                // event re-reads the path from disk.
                if (e.ChangeType == WatcherChangeTypes.Deleted) Unindex(e.FullPath);
                else Index(e.FullPath);
            };
            watcher.Changed += onEvent;
            watcher.Created += onEvent;
            watcher.Deleted += onEvent;
            // A rename counts once. The old path and its children leave the index, and the new
            // path is indexed; for a folder, Index walks every file inside.
            watcher.Renamed += (_, e) =>
            {
                Interlocked.Increment(ref _stamp);
                if (!Ignored(e.FullPath)) CountChange();
                Unindex(e.OldFullPath);
                Index(e.FullPath);
            };
            // 버퍼를 넘기면 어디서 놓쳤는지 이벤트가 말해 주지 않습니다. 목록을 버리고 다시 훑어 채웁니다.
            watcher.Error += (_, _) =>
            {
                // Overflow loses the detail of which paths changed, so the stamp moves and a full
                // Rescan rebuilds the index off the event thread.
                Interlocked.Increment(ref _stamp);
                _ = Task.Run(Rescan);
            };
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            _log.LogError(ex, "공용 공간 변경 감시를 시작하지 못했습니다: {Root}", root);
        }
        // Runs even when the watcher could not be created, so the index still fills. It runs in
        // the background, so the constructor and Setup return before it ends and search sees a
        // partial index meanwhile.
        _ = Task.Run(Rescan);
    }

    /// <summary>저장공간 자체 폴더는 색인에서 빼, 검색·되살리기에 끼어들지 못하게 합니다.</summary>
    private bool Indexable(string full, out string rel)
    {
        // With root "D:\Docs", "D:\Docs2\a.txt" fails the prefix test because "D:\Docs2\a.txt\"
        // does not start with "D:\Docs\". "D:\Docs" itself fails the length test.
        // "D:\Docs\Team\a.txt" yields rel "Team\a.txt".
        rel = "";
        var root = Root;
        if (root is null || !(full + "\\").StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            || full.Length <= root.Length) return false;
        rel = full[(root.Length + 1)..];
        var name = Path.GetFileName(full);
        // Excludes any path with a meta-folder segment, names starting "~$" and names ending
        // ".syvenia-part".
        return !rel.Split('\\').Any(p => p.Equals(MetaDir, StringComparison.OrdinalIgnoreCase))
            && !name.StartsWith("~$") && !name.EndsWith(".syvenia-part", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>목록을 처음부터 다시 만듭니다. 못 쓸 폴더는 건너뜁니다.</summary>
    private void Rescan()
    {
        try
        {
            var root = Root;
            // A missing root empties the index instead of keeping stale entries.
            if (root is null || !Directory.Exists(root)) { _files.Clear(); return; }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in new DirectoryInfo(root).EnumerateFiles("*", IndexWalk))
            {
                if (!Indexable(info.FullName, out var rel)) continue;
                // Existing entries are overwritten with fresh size and time, so the index is
                // updated in place rather than cleared, and search keeps working during the scan.
                _files[rel] = (info.Length, info.LastWriteTimeUtc);
                seen.Add(rel);
            }
            // Keys not met in this walk belong to files gone since the last scan. If the walk
            // throws, this step is skipped and stale keys stay until the next successful scan.
            foreach (var gone in _files.Keys.Where(k => !seen.Contains(k)).ToList())
                _files.TryRemove(gone, out _);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "공용 공간 목록을 만들지 못했습니다");
        }
    }

    private void Index(string full)
    {
        try
        {
            if (!Indexable(full, out var rel)) return;
            if (File.Exists(full))
            {
                var info = new FileInfo(full);
                // A single file is indexed only if it lacks the hidden, system and temporary
                // attributes, matching what IndexWalk skips during a full walk.
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) == 0)
                    _files[rel] = (info.Length, info.LastWriteTimeUtc);
            }
            else if (Directory.Exists(full))
            foreach (var info in new DirectoryInfo(full).EnumerateFiles("*", IndexWalk))
            {
                // A created or renamed-in folder is walked so every file under it enters the
                // index; the folder itself gets no entry, since _files holds only files.
                if (Indexable(info.FullName, out var r))
                    _files[r] = (info.Length, info.LastWriteTimeUtc);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 방금 사라졌거나 잠긴 파일은 건너뜁니다. 감시가 다시 받거나 새로고침 때 바로잡힙니다.
        }
    }

    /// <summary>
    /// No disk check here, because the path no longer exists. The Indexable prefix and length tests
    /// are repeated without the name filters.
    /// </summary>
    private void Unindex(string full)
    {
        var root = Root;
        if (root is null || !(full + "\\").StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            || full.Length <= root.Length) return;
        var rel = full[(root.Length + 1)..];
        _files.TryRemove(rel, out _);
        // Children are matched with a trailing backslash. Removing "Team" drops "Team\a.txt" but
        // not "Teamwork\b.txt".
        foreach (var k in _files.Keys.Where(k => k.StartsWith(rel + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
            _files.TryRemove(k, out _);
    }

    /// <summary>목록·검색 캐시가 바뀌었는지 확인하는 표식. 연 채로 받아 둔 목록을 새로고침 때 정확히 고칩니다.</summary>
    public long Stamp => Interlocked.Read(ref _stamp) ^ (Root?.GetHashCode() ?? 0);

    /// <summary>전체 목록에 담는 최대 항목 수. 넘는 파일은 검색으로 찾으면 됩니다.</summary>
    public const int TreeLimit = 50_000;

    /// <summary>폴더까지 포함한 전체 목록.</summary>
    public List<SpaceTreeEntry> Tree()
    {
        // Walks the disk, not _files, because folders are needed too. Files carry their last-write
        // ticks, the same value VersionOf returns and PutAsync expects back.
        var root = Root;
        if (root is null || !Directory.Exists(root)) return new();
        var result = new List<SpaceTreeEntry>();
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", IndexWalk))
        {
            if (!Indexable(entry.FullName, out var rel)) continue;
            if (entry is DirectoryInfo)
                result.Add(new(rel, true, 0, entry.LastWriteTimeUtc, 0));
            else if (entry is FileInfo file)
                result.Add(new(rel, false, file.Length, file.LastWriteTimeUtc, file.LastWriteTimeUtc.Ticks));
            // Stops at TreeLimit in enumeration order, so which entries are left out depends on
            // the order the walk returns them.
            if (result.Count >= TreeLimit) break;
        }
        return result;
    }

    /// <summary>이름을 바꾸거나 옮깁니다. 수정 중인 파일이나 그런 파일이 든 폴더는 옮기지 않습니다.</summary>
    public void Rename(string from, string to)
    {
        EnsureOpen();
        // Both paths go through Resolve. Only the source must exist; an empty path resolves to the
        // root itself, which the next check refuses.
        var source = Resolve(from, mustExist: true);
        var target = Resolve(to, mustExist: false);
        if (source.Equals(Root, StringComparison.OrdinalIgnoreCase)
            || target.Equals(Root, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("공용 공간 전체는 옮길 수 없습니다.");
        }

        var folder = Directory.Exists(source);
        // Blocks moving a folder into its own subtree: source "D:\Docs\A" with target
        // "D:\Docs\A\B" gives "D:\Docs\A\B\", which starts with "D:\Docs\A\".
        if (folder && (target + "\\").StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("폴더를 그 안으로 옮길 수 없습니다.");

        // RelOf gives a backslash path like "Team\a.txt", the same form TryLock stores through
        // Key.
        var key = Key(RelOf(source));
        var now = DateTimeOffset.UtcNow;
        if (folder)
        {
            // Any unexpired lock beneath the folder blocks the move, whichever device holds it.
            var inner = _locks.FirstOrDefault(
                l => l.Key.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase) && l.Value.Expires > now);
            if (inner.Key is not null)
                throw new InvalidOperationException($"{inner.Value.User}님이 이 폴더 안의 파일을 수정 중입니다.");
        }
        if (!folder)
        {
            // LockOwner ignores device, so an unexpired lock blocks the rename even when the
            // caller's own device holds it.
            var holder = LockOwner(key);
            if (holder is not null) throw new InvalidOperationException($"{holder}님이 수정 중인 파일입니다.");
        }
        if (File.Exists(target) || Directory.Exists(target))
        {
            // 대소문자만 바꾸는 경우는 파일시스템이 같은 대상으로 보므로 막지 않습니다.
            if (!source.Equals(target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("같은 이름의 파일이나 폴더가 이미 있습니다.");
        }

        lock (_gate)
        {
            // Creates missing target parents and marks them as the class's own writes.
            EnsureDir(Path.GetDirectoryName(target)!);
            // Both ends are marked so the watcher's delete, create or rename events for them are
            // not counted; the single CountChange at the end stands for the whole move.
            SelfWrite(source);
            SelfWrite(target);
            try
            {
                if (folder) Directory.Move(source, target);
                else File.Move(source, target);
            }
            catch (IOException)
            {
                // The IOException is replaced with a user-facing message that says whether a file
                // or a folder was held open.
                throw new IOException(folder
                    ? "폴더 안의 파일이 다른 프로그램에서 열려 있어 옮길 수 없습니다."
                    : "파일이 다른 프로그램에서 열려 있어 이름을 바꿀 수 없습니다.");
            }

            // 버전 기록은 따라 옮깁니다. 남기면 없는 파일의 이전 버전이 되고 다시 만든 파일과 섞입니다.
            var oldVersions = VersionDir(RelOf(source));
            var newVersions = VersionDir(RelOf(target));
            try
            {
                // Histories move only when the target has none; otherwise the old ones stay under
                // the old path.
                if (Directory.Exists(oldVersions) && !Directory.Exists(newVersions))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(newVersions)!);
                    Directory.Move(oldVersions, newVersions);
                }
            }
            catch (IOException) { /* 공용 공간 본문의 이동은 이미 끝났고, 버전 기록 정리는 보조입니다. */ }
        }
        CountChange();
    }

    public List<(string Path, long Size, DateTime Modified)> SearchFiles(string query, int limit)
    {
        // At most six words are used, and every word must appear in the relative path, folder
        // names included, ignoring case. "budget team" matches "Team\Q1\Budget.xlsx".
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(6).ToList();
        if (words.Count == 0 || Root is null) return new();
        // Reads only the in-memory index, newest first, so results lag the disk until the watcher
        // or a Rescan catches up.
        return _files.Where(kv => words.All(w => kv.Key.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(kv => kv.Value.Modified)
            .Take(limit)
            .Select(kv => (kv.Key, kv.Value.Size, kv.Value.Modified))
            .ToList();
    }

    /// <summary>메타 폴더, 조용히 둔 폴더, 내가 방금 직접 만든 변경은 집계하지 않습니다.</summary>
    private bool Ignored(string path)
    {
        // Matches a meta-folder segment anywhere in the path by plain substring.
        if (path.Contains("\\.syvenia\\")) return true;
        // Appending the separator (a backslash on Windows) lets a quiet folder match itself too. The key "D:\Docs\Unz\"
        // matches "D:\Docs\Unz" and "D:\Docs\Unz\a.txt", but not "D:\Docs\Unzip2\a.txt".
        if (_quiet.Keys.Any(q => (path + Path.DirectorySeparatorChar).StartsWith(q, StringComparison.OrdinalIgnoreCase))) return true;
        // Self-writes match only the exact full path, and only until their expiry.
        return _selfWrites.TryGetValue(path, out var until) && until > DateTimeOffset.UtcNow;
    }

    private void SelfWrite(string full)
    {
        var now = DateTimeOffset.UtcNow;
        // Re-marking a path pushes its expiry to 15 seconds from now.
        _selfWrites[full] = now.AddSeconds(15);
        // Expired marks are pruned only once the map passes 2000 entries, and only expired ones
        // go, so the map can stay above 2000 while all marks are live.
        if (_selfWrites.Count > 2000)
            foreach (var gone in _selfWrites.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
                _selfWrites.TryRemove(gone, out _);
    }

    /// <summary>zip 으로 펼칠 때처럼 한꺼번에 많이 만드는 동안 그 폴더를 변경 집계에서 뺍니다.
    /// 돌려받은 것을 Dispose 하면 다시 집계합니다.</summary>
    public IDisposable Quiet(string fullDir)
    {
        // The key always ends in a single separator (a backslash on Windows) so Ignored can match by prefix. Two Quiet
        // calls on the same folder share one key, so disposing either ends the quiet for both.
        var key = fullDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        _quiet[key] = 0;
        return new Releaser(() => _quiet.TryRemove(key, out _));
    }

    private void CountChange()
    {
        var now = DateTimeOffset.UtcNow;
        // Called from watcher threads and from request methods at once, which is why a concurrent
        // queue is used.
        _changes.Enqueue(now);
        // Entries are dropped from the front while older than one minute, since they were enqueued
        // in time order.
        while (_changes.TryPeek(out var old) && now - old > TimeSpan.FromMinutes(1))
            _changes.TryDequeue(out _);
        // 사람은 1분에 이만큼 바꾸지 않지만 랜섬웨어는 금방 전부 바꿉니다.
        if (_changes.Count > 300)
            Pause($"{now.ToLocalTime():HH:mm} 에 1분 동안 파일 {_changes.Count}개가 바뀌어 공용 공간을 멈췄습니다. 랜섬웨어일 수 있으니 관리자 PC 를 확인한 뒤 다시 여세요.");
    }

    /// <summary>rel 을 실제 경로로 바꾸되 root 밖으로 나가는 것(.. 이스케이프)을 막습니다.</summary>
    public string Resolve(string rel, bool mustExist = false)
    {
        var root = Root ?? throw new InvalidOperationException("공용 공간이 아직 없습니다.");
        // Forward slashes become backslashes and outer separators are trimmed; null or empty
        // resolves to the root.
        rel = (rel ?? "").Replace('/', '\\').Trim('\\');
        // Rejects "." and "..", empty inner segments from doubled separators, segments ending in a
        // dot or space that Windows would strip, meta-folder names, rooted paths and any colon
        // (drive letters or NTFS stream names). "Team/../.syvenia" fails on "..".
        if (rel.Split('\\').Any(p => p is ".." or "." || (p.Length == 0 && rel.Length > 0)
            || p.EndsWith('.') || p.EndsWith(' ') || IsMeta(p)) || Path.IsPathRooted(rel) || rel.Contains(':'))
            throw new UnauthorizedAccessException("허용되지 않은 경로입니다.");

        var full = Path.GetFullPath(Path.Combine(root, rel));
        // A second check on the normalized result, with the same trailing-backslash prefix test
        // used for the index.
        if (!(full + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("허용되지 않은 경로입니다.");
        // Segments of the final full path are checked again for the meta name.
        if (full.Length > root.Length)
            foreach (var p in full[(root.Length + 1)..].Split('\\'))
                if (IsMeta(p)) throw new UnauthorizedAccessException("허용되지 않은 경로입니다.");
        // 있는 자리는 링크인지, 긴 이름으로 풀면 메타 폴더가 되는지 확인합니다.
        for (var p = full; p.Length > root.Length; p = Path.GetDirectoryName(p)!)
        {
            if (!File.Exists(p) && !Directory.Exists(p))
                continue;
            if (File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("링크로 된 경로는 쓸 수 없습니다.");
            if (IsMeta(Path.GetFileName(SafeFs.LongPath(p))))
                throw new UnauthorizedAccessException("허용되지 않은 경로입니다.");
        }

        // Existence is checked only on request, so callers can resolve paths they are about to
        // create.
        if (mustExist && File.Exists(full) == false && Directory.Exists(full) == false)
            throw new FileNotFoundException("파일을 찾을 수 없습니다.");
        return full;
    }

    /// <summary>윈도우는 이름 끝의 점·공백을 없애므로 그것까지 떼고 메타 폴더인지 봅니다.</summary>
    private static bool IsMeta(string part) => part.TrimEnd('.', ' ').Equals(MetaDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>디스크 경로를 공용 공간 안의 상대 경로로.</summary>
    private string RelOf(string full) => Path.GetRelativePath(Root!, full);

    /// <summary>버전 식별자는 파일의 마지막 수정 시각입니다.</summary>
    public static long VersionOf(string full) => File.GetLastWriteTimeUtc(full).Ticks;

    /// <summary>
    /// One level only: folders first, then files, each sorted by name. Hidden, system and link
    /// entries are skipped, and each file carries the current lock holder.
    /// </summary>
    public List<SpaceEntry> List(string rel)
    {
        var full = Resolve(rel);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("폴더를 찾을 수 없습니다.");
        // 링크는 목록에서 감춰 공용 공간 밖을 드러내지 않습니다.
        var noLinks = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };
        var dir = new DirectoryInfo(full);
        IEnumerable<SpaceEntry> folders = dir.EnumerateDirectories("*", noLinks)
            .Where(x => !x.Name.Equals(MetaDir, StringComparison.OrdinalIgnoreCase))
            .Select(x => new SpaceEntry(x.Name, true, 0, x.LastWriteTimeUtc, null, 0));
        IEnumerable<SpaceEntry> files = dir.EnumerateFiles("*", noLinks)
            .Where(f => !f.Name.StartsWith("~$"))
            .Select(f => new SpaceEntry(f.Name, false, f.Length, f.LastWriteTimeUtc, LockOwner(RelOf(f.FullName)), f.LastWriteTimeUtc.Ticks));
        return folders.OrderBy(x => x.Name).Concat(files.OrderBy(x => x.Name)).ToList();
    }

    public (FileStream stream, long modified) OpenRead(string rel)
    {
        var full = Resolve(rel, mustExist: true);
        // Sharing write and delete lets an open download coexist with an upload moving over the
        // file, a rename or a delete.
        var stream = new FileStream(full, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.Asynchronous);
        return (stream, VersionOf(full));
    }

    private void EnsureOpen()
    {
        // The stored pause reason becomes the exception message, so callers show why the space is
        // stopped.
        if (Paused is { } why) throw new InvalidOperationException(why);
    }

    public async Task<SpaceUploadResult> PutAsync(string rel, Stream body, long baseVersion,
        string userName, CancellationToken ct, string? deviceId = null)
    {
        // Checked before the body is read; a pause that starts during the upload is not checked
        // again before the final move.
        EnsureOpen();
        var full = Resolve(rel);
        EnsureDir(Path.GetDirectoryName(full)!);

        // 먼저 같은 볼륨의 임시 파일에 받고, 끝까지 오면 그때 이름을 바꿉니다. 중간에 끊기면
        // 원본은 그대로 남아 저장공간에 반쯤 쓴 파일이 나타나지 않습니다.
        var temp = Path.Combine(Root!, MetaDir, $"upload-{Guid.NewGuid():N}.part");
        // The temp file is under the meta folder, on the same volume as the target, so the final
        // File.Move is a rename. CreateNew with a fresh GUID name never opens an existing file.
        try
        {
        await using (var dst = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 256 * 1024, FileOptions.Asynchronous))
        {
            // The body is copied outside _gate, so a long upload does not block other operations.
            await body.CopyToAsync(dst, ct);
        }

        // The conflict check and the move run under one lock, so two uploads to the same path
        // cannot both pass the version check.
        lock (_gate)
        {
            var forked = false;
            if (File.Exists(full))
            {
                // 내가 열었을 때와 마지막 시각이 달라졌음이 곧 '누가 바꿨다'의 정의입니다.
                // 다른 기기가 잠가 둔 파일도 덮어쓰지 않고 사본으로 남깁니다.
                if (VersionOf(full) != baseVersion || (deviceId is not null && LockedByOther(RelOf(full), deviceId)))
                {
                    forked = true;
                    full = UniqueName(full, $"{userName}의 사본");
                }
            }
            var replaced = !forked && File.Exists(full);
            // The content being replaced is copied to versions first, so the overwrite can be
            // undone.
            if (replaced) KeepVersion(full, userName);

            SelfWrite(full);
            // Overwrite is needed when replacing; in the forked case UniqueName already chose a
            // free name.
            File.Move(temp, full, overwrite: true);
            // The write time is set to now so the returned version differs from every earlier one
            // and stale clients will fork.
            File.SetLastWriteTimeUtc(full, DateTime.UtcNow);
            // 본문 교체는 구버전을 남기는 변경이라 새 파일 첫 도착과 달리 멈춤 판단에 넣습니다.
            if (replaced) CountChange();
            // The returned version is what the client passes as baseVersion on its next upload.
            return new(RelOf(full), VersionOf(full), forked);
        }
        }
        finally
        {
            // After a successful move the temp name no longer exists and this does nothing.
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void EnsureDir(string dir)
    {
        // 방금 만드는 폴더도 내가 쓴 변경으로 표시해 둡니다.
        for (var p = dir; p.Length > Root!.Length && !Directory.Exists(p); p = Path.GetDirectoryName(p)!)
            SelfWrite(p);
        Directory.CreateDirectory(dir);
    }

    private static string UniqueName(string full, string tag, bool folder = false)
    {
        var dir = Path.GetDirectoryName(full)!;
        var name = folder ? Path.GetFileName(full) : Path.GetFileNameWithoutExtension(full);
        var ext = folder ? "" : Path.GetExtension(full);
        // "Plan.docx" with tag T becomes "Plan (T).docx", then "Plan (T 2).docx", "Plan (T
        // 3).docx" until free. A folder keeps its whole name, so "v1.2" becomes "v1.2 (T)".
        var candidate = Path.Combine(dir, $"{name} ({tag}){ext}");
        for (var i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = Path.Combine(dir, $"{name} ({tag} {i}){ext}");
        return candidate;
    }

    /// <summary>
    /// Mirrors the relative path under the meta folder's "versions", so each file gets its own
    /// folder of earlier copies.
    /// </summary>
    private string VersionDir(string rel) => Path.Combine(Root!, MetaDir, "versions", rel);

    private void KeepVersion(string full, string by)
    {
        var dir = VersionDir(RelOf(full));
        Directory.CreateDirectory(dir);
        // A fixed-width 17-digit UTC stamp, so name order equals time order.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        // Sanitize strips underscores from the user part, so the first underscore always separates
        // stamp from user, which Versions relies on.
        File.Copy(full, Path.Combine(dir, $"{stamp}_{Sanitize(by)}{Path.GetExtension(full)}"), overwrite: false);
        // Sorting names newest first and skipping KeepVersions deletes everything past the 30 most
        // recent copies.
        foreach (var old in new DirectoryInfo(dir).GetFiles()
            .OrderByDescending(f => f.Name).Skip(KeepVersions))
            old.Delete();
    }

    /// <summary>
    /// Keeps at most 20 characters, with invalid file-name characters and underscores removed.
    /// </summary>
    private static string Sanitize(string s)
        => new(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '_').Take(20).ToArray());

    public List<SpaceVersion> Versions(string rel)
    {
        // Resolve validates the path without requiring it to exist, so versions of a deleted file
        // can still be listed.
        var dir = VersionDir(Path.GetRelativePath(Root!, Resolve(rel)));
        if (!Directory.Exists(dir)) return new();
        return new DirectoryInfo(dir).GetFiles().OrderByDescending(f => f.Name)
            .Select(f =>
            {
                // Splitting at the first underscore gives the stamp and the user. A name that does
                // not parse falls back to the file's own write time.
                var parts = Path.GetFileNameWithoutExtension(f.Name).Split('_', 2);
                var when = DateTime.TryParseExact(parts[0], "yyyyMMddHHmmssfff", null,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var t) ? t : f.LastWriteTimeUtc;
                return new SpaceVersion(f.Name, new DateTimeOffset(when, TimeSpan.Zero), f.Length,
                    parts.Length > 1 ? parts[1] : null);
            })
            .ToList();
    }

    public void Restore(string rel, string versionId, string by)
    {
        EnsureOpen();
        var full = Resolve(rel);
        // Separators and ".." are refused so the combined path cannot leave this file's version
        // folder.
        if (versionId.Contains('\\') || versionId.Contains('/') || versionId.Contains(".."))
            throw new UnauthorizedAccessException("잘못된 버전입니다.");
        var src = Path.Combine(VersionDir(RelOf(full)), versionId);
        if (!File.Exists(src)) throw new FileNotFoundException("그 버전을 찾을 수 없습니다.");
        lock (_gate)
        {
            // The current content is kept as a version first, so a restore can itself be undone.
            if (File.Exists(full)) KeepVersion(full, by);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.Copy(src, full, overwrite: true);
            // The new write time makes clients holding the old version fork instead of
            // overwriting.
            File.SetLastWriteTimeUtc(full, DateTime.UtcNow);
        }
    }

    /// <summary>삭제는 바로 지우지 않고 보관 폴더로 옮겨 되살릴 수 있게 둡니다.</summary>
    public void Delete(string rel, string by)
    {
        EnsureOpen();
        var full = Resolve(rel, mustExist: true);
        // Resolve turns an empty path into the root, which is refused here.
        if (full.Equals(Root, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("공용 공간 전체는 지울 수 없습니다.");
        var key = Key(RelOf(full));
        var folder = Directory.Exists(full);
        // A folder is refused if any file beneath holds an unexpired lock; a file is refused if it
        // holds one itself, from any device.
        if (folder)
        {
            // 속에 누가 수정 중인 파일이 있으면 통째 지우지 않습니다.
            var now = DateTimeOffset.UtcNow;
            var inner = _locks.FirstOrDefault(
                l => l.Key.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase) && l.Value.Expires > now);
            if (inner.Key is not null)
                throw new InvalidOperationException($"{inner.Value.User}님이 이 폴더 안의 파일을 수정 중입니다.");
        }
        else
        {
            // 다른 사람이 수정 중인 파일은 지우지 않습니다.
            var holder = LockOwner(key);
            if (holder is not null) throw new InvalidOperationException($"{holder}님이 수정 중인 파일입니다.");
        }

        lock (_gate)
        {
            long size; int count;
            if (folder)
            {
                // Refused if any link is inside, since the whole tree is moved and later purged.
                if (SafeFs.HasLinkInside(full))
                    throw new UnauthorizedAccessException(
                        "폴더 안에 링크(바로 가기 폴더)가 있어 지울 수 없습니다. 링크를 먼저 없애 주세요.");
                // Size and count describe the files beneath and are stored in the ledger.
                var files = new DirectoryInfo(full).EnumerateFiles("*", SafeFs.NoLinks).ToList();
                size = files.Sum(f => f.Length);
                count = files.Count;
            }
            else
            {
                size = new FileInfo(full).Length;
                count = 1;
                // 지우기 전의 내용도 버전으로 남깁니다.
                KeepVersion(full, by);
            }

            // The id is a 14-digit UTC time, a dash and 32 hex digits cut to 27 characters,
            // leaving 12 hex digits. This fits ValidTrashId, which allows 11 to 39 letters, digits
            // and dashes.
            var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..27];
            var trashDir = Path.Combine(TrashDir, id);
            Directory.CreateDirectory(trashDir);
            // Layout is trash\<id>\<name>, with the ledger beside it as trash\<id>.json.
            var dest = Path.Combine(trashDir, Path.GetFileName(full));
            SelfWrite(full);
            try
            {
                if (folder) Directory.Move(full, dest);
                else File.Move(full, dest);
            }
            catch (IOException)
            {
                // On a failed move the empty id folder is removed so no body without a ledger is
                // left; if even that fails, TrashList hides it and TrashEmpty removes it later.
                try { Directory.Delete(trashDir, recursive: true); }
                catch (IOException) { /* 비우기가 대장 없는 항목을 목록에서 걸러 주므로 남겨 둡니다. */ }
                throw new IOException(folder
                    ? "폴더 안의 파일이 다른 프로그램에서 열려 있어 지울 수 없습니다."
                    : "파일이 다른 프로그램에서 열려 있어 지울 수 없습니다.");
            }
            // The ledger is written only after the move succeeds, so a listed item always had its
            // body moved.
            JsonFile.Save(Path.Combine(TrashDir, id + ".json"),
                new SpaceTrashItem(id, Path.GetFileName(full), key, folder, by,
                    DateTimeOffset.UtcNow, size, count));
        }
        CountChange();
    }

    private string TrashDir => Path.Combine(Root ?? throw new InvalidOperationException("공용 공간이 아직 없습니다."), MetaDir, "trash");

    /// <summary>대장과 본문이 모두 남아 있는 휴지통 항목을 최근 것부터.</summary>
    public List<SpaceTrashItem> TrashList()
    {
        var dir = TrashDir;
        if (!Directory.Exists(dir)) return new();
        // Ledgers that fail to load are dropped by OfType. Items also need their required fields,
        // a valid id and an existing body folder.
        return Directory.EnumerateFiles(dir, "*.json").Select(JsonFile.Load<SpaceTrashItem>)
            .OfType<SpaceTrashItem>()
            .Where(x => x.Id is not null && x.Name is not null && x.OriginalPath is not null && ValidTrashId(x.Id)
                && Directory.Exists(Path.Combine(dir, x.Id)))
            .OrderByDescending(x => x.DeletedAt).ToList();
    }

    private SpaceTrashItem TrashItem(string id)
    {
        // The id is validated before it is used in any path.
        if (id is null || !ValidTrashId(id)) throw new UnauthorizedAccessException("잘못된 휴지통 항목입니다.");
        var item = JsonFile.Load<SpaceTrashItem>(Path.Combine(TrashDir, id + ".json"));
        // 대장만 남고 본문이 없는 항목은 없는 것으로 봅니다.
        if (item is null || !Directory.Exists(Path.Combine(TrashDir, id))) throw new FileNotFoundException("휴지통에서 찾을 수 없습니다. 이미 되살렸거나 비웠을 수 있습니다.");
        return item;
    }

    private static bool ValidTrashId(string id)
        => id.Length is > 10 and < 40 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>원래 자리로 되살립니다. 그 자리가 차 있으면 다른 이름으로 둡니다.</summary>
    public SpaceTrashRestoreResult TrashRestore(string id, string by)
    {
        EnsureOpen();
        lock (_gate)
        {
            var item = TrashItem(id);
            var source = Path.Combine(TrashDir, id, item.Name);
            // The stored path goes through Resolve again, so an edited ledger still cannot point
            // outside the root.
            var target = Resolve(item.OriginalPath);
            EnsureDir(Path.GetDirectoryName(target)!);
            var occupied = File.Exists(target) || Directory.Exists(target);
            // An occupied spot gets a "(되살림)" name instead of being overwritten; the result
            // reports this.
            if (occupied) target = UniqueName(target, "되살림", item.IsFolder);
            SelfWrite(target);
            if (item.IsFolder) Directory.Move(source, target);
            else File.Move(source, target);
            // The emptied id folder and its ledger are both removed, so the item leaves the trash.
            RemoveTrash(id);
            return new(RelOf(target), occupied);
        }
    }

    private string ShredDir => Path.Combine(Root ?? throw new InvalidOperationException("공용 공간이 아직 없습니다."), MetaDir, "shred");

    /// <summary>
    /// Nothing is destroyed here. The body is moved into shred staging, and the returned Purged
    /// gives its path and the version count.
    /// </summary>
    public Purged TrashPurge(string id)
    {
        EnsureOpen();
        lock (_gate)
        {
            return MoveToShred(TrashItem(id));
        }
    }

    /// <summary>휴지통을 비웁니다. 기한을 주면 그보다 오래된 항목만, 공간이 멈춰 있으면 아무것도 비우지 않습니다.</summary>
    public List<Purged> TrashEmpty(DateTimeOffset? olderThan = null)
    {
        // A manual empty throws when paused; a timed empty, with a cutoff, silently does nothing.
        if (olderThan is null) EnsureOpen();
        else if (Paused is not null) return new();
        if (Root is null || !Directory.Exists(TrashDir)) return new();
        lock (_gate)
        {
            var done = new List<Purged>();
            foreach (var item in TrashList().Where(x => olderThan is null || x.DeletedAt < olderThan))
            {
                // A failed item is logged and skipped so the rest are still emptied.
                try { done.Add(MoveToShred(item)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex, "휴지통 항목을 지우지 못했습니다: {Id}", item.Id);
                }
            }
            // 대장 없이 남은 본문 폴더도 정리합니다.
            foreach (var dir in new DirectoryInfo(TrashDir).EnumerateDirectories())
                if (!File.Exists(dir.FullName + ".json") && (olderThan is null || dir.CreationTimeUtc < olderThan.Value.UtcDateTime))
                    try { SafeFs.DeleteTree(dir.FullName); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return done;
        }
    }

    /// <summary>휴지통 항목과 삭제 시각까지의 이전 버전을 파기 대기 폴더로 옮깁니다.</summary>
    private Purged MoveToShred(SpaceTrashItem item)
    {
        // Each purge gets its own staging folder under the meta folder's "shred".
        var staging = Path.Combine(ShredDir, DestroyLog.NewId());
        Directory.CreateDirectory(ShredDir);
        var source = Path.Combine(TrashDir, item.Id);
        if (SafeFs.IsLink(source))
            throw new UnauthorizedAccessException("휴지통 항목이 링크로 바뀌어 있어 지우지 않습니다.");
        // Read-only flags are cleared on every file beneath before the move.
        foreach (var file in new DirectoryInfo(source).EnumerateFiles("*", SafeFs.NoLinks))
        {
            if (file.IsReadOnly) file.IsReadOnly = false;
        }
        // The body moves first and the ledger is deleted after, so a failed move leaves the item
        // listed.
        Directory.Move(source, staging);
        File.Delete(Path.Combine(TrashDir, item.Id + ".json"));

        var moved = 0;
        var versions = VersionDir(item.OriginalPath);
        if (Directory.Exists(versions))
        {
            // Same 17-digit format as version names, so the ordinal compare below orders them by
            // time.
            var cutoff = item.DeletedAt.UtcDateTime.ToString("yyyyMMddHHmmssfff");
            var versionTarget = Path.Combine(staging, "v-" + Guid.NewGuid().ToString("N")[..8]);
            foreach (var file in Directory.EnumerateFiles(versions, "*", SafeFs.NoLinks).ToList())
            {
                var name = Path.GetFileName(file);
                // Only versions stamped at or before the deletion move. A version stamped later,
                // from a file recreated at the same path, compares greater and stays.
                if (name.Length < 17 || string.CompareOrdinal(name[..17], cutoff) > 0) continue;
                try
                {
                    // Each version keeps its path relative to the version folder inside a
                    // v-xxxxxxxx subfolder of staging.
                    var dest = Path.Combine(versionTarget, Path.GetRelativePath(versions, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Move(file, dest);
                    moved++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex, "이전 버전을 파기 대기로 옮기지 못했습니다: {File}", file);
                }
            }
            // 비게 된 버전 폴더는 깊은 것부터 지웁니다.
            foreach (var dir in new DirectoryInfo(versions).EnumerateDirectories("*", SafeFs.NoLinks)
                .OrderByDescending(d => d.FullName.Length).Append(new DirectoryInfo(versions)))
            {
                try
                {
                    if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return new(item, staging, moved);
    }

    private void RemoveTrash(string id)
    {
        var dir = Path.Combine(TrashDir, id);
        if (Directory.Exists(dir)) SafeFs.DeleteTree(dir);
        File.Delete(Path.Combine(TrashDir, id + ".json"));
    }

    /// <summary>
    /// Versions is the number of earlier copies moved into staging.
    /// </summary>
    public sealed record Purged(SpaceTrashItem Item, string Staging, int Versions);

    public void Mkdir(string rel)
    {
        EnsureOpen();
        // Missing folders are marked as the class's own writes, so creating one is not counted; an
        // existing folder is not an error.
        EnsureDir(Resolve(rel));
    }

    /// <summary>
    /// "Team/a.txt/" becomes "Team\a.txt". Case is not folded here; the lock map's comparer ignores
    /// case.
    /// </summary>
    private static string Key(string rel) => rel.Replace('/', '\\').Trim('\\');

    /// <summary>
    /// Returns the holder whatever device holds the lock; expired locks count as none.
    /// </summary>
    public string? LockOwner(string rel)
        => _locks.TryGetValue(Key(rel), out var lk) && lk.Expires > DateTimeOffset.UtcNow ? lk.User : null;

    private bool LockedByOther(string rel, string deviceId)
        => _locks.TryGetValue(Key(rel), out var lk) && lk.Expires > DateTimeOffset.UtcNow && lk.Device != deviceId;

    /// <summary>파일을 잠급니다. 다른 기기가 이미 잠가 두었으면 그 사람 이름을 돌려줍니다.</summary>
    public string? TryLock(string rel, string user, string deviceId)
    {
        // The path is validated and must exist; the returned full path is not used.
        Resolve(rel, mustExist: true);
        var key = Key(rel);
        // Another device's unexpired lock wins and its user is returned. Otherwise the entry is
        // written, which renews the caller's own lock or replaces an expired one.
        string? holder = null;
        _locks.AddOrUpdate(key,
            _ => { holder = null; return (user, deviceId, DateTimeOffset.UtcNow + LockTtl); },
            (_, cur) =>
            {
                if (cur.Expires > DateTimeOffset.UtcNow && cur.Device != deviceId) { holder = cur.User; return cur; }
                holder = null;
                return (user, deviceId, DateTimeOffset.UtcNow + LockTtl);
            });
        return holder;
    }

    public void Unlock(string rel, string deviceId)
    {
        var key = Key(rel);
        // Only the holding device can remove a lock; calls from other devices do nothing.
        if (_locks.TryGetValue(key, out var cur) && cur.Device == deviceId)
            _locks.TryRemove(key, out _);
    }

    public void Dispose() => _watcher?.Dispose();

    /// <summary>
    /// Recursive walk that skips inaccessible folders and hidden, system, temporary and link
    /// entries, so the hidden meta folder and link targets are never walked.
    /// </summary>
    private static readonly EnumerationOptions IndexWalk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint
    };

    public sealed class Config
    {
        /// <summary>
        /// Full folder path without a trailing backslash, as set by Setup.
        /// </summary>
        public string? Path { get; set; }

        /// <summary>공간을 멈춘 까닭. 멈추지 않았으면 null.</summary>
        public string? Paused { get; set; }
    }

    /// <summary>
    /// Each Dispose runs the action; a second call finds nothing left to remove.
    /// </summary>
    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}

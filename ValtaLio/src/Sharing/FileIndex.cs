/*
 * The in-memory list of files under one shared folder, keyed by path relative to the folder. A
 * FileSystemWatcher keeps it current, and a full Rescan runs at start and whenever the watcher
 * overflows. Each file keeps the number it was first given for as long as its path stays, so a
 * search hit can be fetched by that number later. Numbers start from the clock at process start,
 * so a number handed out before a restart does not name another file after it.
 */
using System.Collections.Concurrent;
using ValtaLio.Net;

namespace ValtaLio.Search;

/// <summary>공유 폴더 하나의 파일 색인. 감시로 따라가고, 놓치면 처음부터 다시 훑는다.</summary>
public sealed class FileIndex : IDisposable
{
    public sealed record Item(long Id, string Rel, long Size, DateTimeOffset Modified);

    private static long _nextId = DateTime.UtcNow.Ticks;
    // Windows paths ignore case, others do not.
    private static readonly StringComparison Case = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static readonly StringComparer Names = StringComparer.FromComparison(Case);
    private readonly ConcurrentDictionary<string, Item> _files = new(Names);
    private readonly ConcurrentDictionary<long, string> _byId = new();
    private readonly string _root;
    private readonly string? _owner;
    private FileSystemWatcher? _watcher;

    public int Count => _files.Count;
    public bool Scanning { get; private set; }
    public string? Error { get; private set; }

    public FileIndex(string root, string? owner)
    {
        _root = root;
        _owner = owner;
        try
        {
            var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, InternalBufferSize = 64 * 1024 };
            watcher.Created += (_, e) => Index(e.FullPath);
            watcher.Changed += (_, e) => Index(e.FullPath);
            watcher.Deleted += (_, e) => Unindex(e.FullPath);
            watcher.Renamed += (_, e) => { Unindex(e.OldFullPath); Index(e.FullPath); };
            // 넘친 버퍼는 어디서 놓쳤는지 말해 주지 않으므로 다시 훑는다.
            watcher.Error += (_, _) => _ = Task.Run(Rescan);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }
        // Runs even when no watcher could be made, so the files are listed at least once.
        Scanning = true;
        _ = Task.Run(Rescan);
    }

    /// <summary>목록을 처음부터 다시 만든다. 새로 훑는 동안에도 검색은 이전 목록으로 답한다.</summary>
    private void Rescan()
    {
        Scanning = true;
        try
        {
            if (!Directory.Exists(_root)) { Error = "폴더를 찾을 수 없습니다."; Clear(); return; }
            var seen = new HashSet<string>(Names);
            foreach (var info in ShareIndex.Files(_root, _owner))
                seen.Add(Put(info).Rel);
            foreach (var gone in _files.Keys.Where(k => !seen.Contains(k)).ToList())
                Drop(gone);
            Error = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "폴더를 읽지 못했습니다: " + ex.Message;
        }
        finally { Scanning = false; }
    }

    private void Index(string full)
    {
        try
        {
            if (File.Exists(full))
            {
                var info = new FileInfo(full);
                // The same filter as the full walk: hidden, system, temporary and linked entries stay out.
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint)) == 0
                    && (_owner is null || UserAccess.CanRead(_owner, full)))
                    Put(info);
            }
            else if (Directory.Exists(full))
                foreach (var info in ShareIndex.Files(full, _owner)) Put(info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 방금 사라졌거나 잠긴 파일은 건너뛴다. 감시나 다음 훑기가 바로잡는다.
        }
    }

    private Item Put(FileInfo info)
    {
        var rel = Path.GetRelativePath(_root, info.FullName);
        var item = _files.AddOrUpdate(rel,
            r => new Item(Interlocked.Increment(ref _nextId), r, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)),
            (_, old) => old with { Size = info.Length, Modified = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) });
        _byId[item.Id] = rel;
        return item;
    }

    /// <summary>지워진 경로와 그 아래 전부를 뺀다. 폴더 "A" 는 "A/x" 를 빼지만 "AB/x" 는 두지 않는다.</summary>
    private void Unindex(string full)
    {
        var rel = Path.GetRelativePath(_root, full);
        Drop(rel);
        foreach (var k in _files.Keys.Where(k => k.StartsWith(rel + Path.DirectorySeparatorChar, Case)).ToList())
            Drop(k);
    }

    private void Drop(string rel)
    {
        if (_files.TryRemove(rel, out var item)) _byId.TryRemove(item.Id, out _);
    }

    private void Clear()
    {
        _files.Clear();
        _byId.Clear();
    }

    /// <summary>모든 낱말이 상대 경로(폴더 이름 포함)에 대소문자 없이 들어 있는 파일.</summary>
    public IEnumerable<Item> Find(IReadOnlyList<string> words) =>
        _files.Values.Where(f => words.All(w => f.Rel.Contains(w, StringComparison.OrdinalIgnoreCase)));

    /// <summary>번호로 찾은 파일의 전체 경로. 이 색인의 파일이 아니면 null.</summary>
    public string? PathOf(long id) => _byId.TryGetValue(id, out var rel) ? Path.Combine(_root, rel) : null;

    public void Dispose() => _watcher?.Dispose();
}

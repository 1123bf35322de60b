/*
 * The gatekeeper and index of this PC's shared folders. The list itself lives in ShareList, and
 * every share has its own FileIndex, built when the service starts and when the share is added.
 * A search or file request from another PC names the asking device, and only shares whose
 * visibility lets that device see them answer; a null asker is this PC itself and sees every
 * share. The static helpers are shared with PC-to-PC backup, which keeps its folders behind the
 * same gate and walks them the same way.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using Microsoft.Win32;
using Syvenia.Core;
using ValtaLio.Search;
using ValtaLio.Sharing;

namespace ValtaLio.Net;

/// <summary>공유 폴더 목록과 그 파일 색인. 다른 PC 의 검색·받기는 공개 범위 안에서만 답한다.</summary>
public sealed class ShareIndex : IDisposable
{
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint
    };
    private static readonly StringComparison PathCase = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly CompanyStore _company;
    private readonly ShareList _list;
    private readonly ConcurrentDictionary<string, FileIndex> _indexes = new();

    /// <summary>dir 은 목록 파일을 둘 폴더, 없으면 AppInfo.DataDir.</summary>
    public ShareIndex(CompanyStore company, string? dir = null)
    {
        _company = company;
        _list = new ShareList(Path.Combine(dir ?? AppInfo.DataDir, "shares.json"));
        // 서비스가 뜰 때 저장된 공유마다 색인을 세우고 훑기 시작한다.
        foreach (var e in _list.All()) _indexes[e.Id] = new FileIndex(e.Path, e.OwnerSid);
    }

    public List<ShareView> List() => _list.All().Select(e => (e, i: _indexes.GetValueOrDefault(e.Id))).Select(x =>
        new ShareView(x.e.Id, x.e.Name, x.e.Path, x.e.Visibility, x.i?.Count ?? 0, x.i?.Scanning ?? true, x.i?.Error,
            x.e.AllowedDevices, x.e.AllowedTeams)).ToList();

    public ShareEntry? Get(string id) => _list.Get(id);

    /// <summary>폴더를 공유 목록에 넣고 바로 훑기 시작한다. 막힌 폴더·없는 폴더·이미 공유한 폴더는 거절.</summary>
    public ShareEntry Add(string path, ShareVisibility visibility, string? ownerSid)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full)) throw new InvalidOperationException("폴더를 찾을 수 없습니다.");
        if (BlockReason(full, ownerSid) is { } reason) throw new InvalidOperationException(reason);
        if (_list.All().Any(e => string.Equals(e.Path, full, PathCase))) throw new InvalidOperationException("이미 공유한 폴더입니다.");
        var entry = new ShareEntry
        {
            Id = Guid.NewGuid().ToString(), Name = new DirectoryInfo(full).Name, Visibility = visibility,
            Path = full, OwnerSid = ownerSid,
        };
        _list.Add(entry);
        _indexes[entry.Id] = new FileIndex(full, ownerSid);
        return entry;
    }

    /// <summary>공유를 끈다. 폴더와 파일은 그대로 둔다. 없는 id 면 아무 일도 없다.</summary>
    public void Remove(string id)
    {
        _list.Remove(id);
        if (_indexes.TryRemove(id, out var index)) index.Dispose();
    }

    /// <summary>공개 범위를 바꾼다. 고른 PC·팀 목록은 Selected 일 때만 남긴다.</summary>
    public ShareEntry SetVisibility(string id, ShareVisibility visibility, List<string>? devices, List<string>? teams) =>
        _list.Update(id, e =>
        {
            e.Visibility = visibility;
            e.AllowedDevices = visibility == ShareVisibility.Selected ? devices : null;
            e.AllowedTeams = visibility == ShareVisibility.Selected ? teams : null;
        }) ?? throw new InvalidOperationException("공유를 찾을 수 없습니다.");

    /// <summary>
    /// asker 는 묻는 PC 의 device id, null 이면 이 PC 자신. Company 는 회사의 모든 PC, Private 는 이 PC 만,
    /// Selected 는 고른 PC 와 고른 팀의 팀원(팀이 바뀌면 바로 따라간다).
    /// </summary>
    private bool Visible(ShareEntry e, string? asker) => asker is null || e.Visibility switch
    {
        ShareVisibility.Company => true,
        ShareVisibility.Selected => _company.Resolve(e.AllowedDevices ?? [], e.AllowedTeams).Contains(asker),
        _ => false,
    };

    /// <summary>
    /// At most six words are used, and every word must appear in the path inside the share, folder
    /// names included, ignoring case. Hits come newest first; the PC fields are left for the
    /// caller to fill.
    /// </summary>
    public List<SearchHit> Search(string query, int limit, string? asker = null)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(6).ToList();
        if (words.Count == 0) return [];
        return _list.All().Select(e => (e, i: _indexes.GetValueOrDefault(e.Id))).Where(x => x.i is not null && Visible(x.e, asker))
            .SelectMany(x => x.i!.Find(words).Select(f =>
                new SearchHit("", "", "", f.Id, x.e.Name, f.Rel, Path.GetFileName(f.Rel), f.Size, f.Modified)))
            .OrderByDescending(h => h.Modified).Take(limit).ToList();
    }

    /// <summary>검색 결과의 번호로 파일을 연다. 모르는 번호, 볼 수 없는 공유, 열 수 없는 파일은 null.</summary>
    public (Stream Stream, string Name)? OpenFile(long fileId, string? asker)
    {
        foreach (var e in _list.All())
        {
            if (!_indexes.TryGetValue(e.Id, out var index) || index.PathOf(fileId) is not { } full) continue;
            if (!Visible(e, asker)) return null;
            try
            {
                // Others may keep writing or deleting the file while it is sent.
                return (new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                    1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan), Path.GetFileName(full));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
        return null;
    }

    /// <summary>퇴사 인수인계: asker 에게 보이는 공유의 파일 전부와, 보이지 않아 건너뛴 공유 수.</summary>
    public Handover.HandoverFilesWire HandoverFiles(string asker)
    {
        var shares = _list.All().Where(e => _indexes.ContainsKey(e.Id)).ToList();
        return new([.. shares.Where(e => Visible(e, asker)).SelectMany(e => _indexes[e.Id].Find([])
            .Select(f => new Handover.HandoverFileWire(f.Id, e.Id, e.Name, f.Rel, f.Size)))], shares.Count(e => !Visible(e, asker)));
    }

    /// <summary>root 아래에서 owner 가 읽을 수 있는 파일 전부. 숨김·시스템·임시·연결(링크) 항목은 건너뛴다.</summary>
    public static IEnumerable<FileInfo> Files(string root, string? owner) =>
        new DirectoryInfo(root).EnumerateFiles("*", Walk).Where(f => owner is null || UserAccess.CanRead(owner, f.FullName));

    /// <summary>폴더 소유자의 SID. 읽을 수 없거나 Windows 가 아니면 null.</summary>
    public static string? FolderOwnerSid(string folder)
    {
        try { return new DirectoryInfo(folder).GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { return null; }
    }

    /// <summary>
    /// 공유하면 안 되는 폴더면 그 이유, 괜찮으면 null. 드라이브 전체, Windows·프로그램·이 서비스의 폴더(와 그것을
    /// 품은 폴더), 사용자 폴더 묶음(C:\Users)과 각 사용자 폴더 자체, 다른 사람의 사용자 폴더 안.
    /// </summary>
    public static string? BlockReason(string full, string? ownerSid)
    {
        full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(full));
        if (string.Equals(Path.GetPathRoot(full), full, PathCase)) return "드라이브 전체는 공유할 수 없습니다. 그 안의 폴더를 골라 주세요.";
        string[] system = [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppInfo.DataDir];
        if (system.Where(s => s.Length > 0).Any(s => Within(full, s) || Within(s, full)))
            return "시스템 폴더는 공유할 수 없습니다: " + full;
        var users = OperatingSystem.IsWindows() ? Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Users") : "/home";
        if (Within(users, full) || string.Equals(Path.GetDirectoryName(full), users, PathCase))
            return "사용자 폴더 자체는 공유할 수 없습니다. 그 안의 폴더(예: 문서)를 골라 주세요.";
        // 사용자 폴더 안이면 공유하는 사람의 것이어야 한다. 그 사람의 사용자 폴더를 알 때만 가린다.
        if (Within(full, users) && ownerSid is not null && ProfileOf(ownerSid) is { } mine && !Within(full, mine))
            return "다른 사람의 사용자 폴더는 공유할 수 없습니다.";
        return null;
    }

    /// <summary>path 가 folder 이거나 그 안. "D:\Docs2" 는 "D:\Docs" 안이 아니다.</summary>
    private static bool Within(string path, string folder)
    {
        folder = Path.TrimEndingDirectorySeparator(folder);
        return string.Equals(path, folder, PathCase) || path.StartsWith(folder + Path.DirectorySeparatorChar, PathCase);
    }

    /// <summary>SID 의 사용자 폴더(레지스트리 ProfileList). Windows 가 아니거나 모르면 null.</summary>
    private static string? ProfileOf(string sid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        return key?.GetValue("ProfileImagePath") is string p ? Environment.ExpandEnvironmentVariables(p) : null;
    }

    public void Dispose()
    {
        foreach (var index in _indexes.Values) index.Dispose();
    }
}

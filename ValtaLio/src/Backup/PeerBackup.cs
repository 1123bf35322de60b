/*
 * Runs a hosted loop that takes each chosen folder, encrypts the changed files with this PC's key
 * and uploads them to up to two peer PCs, then sends each peer an encrypted manifest and a keep
 * list so the peer can prune. The same class is also the receiving side: it stores other PCs'
 * blobs and manifests under a per-owner directory, keeps a running byte count per owner and
 * refuses uploads past a disk reserve or a per-owner quota. Restores fetch a holder's manifest and
 * write the files while impersonating the requesting user. Drills decrypt a random sample and
 * compare it with the current originals. All settings live in one Config object guarded by a
 * single lock and written to disk by Save, and StartAsync must load it before anything else uses
 * it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Syvenia.Core;
using ValtaLio.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Backup;

/// <summary>PC끼리 백업 — 한 PC 가 공유 폴더를 암호화해 다른 PC 에 맡긴다.</summary>
/// <remarks>
/// <para>각 PC 가 스스로 결정한다. 설정은 그 PC 안에만 두고 어디에도 올리지 않는다.</para>
/// <para>고른 폴더는 우리가 공유한 것과 같은 문지기(<see cref="ShareIndex"/>)를 지난 것만 담는다 — C:\Users 같은
/// 손이 스치면 안 될 곳이 백업에도 섞이지 않도록. 백업만 넣고 공유로 보이지 않아도 된다.</para>
/// <para>올릴 때는 그 백업을 만든 사람이 읽을 수 있는 파일만 담고(폴더마다 따로다),
/// 받은 PC 는 암호화된 조각만 보관하므로 내용을 열지 못한다.</para>
/// <para>다른 프로그램이 열어 보관 중인 파일은 가로막혀 읽을 수 없다 — 그 파일만 건너뛰고 나머지는 올리되,
/// 이번에 보관에서 빼지는 않는다(그래서 지난 백업본을 잃지 않는다). 같은 파일(이름·크기·수정 시각)이 이미 그 PC 에
/// 올라가 있으면 조각 이름이 같아 다시 보내지 않는다.</para>
/// <para>복구는 요청한 사용자의 손으로 쓴다 — SYSTEM 권한으로 아무 폴더에나 쓰지 않도록, 그 사람이 쓸 수 있는
/// 폴더에만 되살아난다.</para>
/// </remarks>
public sealed class PeerBackup(CompanyStore company, PeerNetwork peers, ILogger<PeerBackup> log) : BackgroundService
{
    /// <summary>몇 PC 에 둘까 — PC 하나가 영영 안 켜지는 일에 대비해 둘.</summary>
    public const int MaxHolders = 2;

    /// <summary>
    /// Per-owner cap of 200 GiB (200 × 2^30 bytes). PutBlobAsync checks it against HeldSize before
    /// each blob is written, so an owner just under the cap can still add one more blob.
    /// </summary>
    private const long OwnerQuota = 200L << 30;  // 한 PC 가 남겨 둘 수 있는 양

    /// <summary>
    /// This PC's own settings, serialized from Config.
    /// </summary>
    private readonly string _path = Path.Combine(AppInfo.DataDir, "peer-backup.json");
    /// <summary>
    /// Escrowed backup keys of other PCs, keyed by owner device id, each value sealed with Protect.
    /// This PC only reads and writes the file while holding _gate.
    /// </summary>
    private readonly string _keysPath = Path.Combine(AppInfo.DataDir, "backup-keys.json");
    /// <summary>
    /// Holds one subdirectory per owner device, each with a "blobs" folder of encrypted file chunks
    /// and one "manifest.bin".
    /// </summary>
    private readonly string _heldDir = Path.Combine(AppInfo.DataDir, "held");
    /// <summary>
    /// Guards _cfg and the escrow key file. Save and the property getters take it themselves, so
    /// callers copy what they need and release it before calling them.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Replaced in StartAsync. After that it is only mutated under _gate.
    /// </summary>
    private Config _cfg = new();
    /// <summary>
    /// Written by the background loop and the restore task and read from other threads, hence
    /// volatile.
    /// </summary>
    private volatile string _status = "";
    private volatile string _restoreStatus = "";
    /// <summary>
    /// Set when RunAsync pauses because too many files changed, and cleared at the start of each
    /// run.
    /// </summary>
    private volatile bool _needsConfirm;
    /// <summary>
    /// 0 when idle and 1 while RunAsync is in progress. It is switched with Interlocked so only one
    /// run happens at a time.
    /// </summary>
    private int _running;
    /// <summary>맡은 사람별 보관량 — 받거나 지울 때마다 맞춘다. 받은 뒤의 실제 크기로 잡아야
    /// 맡는 PC 가 다 찰 일이 없다.</summary>
    private readonly ConcurrentDictionary<string, long> _heldSizes = new();
    /// <summary>다음 한 번만 변동 확인을 넘긴다(같은 주기에 바로 다시 돌고 싶은 경우).</summary>
    private bool _confirmNext;

    public string Status => _status;
    public string RestoreStatus => _restoreStatus;
    /// <summary>방금 백업이 평소보다 훨씬 많이 바뀌어 보류됐다 — 화면이 '그래도 백업'을 보여 준다.</summary>
    public bool NeedsConfirm => _needsConfirm;

    /// <summary>
    /// Loads settings and upgrades any legacy-sealed values in place. It fills in missing folder
    /// owners before the base call starts ExecuteAsync, so the loop never sees unconverted state.
    /// </summary>
    public override Task StartAsync(CancellationToken ct)
    {
        // A missing or unreadable file yields a fresh Config with no folders and no key.
        _cfg = JsonFile.Load<Config>(_path) ?? new Config();
        // 예전 방식으로 닫은 값은 불러올 때 새 방식으로 바꿔 둔다.
        if (Protect.IsLegacy(_cfg.KeySealed))
        {
            // The upgraded value is written back at once so the legacy form is not read again on
            // the next start.
            _cfg.KeySealed = Protect.Upgrade(_cfg.KeySealed!);
            Save();
        }
        // The escrow file is rewritten only if at least one stored key is still in the legacy
        // form. Otherwise it is left untouched.
        var keys = JsonFile.Load<Dictionary<string, string>>(_keysPath);
        if (keys is not null && keys.Values.Any(Protect.IsLegacy))
        {
            JsonFile.Save(_keysPath, keys.ToDictionary(kv => kv.Key, kv => Protect.Upgrade(kv.Value)));
        }
        // A dictionary created by deserialization does not keep the case-insensitive comparer from
        // the property initializer, so it is rebuilt here. A null value becomes empty.
        _cfg.FolderOwners = new Dictionary<string, string>(_cfg.FolderOwners ?? new(), StringComparer.OrdinalIgnoreCase);
        // 주인이 적히지 않은 예전 폴더는 그 폴더의 소유자로 채운다.
        var legacy = _cfg.Folders.Where(f => !_cfg.FolderOwners.ContainsKey(f)).ToList();
        // A folder whose owner SID cannot be found stays without an owner. OwnerForFile then
        // returns null for its files, and no per-user read check is made on upload.
        foreach (var f in legacy)
        {
            if (ShareIndex.FolderOwnerSid(f) is { } sid)
            {
                _cfg.FolderOwners[f] = sid;
            }
        }
        // Saves whenever there were ownerless folders, even if none of them got an owner.
        if (legacy.Count > 0)
        {
            Save();
        }
        // Starts ExecuteAsync only after the config is fully prepared.
        return base.StartAsync(ct);
    }

    /// <summary>
    /// Writes the whole Config as JSON. Callers must not hold _gate when they call it.
    /// </summary>
    private void Save()
    {
        using var _ = _gate.EnterScope();
        JsonFile.Save(_path, _cfg);
    }

    /// <summary>
    /// Returns a copy, so callers can loop over it while AddFolder or RemoveFolder change the real
    /// list.
    /// </summary>
    public List<string> Folders
    {
        get { using var _ = _gate.EnterScope(); return _cfg.Folders.ToList(); }
    }

    public DateTimeOffset? LastRunAt
    {
        get { using var _ = _gate.EnterScope(); return _cfg.LastRunAt; }
    }

    /// <summary>지금 맡길 수 있는 PC — 정책 PC 목록에 있는 것만 낸다.</summary>
    public List<PeerBackupHolder> Holders()
    {
        // A missing policy gives an empty map, so no holder is returned.
        var devices = company.Policy?.Devices.ToDictionary(d => d.DeviceId) ?? [];
        using var _ = _gate.EnterScope();
        // Holders that are no longer in the policy are hidden but stay in the config until
        // PickHoldersAsync prunes them. The sync time is null for a holder that has never
        // completed a run.
        return _cfg.Holders.Where(devices.ContainsKey).Select(h => new PeerBackupHolder(
            h, devices[h].UserName, peers.IsOnline(h),
            _cfg.SyncedAt.TryGetValue(h, out var at) ? at : null)).ToList();
    }

    /// <summary>
    /// The checks run in a fixed order: the folder must exist, pass the share gatekeeper, be
    /// readable by the owner, and not overlap an existing folder. Only then is it stored, and the
    /// first folder also creates the key.
    /// </summary>
    public void AddFolder(string path, string? ownerSid = null)
    {
        // Normalizes to an absolute path without a trailing backslash, the same form that
        // RemoveFolder and OwnerOf compare against.
        var full = Path.GetFullPath(path).TrimEnd('\\');
        if (!Directory.Exists(full))
        {
            throw new InvalidOperationException("폴더를 찾을 수 없습니다.");
        }
        // Reuses the sharing gatekeeper's refusal text and only swaps the verb from "share" to
        // "back up".
        if (ShareIndex.BlockReason(full, ownerSid) is { } reason)
        {
            throw new InvalidOperationException(reason.Replace("공유할", "백업할"));
        }
        // Checked only when an owner is given. Folders added without an owner skip it.
        if (ownerSid is not null && !UserAccess.CanRead(ownerSid, full))
        {
            throw new InvalidOperationException("그 폴더를 열 수 없습니다.");
        }
        using (_gate.EnterScope())
        {
            // Rejects equal, nested and enclosing paths, so each file belongs to at most one root.
            // With D:\Docs stored, D:\Docs\A and D:\ are refused, but D:\Docs2 is allowed because
            // the test appends a backslash.
            if (_cfg.Folders.Any(f => full.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f, full, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("이미 백업하는 폴더이거나 그 안·바깥 폴더입니다.");
            }
            _cfg.Folders.Add(full);
            if (ownerSid is not null)
            {
                _cfg.FolderOwners[full] = ownerSid;
            }
            // 폴더가 생겨야 비로소 백업이므로, 열쇠도 그때 만들어 둔다(아무것도 안 뺐는데 열쇠만 잠기는 일이 없도록).
            _cfg.KeySealed ??= Protect.Seal(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }
        // Saved after leaving the lock, because Save takes _gate itself.
        Save();
        // Wakes the loop now instead of waiting up to an hour. confirm: false keeps the
        // mass-change check active.
        Kick(confirm: false); // 넣으면 곧장 올려 둔다(주기를 기다리지 않고)
    }

    /// <summary>이 폴더의 주인(백업을 만든 사람).</summary>
    public string? OwnerOf(string folder)
    {
        using var _ = _gate.EnterScope();
        // This is an exact, case-insensitive lookup of the folder root only. For files inside a
        // folder, OwnerForFile does the prefix match.
        return _cfg.FolderOwners.GetValueOrDefault(folder.TrimEnd('\\'));
    }

    /// <summary>
    /// Nothing is sent to holders here. Their copies of this folder's files go only when a later
    /// run posts a keep list that leaves them out, and the loop runs only while at least one folder
    /// remains.
    /// </summary>
    public void RemoveFolder(string path)
    {
        using (_gate.EnterScope())
        {
            _cfg.Folders.RemoveAll(f => string.Equals(f, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            _cfg.FolderOwners.Remove(path.TrimEnd('\\'));
        }
        Save();
    }

    /// <summary>
    /// Sets the flag before releasing the semaphore, so the pass that wakes up reads it. Every
    /// release adds one count, so several kicks cause the same number of extra passes.
    /// </summary>
    public void Kick(bool confirm)
    {
        _confirmNext = confirm;
        _kick.Release();
    }

    /// <summary>
    /// Starts at zero, so WaitAsync in the loop blocks until a Kick or the timeout.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0);

    /// <summary>
    /// Returns null until AddFolder has created a key. Otherwise it unseals the stored Base64 text
    /// back into the 32 key bytes.
    /// </summary>
    private byte[]? Key()
    {
        using var _ = _gate.EnterScope();
        var sealed_ = _cfg.KeySealed;
        return sealed_ is null ? null : Convert.FromBase64String(Protect.Open(sealed_));
    }

    /// <summary>
    /// Waits 120 s after start (3 s when SYVENIA_BACKUP_FAST is set). After that it runs once per
    /// pass, and passes happen every 60 minutes (1 minute in fast mode) or on each Kick.
    /// Cancellation is not caught, so it ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await Task.Delay(TimeSpan.FromSeconds(
            Environment.GetEnvironmentVariable("SYVENIA_BACKUP_FAST") is null ? 120 : 3), ct);
        while (!ct.IsCancellationRequested)
        {
            // Read and cleared together, so a "back up anyway" request covers only the next pass.
            var confirm = _confirmNext;
            _confirmNext = false;
            // Passes with no folders, or before the PC has joined the company, only wait.
            if (Folders.Count > 0 && company.State == CompanyState.Joined)
            {
                try
                {
                    await RunAsync(confirm, ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Any other failure is logged and shown as the status, and the loop goes on to
                    // its next wait.
                    log.LogWarning(e, "PC끼리 백업 실패");
                    _status = $"백업하지 못했습니다: {e.Message}";
                }
            }
            // The return value is ignored: a kick and a timeout both lead to the next pass.
            await _kick.WaitAsync(TimeSpan.FromMinutes(
                Environment.GetEnvironmentVariable("SYVENIA_BACKUP_FAST") is null ? 60 : 1), ct);
        }
    }

    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint,
    };

    /// <summary>FolderOwners 는 폴더마다이므로 주인도 파일마다 따라간다.</summary>
    private string? OwnerForFile(string full)
    {
        using var _ = _gate.EnterScope();
        // Matches the root that the file's path starts with. AddFolder forbids nested roots, so at
        // most one matches. With no match, the default pair gives a null owner.
        return _cfg.FolderOwners.FirstOrDefault(kv => full.StartsWith(kv.Key + "\\", StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>지금 골라 둔 폴더의 모습 — (올릴 항목, 실제 경로). ID 는 이름·크기·수정 시각을 백업 열쇠로 묶어 만든다.</summary>
    private List<(BackupEntry Entry, string Path)> Snapshot(byte[] key)
    {
        // A copy taken through the locked getter. Roots are walked in config order, and that order
        // decides which folder gets a " (n)" suffix.
        var names = Folders; // 폴더마다 주인이 달라, FolderOwners 를 폴더마다 본다
        var snap = new List<(BackupEntry, string)>();
        // Ids depend on the key, so the same name, size and time give different ids under
        // different keys.
        using var hmac = new HMACSHA256(key);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in names)
        {
            // A root that no longer exists contributes no entries. Its files then drop out of the
            // keep list sent to holders.
            if (!Directory.Exists(root)) continue;  // 뺀 드라이브 한 개가 백업 전체를 멈추게 하지 않는다
            {
                // Falls back to a fixed label when the directory name is empty.
                var holder = new DirectoryInfo(root).Name is { Length: > 0 } dirName ? dirName : "드라이브";
                // 안쪽의 상대 경로는 각자 붙여진다 — 두 폴더가 같은 이름이면 그대로도 겹칠 수 있다
                var name = holder;
                // Gives each root a unique top-level name. Roots D:\Work\Docs and E:\Docs become
                // "Docs" and "Docs (2)". Reordering the folders swaps the suffixes, which changes
                // the relative paths and so the ids.
                for (var n = 2; !seenNames.Add(name); n++)
                {
                    name = $"{holder} ({n})";
                }
                foreach (var file in ShareIndex.Files(root, OwnerOf(root)))
                {
                    // Skips files whose names begin with "~$" and files ending in ".tmp".
                    if (file.Name.StartsWith("~$") || file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Path stored in the manifest: the unique top-level name followed by the path
                    // inside the root. Restore joins it under the target folder.
                    var rel = Path.Combine(name, Path.GetRelativePath(root, file.FullName));
                    var mt = file.LastWriteTimeUtc.Ticks;
                    // The id is the first 32 hex characters (128 bits) of HMAC-SHA256 over
                    // "lower-case path|length|ticks", for example "docs\a.txt|1024|<ticks>".
                    // Changing the name, size or write time gives a new id. A content change that
                    // keeps all three keeps the old id.
                    var id = Convert.ToHexStringLower(hmac.ComputeHash(
                        Encoding.UTF8.GetBytes($"{rel.ToLowerInvariant()}|{file.Length}|{mt}"))).Substring(0, 32);
                    snap.Add((new BackupEntry(rel, file.Length, mt, id), file.FullName));
                }
            }
        }
        return snap;
    }

    /// <summary>
    /// Can also be called directly, not only from the loop. confirm true skips the mass-change
    /// pause.
    /// </summary>
    public async Task RunAsync(bool confirm, CancellationToken ct)
    {
        // A non-null result is a message saying the feature is unavailable. It becomes the status
        // and nothing is uploaded.
        if (company.BusinessFeature() is { } blocked)
        {
            _status = blocked;
            return;
        }
        // A second caller returns at once, without waiting and without touching the status.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return;
        }
        try
        {
            _needsConfirm = false;
            // Missing key throws. The loop catches it and shows it as the status.
            byte[] key = Key() ?? throw new InvalidOperationException("백업 열쇠가 없습니다.");
            var self = company.File.DeviceId;
            // Runs before every upload but does nothing once the key is escrowed, when this PC is
            // the admin, or when no admin is online.
            await EscrowKeyAsync(ct);

            _status = "백업할 파일을 살피는 중…";
            var snap = Snapshot(key);

            // 올려 둔 적 없는 파일이 지난 백업보다 훨씬 많이 늘었으면 잠깐 멈춘다(랜섬웨어로 파일이 망가진 날 덮어쓰지 않게).
            // 지난 백업이 50개 미만이면 그런 비교가 무의미하다. 파일이 줄어든 것은 문제 삼지 않는다.
            List<string> lastIds;
            using (_gate.EnterScope())
            {
                // Copied under the lock so the comparison below works on a stable set.
                lastIds = _cfg.LastIds.ToList();
            }
            var last = lastIds.ToHashSet();
            var added = snap.Count(s => !last.Contains(s.Entry.Id));
            // The pause trips only when the last backup had at least 50 ids. With 400 last ids the
            // limit is max(50, 120) = 120, so 121 unseen ids pause the run. With 100 last ids the
            // limit is 50. A file whose write time changed counts as unseen because its id
            // changed.
            if (!confirm && last.Count >= 50 && added > Math.Max(50, last.Count * 3 / 10))
            {
                // The run stops before any holder is touched, and Config is not changed.
                _needsConfirm = true;
                _status = $"지난 백업보다 파일이 많이 바뀌었습니다({added:N0}개). 랜섬웨어 등으로 파일이 망가진 것은 아닌지 확인한 뒤 '그래도 백업'을 눌러 주세요.";
                return;
            }

            // Needs room for the whole snapshot, not only the changed files.
            await PickHoldersAsync(snap.Sum(s => s.Entry.Size), ct);
            // Can include offline holders. They are listed as skipped below rather than replaced.
            var holders = Holders();
            if (holders.Count == 0)
            {
                _status = "맡길 동료 PC 가 없습니다. 다른 PC 가 켜져 있고 여유 공간이 있어야 합니다.";
                return;
            }

            // 지난 백업에 담긴 모습 — 잠겨서 못 올린 파일은 이 모습으로 남긴다.
            Dictionary<string, BackupEntry> prev;
            using (_gate.EnterScope())
            {
                // Earlier manifest entries keyed by path. If a path appears twice, the first entry
                // is kept.
                prev = _cfg.LastEntries.GroupBy(e => e.Rel, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }

            var done = new List<string>();
            var skipped = new List<string>();
            // Filled only from holders where the whole sequence succeeded, so the final status
            // counts files that none of those holders got fresh.
            var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 여태 어느 PC 에도 못 보낸 파일
            foreach (var h in holders)
            {
                // Offline holders are not contacted, and their manifest keeps whatever they last
                // received.
                if (!h.Online)
                {
                    skipped.Add(h.UserName);
                    continue;
                }
                try
                {
                    // No retry on the inventory request. A failure lands in the catch below and
                    // skips this holder for the pass.
                    using var inv = await peers.PeerRequestAsync(h.DeviceId, HttpMethod.Get, "/p2p/backup/ids", null, ct);
                    inv.EnsureSuccessStatusCode();
                    var wire = await inv.Content.ReadFromJsonAsync<BackupIdsWire>(Signing.Json, ct);
                    // A null body is treated as holding nothing, so every file is uploaded.
                    var have = wire?.Ids?.ToHashSet() ?? [];
                    // ID 는 이름·길이·수정 시각으로 만들어지므로, 바뀌었거나 새로 생긴 파일만 올라간다.
                    var todo = snap.Where(s => !have.Contains(s.Entry.Id)).ToList();
                    var lockedHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var n = 0;
                    foreach (var (entry, path) in todo)
                    {
                        ct.ThrowIfCancellationRequested();
                        n++;
                        // Updates the status on files 1, 11, 21 and so on, to limit the number of
                        // writes.
                        if (n % 10 == 1)
                        {
                            _status = $"{h.UserName}님 PC 에 백업하는 중… {n:N0}/{todo.Count:N0}";
                        }
                        // FileShare(rw·d)는 남이 쓰고 있어도 우리는 연다(읽기/쓰기 요청으로 여는 프로그램을 막지 않고).
                        var tmp = Path.Combine(AppInfo.DataDir, "backup-upload.tmp");
                        // Every file is encrypted in full into one fixed temp file before sending.
                        // A read failure partway through a file is therefore caught here, and
                        // nothing partial is sent.
                        try
                        {
                            // Sharing ReadWrite and Delete lets the file open while another
                            // program has it open for writing. Files locked more strictly throw
                            // IOException and go to the catch.
                            await using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
                            // 백업을 만든 사람이 읽을 수 있는 파일만 올린다 — 그 사람이 못 여는 파일은 잠긴 파일처럼 건너뛴다.
                            if (OwnerForFile(path) is { } owner && !UserAccess.CanRead(owner, src.SafeFileHandle))
                            {
                                // Routes files the owner cannot read into the same skip path as
                                // locked files.
                                throw new UnauthorizedAccessException();
                            }
                            await using (var dst = File.Create(tmp))
                            {
                                await BackupCrypto.EncryptAsync(src, dst, key, ct);
                            }
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            // Files that are unreadable or locked are recorded per holder, so Held
                            // can keep their previous entry for this holder.
                            lockedHere.Add(entry.Rel);   // 오늘 못 올렸다 — 그러나 보관 표에서 빼진 않는다
                            continue;
                        }
                        // The temp file is read back as the body. A failed PUT throws IOException,
                        // which drops this holder for the rest of the pass.
                        await using var body = File.OpenRead(tmp);
                        using var put = await peers.PeerRequestAsync(h.DeviceId, HttpMethod.Put, $"/p2p/backup/blob?id={entry.Id}", new StreamContent(body), ct, false);
                        if (!put.IsSuccessStatusCode)
                        {
                            throw new IOException(await PeerNetwork.ErrorText(put, ct));
                        }
                    }
                    // 대상에서 빠진/사라진 파일은 맡은 PC 에서도 치운다 — 잠겨서 못 올린 파일은 빼지 않는다
                    // (보관 표에 두고 다음에 다시 시도).
                    var held = Held(snap.Select(s => s.Entry), lockedHere, prev, have);
                    // The manifest is the kept entry list as JSON, encrypted with the same key, so
                    // the holder cannot read paths or names.
                    var mb = await BackupCrypto.EncryptBytesAsync(JsonSerializer.SerializeToUtf8Bytes(held, Signing.Json), key, ct);
                    // Sent before the keep list. If this fails the keep request is never made, so
                    // the holder deletes nothing.
                    using var putMan = await peers.PeerRequestAsync(h.DeviceId, HttpMethod.Put, "/p2p/backup/manifest", new ByteArrayContent(mb), ct, false);
                    if (!putMan.IsSuccessStatusCode)
                    {
                        throw new IOException(await PeerNetwork.ErrorText(putMan, ct));
                    }
                    using var keep = await peers.PeerRequestAsync(h.DeviceId, HttpMethod.Post, "/p2p/backup/keep",
                        JsonContent.Create(new BackupIdsWire(held.Select(e => e.Id).ToList()), null, Signing.Json), ct, false);
                    keep.EnsureSuccessStatusCode();
                    // The sync time is stamped only after blobs, manifest and keep list have all
                    // gone through for this holder.
                    using (_gate.EnterScope())
                    {
                        _cfg.SyncedAt[h.DeviceId] = DateTimeOffset.UtcNow;
                    }
                    // Locked files from a holder that failed halfway are not counted.
                    locked.UnionWith(lockedHere);
                    done.Add(h.UserName);
                }
                catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
                {
                    // Only network, I/O and timeout errors are absorbed per holder. Any other
                    // exception leaves RunAsync and reaches the loop's handler.
                    log.LogWarning(e, "백업 보내기 실패 {Holder}", h.UserName);
                    skipped.Add(h.UserName);
                }
            }

            using (_gate.EnterScope())
            {
                // 이번에 읽은(못 읽은 것까지) 모습 — 어쨌든 백업에는 담겨 있고, 다음에 다시 올려 볼 대상이다.
                if (done.Count > 0)
                {
                    // Passes null for have, so a locked file keeps its previous entry whichever
                    // holder has it. The ids saved here are the baseline for the next mass-change
                    // check.
                    var list = Held(snap.Select(s => s.Entry), locked, prev, null);
                    // Left unchanged when no holder succeeded, so the next run compares against
                    // the last good backup.
                    _cfg.LastRunAt = DateTimeOffset.UtcNow;
                    _cfg.LastEntries = list;
                    _cfg.LastIds = list.Select(e => e.Id).ToList();
                }
            }
            // Always saved, so holder changes and sync times persist even when every holder
            // failed.
            Save();
            var total = snap.Sum(s => s.Entry.Size);
            // Size is shown in GiB (total / 2^30).
            _status = done.Count == 0
                ? $"맡긴 PC({string.Join(", ", skipped)})에 연결하지 못해 이번에는 백업하지 못했습니다."
                : $"백업 완료 · 파일 {snap.Count:N0}개({total / 1073741824.0:0.##}GB) · {string.Join(", ", done)}님 PC 에 보관"
                    + (locked.Count > 0 ? $" · 다른 프로그램이 쓰고 있는 파일 {locked.Count:N0}개는 이전 백업을 두고 다음에" : "")
                    + (skipped.Count > 0 ? $" · {string.Join(", ", skipped)}님 PC 는 꺼져 있어 다음에" : "");
        }
        finally
        {
            // Runs on every exit, including the early returns, so a later run is never locked out.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>이번에 보관할 목록 — 읽을 수 있는 파일은 새 모습으로, 잠겨서 못 올린 파일은 지난 백업의
    /// 모습으로 남긴다(받은 PC 에 그 조각이 있을 때만 — <paramref name="have"/>가 없으면 따지지 않는다).</summary>
    private static List<BackupEntry> Held(IEnumerable<BackupEntry> snap, HashSet<string> locked, Dictionary<string, BackupEntry> prev, HashSet<string>? have)
    {
        // Only files present in the snapshot are considered, so deleted files never reach the
        // list. Example: a.txt is locked with previous id X and b.txt is readable. If have
        // contains X the list is [old a, new b]. If not, it is [new b], and a.txt leaves that
        // holder's manifest.
        var held = new List<BackupEntry>();
        foreach (var e in snap)
        {
            if (!locked.Contains(e.Rel))
            {
                held.Add(e);
            }
            else if (prev.TryGetValue(e.Rel, out var old) && (have is null || have.Contains(old.Id)))
            {
                held.Add(old);
            }
        }
        return held;
    }

    /// <summary>
    /// A holder stays chosen until its device is revoked or leaves the policy. Peers are polled
    /// only when fewer than the wanted number remain.
    /// </summary>
    private async Task PickHoldersAsync(long need, CancellationToken ct)
    {
        var self = company.File.DeviceId;
        // Excludes this PC and revoked devices.
        var active = company.Policy.Devices.Where(d => !d.Revoked && d.DeviceId != self).Select(d => d.DeviceId).ToHashSet();
        using (_gate.EnterScope())
        {
            _cfg.Holders.RemoveAll(h => !active.Contains(h));
        }
        // Wants two holders, or fewer when the company has fewer other PCs.
        var want = Math.Min(MaxHolders, active.Count);
        if (Holders().Count >= want)
        {
            return;
        }
        // Asks every peer for its free room.
        var (answers, _) = await peers.AskAllAsync<BackupRoomWire>("/p2p/backup/room", ct, 8);
        // 여유 공간이 큰 PC 부터, 필요한 양보다 10% 넉넉한 PC 만 고른다.
        foreach (var (dev, room) in answers.OrderByDescending(r => r.Item2.Free))
        {
            using (_gate.EnterScope())
            {
                // Checked inside the lock on each answer, so adding stops as soon as enough
                // holders are chosen.
                if (_cfg.Holders.Count >= want)
                {
                    break;
                }
                // Requires 10% spare. Needing 100 GB means a peer must report at least 110 GB
                // free.
                if (_cfg.Holders.Contains(dev.DeviceId) || room.Free < need * 11 / 10)
                {
                    continue;
                }
                _cfg.Holders.Add(dev.DeviceId);
            }
        }
        // Saved even when nothing changed, because revoked holders may have been pruned above.
        Save();
    }

    /// <summary>맡기는 PC 가 꺼지거나 PC 를 갈아도 복구되도록, 관리자 PC 에도 열쇠를 걸어 둔다 — 이 PC 자신이 관리자면 해당 없음.</summary>
    private async Task EscrowKeyAsync(CancellationToken ct)
    {
        // Once an escrow has succeeded, it is never sent again for this key.
        using (_gate.EnterScope())
        {
            if (_cfg.KeyEscrowed)
            {
                return;
            }
        }
        if (company.IsAdmin)
        {
            return;
        }
        // Uses the first active admin device in policy order. If it is offline the escrow waits
        // for a later run.
        var admin = company.Policy.Devices.FirstOrDefault(d => d.IsAdmin && !d.Revoked);
        if (admin is null || !peers.IsOnline(admin.DeviceId))
        {
            return;
        }
        // Key() is non-null here, because RunAsync checks it before calling this.
        using var r = await peers.PeerRequestAsync(admin.DeviceId, HttpMethod.Post, "/p2p/backup/key",
            JsonContent.Create(new BackupKeyWire(Convert.ToBase64String(Key()!)), null, Signing.Json), ct, false);
        if (r.IsSuccessStatusCode)
        {
            using (_gate.EnterScope())
            {
                // Set only on a success status. Any failure leaves it false and the escrow is
                // retried next run.
                _cfg.KeyEscrowed = true;
            }
            Save();
        }
    }

    // ── 받는 쪽(이 PC가 남의 백업을 맡아 보관) ──

    // 조각 이름은 32자리 16진수만 받는다.
    private static bool ValidId(string id) => id is { Length: 32 } && id.All(Uri.IsHexDigit);

    /// <summary>
    /// The owner string is used directly as the directory name.
    /// </summary>
    private string OwnerDir(string owner) => Path.Combine(_heldDir, owner);

    /// <summary>
    /// Returns how many bytes this PC can still accept. The drive holding the data directory keeps
    /// 15% of its total size free.
    /// </summary>
    public long Room()
    {
        // 디스크 전체의 15%는 항상 비워 둔다 — 백업만으로 디스크를 채우지 않는다.
        var root = Path.GetPathRoot(Path.GetFullPath(AppInfo.DataDir))!;
        var drive = new DriveInfo(root);
        var reserve = drive.TotalSize * 15 / 100;
        // Example: a 1000 GB drive with 300 GB free reserves 150 GB, so room is 150 GB. With 100
        // GB free the result is clamped to 0.
        return Math.Max(0, drive.AvailableFreeSpace - reserve);
    }

    /// <summary>
    /// Lists only names that pass ValidId, so ".part" files and stray files are never reported or
    /// deleted.
    /// </summary>
    public List<string> HeldIds(string owner)
    {
        var dir = Path.Combine(OwnerDir(owner), "blobs");
        return !Directory.Exists(dir) ? [] :
            Directory.EnumerateFiles(dir).Select(Path.GetFileName).OfType<string>().Where(ValidId).ToList();
    }

    /// <summary>
    /// The id is checked before any path is built from it. The holder directory is created before
    /// the space checks, so even a refused upload leaves it behind.
    /// </summary>
    public async Task PutBlobAsync(string owner, string id, Stream body, CancellationToken ct)
    {
        if (!ValidId(id))
        {
            throw new ArgumentException("잘못된 백업 조각 이름");
        }
        var dir = Path.Combine(OwnerDir(owner), "blobs");
        Directory.CreateDirectory(dir);
        // The floor is 64 MiB (64 × 2^20 = 67,108,864 bytes) of room after the reserve.
        if (Room() < (64 << 20))  // 64MB 미만은 받지 않는다
        {
            throw new IOException("이 PC 디스크 공간이 부족해 백업을 맡을 수 없습니다.");
        }
        if (HeldSize(owner) > OwnerQuota)
        {
            throw new IOException("한 PC 가 맡길 수 있는 양(200GB)을 넘었습니다.");
        }
        await PutFileAsync(owner, Path.Combine(dir, id), body, ct);
    }

    /// <summary>
    /// No room or quota check: each run overwrites the single manifest file.
    /// </summary>
    public async Task PutManifestAsync(string owner, Stream body, CancellationToken ct)
    {
        Directory.CreateDirectory(OwnerDir(owner));
        await PutFileAsync(owner, Path.Combine(OwnerDir(owner), "manifest.bin"), body, ct);
    }

    /// <summary>임시 파일에 받은 뒤 마지막에 옮겨 놓는다 — 보내는 쪽이 끊겨도 반쪽짜리 파일이 남지 않게.</summary>
    private async Task PutFileAsync(string owner, string path, Stream body, CancellationToken ct)
    {
        var before = HeldSize(owner);
        // Receives into "<name>.part". Only a fully copied file is moved over the real name.
        var part = path + ".part";
        try
        {
            await using var f = File.Create(part);
            await body.CopyToAsync(f, ct);
            var size = f.Length;
            // Closed before the move, because an open file cannot be renamed. The later disposal
            // by "await using" has nothing left to do.
            await f.DisposeAsync();
            // The size of any file being replaced, so that overwriting a 10 KB manifest with 12 KB
            // adds only 2 KB to the total.
            var old = new FileInfo(path) is { Exists: true } i ? i.Length : 0;
            File.Move(part, path, overwrite: true);
            // The owner's entry already exists, since HeldSize ran above. The add value only
            // applies if another thread removed it in between.
            _heldSizes.AddOrUpdate(owner, size, (_, v) => v + size - old);
        }
        finally
        {
            // After a successful move the part file is gone and deleting it does nothing. After a
            // failure this removes the partial data.
            try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Deletes every valid-named blob not in the list. The manifest is never deleted here.
    /// </summary>
    public void Keep(string owner, List<string> ids)
    {
        var keep = ids.ToHashSet();
        var before = HeldSize(owner);
        long freed = 0;
        foreach (var id in HeldIds(owner).Where(i => !keep.Contains(i)))
        {
            var f = new FileInfo(Path.Combine(OwnerDir(owner), "blobs", id));
            var len = f.Exists ? f.Length : 0;
            f.Delete();
            freed += len;
        }
        if (freed > 0)
        {
            // Subtracts the freed bytes but never goes below zero.
            _heldSizes.AddOrUpdate(owner, 0, (_, v) => Math.Max(0, v - freed));
        }
    }

    /// <summary>처음 부를 때 한 번만 세고, 그 뒤는 받고 지울 때마다 맞춘다 — 매번 세면 받을 때마다
    /// 보관함 전체를 읽어야 한다(느림·디스크 부하). 이 값이 200GB 상한의 기준이라서 실제 크기와 어긋나면 안 된다.</summary>
    private long HeldSize(string owner) => _heldSizes.GetOrAdd(owner, o => !Directory.Exists(OwnerDir(o)) ? 0 :
        new DirectoryInfo(OwnerDir(o)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));

    /// <summary>
    /// Lists only owners that have a manifest. The size is the tracked total and the time is the
    /// manifest's last write, which RestorableAsync uses to pick the newest copy.
    /// </summary>
    public List<HeldWire> Held(string? onlyOwner)
    {
        if (!Directory.Exists(_heldDir))
        {
            return [];
        }
        return Directory.EnumerateDirectories(_heldDir).Select(Path.GetFileName).OfType<string>()
            .Where(o => o is not null && (onlyOwner is null || o == onlyOwner)
                && File.Exists(Path.Combine(OwnerDir(o), "manifest.bin")))   // 목록이 없으면 복구할 수 없다
            .Select(o => new HeldWire(o, HeldSize(o), File.GetLastWriteTimeUtc(Path.Combine(OwnerDir(o), "manifest.bin"))))
            .ToList();
    }

    /// <summary>보관 중인 파일 하나(id 가 없으면 그 사람의 목록) — 없거나 이름이 잘못됐으면 null.</summary>
    public FileStream? OpenHeld(string owner, string? id)
    {
        // An invalid id gives null rather than an exception, so a bad request reads like a missing
        // blob.
        if (id is not null && !ValidId(id))
        {
            return null;
        }
        // A null id opens the owner's manifest. Otherwise it opens the named blob.
        var path = id is null ? Path.Combine(OwnerDir(owner), "manifest.bin") : Path.Combine(OwnerDir(owner), "blobs", id);
        return !File.Exists(path) ? null : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
    }

    /// <summary>맡겨진 열쇠 — 평문으로 두지 않고 닫아서 보관한다.</summary>
    public void StoreEscrow(string owner, string keyB64)
    {
        // Base64 that fails to parse throws FormatException. Parsed bytes that are not exactly 32
        // long are refused.
        if (Convert.FromBase64String(keyB64).Length != 32)  // 엉뚱한 값을 넣으면 백업 복호만 막힌다 — 여기서 거른다
        {
            throw new ArgumentException("잘못된 열쇠");
        }
        // Load, change and save happen under one lock, so two escrows arriving together do not
        // overwrite each other.
        using var _ = _gate.EnterScope();
        var keys = JsonFile.Load<Dictionary<string, string>>(_keysPath) ?? [];
        // A later escrow from the same owner replaces the earlier one.
        keys[owner] = Protect.Seal(keyB64);
        JsonFile.Save(_keysPath, keys);
    }

    private byte[]? KeyFor(string owner)
    {
        // This PC's own backups use its own key. Other owners need an escrowed key.
        if (owner == company.File?.DeviceId)
        {
            return Key();
        }
        using var _ = _gate.EnterScope();
        var keys = JsonFile.Load<Dictionary<string, string>>(_keysPath) ?? [];
        return keys.TryGetValue(owner, out var sealed_) ? Convert.FromBase64String(Protect.Open(sealed_)) : null;
    }

    /// <summary>동료 PC 들이 맡아 보관 중인 백업 중 이 PC 가 복구할 수 있는 것만. 같은 사람의 백업이 여러 곳에 있으면 가장 최근 것 하나만 낸다.</summary>
    public async Task<List<HeldBackup>> RestorableAsync(CancellationToken ct)
    {
        if (company.State != CompanyState.Joined)
        {
            return [];
        }
        var devices = company.Policy.Devices.ToDictionary(d => d.DeviceId);
        // Each peer reports the backups it holds. Peers that give no answer are absent from the
        // result.
        var (answers, _) = await peers.AskAllAsync<List<HeldWire>>("/p2p/backup/held", ct, 5);
        var self = company.File.DeviceId;
        var found = new List<HeldBackup>();
        foreach (var (holder, list) in answers)
        {
            foreach (var h in list)
            {
                // A non-admin PC sees only its own backups.
                if (h.OwnerDeviceId != self && !company.IsAdmin)
                {
                    continue;
                }
                if (KeyFor(h.OwnerDeviceId) is null)
                {
                    continue;  // 열쇠가 없으면 복구할 수 없다 — 목록에 올리지 않아 '복구' 버튼이 눌리지 않게
                }
                found.Add(new HeldBackup(h.OwnerDeviceId,
                    devices.TryGetValue(h.OwnerDeviceId, out var d) ? d.UserName : "알 수 없는 PC",
                    holder.DeviceId, holder.UserName, h.Size, h.UpdatedAt));
            }
        }
        // One row per owner: the copy with the latest manifest time wins, and ties keep the first
        // one found. Rows are sorted by user name.
        return found.GroupBy(x => x.OwnerDeviceId).Select(g => g.OrderByDescending(x => x.UpdatedAt).First())
            .OrderBy(x => x.OwnerName).ToList();
    }

    /// <summary>선택한 PC 의 백업을 골라 둔 폴더에 되살린다 — 파일은 요청한 사용자의 권한으로 쓴다.</summary>
    /// <remarks>맡은 PC 는 호출자가 보낸 값이 아니라 동료 PC 들의 목록에서 찾는다.</remarks>
    public async Task<string?> StartRestoreAsync(string owner, string target, WindowsIdentity @as, CancellationToken ct)
    {
        // Returns a message string when the restore cannot start, and null once it has started. On
        // the early returns @as is not disposed here, so the caller still owns it.
        if (!company.IsAdmin && owner != company.File.DeviceId)
        {
            return "다른 사람의 백업은 관리자 PC 에서 복구합니다.";
        }
        var key = KeyFor(owner);
        if (key is null)
        {
            return "이 백업을 열 열쇠가 이 PC 에 없습니다.";
        }
        // The holder comes from a fresh query, so an offline holder means no row and no restore.
        var row = (await RestorableAsync(ct)).FirstOrDefault(h => h.OwnerDeviceId == owner);
        if (row is null)
        {
            return "백업을 맡아 둔 PC 가 꺼져 있습니다.";
        }
        var holder = row.HolderDeviceId;
        // 복구는 파일 수천 개를 내려받는 일이라 작업이 끝나길 기다리게 하지 않는다.
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs on its own, independent of the request's token, so it continues after the
                // request that started it has finished.
                await RestoreAsync(owner, holder, target, key, @as, CancellationToken.None);
            }
            catch (Exception e)
            {
                log.LogWarning(e, "복구 실패");
                _restoreStatus = $"복구하지 못했습니다: {e.Message}";
            }
            finally
            {
                // The identity is disposed after the restore ends, so the caller must not dispose
                // it once null is returned.
                @as.Dispose();
            }
        });
        return null;
    }

    private async Task RestoreAsync(string owner, string holder, string target, byte[] key, WindowsIdentity @as, CancellationToken ct)
    {
        _restoreStatus = "백업 목록을 받는 중…";
        // Retries are allowed here, unlike the upload requests.
        using var man = await peers.PeerRequestAsync(holder, HttpMethod.Get, $"/p2p/backup/manifest?owner={owner}", null, ct);
        if (!man.IsSuccessStatusCode)
        {
            throw new IOException(await PeerNetwork.ErrorText(man, ct));
        }
        var decMan = await BackupCrypto.DecryptBytesAsync(await man.Content.ReadAsStreamAsync(ct), key, ct);
        var entries = JsonSerializer.Deserialize<List<BackupEntry>>(decMan, Signing.Json) ?? [];

        // The trailing backslash makes the prefix test exact: with root "D:\Restore\",
        // "D:\Restore2\x" fails it.
        var root = Path.GetFullPath(target).TrimEnd('\\') + "\\";
        int done = 0, failed = 0;
        foreach (var e in entries)
        {
            // The count includes failed files, and the status updates on files 1, 11, 21 and so
            // on.
            if (++done % 10 == 1)
            {
                _restoreStatus = $"복구하는 중… {done:N0}/{entries.Count:N0}";
            }
            // 목록의 경로를 거르지 않으면 목록 만든 쪽이 아무 폴더나 덮어쓸 수 있다 → root 를 못 벗어나는 것만 받는다.
            var to = Path.GetFullPath(Path.Combine(root, e.Rel));
            // A path such as "..\..\Windows\x" resolves outside the root and is counted as failed.
            if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                failed++;
                continue;
            }
            try
            {
                using var blob = await peers.PeerRequestAsync(holder, HttpMethod.Get, $"/p2p/backup/blob?owner={owner}&id={e.Id}", null, ct);
                if (!blob.IsSuccessStatusCode)
                {
                    failed++;
                    continue;  // 하나 잘못해도 나머지는 되살린다
                }
                // 복구를 요청한 사람의 손으로 연다 — 그 사람이 쓸 수 없는 폴더면 Windows 가 여기서 막는다.
                await using var dst = WindowsIdentity.RunImpersonated(@as.AccessToken, () =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    return new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);
                });
                await BackupCrypto.DecryptAsync(await blob.Content.ReadAsStreamAsync(ct), dst, key, ct);
                await dst.FlushAsync(ct);
                // Restores the original write time from the stored UTC ticks, set through the
                // handle after the data is flushed.
                File.SetLastWriteTimeUtc(dst.SafeFileHandle, new DateTime(e.Mtime, DateTimeKind.Utc));
            }
            catch (Exception f) when (f is IOException or CryptographicException or HttpRequestException or UnauthorizedAccessException)
            {
                // Exception types outside this list stop the whole restore. StartRestoreAsync then
                // reports them.
                failed++;  // 쓸 수 없는 폴더(권한)도 닿지 않는 PC도 건너뛰어 나머지 백업을 계속 복구한다
            }
        }
        // Successful files are counted as all entries minus the failed ones.
        _restoreStatus = $"복구 완료 · 파일 {entries.Count - failed:N0}개를 '{target}' 에 되살렸습니다."
            + (failed > 0 ? $" ({failed:N0}개는 받지 못했습니다)" : "");
    }

    /// <summary>복구 연습 — 맡긴 백업 몇 개를 받아 복호화해 보고 지금 원본과 대조한 마지막 시각.
    /// 프로그램으로 열어 보는 것은 사람의 몫이다.</summary>
    public DateTimeOffset? DrillAt
    {
        get { using var _ = _gate.EnterScope(); return _cfg.DrillAt; }
    }

    public string? DrillResult
    {
        get { using var _ = _gate.EnterScope(); return _cfg.DrillResult; }
    }

    public bool DrillOk
    {
        get { using var _ = _gate.EnterScope(); return _cfg.DrillOk; }
    }

    public async Task<DrillPlan> PlanDrillAsync(CancellationToken ct)
    {
        // The key exists once a folder has been added, so a missing key means nothing has been
        // backed up.
        var key = Key() ?? throw new InvalidOperationException("아직 동료 PC 에 맡긴 백업이 없습니다.");
        var self = company.File.DeviceId;
        // Uses the same freshest-holder choice as restore, limited to this PC's own backup.
        var row = (await RestorableAsync(ct)).FirstOrDefault(h => h.OwnerDeviceId == self)
            ?? throw new InvalidOperationException("내 백업을 맡아 둔 동료 PC 가 꺼져 있거나 아직 맡긴 백업이 없습니다.");
        using var rsp = await peers.PeerRequestAsync(row.HolderDeviceId, HttpMethod.Get, $"/p2p/backup/manifest?owner={self}", null, ct);
        if (!rsp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await PeerNetwork.ErrorText(rsp, ct));
        }
        var entries = JsonSerializer.Deserialize<List<BackupEntry>>(await BackupCrypto.DecryptBytesAsync(await rsp.Content.ReadAsStreamAsync(ct), key, ct), Signing.Json) ?? [];
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("맡긴 백업에 파일이 없습니다.");
        }
        // Prefers entries of at most 2 GiB (2 × 2^30 bytes). If every entry is larger, it samples
        // from all of them.
        var small = entries.Where(e => e.Size <= 2L << 30).ToList();
        if (small.Count == 0)
        {
            small = entries;
        }
        // Sorting by random numbers shuffles the list. Up to five entries are taken.
        var picks = small.OrderBy(_ => Random.Shared.Next()).Take(BackupRules.DrillFiles).ToList();
        // The entry to restore is the first pick of at most 200 MiB. If none is that small it is
        // null and nothing is written.
        return new DrillPlan(row.HolderDeviceId, row.HolderName, key, picks, picks.FirstOrDefault(p => p.Size <= 200L << 20));
    }

    /// <summary>
    /// Carries the raw key bytes to RunDrillAsync.
    /// </summary>
    public sealed record DrillPlan(string HolderId, string HolderName, byte[] Key, List<BackupEntry> Picks, BackupEntry? Restore);

    /// <summary>복호화한 내용을 해시에 넘기고(되살릴 파일이 있으면 그쪽에도 쓴다) 진행률을 올린다.</summary>
    internal sealed class HashSink(IncrementalHash sha, Stream? copy, IpcJob job) : Stream
    {
        /// <summary>
        /// Counts plaintext bytes written, which RunDrillAsync compares with the entry's recorded
        /// size.
        /// </summary>
        private long _length;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get => _length; set => throw new NotSupportedException(); }

        public override void Flush() => copy?.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The synchronous write blocks on the async path, so both routes hash, copy and report
        /// progress the same way.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            // Every byte is hashed before being copied to the optional restore stream, then
            // counted toward progress.
            sha.AppendData(buffer.Span);
            if (copy is not null)
            {
                await copy.WriteAsync(buffer, ct);
            }
            _length += buffer.Length;
            job.Add(buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    }


    /// <summary>
    /// Takes ownership of target: it is disposed after the loop, or in finally if an exception
    /// comes first.
    /// </summary>
    public async Task<DrillResultView> RunDrillAsync(DrillPlan plan, FileStream? target, string? targetPath, IpcJob job, CancellationToken ct)
    {
        try
        {
            job.Text = $"복구 연습: 맡긴 백업을 받아 복호화하는 중";
            // Progress is measured in decrypted bytes, matching what HashSink reports.
            job.Expect(plan.Picks.Sum(p => p.Size));  // 받은 양만큼 진행률이 찬다
            // The snapshot is recomputed with the same key, so an id matches only if the original
            // still has the same path, size and write time.
            var now = Snapshot(plan.Key).ToDictionary(s => s.Entry.Id, s => s.Path);  // 지금 그 자리의 원본(대조용)
            var owner = company.File.DeviceId;
            var problems = new List<string>();
            int matched = 0, compared = 0;
            bool restored = false;
            foreach (var e in plan.Picks)
            {
                // Only the pick chosen as the restore target gets the output stream. The others
                // are only hashed.
                var toTarget = e == plan.Restore ? target : null;
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long plainLength;
                try
                {
                    using var rsp = await peers.PeerRequestAsync(plan.HolderId, HttpMethod.Get, $"/p2p/backup/blob?owner={owner}&id={e.Id}", null, ct);
                    if (!rsp.IsSuccessStatusCode)
                    {
                        problems.Add($"{e.Rel}: 맡은 PC 에 조각이 없음");
                        continue;
                    }
                    var sink = new HashSink(sha, toTarget, job);
                    await BackupCrypto.DecryptAsync(await rsp.Content.ReadAsStreamAsync(ct), sink, plan.Key, ct);
                    // A failed fetch or decrypt skips to the next pick without incrementing
                    // matched, so it counts as a problem in the totals.
                    plainLength = sink.Length;
                }
                catch (CryptographicException)
                {
                    problems.Add($"{e.Rel}: 복호화 실패(조각이 손상됨)");
                    continue;
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException)
                {
                    problems.Add($"{e.Rel}: 받지 못함 ({ex.Message})");
                    continue;
                }
                // Length is checked first. A hash comparison only happens when the length matches
                // and the original is unchanged.
                var ok = plainLength == e.Size;
                if (ok && now.TryGetValue(e.Id, out var path))
                {
                    try
                    {
                        // 받아 푼 내용의 해시를 지금 원본의 해시와 맞춰 본다
                        await using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
                        var h = await SHA256.HashDataAsync(f, ct);
                        // Consumes the decrypted hash, which was built up while HashSink received
                        // the data.
                        ok = h.AsSpan().SequenceEqual(sha.GetHashAndReset());
                        compared++;
                    }
                    catch (IOException) { /* 원본이 지금 읽히지 않으면 대조를 건너뛴다 */ }
                }
                if (ok)
                {
                    matched++;
                }
                else
                {
                    problems.Add($"{e.Rel}: 원본과 다름");
                }
                if (toTarget is not null)
                {
                    await toTarget.FlushAsync(ct);
                    // Marked restored even when that pick failed the comparison.
                    restored = true;
                }
            }
            if (target is not null)
            {
                // Disposed and then set to null, so finally does not dispose it again.
                await target.DisposeAsync();  // 삭제는 닫은 뒤에 — 여는 동안은 지울 수 없다
            }
            target = null;
            // 되살린 파일이 없으면 만들어 둔 빈 파일을 남기지 않는다
            if (!restored && targetPath is not null)
            {
                // Removes the target file when nothing was restored into it. Failures to delete
                // are ignored.
                try { File.Delete(targetPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            var n = plan.Picks.Count;
            // The message reports checked, compared, matched and restored files. "All fine" means
            // every pick matched.
            var msg = $"파일 {n}개 확인(원본과 대조 {compared}개) · "
                + (matched == n ? "모두 정상" : $"정상 {matched}개 · 문제 {n - matched}개")
                + (restored ? $" · '{Path.GetFileName(plan.Restore!.Rel)}' 되살림" : "");
            var at = DateTimeOffset.UtcNow;
            using (_gate.EnterScope())
            {
                _cfg.DrillAt = at;
                _cfg.DrillResult = msg;
                // DrillOk is true only when every pick matched, including picks that could not be
                // fetched.
                _cfg.DrillOk = matched == n;
            }
            Save();
            // The path is returned only when a file was actually restored into it.
            return new DrillResultView(at, n, matched, problems, restored ? targetPath : null, msg);
        }
        finally
        {
            // Reached with a non-null target only when an exception came before the normal
            // disposal.
            if (target is not null)
            {
                await target.DisposeAsync();
            }
        }
    }

    /// <summary>이 PC 의 백업 설정 — 이 PC 안에만 둔다.</summary>
    public sealed class Config
    {
        /// <summary>
        /// Absolute roots without a trailing backslash, none nested inside another.
        /// </summary>
        public List<string> Folders { get; set; } = [];
        /// <summary>폴더마다 주인(그 폴더의 백업을 만든 사람) — 그 사람이 파일을 읽을 수 있는지 Windows 에 묻는 데 쓴다.</summary>
        public Dictionary<string, string> FolderOwners { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Base64 of 32 random bytes, sealed by Protect. It is null until the first folder is
        /// added.
        /// </summary>
        public string? KeySealed { get; set; }
        /// <summary>
        /// Device ids of the chosen holders, at most MaxHolders.
        /// </summary>
        public List<string> Holders { get; set; } = [];
        /// <summary>
        /// Per holder, when a full upload, manifest and keep sequence last succeeded.
        /// </summary>
        public Dictionary<string, DateTimeOffset> SyncedAt { get; set; } = [];
        public DateTimeOffset? LastRunAt { get; set; }
        /// <summary>
        /// Ids from the last run in which at least one holder succeeded. They are the baseline for
        /// the mass-change pause.
        /// </summary>
        public List<string> LastIds { get; set; } = [];
        /// <summary>지난번 백업에 담긴 파일 — 잠겨서 못 올린 파일은 이 모습으로 남긴다.</summary>
        public List<BackupEntry> LastEntries { get; set; } = [];
        /// <summary>
        /// Once true, the key is never sent to an admin again.
        /// </summary>
        public bool KeyEscrowed { get; set; }
        /// <summary>복구 연습 — 마지막으로 본 결과.</summary>
        public DateTimeOffset? DrillAt { get; set; }
        /// <summary>
        /// The summary text from the last drill, shown together with DrillAt.
        /// </summary>
        public string? DrillResult { get; set; }
        /// <summary>
        /// True only when every pick in the last drill matched.
        /// </summary>
        public bool DrillOk { get; set; }
    }
}

/*
 * Keeps a Cloud Files sync root in step with the admin PC's shared space, driven by a timer, a
 * file watcher and native Cloud Files callbacks. Each pass runs under a one-at-a-time gate. It
 * fetches the server tree, registers and connects the root if needed, uploads new or edited local
 * files, then creates, updates or deletes placeholders to match the tree and renews locks.
 * Callbacks arrive on system threads and hand their work to Instance: fetches stream a downloaded
 * temp file back in 1 MB chunks, deletes are allowed or refused at once and sent to the server
 * after they complete, and renames are acknowledged only after the server has done them.
 * State.Known maps relative paths to the last server version and is saved as JSON, while
 * short-lived maps of recent, self-made and detached paths stop a pass from undoing changes still
 * in flight. Tear-down copies unuploaded files to a rescue folder before unregistering the root
 * and deleting it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Syvenia.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Provider;

namespace Syvenia.Desktop.Cloud;

/// <summary>
/// 탐색기에 '공용 공간' 폴더(Cloud Files 동기화 루트)를 두고 관리자 PC 의 공용 공간과 맞춥니다.
///
/// 파일 내용은 **여는 때** 관리자 PC 에서 받아 넘겨 주고, 이 PC 에서 새로 만들거나 고친 파일은
/// 주기적으로 올립니다. 지우기/이름 바꾸기는 서버에서 먼저 한 뒤에 허락합니다.
/// 관리자 PC 가 꺼져 있으면 이미 받은 파일만 열 수 있고, 지우기/이름 바꾸기는 거절합니다.
///
/// 끌 때는 올리지 못한 파일을 '올리지 못한 파일' 폴더로 복사해 둔 뒤 탐색기에서 뺍니다.
/// </summary>
public sealed class CloudFolder
{
    // CF_OPERATION_TYPE_ACK_DELETE / CF_OPERATION_TYPE_ACK_RENAME
    private const int AckDelete = 6;
    /// <summary>
    /// Ack sends these as the operation type. DeleteCheck answers with AckDelete, and RenameAsync
    /// answers with AckRename, either directly or through RemoteAsync.
    /// </summary>
    private const int AckRename = 7;

    // 콜백의 플래그
    private const int DeleteFlagIsUndelete = 2;
    /// <summary>
    /// RenameAsync refuses any rename whose source lacks this flag. That covers files moved into
    /// the root from outside, such as restores from the Windows recycle bin.
    /// </summary>
    private const int RenameFlagSourceInScope = 2;
    /// <summary>
    /// Without this flag the target counts as outside the root: a move to a path containing
    /// $Recycle.Bin is handled as a delete, and any other move out is refused.
    /// </summary>
    private const int RenameFlagTargetInScope = 4;

    // Cloud Files 에 돌려주는 상태 값
    private const int StatusAccessDenied = unchecked((int)0xC0000022);
    /// <summary>
    /// DeleteCheck and RemoteAsync refuse with this while _online is false, and HydrateAsync fails
    /// a fetch with it instead of StatusFailed in the same case.
    /// </summary>
    private const int StatusOffline = unchecked((int)0xC000CF11);
    /// <summary>
    /// Used for fetches that fail while online and for server calls in RemoteAsync that throw.
    /// </summary>
    private const int StatusFailed = unchecked((int)0xC000CF12);

    /// <summary>
    /// Size of the pinned buffer used for each TransferChunk call in HydrateAsync. A 2,621,440-byte
    /// file normally goes out as 1,048,576 + 1,048,576 + 524,288 bytes; a shorter read is simply
    /// sent as it came.
    /// </summary>
    private const int ChunkSize = 1_048_576;

    // 한 번에 하나씩 돌도록. 서버에 보내는 일과 주기적인 맞추기가 겹치지 않게 막습니다.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // ----- 이 프로세스가 방금 만진 경로 -----
    // 우리가 옮기거나 지운 파일의 통지를 사용자의 일로 보지 않도록 30초 동안 기록해 둡니다.
    private readonly ConcurrentDictionary<string, DateTime> _selfOps = new(StringComparer.OrdinalIgnoreCase);

    // ----- 방금 서버에 반영한 경로 -----
    // 10초 동안은 서버 트리에 맞춰 다시 만들거나 지우지 않습니다.
    private readonly ConcurrentDictionary<string, DateTime> _recent = new(StringComparer.OrdinalIgnoreCase);

    // 저장 중에 원본이 임시 이름으로 잠시 비켜 선 경로. 60초 동안 건드리지 않습니다.
    private readonly ConcurrentDictionary<string, DateTime> _detached = new(StringComparer.OrdinalIgnoreCase);

    // 진행 중인 '받기'. 취소 통지가 오면 여기서 찾아 멈춥니다.
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _fetches = new();

    /// <summary>
    /// Returns null for both unset and empty variables, so an empty value falls back to the default
    /// in every property below.
    /// </summary>
    private static string Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// Forms the first part of SyncRootId, so a different value registers a separate sync root
    /// instead of finding the existing one.
    /// </summary>
    public static string ProviderName => Env("SYVENIA_CLOUD_PROVIDER") ?? "Syvenia";

    // 탐색기에 보이는 이름. 시험 실행에서는 SYVENIA_CLOUD_NAME / SYVENIA_CLOUD_ROOT / SYVENIA_CLOUD_STATE 로 바꿀 수 있습니다.
    public static string DisplayName => Env("SYVENIA_CLOUD_NAME") ?? "Syvenia 공용 공간";

    /// <summary>
    /// Normalised with GetFullPath and stripped of trailing backslashes, because RelOf compares
    /// paths against exactly this string and against this string plus a backslash.
    /// </summary>
    public static string RootPath
        => Path.GetFullPath(Env("SYVENIA_CLOUD_ROOT")
               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                   "Syvenia 공용 공간")).TrimEnd('\\');

    /// <summary>
    /// Holds state.json, the cloud.log written by Log, and the tmp folder that HydrateAsync
    /// downloads into.
    /// </summary>
    private static string StateDir
        => Env("SYVENIA_CLOUD_STATE") ?? Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvenia", "cloud");

    // 올리지 못해 남겨둔 파일. 지우지 않습니다.
    private static string RescueDir
        => Env("SYVENIA_CLOUD_STATE") is { } s
               ? Path.Combine(s, "rescue")
               : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                   "Syvenia 공용 공간 (올리지 못한 파일)");

    /// <summary>
    /// A missing or unparsable SYVENIA_CLOUD_POLL_MS gives the 15-second default. Only Start reads
    /// it, when it creates the timer.
    /// </summary>
    private static TimeSpan PollEvery
        => TimeSpan.FromMilliseconds(int.TryParse(Env("SYVENIA_CLOUD_POLL_MS"), out var v) ? v : 15_000);

    // 이 Windows 계정마다 하나의 동기화 루트
    private static string SyncRootId
        => ProviderName + "!" + WindowsIdentity.GetCurrent().User!.Value + "!Space";

    /// <summary>
    /// Reflects the saved setting only; the sync root stays registered until SetEnabledAsync or the
    /// next pass tears it down.
    /// </summary>
    public bool Enabled => _state.Enabled;
    /// <summary>
    /// Non-zero only between a successful Connect and Disconnect; CfConnectSyncRoot writes the key
    /// straight into _connection.
    /// </summary>
    public bool Connected => _connection != 0;

    /// <summary>
    /// Sent with every space-tree call. The code sets it to 0 after a push, delete or rename so the
    /// next fetch brings a full list instead of the short unchanged reply.
    /// </summary>
    private long _stamp;    // 받은 트리의 버전. 바뀐 것이 없으면 서버는 짧게 답합니다.
    private long _connection;
    /// <summary>
    /// Set only in TickAsync: true when the tree says online and carries no notice. Callbacks read
    /// it to choose between calling the server and refusing with StatusOffline, so it reflects the
    /// last pass, not the present moment.
    /// </summary>
    private bool _online;

    /// <summary>
    /// Last full server tree, keyed case-insensitively by relative path. FetchTreeAsync replaces it
    /// wholesale, and Pull, PushAsync and Tracked read it, Tracked also from callback threads.
    /// </summary>
    private Dictionary<string, SpaceTreeEntry> _tree = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced by LoadState and written by SaveState as state.json. A failed load falls back to a
    /// fresh State, which has Enabled set to true.
    /// </summary>
    private State _state = new();
    /// <summary>
    /// Kept in a field so the timer stays referenced; it fires first after two seconds, then every
    /// PollEvery.
    /// </summary>
    private System.Threading.Timer _timer;
    private FileSystemWatcher _watcher;
    /// <summary>
    /// The latest pending Kick. Swapping in a new source cancels the previous delay, which is how
    /// bursts of requests turn into one pass.
    /// </summary>
    private CancellationTokenSource _kick;
    /// <summary>
    /// Relative paths for which this PC has sent space-lock. LocksAsync renews or releases them
    /// each pass, and TearDownAsync releases all of them.
    /// </summary>
    private readonly HashSet<string> _myLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>지금 상태(상태 창에 보입니다).</summary>
    public string StatusText { get; private set; } = "확인 중…";
    /// <summary>
    /// Raised with a title and a message for the user. It is invoked from timer, thread-pool and
    /// callback threads, so handlers run on those threads.
    /// </summary>
    public event Action<string, string> Notice;

    /// <summary>
    /// The single shared instance. The static unmanaged callbacks reach all state through it,
    /// because they have no object of their own.
    /// </summary>
    public static CloudFolder Instance { get; } = new();

    // ---------------------------------------------------------------
    // 화면에서 켜거나 끕니다
    // ---------------------------------------------------------------

    private sealed class State
    {
        /// <summary>
        /// Defaults to true, so a first run or a missing state file turns the feature on.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Relative path to the last known server version. Folders created here are stored as 0,
        /// and a missing entry also reads as 0, which PushAsync treats as a file never uploaded.
        /// </summary>
        public Dictionary<string, long> Known { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads state before anything else reads _state. In a test run without its own root folder no
    /// timer is created, so a pass runs only when Kick is called.
    /// </summary>
    public void Start()
    {
        LoadState();

        // 시험 실행(SYVENIA_PIPE)에서는 폴더를 따로 지정했을 때만 씁니다.
        if (Env("SYVENIA_PIPE") != null && Env("SYVENIA_CLOUD_ROOT") == null)
        {
            StatusText = "시험 실행에서는 쓰지 않습니다.";
            return;
        }

        // 시작하고 2초 뒤 한 번, 그 뒤로는 PollEvery 마다 서버와 맞춥니다.
        _timer = new System.Threading.Timer(_ => Kick(TimeSpan.Zero), null, TimeSpan.FromSeconds(2), PollEvery);
    }

    /// <summary>화면의 '쓰기' 가 바뀔 때 부릅니다.</summary>
    public async Task SetEnabledAsync(bool on)
    {
        // The setting is saved before any teardown, so it persists even if the teardown below
        // throws.
        _state.Enabled = on;
        SaveState();

        if (on)
        {
            Kick(TimeSpan.Zero);
        }
        else
        {
            // Waits for a running pass to finish instead of skipping it, so the teardown never
            // overlaps a push or pull.
            await _gate.WaitAsync();
            try
            {
                // With upload true, pending changes are pushed first if the root is still
                // connected and online; whatever is left over is copied to RescueDir.
                await TearDownAsync(upload: true);
                StatusText = "꺼져 있습니다.";
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    // 요청이 겹치면 마지막 것만 남겨, 조용해진 뒤에 한 번만 돕니다.
    public void Kick(TimeSpan delay)
    {
        // Each call creates its own token and only the newest survives. For example, three watcher
        // events 0.5 s apart, each with a 1.5 s delay, start TickAsync once, 1.5 s after the last
        // event.
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _kick, cts)?.Cancel();

        // The continuation runs on the thread pool and starts TickAsync without awaiting it;
        // TickAsync's own non-blocking gate check turns overlapping starts into a later retry.
        _ = Task.Delay(delay, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                TickAsync();
            }
        }, TaskScheduler.Default);
    }

    private void LoadState()
    {
        // PHCM_EXPOSE_PLACEHOLDERS: 이 프로세스에서는 자리표시자를 그대로 봅니다.
        CfApi.RtlSetProcessPlaceholderCompatibilityMode(2);

        // Reading is best effort. A corrupt or unreadable file resets to defaults, meaning Enabled
        // is true and Known is empty.
        try
        {
            var path = Path.Combine(StateDir, "state.json");
            if (File.Exists(path))
            {
                // A missing Known property can deserialize as null; the next statement rebuilds
                // the dictionary in either case.
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(path), Signing.Json) ?? new();
            }

            // 대소문자는 구분하지 않으므로 OrdinalIgnoreCase 로 다시 만듭니다.
            _state.Known = new(_state.Known ?? new Dictionary<string, long>(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _state = new();
        }
    }

    /// <summary>
    /// Writes state.json.tmp and then moves it over state.json, so an interrupted write leaves the
    /// previous state.json in place rather than a truncated one.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            var path = Path.Combine(StateDir, "state.json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(_state, Signing.Json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 다음에 다시 씁니다.
        }
    }

    // ---------------------------------------------------------------
    // 탐색기에 넣고 빼기
    // ---------------------------------------------------------------

    private static bool IsRegistered()
    {
        try
        {
            // Looks for the sync root's key under the SyncRootManager path in HKLM. Any access
            // error counts as not registered, so TickAsync will try to register again.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + SyncRootId);
            return key != null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private async Task RegisterAsync()
    {
        // The folder must exist before StorageFolder.GetFolderFromPathAsync can return it.
        Directory.CreateDirectory(RootPath);

        // Full hydration and always-full population mean this provider creates every placeholder
        // itself in Pull, and no placeholder-listing callback is registered in Connect. Context
        // carries the sync root id as UTF-8 bytes.
        var info = new StorageProviderSyncRootInfo
        {
            Id = SyncRootId,
            Path = await StorageFolder.GetFolderFromPathAsync(RootPath),
            DisplayNameResource = DisplayName,
            IconResource = Environment.ProcessPath + ",0",
            HydrationPolicy = StorageProviderHydrationPolicy.Full,
            HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
            PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
            InSyncPolicy = StorageProviderInSyncPolicy.Default,
            HardlinkPolicy = StorageProviderHardlinkPolicy.None,
            ShowSiblingsAsGroup = false,
            Version = AppInfo.Version.ToString(3),
            AllowPinning = true,
            Context = CryptographicBuffer.ConvertStringToBinary(SyncRootId, BinaryStringEncoding.Utf8),
        };

        StorageProviderSyncRootManager.Register(info);
    }

    private unsafe void Connect()
    {
        // Five callbacks follow, ending with a Type of -1. Each static method is taken as an
        // unmanaged function pointer, which requires it to be static and marked
        // UnmanagedCallersOnly.
        var callbacks = stackalloc CfApi.CallbackRegistration[6];
        // CF_CALLBACK_TYPE_FETCH_DATA
        callbacks[0] = new CfApi.CallbackRegistration
        {
            Type = CfApi.FetchData,
            Callback = (nint)(delegate* unmanaged<CfApi.CallbackInfo*, byte*, void>)&OnFetchData,
        };
        // CF_CALLBACK_TYPE_CANCEL_FETCH_DATA
        callbacks[1] = new CfApi.CallbackRegistration
        {
            Type = CfApi.CancelFetchData,
            Callback = (nint)(delegate* unmanaged<CfApi.CallbackInfo*, byte*, void>)&OnCancelFetch,
        };
        // CF_CALLBACK_TYPE_NOTIFY_DELETE
        callbacks[2] = new CfApi.CallbackRegistration
        {
            Type = CfApi.NotifyDelete,
            Callback = (nint)(delegate* unmanaged<CfApi.CallbackInfo*, byte*, void>)&OnDelete,
        };
        // CF_CALLBACK_TYPE_NOTIFY_RENAME
        callbacks[3] = new CfApi.CallbackRegistration
        {
            Type = CfApi.NotifyRename,
            Callback = (nint)(delegate* unmanaged<CfApi.CallbackInfo*, byte*, void>)&OnRename,
        };
        // CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION
        callbacks[4] = new CfApi.CallbackRegistration
        {
            Type = CfApi.NotifyDeleteCompletion,
            Callback = (nint)(delegate* unmanaged<CfApi.CallbackInfo*, byte*, void>)&OnDeleteCompletion,
        };
        // 목록의 끝
        callbacks[5] = new CfApi.CallbackRegistration { Type = CfApi.CallbackNone, Callback = IntPtr.Zero };

        // 4 = CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH
        Marshal.ThrowExceptionForHR(CfApi.CfConnectSyncRoot(RootPath, callbacks, IntPtr.Zero, 4, out _connection));

        // 로컬에서 바뀌면 잠깐 뒤에 올립니다.
        var watcher = new FileSystemWatcher(RootPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                           | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // All watcher events only schedule a pass 1.5 seconds later, including events caused by
        // this process's own moves and placeholder creation; the debounce in Kick merges them.
        FileSystemEventHandler changed = (_, _) => Kick(TimeSpan.FromMilliseconds(1500));
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Deleted += changed;
        // Renamed uses a different delegate type from the other events, hence the separate lambda.
        watcher.Renamed += (_, _) => Kick(TimeSpan.FromMilliseconds(1500));
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
    }

    /// <summary>
    /// Stops the watcher first so no more file events call Kick. A second call does nothing
    /// further, because _connection is reset to 0.
    /// </summary>
    private void Disconnect()
    {
        _watcher?.Dispose();
        _watcher = null;

        if (_connection != 0)
        {
            CfApi.CfDisconnectSyncRoot(_connection);
        }

        _connection = 0;
    }

    /// <summary>탐색기에서 뺍니다. 올리지 못한 파일은 RescueDir 로 복사해 둡니다.</summary>
    private async Task TearDownAsync(bool upload)
    {
        // Returns early when there is no registration, no recorded path and no connection. This
        // skips everything below, including the unlock calls and the deletion of RootPath.
        if (!IsRegistered() && _state.Known.Count == 0 && !Connected)
        {
            return;
        }

        // Uploads are tried only when connected and online. Any failure falls through to the
        // rescue copy below.
        if (upload && Connected && _online)
        {
            try
            {
                await PushAsync();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
            {
                // 올리지 못한 것은 아래에서 옮겨 둡니다.
            }
        }

        // Releases every lock this PC took. The set is copied before looping because it is cleared
        // right after.
        foreach (var rel in _myLocks.ToList())
        {
            await Ipc.CallAsync("space-unlock", rel);
        }

        _myLocks.Clear();

        var rescued = 0;
        if (Directory.Exists(RootPath))
        {
            // Picks files that are not placeholders, meaning never uploaded, or placeholders that
            // are out of sync without being partial, meaning edited here. In-sync files are
            // already on the server, and partial ones lack full local content.
            foreach (var item in Walk(RootPath, "")
                         .Where(e => !e.IsDir && (!e.IsPlaceholder || !e.InSync && !e.Partial)))
            {
                try
                {
                    // Keeps the relative layout, so Docs\a.xlsx goes to RescueDir\Docs\a.xlsx and
                    // overwrites an earlier rescued copy at that path.
                    var dest = Path.Combine(RescueDir, item.Rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(item.Full, dest, overwrite: true);
                    rescued++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log(ex);
                }
            }
        }

        // Disconnects before unregistering and deleting the folder.
        Disconnect();

        try
        {
            Directory.CreateDirectory(RootPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // A failed Unregister is reported only when the registration still exists afterwards. The
        // exception filter checks this; any other failure is ignored.
        try
        {
            StorageProviderSyncRootManager.Unregister(SyncRootId);
        }
        catch (Exception ex) when (IsRegistered())
        {
            StatusText = "탐색기에서 빼지 못했습니다: " + ex.Message;
            Log(ex);
        }
        catch (Exception)
        {
        }

        try
        {
            if (Directory.Exists(RootPath))
            {
                // Deletes the whole root, placeholders included. Unuploaded files were copied out
                // above, and a failed delete is only logged.
                Directory.Delete(RootPath, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log(ex);
        }

        // Clears Known, the tree and the stamp, so a later enable starts from an empty root and
        // asks for a full server list.
        _state.Known.Clear();
        _tree.Clear();
        _stamp = 0;
        SaveState();

        if (rescued > 0)
        {
            Notice?.Invoke("탐색기 'Syvenia 공용 공간'을 정리했습니다",
                $"올리지 못한 파일 {rescued}개를 ‘{RescueDir}’ 에 옮겨 두었습니다.");
        }
    }

    public async Task UnregisterAsync()
    {
        // Loads saved state first, so TearDownAsync sees Known from disk. Nothing is uploaded, but
        // unsent files still go to RescueDir.
        LoadState();
        await TearDownAsync(upload: false);
    }

    // ---------------------------------------------------------------
    // 주기적인 맞추기
    // ---------------------------------------------------------------

    private async Task TickAsync()
    {
        // Tries the gate without waiting. If a pass, a server delete or rename, or a teardown
        // holds it, another pass is scheduled two seconds later instead of queuing.
        if (!await _gate.WaitAsync(0))
        {
            Kick(TimeSpan.FromSeconds(2));
            return;
        }

        try
        {
            // A null tree means the server could not be asked or gave no usable reply. The pass
            // ends quietly and leaves StatusText and _online as they were.
            var tree = await FetchTreeAsync();
            if (tree == null)
            {
                return;
            }

            // When the server disallows the space, the folder is removed without uploading, so
            // local edits there survive only as rescued copies.
            if (!tree.Allowed)
            {
                if (IsRegistered() || Directory.Exists(RootPath))
                {
                    await TearDownAsync(upload: false);
                }

                StatusText = tree.Notice ?? "공용 공간을 쓸 수 없습니다.";
                return;
            }

            if (!_state.Enabled)
            {
                if (IsRegistered())
                {
                    await TearDownAsync(upload: true);
                }

                StatusText = "꺼져 있습니다.";
                return;
            }

            // 폴더가 사라졌으면 등록을 지우고 새로 만듭니다.
            if (IsRegistered() && !Directory.Exists(RootPath))
            {
                // The registration points at a folder that no longer exists, so it is torn down
                // here and recreated by the steps below in the same pass.
                await TearDownAsync(upload: false);
            }

            if (!IsRegistered())
            {
                // Registration and connection are checked every pass, so a root that failed to
                // register or connect gets another try on the next tick.
                await RegisterAsync();
            }

            if (!Connected)
            {
                Connect();
            }

            // A tree carrying a notice counts as offline even when Online is true. This ends the
            // pass below and makes deletes and renames refuse.
            _online = tree.Online && tree.Notice == null;

            // CF_SYNC_PROVIDER_STATUS_IDLE / CF_SYNC_PROVIDER_STATUS_CONNECTIVITY_LOST
            CfApi.CfUpdateSyncProviderStatus(_connection, _online ? CfApi.ProviderIdle : CfApi.ProviderConnectivityLost);

            if (!_online)
            {
                StatusText = tree.Notice ?? "관리자 PC 가 꺼져 있습니다. 이미 받은 파일만 열 수 있습니다.";
                return;
            }

            // When anything reached the server, the stamp is cleared and the tree is fetched
            // again, so Pull does not delete or recreate paths the server has just changed. If
            // that fetch fails, the pass ends before Pull.
            if (await PushAsync())
            {
                _stamp = 0;
                var fresh = await FetchTreeAsync();
                if (fresh == null || !fresh.Allowed || !fresh.Online)
                {
                    return;
                }
            }

            // Pull works from _tree, which the second fetch has just replaced whenever one was
            // made.
            Pull();
            await LocksAsync();
            SaveState();

            // Counts files only; folders in the tree are left out of the status text.
            var total = _tree.Values.Count(x => !x.IsFolder);
            // A Paused message from the server replaces the normal status text; every step of the
            // pass has already run by this point.
            StatusText = tree.Paused ?? $"켜져 있습니다 · 관리자 PC 와 연결됨 · 파일 {total}개";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException
                                       or InvalidOperationException or ArgumentException)
        {
            StatusText = "오류: " + ex.Message;
            Log(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>서버의 트리. 확인할 수 없으면 null.</summary>
    private async Task<SpaceTreeView> FetchTreeAsync()
    {
        // Sends the current stamp. The reply decides whether _tree and _stamp change, and the
        // returned view is used for its flags even when no list came with it.
        var r = await Ipc.CallAsync("space-tree", _stamp.ToString());
        var tree = r.Ok ? r.As<SpaceTreeView>() : null;
        if (tree == null)
        {
            return null;
        }

        // 목록이 함께 왔을 때만 바꿉니다(바뀐 것이 없으면 Entries 가 비어 옵니다).
        if (tree.Allowed && tree.Online && tree.Entries != null)
        {
            // Entries whose paths differ only in case collapse to the first one, so ToDictionary
            // does not throw on duplicate keys.
            _tree = tree.Entries.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            _stamp = tree.Stamp;
        }

        return tree;
    }

    // ---------------------------------------------------------------
    // 로컬 목록
    // ---------------------------------------------------------------

    private static List<Local> Walk(string dir, string relDir)
    {
        var list = new List<Local>();

        // Recurses depth-first and adds each folder before its contents; the relative path of a
        // file in Docs is built as Docs plus a backslash plus the file name.
        foreach (var f in CfApi.List(dir))
        {
            var rel = relDir.Length == 0 ? f.FileName : relDir + "\\" + f.FileName;
            var full = Path.Combine(dir, f.FileName);
            var isDir = (f.FileAttributes & 0x10u) != 0;     // FILE_ATTRIBUTE_DIRECTORY

            // A skipped folder drops everything under it too, because recursion happens only after
            // this check.
            if (Skip(f.FileName, f.FileAttributes))
            {
                continue;
            }

            // A result of -1 counts as not a placeholder.
            var state = CfApi.CfGetPlaceholderStateFromAttributeTag(f.FileAttributes, f.Reserved0);
            var isPlaceholder = state != -1 && (state & CfApi.StatePlaceholder) != 0;     // CF_PLACEHOLDER_STATE_PLACEHOLDER

            // CF_PLACEHOLDER_STATE_PARTIAL 또는 FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
            var partial = isPlaceholder && ((state & CfApi.StatePartial) != 0 || (f.FileAttributes & CfApi.AttrRecallOnDataAccess) != 0);
            var inSync = isPlaceholder && CfApi.InSync(full);

            list.Add(new Local(rel, full, isDir, isPlaceholder, inSync, partial, f.FileAttributes,
                (long)f.FileSizeHigh << 32 | f.FileSizeLow, DateTime.FromFileTimeUtc(f.LastWriteTime)));

            // 다른 곳을 가리키는 폴더(리파스 포인트)는 자리표시자일 때만 들어갑니다.
            if (isDir && (f.FileAttributes & 0x400u) == 0 || isDir && isPlaceholder)
            {
                // Ordinary folders and placeholder folders are entered. A non-placeholder folder
                // with the reparse-point bit, such as a junction, is listed but not followed.
                list.AddRange(Walk(full, rel));
            }
        }

        return list;
    }

    // 숨김·시스템 파일과 임시 파일은 다루지 않습니다.
    private static bool Skip(string name, uint attrs)
        => TempName(name)
           || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
           || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
           || (attrs & 6u) != 0;

    /// <summary>
    /// Names starting with ~$ or .~lock, or ending in .tmp or .syvenia-part, count as temporary.
    /// Skip uses this to keep them out of walks, and RenameAsync uses it to keep save-by-rename
    /// steps off the server.
    /// </summary>
    private static bool TempName(string name)
        => name.StartsWith("~$")
           || name.StartsWith(".~lock")
           || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".syvenia-part", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetFullPath resolves any .. segments, which lets Inside catch server paths that climb out of
    /// the root.
    /// </summary>
    private static string FullOf(string rel) => Path.GetFullPath(Path.Combine(RootPath, rel));

    /// <summary>서버가 준 경로가 루트 안에 있는지.</summary>
    private static bool Inside(string rel)
    {
        // Round-trips the path. Docs\..\..\x resolves outside RootPath, so RelOf returns null and
        // the entry is refused; an empty result, the root itself, is refused too.
        var back = RelOf(FullOf(rel));
        return back != null && back.Length > 0;
    }

    /// <summary>
    /// Case-insensitive, and requires the backslash after the root, so a sibling folder whose name
    /// merely begins with the root's name returns null. The root itself returns an empty string.
    /// </summary>
    private static string RelOf(string full)
    {
        full = full.TrimEnd('\\');
        if (full.Equals(RootPath, StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (!full.StartsWith(RootPath + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return full.Substring(RootPath.Length + 1);
    }

    /// <summary>
    /// A path is recent for 10 seconds after Touch and for 60 seconds after a save-by-rename moved
    /// it aside. Expired _recent entries stay in the map and simply compare as old.
    /// </summary>
    private bool Recent(string rel)
        => _recent.TryGetValue(rel, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(10)
           || _detached.TryGetValue(rel, out var gone) && DateTime.UtcNow - gone < TimeSpan.FromSeconds(60);

    private void Touch(string rel) => _recent[rel] = DateTime.UtcNow;

    /// <summary>이 프로세스가 옮기거나 지우는 경로를 30초 동안 기록합니다.</summary>
    private void SelfOp(string full) => _selfOps[full.TrimEnd('\\')] = DateTime.UtcNow.AddSeconds(30);

    /// <summary>
    /// Matches the path itself or anything beneath it, so marking a folder covers its contents.
    /// Expired entries are removed during the scan, which ConcurrentDictionary allows while it is
    /// being enumerated.
    /// </summary>
    private bool IsSelfOp(string full)
    {
        var now = DateTime.UtcNow;
        foreach (var (path, until) in _selfOps)
        {
            if (until < now)
            {
                _selfOps.TryRemove(path, out _);
            }
            else if (full.Equals(path, StringComparison.OrdinalIgnoreCase)
                     || full.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // FileIdentity 는 서버 쪽 상대 경로(UTF-16, NUL 없음)입니다.
    private static byte[] Identity(string rel) => Encoding.Unicode.GetBytes(rel);

    // ---------------------------------------------------------------
    // 올림
    // ---------------------------------------------------------------

    private async Task<bool> PushAsync()
    {
        // changed reports whether the server was modified, which makes TickAsync fetch the tree
        // again. uploaded counts only first uploads saved under their own name, for one summary
        // notice.
        var changed = false;
        var uploaded = 0;

        // Walk lists each folder before its contents, so a new folder reaches the server before
        // the files inside it.
        foreach (var item in Walk(RootPath, ""))
        {
            // 내용은 그대로인 자리표시자 폴더/덜 받은 파일은 동기화됨으로만 표시합니다.
            if (item.IsPlaceholder && !item.InSync)
            {
                // A fully present placeholder file that is out of sync does not take this branch;
                // it falls through and is uploaded like any edited file.
                if (item.IsDir || item.Partial)
                {
                    MarkInSync(item.Full);
                    continue;
                }
            }

            if (item.IsDir)
            {
                // ----- 이 PC 에서 만든 폴더 -----
                if (!item.IsPlaceholder)
                {
                    // mkdir is sent only when the server lacks a folder at this path. If it fails,
                    // the folder stays unconverted and is tried again next pass; otherwise it
                    // becomes a placeholder recorded with version 0.
                    if (!_tree.TryGetValue(item.Rel, out var t) || !t.IsFolder)
                    {
                        var r = await Ipc.CallAsync("space-mkdir", item.Rel);
                        if (!r.Ok)
                        {
                            Notice?.Invoke("공용 공간에 폴더를 만들지 못했습니다", $"{item.Rel}: {r.Error}");
                            continue;
                        }

                        changed = true;
                    }

                    Convert(item.Full, item.Rel);
                    _state.Known[item.Rel] = 0;
                }

                continue;
            }

            // ----- 이미 맞는 파일은 고정/해제만 따릅니다 -----
            if (item.IsPlaceholder && item.InSync)
            {
                // In-sync files need no upload; only pin and unpin requests are acted on.
                Pinning(item);
                continue;
            }

            // ----- 방금 바뀌었거나 아직 쓰는 중인 파일은 조금 뒤에 -----
            if (DateTime.UtcNow - item.Modified < TimeSpan.FromSeconds(2))
            {
                // Files written within the last two seconds wait, and a pass three seconds later
                // picks them up, rather than uploading half-written content.
                Kick(TimeSpan.FromSeconds(3));
                continue;
            }

            // Only non-placeholders get this exclusive-read probe; placeholders are checked for
            // other openers below instead.
            if (!item.IsPlaceholder && BeingWritten(item.Full))
            {
                Kick(TimeSpan.FromSeconds(3));
                continue;
            }

            // ----- 다른 프로그램이 열고 있으면 서버에 잠금을 알립니다 -----
            if (item.IsPlaceholder)
            {
                // Add returns false for a path already in the set, so space-lock is sent once here
                // and then renewed by LocksAsync.
                if (IsOpenElsewhere(item.Full) && _myLocks.Add(item.Rel))
                {
                    await Ipc.CallAsync("space-lock", item.Rel);
                }
            }

            // A missing entry gives 0, which the notices below treat as a first upload.
            var known = _state.Known.TryGetValue(item.Rel, out var v) ? v : 0;

            // The handle stays open through the upload and is then used to mark the file in sync
            // or convert it.
            using (var handle = CfApi.Open(item.Full, CfApi.ReadAttributes | CfApi.WriteDac))
            {
                // Sends the local path, the relative path and the last known version. The reply
                // carries the path the server actually saved to, its new version and a conflict
                // flag.
                var r = await Ipc.CallAsync("space-upload", new SpaceUploadArgs(item.Full, item.Rel, known));
                if (!r.Ok)
                {
                    Notice?.Invoke("공용 공간에 저장하지 못했습니다", $"{Path.GetFileName(item.Rel)}: {r.Error}");
                    continue;
                }

                var res = r.As<SpaceUploadResult>();
                changed = true;

                // A saved path outside the root is not acted on locally. changed is already true,
                // so the tree is fetched again and Pull handles what the server holds.
                if (!Inside(res.SavedPath))
                {
                    Notice?.Invoke("공용 공간에 저장했지만 받은 경로가 올바르지 않습니다", Path.GetFileName(item.Rel));
                    continue;
                }

                var saved = FullOf(res.SavedPath);
                // A different saved path means the server kept a separate copy instead of
                // overwriting. The local file is moved to that name so the disk matches the tree.
                var renamed = !res.SavedPath.Equals(item.Rel, StringComparison.OrdinalIgnoreCase);

                if (renamed)
                {
                    // ----- 서버가 덮어쓰지 않고 다른 이름으로 저장했습니다. 로컬 파일도 그 이름으로 옮깁니다.
                    SelfOp(item.Full);
                    SelfOp(saved);
                    Touch(item.Rel);
                    Touch(res.SavedPath);

                    // Both paths were marked self-made and recent just above. The rename callback
                    // therefore acknowledges this move without a server call, and Pull leaves both
                    // paths alone for ten seconds.
                    File.Move(item.Full, saved);

                    // A conflict on a file with a known version is reported as someone else's
                    // edit; any other rename is reported as a name clash.
                    Notice?.Invoke(res.Conflict && known != 0
                            ? "다른 사람이 수정 중이거나 먼저 저장했습니다"
                            : "같은 이름의 파일이 있습니다",
                        $"덮어쓰지 않고 ‘{Path.GetFileName(res.SavedPath)}’ 로 저장했습니다.");
                }
                else if (known != 0)
                {
                    Notice?.Invoke("공용 공간에 저장했습니다", Path.GetFileName(item.Rel));
                }
                else
                {
                    uploaded++;
                }

                // 올리는 동안 다시 바뀌지 않았을 때만 동기화됨으로 표시합니다.
                if (File.GetLastWriteTimeUtc(saved) <= item.Modified)
                {
                    // If the file changed again during the upload it stays out of sync and the
                    // next pass uploads it again. Otherwise a placeholder is just marked in sync,
                    // and a new file is converted with the saved path as its identity.
                    if (item.IsPlaceholder)
                    {
                        Check(CfApi.CfSetInSyncState(handle, 1, 0, IntPtr.Zero), saved);
                    }
                    else
                    {
                        Convert(handle, res.SavedPath, saved);
                    }
                }

                // Records the server version under the saved path and ends any save-by-rename hold
                // on the original path, since its content is now on the server.
                _state.Known[res.SavedPath] = res.Version;
                _detached.TryRemove(item.Rel, out _);
            }
        }

        if (uploaded > 0)
        {
            Notice?.Invoke("공용 공간에 올렸습니다", $"새 파일 {uploaded}개");
        }

        return changed;
    }

    private static void MarkInSync(string full)
    {
        try
        {
            // Only IOException is caught, which includes the one Check throws on a failing
            // HRESULT; other exceptions reach the handler in TickAsync.
            using var handle = CfApi.Open(full, CfApi.ReadAttributes | CfApi.WriteDac);
            Check(CfApi.CfSetInSyncState(handle, 1, 0, IntPtr.Zero), full);
        }
        catch (IOException ex)
        {
            Log(ex);
        }
    }

    /// <summary>잡아 둔 잠금을 이어 가거나 풉니다.</summary>
    private async Task LocksAsync()
    {
        // Each pass resends space-lock for files still open elsewhere and unlocks the ones closed
        // or gone. The set is copied because entries are removed inside the loop.
        foreach (var rel in _myLocks.ToList())
        {
            var full = FullOf(rel);
            if (File.Exists(full) && IsOpenElsewhere(full))
            {
                await Ipc.CallAsync("space-lock", rel);
            }
            else
            {
                _myLocks.Remove(rel);
                await Ipc.CallAsync("space-unlock", rel);
            }
        }
    }

    private static bool BeingWritten(string path)
    {
        // Opens for reading while allowing only other readers, so the open fails while any other
        // handle has the file open for writing. Access denied counts as still being written too.
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    // 다른 프로그램이 열고 있는지. Office 의 '~$' 잠금 파일도 봅니다.
    private static bool IsOpenElsewhere(string path)
    {
        // The probe shares read, write and delete, so it fails only when another handle refuses to
        // share. Access denied is not taken as proof and falls through to the owner-file check.
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            {
            }
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Checks for both ~$ plus the name and ~$ plus the name without its first two characters,
        // so report.docx matches ~$report.docx or ~$port.docx.
        var name = Path.GetFileName(path);
        var dir = Path.GetDirectoryName(path)!;

        return File.Exists(Path.Combine(dir, "~$" + name))
               || name.Length > 2 && File.Exists(Path.Combine(dir, "~$" + name.Substring(2)));
    }

    private static void Convert(string full, string rel)
    {
        // The conversion marks the file in sync and stores the relative path as its identity, the
        // same form CreatePlaceholder uses.
        using var handle = CfApi.Open(full, CfApi.ReadAttributes | CfApi.WriteDac);
        Convert(handle, rel, full);
    }

    private static unsafe void Convert(SafeFileHandle handle, string rel, string full)
    {
        var identity = Identity(rel);
        fixed (byte* id = identity)
        {
            // 1 = CF_CONVERT_FLAG_MARK_IN_SYNC
            Check(CfApi.CfConvertToPlaceholder(handle, id, identity.Length, CfApi.ConvertFlagMarkInSync, IntPtr.Zero, IntPtr.Zero), full);
        }
    }

    private static void Check(int hr, string what)
    {
        // Negative HRESULTs become an IOException carrying the code as HResult; hr = -1 reads as
        // Cloud Files 0xFFFFFFFF followed by the path.
        if (hr < 0)
        {
            throw new IOException($"Cloud Files 0x{hr:X8}: {what}", hr);
        }
    }

    /// <summary>탐색기의 '항상 이 장치에 유지' / '공간 확보' 를 따릅니다.</summary>
    private void Pinning(Local e)
    {
        // FILE_ATTRIBUTE_UNPINNED: 받은 내용을 비웁니다.
        if ((e.Attributes & CfApi.AttrUnpinned) != 0 && !e.Partial)
        {
            // Runs off the pass so dehydration does not hold the gate, and errors only reach the
            // log. The unpinned test comes first, so an item carrying both attributes is
            // dehydrated.
            _ = Task.Run(() =>
            {
                try
                {
                    using var handle = CfApi.Open(e.Full, CfApi.ReadAttributes | CfApi.WriteAttributes | CfApi.WriteDac);
                    Check(CfApi.CfDehydratePlaceholder(handle, 0, -1, 0, IntPtr.Zero), e.Full);
                }
                catch (IOException ex)
                {
                    Log(ex);
                }
            });
            return;
        }

        // FILE_ATTRIBUTE_PINNED: 미리 받아 둡니다.
        if ((e.Attributes & CfApi.AttrPinned) != 0 && e.Partial)
        {
            // Hydrating raises OnFetchData for the missing data, which goes through HydrateAsync
            // like an ordinary open.
            _ = Task.Run(() =>
            {
                try
                {
                    using var handle = CfApi.Open(e.Full, CfApi.ReadAttributes | CfApi.WriteDac);
                    Check(CfApi.CfHydratePlaceholder(handle, 0, -1, 0, IntPtr.Zero), e.Full);
                }
                catch (IOException ex)
                {
                    Log(ex);
                }
            });
        }
    }

    // ---------------------------------------------------------------
    // 받기: 서버 트리에 맞춰 자리표시자를 만들고 고치고 지웁니다
    // ---------------------------------------------------------------

    private void Pull()
    {
        // The local map is built once, so the delete loop below sees only items that existed
        // before this call, not placeholders created in the first loop.
        var local = Walk(RootPath, "").ToDictionary(x => x.Rel, StringComparer.OrdinalIgnoreCase);

        // 얕은 경로부터 만들어 위 폴더가 먼저 생기게 합니다.
        foreach (var t in _tree.Values
                     .OrderBy(x => x.Path.Count(c => c == '\\'))
                     .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Skips paths touched in the last few seconds and entries that would land outside the
            // root.
            if (Recent(t.Path) || !Inside(t.Path))
            {
                continue;
            }

            if (!local.TryGetValue(t.Path, out var l))
            {
                // A missing item is created only at the top level or when its parent folder
                // already exists. Shallower paths come first, so a new folder and its files
                // normally appear in the same pass.
                if (!t.Path.Contains('\\') || Directory.Exists(Path.GetDirectoryName(FullOf(t.Path))))
                {
                    CreatePlaceholder(t);
                }
            }
            else if (!t.IsFolder && l.IsPlaceholder && l.InSync && !l.IsDir)
            {
                // Only in-sync placeholder files are updated, and only when the server version
                // differs from Known. Edited, out-of-sync files are left for PushAsync.
                if (!_state.Known.TryGetValue(t.Path, out var v) || v != t.Version)
                {
                    UpdatePlaceholder(t, l);
                }
            }
        }

        // 목록이 너무 크면 지우기는 하지 않습니다.
        if (_tree.Count >= 50_000)
        {
            // Returning here skips the delete loop, so a tree this large never removes local
            // placeholders.
            return;
        }

        // 서버에서 사라진 것은 깊은 경로부터 지웁니다. 올리지 않은 것이 든 폴더는 남깁니다.
        foreach (var l in local.Values.OrderByDescending(x => x.Rel.Length))
        {
            // Only in-sync placeholders the server no longer lists are candidates; local-only and
            // edited items are never deleted here.
            if (_tree.ContainsKey(l.Rel) || !l.IsPlaceholder || !l.InSync || Recent(l.Rel))
            {
                continue;
            }

            // A folder is kept while anything under it is local-only or out of sync. For Docs this
            // looks at paths starting with Docs plus a backslash, so Docs2 is not counted.
            if (l.IsDir && local.Values.Any(c =>
                    c.Rel.StartsWith(l.Rel + "\\", StringComparison.OrdinalIgnoreCase)
                    && (!c.IsPlaceholder || !c.InSync)))
            {
                continue;
            }

            try
            {
                // Marked self-made first, so the delete callbacks raised by this removal are
                // acknowledged without reaching the server.
                SelfOp(l.Full);
                if (l.IsDir)
                {
                    Directory.Delete(l.Full, true);
                }
                else
                {
                    File.Delete(l.Full);
                }

                _state.Known.Remove(l.Rel);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 다음에 다시 해 봅니다.
            }
        }
    }

    private static CfApi.FsMetadata Meta(SpaceTreeEntry t)
    {
        // All four timestamps take the server's modification time. Folders get size 0 and the
        // directory attribute; files get the normal attribute.
        var time = t.Modified.UtcDateTime.ToFileTimeUtc();
        return new CfApi.FsMetadata
        {
            CreationTime = time,
            LastAccessTime = time,
            LastWriteTime = time,
            ChangeTime = time,
            FileAttributes = t.IsFolder ? 0x10u : 0x80u,     // DIRECTORY / NORMAL
            FileSize = t.IsFolder ? 0 : t.Size,
        };
    }

    private unsafe void CreatePlaceholder(SpaceTreeEntry t)
    {
        var full = FullOf(t.Path);
        var identity = Identity(t.Path);
        // The name is passed as unmanaged UTF-16 and freed in finally; the identity bytes stay
        // pinned only while the native call runs.
        var name = Marshal.StringToHGlobalUni(Path.GetFileName(full));

        try
        {
            fixed (byte* id = identity)
            {
                var info = new CfApi.PlaceholderCreateInfo
                {
                    RelativeFileName = name,
                    FsMetadata = Meta(t),
                    FileIdentity = (nint)id,
                    FileIdentityLength = identity.Length,
                    // MARK_IN_SYNC, 폴더는 DISABLE_ON_DEMAND_POPULATION 도
                    Flags = CfApi.CreateFlagMarkInSync | (t.IsFolder ? CfApi.CreateFlagDisableOnDemandPopulation : 0),
                };

                // Both the call result and the per-item Result must succeed before Known takes the
                // server version. Otherwise only a log line is written, and the next pass tries
                // again because the item is still missing locally.
                var hr = CfApi.CfCreatePlaceholders(Path.GetDirectoryName(full), &info, 1, 0, out _);
                if (hr >= 0 && info.Result >= 0)
                {
                    _state.Known[t.Path] = t.Version;
                }
                else
                {
                    Log(new IOException($"자리표시자를 만들지 못했습니다 0x{(hr < 0 ? hr : info.Result):X8}: {t.Path}"));
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    private unsafe void UpdatePlaceholder(SpaceTreeEntry t, Local l)
    {
        try
        {
            // Updating with the dehydrate flag drops the stale local content, so the next open
            // fetches the new version.
            using var handle = CfApi.Open(l.Full, CfApi.ReadAttributes | CfApi.WriteAttributes | CfApi.WriteDac);
            var meta = Meta(t);
            var identity = Identity(t.Path);

            fixed (byte* id = identity)
            {
                // 6 = CF_UPDATE_FLAG_MARK_IN_SYNC | CF_UPDATE_FLAG_DEHYDRATE
                Check(CfApi.CfUpdatePlaceholder(handle, &meta, id, identity.Length, IntPtr.Zero, 0, CfApi.UpdateFlagMarkInSync | CfApi.UpdateFlagDehydrate,
                    IntPtr.Zero, IntPtr.Zero), l.Full);
            }

            _state.Known[t.Path] = t.Version;

            // 고정된 파일은 새 내용을 다시 받아 둡니다.
            if ((l.Attributes & CfApi.AttrPinned) != 0)
            {
                // l still shows the state from before the update, so with { Partial = true } makes
                // Pinning take its hydrate branch for a pinned file.
                Pinning(l with { Partial = true });
            }
        }
        catch (IOException ex)
        {
            Log(ex);
        }
    }

    // ---------------------------------------------------------------
    // Cloud Files 콜백
    // ---------------------------------------------------------------

    private static unsafe Request Read(CfApi.CallbackInfo* info)
        => new(info->ConnectionKey, info->TransferKey, info->RequestKey,
            (CfApi.Str(info->VolumeDosName) + CfApi.Str(info->NormalizedPath)).TrimEnd('\\'),
            info->FileSize);

    private static unsafe void Ack(Request r, int type, int status)
    {
        // Completes a delete or rename notification: status 0 allows it, and a failure status such
        // as StatusOffline refuses it.
        var op = new CfApi.OperationInfo
        {
            StructSize = sizeof(CfApi.OperationInfo),
            Type = type,
            ConnectionKey = r.Connection,
            TransferKey = r.TransferKey,
            RequestKey = r.RequestKey,
        };
        var param = new CfApi.OperationParameters { ParamSize = CfApi.SizeAck, CompletionStatus = status };
        CfApi.CfExecute(&op, &param);
    }

    private static unsafe int Transfer(Request r, byte* buffer, long offset, long length, int status)
    {
        // CF_OPERATION_TYPE_TRANSFER_DATA
        var op = new CfApi.OperationInfo
        {
            StructSize = sizeof(CfApi.OperationInfo),
            Type = CfApi.OpTransferData,
            ConnectionKey = r.Connection,
            TransferKey = r.TransferKey,
            RequestKey = r.RequestKey,
        };
        // Shared by successful chunks, which pass a buffer and status 0, and by FailTransfer,
        // which passes a null buffer and a failure status for the requested range.
        var param = new CfApi.OperationParameters
        {
            ParamSize = CfApi.SizeTransferData,
            CompletionStatus = status,
            Buffer = (nint)buffer,
            Offset = offset,
            Length = length,
        };
        return CfApi.CfExecute(&op, &param);
    }

    /// <summary>파일을 열려는 요청. 받는 일은 다른 스레드에서 합니다.</summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnFetchData(CfApi.CallbackInfo* info, byte* p)
    {
        // Exceptions cannot be allowed to escape an UnmanagedCallersOnly method back into native
        // code, so every callback catches and logs everything. Here the download is handed to
        // HydrateAsync on the thread pool, and the callback returns at once.
        try
        {
            var r = Read(info);
            var offset = *(long*)(p + 16);
            // offset and length are used only if the fetch fails. On success HydrateAsync sends
            // the whole file, starting at 0.
            var length = *(long*)(p + 24);

            _ = Task.Run(() => Instance.HydrateAsync(r, offset, length));
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnCancelFetch(CfApi.CallbackInfo* info, byte* p)
    {
        try
        {
            // Finds the running fetch by transfer key. HydrateAsync sees the cancellation at its
            // next check and exits without failing the transfer.
            if (Instance._fetches.TryRemove(info->TransferKey, out var cts))
            {
                cts.Cancel();
            }
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnDelete(CfApi.CallbackInfo* info, byte* p)
    {
        try
        {
            var r = Read(info);
            var flags = *(int*)(p + 8);
            // DeleteCheck needs no server call, so it runs on the callback thread and acknowledges
            // before returning.
            Instance.DeleteCheck(r, flags);
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnDeleteCompletion(CfApi.CallbackInfo* info, byte* p)
    {
        try
        {
            var r = Read(info);
            // The server delete happens only after the local delete has completed, through
            // DeletedAsync on the thread pool.
            _ = Task.Run(() => Instance.DeletedAsync(r.Full));
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnRename(CfApi.CallbackInfo* info, byte* p)
    {
        try
        {
            var r = Read(info);
            var flags = *(int*)(p + 8);
            // Builds the target the same way Read builds the source: the volume name joined to the
            // path passed in the callback parameters.
            var target = (CfApi.Str(info->VolumeDosName) + CfApi.Str(*(nint*)(p + 16))).TrimEnd('\\');

            // A rename waits for the server, so the work moves to the thread pool and the
            // acknowledgement is sent from there.
            _ = Task.Run(() => Instance.RenameAsync(r, flags, target));
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    /// <summary>서버에서 받아 임시 파일에 쓴 뒤 그 내용을 Cloud Files 로 넘깁니다.</summary>
    private async Task HydrateAsync(Request r, long offset, long length)
    {
        var rel = RelOf(r.Full) ?? "";
        var name = Path.GetFileName(r.Full);

        var cts = new CancellationTokenSource();
        // Registered under the transfer key so OnCancelFetch can find it, and removed again in
        // finally.
        _fetches[r.TransferKey] = cts;

        // Each fetch downloads to its own .part file in StateDir\tmp, which finally deletes
        // whether or not the fetch succeeded.
        var part = Path.Combine(StateDir, "tmp", Guid.NewGuid().ToString("N") + ".part");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);

            // ----- 받기를 시작하고 끝날 때까지 진행 상황을 봅니다 -----
            var start = await Ipc.CallAsync("space-download", new SpaceDownloadArgs(rel, part, false));
            if (!start.Ok)
            {
                throw new InvalidOperationException(start.Error);
            }

            // The server answers with a transfer id, and progress is then followed by polling the
            // transfers list.
            var id = start.Data.Value.GetProperty("transferId").GetString();

            // Polls every 250 ms and gives up after 7200 rounds, about 30 minutes; on the round
            // where waited reaches 7201 it throws before the next delay.
            for (var waited = 0; ; waited++)
            {
                cts.Token.ThrowIfCancellationRequested();

                var transfers = (await Ipc.CallAsync("transfers", null)).As<List<TransferView>>()
                                ?? new List<TransferView>();
                var view = transfers.FirstOrDefault(x => x.Id == id);

                if (view != null && view.State == TransferState.Completed)
                {
                    break;
                }

                if (view != null && view.State == TransferState.Failed)
                {
                    throw new InvalidOperationException(view.Error);
                }

                if (view != null)
                {
                    // Progress is capped at the expected size, and the total is at least 1, so a
                    // zero-byte file still reports a valid total.
                    CfApi.CfReportProviderProgress(r.Connection, r.TransferKey,
                        Math.Max(r.FileSize, 1), Math.Min(view.Received, r.FileSize));
                }

                if (waited > 7200)
                {
                    throw new InvalidOperationException("받기가 너무 오래 걸립니다.");
                }

                await Task.Delay(250, cts.Token);
            }

            // ----- 받은 파일을 1MB 씩 넘깁니다 -----
            await using (var fs = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read,
                             bufferSize: ChunkSize))
            {
                // 크기가 다르면 그 사이 서버에서 바뀐 것입니다. 목록을 새로 받게 합니다.
                if (fs.Length != r.FileSize)
                {
                    // A size mismatch means the server's file changed after the placeholder was
                    // made. A pass is scheduled so Pull can update the placeholder before the user
                    // opens it again.
                    Kick(TimeSpan.Zero);
                    throw new InvalidOperationException("방금 다른 사람이 고친 파일입니다. 잠시 뒤 다시 열어 주세요.");
                }

                // Pinned so the pointer taken in TransferChunk stays valid; the same buffer is
                // reused for every chunk.
                var buf = GC.AllocateUninitializedArray<byte>(ChunkSize, pinned: true);
                long sent = 0;

                while (sent < r.FileSize)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var n = await fs.ReadAsync(buf, cts.Token);
                    if (n <= 0)
                    {
                        throw new IOException("받은 파일이 짧습니다.");
                    }

                    // Each chunk goes at the running offset, so with full 1 MB reads chunks start
                    // at 0, 1,048,576, 2,097,152 and so on.
                    var hr = TransferChunk(r, buf, sent, n);
                    if (hr < 0)
                    {
                        throw new IOException($"Cloud Files 0x{hr:X8}");
                    }

                    sent += n;
                    CfApi.CfReportProviderProgress(r.Connection, r.TransferKey, r.FileSize, sent);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 여는 쪽이 그만두었습니다.
        }
        catch (Exception ex)
        {
            Log(ex);

            // Fails the originally requested range so the opening program gets an error. The
            // offline status depends on _online as last set by TickAsync.
            FailTransfer(r, offset, length, _online ? StatusFailed : StatusOffline);

            // 관리자 PC 에 닿지 않아서인지 확인해 알맞은 안내를 보입니다.
            var status = await Ipc.CallAsync("space-tree", _stamp.ToString());
            var t = status.As<SpaceTreeView>();
            // A fresh space-tree call picks the message: no reply or an offline reply gives the
            // admin-PC text, and anything else shows the exception text.
            var unreachable = t is { Online: false } || !status.Ok;

            Notice?.Invoke(
                $"‘{name}’ 을(를) 열 수 없습니다",
                unreachable
                    ? "관리자 PC 가 꺼져 있어 받을 수 없습니다. 이미 받은 파일만 열 수 있습니다. 관리자 PC 를 켠 뒤 다시 열어 주세요."
                    : ex.Message);
        }
        finally
        {
            _fetches.TryRemove(r.TransferKey, out _);
            try { File.Delete(part); } catch { /* 못 지우면 다음 시작 때 */ }
        }
    }

    private static unsafe void FailTransfer(Request r, long offset, long length, int status)
        => Transfer(r, null, offset, length, status);

    private static unsafe int TransferChunk(Request r, byte[] buf, long pos, int n)
    {
        fixed (byte* b = buf)
        {
            return Transfer(r, b, pos, n, 0);
        }
    }

    // ---------------------------------------------------------------
    // 지우기·이름 바꾸기
    // ---------------------------------------------------------------

    private void DeleteCheck(Request r, int flags)
    {
        // Decides at once. Deletes are allowed for self-made paths, undeletes, the root, paths
        // outside it, untracked paths, and any path while online; only a tracked path while
        // offline is refused.
        var rel = RelOf(r.Full);

        // 우리가 지우는 것, 되살리기, 루트 밖이나 루트 자체는 그대로 허락합니다.
        if (IsSelfOp(r.Full) || (flags & DeleteFlagIsUndelete) != 0)
        {
            Ack(r, AckDelete, 0);
            return;
        }

        if (rel == null || rel == "")
        {
            Ack(r, AckDelete, 0);
            return;
        }

        // Allowing a delete while online only lets the local delete proceed; the server delete
        // follows from OnDeleteCompletion.
        if (_online || !Tracked(rel))       // 서버에 없는 파일이거나 관리자 PC 에 닿을 때
        {
            Ack(r, AckDelete, 0);
        }
        else
        {
            // 관리자 PC 가 꺼져 있으면 지우지 못하게 막습니다.
            Ack(r, AckDelete, StatusOffline);
            Notice?.Invoke("공용 공간에서 지우지 못했습니다",
                $"{Path.GetFileName(rel)}: 관리자 PC 가 꺼져 있어 지금은 할 수 없습니다. 관리자 PC 를 켠 뒤 다시 해 주세요.");
        }
    }

    private async Task DeletedAsync(string full)
    {
        // Skips self-made, untracked and recently touched paths, so deletes made by Pull or right
        // after a server change are not sent back to the server.
        var rel = RelOf(full);
        if (IsSelfOp(full) || rel == null || rel == ""
            || !Tracked(rel) || Recent(rel))
        {
            return;
        }

        await RemoteAsync(null, 0, rel, null, "공용 공간에서 지우지 못했습니다");
    }

    private async Task RenameAsync(Request r, int flags, string target)
    {
        var rel = RelOf(r.Full);

        if (IsSelfOp(r.Full))       // 우리가 옮기는 것
        {
            Ack(r, AckRename, 0);
            return;
        }

        // 밖에서 들어오는 것(Windows 휴지통에서 되살리기 등)은 받지 않습니다.
        if ((flags & RenameFlagSourceInScope) == 0 || rel == null)
        {
            // rel is null when the source resolves outside RootPath, and such a rename is refused
            // with the same message.
            Ack(r, AckRename, StatusAccessDenied);
            Notice?.Invoke("공용 공간에 넣을 수 없습니다",
                "Windows 휴지통에서 되살린 파일은 다시 넣을 수 없습니다. Syvenia 공용 공간 화면의 [휴지통]에서 되살려 주세요.");
            return;
        }

        // A target outside the root, or not flagged as in scope, gives null and is handled either
        // as a delete or as a refused move.
        var dest = (flags & RenameFlagTargetInScope) != 0 ? RelOf(target) : null;
        if (dest == null)
        {
            // 휴지통으로 옮기는 것은 지우기로 봅니다.
            if (target.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase))
            {
                // Moving a tracked item to the recycle bin waits for the server delete; the local
                // move goes ahead only if RemoteAsync acknowledges it with 0.
                if (!Tracked(rel))
                {
                    Ack(r, AckRename, 0);   // 서버에 없는 파일은 그냥 허락
                }
                else
                {
                    await RemoteAsync(r, AckRename, rel, null,
                        "공용 공간에서 지우지 못했습니다");
                }
            }
            else
            {
                // 공용 공간 밖으로 옮기는 것은 막습니다.
                Ack(r, AckRename, StatusAccessDenied);
                Notice?.Invoke("공용 공간 밖으로 옮길 수 없습니다",
                    "다른 곳에 두려면 복사해서 붙여 넣어 주세요. 공용 공간의 파일은 그대로 남습니다.");
            }

            return;
        }

        // ----- 임시 이름이 끼거나 서버에 없는 파일은 서버에 알리지 않습니다 -----
        var transient =
            TempName(Path.GetFileName(dest)) || TempName(Path.GetFileName(rel)) || !Tracked(rel);

        if (transient)
        {
            // 저장 중에 원본이 임시 이름으로 잠시 비켜 선 것이라 한동안 원래 경로를 건드리지 않습니다.
            if (TempName(Path.GetFileName(dest)) && !TempName(Path.GetFileName(rel)))
            {
                _detached[rel] = DateTime.UtcNow;
            }

            Ack(r, AckRename, 0);
        }
        else
        {
            // Renames of tracked items are done on the server first; the local rename is
            // acknowledged only if that succeeds.
            await RemoteAsync(r, AckRename, rel, dest,
                "공용 공간에서 이름을 바꾸지 못했습니다");
        }
    }

    /// <summary>서버가 아는 경로인지.</summary>
    private bool Tracked(string rel)
    {
        _gate.Wait();
        try
        {
            return _state.Known.ContainsKey(rel) || _tree.ContainsKey(rel);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 서버에서 지우거나(toRel 이 null) 이름을 바꿉니다. r 이 있으면 결과를 Cloud Files 에 알립니다.
    /// </summary>
    private async Task RemoteAsync(
        Request? r, int ackType, string rel, string toRel, string failTitle)
    {
        var name = Path.GetFileName(rel);

        // Offline, a waiting callback is refused with StatusOffline. A delete that already
        // happened locally cannot be refused, so a pass is scheduled instead.
        if (!_online)
        {
            if (r != null)
            {
                Ack(r.Value, ackType, StatusOffline);
            }
            else
            {
                Kick(TimeSpan.Zero);
            }

            Notice?.Invoke(failTitle,
                $"{name}: 관리자 PC 가 꺼져 있어 지금은 할 수 없습니다. 관리자 PC 를 켠 뒤 다시 해 주세요.");
            return;
        }

        // Waits on the same gate as TickAsync, so a server delete or rename never interleaves with
        // a push or pull.
        await _gate.WaitAsync();
        try
        {
            var res = toRel == null
                ? await Ipc.CallAsync("space-delete", rel)
                : await Ipc.CallAsync("space-rename", new SpaceRenameArgs(rel, toRel));

            // 이미 지운 뒤의 통지였다면 서버에서도 사라진 것이니 조용히 끝냅니다.
            if (!res.Ok && r == null && toRel == null)
            {
                // For a delete already done locally, a failure may only mean the server no longer
                // has the path. The tree is fetched again, and nothing is reported if the path is
                // gone.
                _stamp = 0;
                var tree = await FetchTreeAsync();
                if (tree is { Online: true } && !_tree.ContainsKey(rel))
                {
                    return;
                }
            }

            if (!res.Ok)
            {
                if (r != null)
                {
                    Ack(r.Value, ackType, StatusAccessDenied);
                }
                else
                {
                    // 로컬에서는 이미 지워졌으므로 서버 트리로 다시 맞춥니다.
                    _stamp = 0;
                    // Schedules a pass with a cleared stamp, so the full tree is fetched and the
                    // deleted item can come back through Pull.
                    Kick(TimeSpan.FromSeconds(1));
                }

                Notice?.Invoke(failTitle, $"{name}: {res.Error}");
                return;
            }

            // Old and new paths are both marked recent, so Pull leaves them alone for ten seconds
            // while the server tree catches up.
            Touch(rel);
            if (toRel != null)
            {
                Touch(toRel);
            }

            // 기록의 경로(하위 항목 포함)를 옮기거나 지웁니다.
            var old = _state.Known.Keys
                .Where(k => k.Equals(rel, StringComparison.OrdinalIgnoreCase)
                            || k.StartsWith(rel + @"\", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Moves every Known entry at or under rel. Renaming Docs to Old turns Docs\a.txt into
            // Old\a.txt with its version kept; a delete just drops the entries.
            foreach (var k in old)
            {
                var v = _state.Known[k];
                _state.Known.Remove(k);
                if (toRel != null)
                {
                    _state.Known[toRel + k[rel.Length..]] = v;
                }

                Touch(k);
            }

            _stamp = 0;         // 다음 맞추기에서 트리를 새로 받습니다.
            SaveState();

            if (r != null)
            {
                Ack(r.Value, ackType, 0);
            }
        }
        catch (Exception ex)
        {
            // Any other failure, including a thrown server call, refuses a waiting callback with
            // StatusFailed.
            Log(ex);
            if (r != null)
            {
                Ack(r.Value, ackType, StatusFailed);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>이 기기의 기록.</summary>
    private static void Log(Exception ex)
    {
        // Appends one timestamped line per exception to cloud.log in StateDir; nothing here trims
        // the file.
        try
        {
            Directory.CreateDirectory(StateDir);
            File.AppendAllText(Path.Combine(StateDir, "cloud.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n");
        }
        catch
        {
            // 기록하지 못해도 하던 일은 계속합니다.
        }
    }

    /// <summary>
    /// One walked item. Size joins the high and low 32-bit halves, so high 1 and low 0 give
    /// 4,294,967,296 bytes, and Modified is in UTC.
    /// </summary>
    private sealed record Local(
        string Rel, string Full, bool IsDir, bool IsPlaceholder, bool InSync, bool Partial,
        uint Attributes, long Size, DateTime Modified);

    /// <summary>Cloud Files 콜백 한 건.</summary>
    private readonly record struct Request(
        long Connection, long TransferKey, long RequestKey, string Full, long FileSize);
}

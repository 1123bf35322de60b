/*
 * Periodically asks the update server for the latest version on the configured channel and
 * publishes each step through ServiceState. When allowed, it downloads, verifies and silently runs
 * the installer. ExecuteAsync waits two minutes after start and then runs every six hours.
 * RequestCheck and RequestInstall cut a wait short by releasing _wake, and RequestInstall also
 * lets one run install outside Auto mode. _busy stops runs from overlapping. Just before the
 * installer starts, UiLauncher.MarkForRelaunch leaves the marker that reopens the tray on the next
 * service start.
 */
using Syvenia.Core;
using System.Net;
using System.Net.Http;

namespace ValtaLio;

/// <summary>서버의 버전 매니페스트를 폴링해 새 버전을 설치한다.</summary>
public sealed class UpdateWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private readonly ServiceState _state;
    private readonly UpdateClient _client;
    private readonly ILogger<UpdateWorker> _log;
    /// <summary>
    /// Starts at zero, so a wait ends early only after a request released it. Several releases
    /// before one wait leave extra counts, and each of those ends a later wait at once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Held for a whole run; a run that cannot take it immediately returns instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private volatile bool _installRequested;

    public UpdateWorker(ServiceState state, UpdateClient client, ILogger<UpdateWorker> log)
    {
        _state = state;
        _client = client;
        _log = log;
    }

    /// <summary>지금 바로 한 번 확인(패널 버튼). 설치는 모드가 선택과 일치할 때만 진행한다.</summary>
    public void RequestCheck() => _wake.Release();

    /// <summary>다음 실행 대신 지금 설치까지 진행한다(패널 '지금 설치').</summary>
    public void RequestInstall()
    {
        _installRequested = true;
        _wake.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await WaitAsync(StartupDelay, ct);  // 부팅 직후에는 네트워크가 준비 안 됐을 수 있다
        while (!ct.IsCancellationRequested)
        {
            await RunOnceAsync(ct);
            await WaitAsync(Interval, ct);
        }
    }

    /// <summary>주기 또는 수동 실행 요청까지 기다린다.</summary>
    private async Task WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        // Shutdown cancellation is swallowed so the loop ends through its while condition. A
        // timeout returns false and is handled the same as a wake.
        try { await _wake.WaitAsync(delay, ct); } catch (OperationCanceledException) { }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        // The install request is consumed by this run even when the run then stops because the
        // mode is Off or another run holds _busy.
        var installNow = _installRequested;
        _installRequested = false;
        if (_state.UpdateMode == UpdateMode.Off) return;  // '껐다'는 사용자 선택 — 서버 확인도 안 한다
        if (!await _busy.WaitAsync(0, ct)) return;  // 이미 설치 단계면 재진입하지 않는다
        try
        {
            _state.SetUpdate(UpdateState.Checking, null, null);
            var latest = await _client.GetLatestAsync(_state.Channel, ct);
            // A server version equal to or older than the running one counts as current, so an
            // older build is never installed.
            if (latest.ParsedVersion <= AppInfo.Version)
            {
                _state.SetUpdate(UpdateState.Current, null, latest);
                return;
            }
            _state.SetUpdate(UpdateState.Available, $"새 버전 {latest.Version} 이 있습니다.", latest);
            // Only Auto mode, or a pending RequestInstall, continues past the Available state.
            if (_state.UpdateMode != UpdateMode.Auto && !installNow) return;  // '확인만'은 안내에서 멈춘다
            // 시험 실행(SYVENIA_DATA_DIR) 모드는 자기 갱신으로 설치 위치를 관리자 영역으로
            // 옮기지 않는다 — 설치는 사용자가 직접 하도록 안내에서 멈춘다.
            if (Environment.GetEnvironmentVariable("SYVENIA_DATA_DIR") != null)
            {
                _state.SetUpdate(UpdateState.Available,
                    $"새 버전 {latest.Version} 이 있습니다. (시험 실행이라 설치하지 않음)", latest);
                return;
            }

            _state.SetUpdate(UpdateState.Downloading, $"{latest.Version} 내려받는 중", null);
            ResetUpdatesDir();  // 이전 실패 잔재(같은 버전의 손상 파일)를 지워 항상 새로 내려받는다
            var path = await _client.DownloadAsync(latest, AppInfo.UpdatesDir, null, ct);
            // The file stays open with FileShare.Read through both checks and the installer start,
            // so no writer can open it in between. The same handle is passed to the signature
            // check.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash comparison ignores case, so upper- or lower-case hex from the manifest
                // both match.
                if (!string.Equals(Signing.Sha256Hex(fs), latest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("설치 파일 무결성 검증에 실패했습니다.");
                if (!Authenticode.UpdateAllowed(path, fs.SafeFileHandle))
                    throw new InvalidOperationException("설치 파일의 게시자 서명을 확인할 수 없습니다.");
                _state.SetUpdate(UpdateState.Installing, $"{latest.Version} 설치 중", null);
                _log.LogWarning("Syvenia {Version} 업데이트 설치를 시작합니다.", latest.Version);
                // 설치 전에 지금 돌고 있는 트레이를 기억한다. 서비스는 LocalSystem 이라 사용자
                // 세션에 직접 붙지 못하니 표식만 남기고, 서비스가 다시 시작하면 그때 띄운다.
                UiLauncher.MarkForRelaunch();
                // The installer is started and not awaited; the run ends right after. Reopening
                // the tray is left to the next service start.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- " +
                                $"/LOG=\"{Path.Combine(AppInfo.UpdatesDir, "install.log")}\"",
                    UseShellExecute = false,
                    WorkingDirectory = AppInfo.UpdatesDir,
                });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any error other than shutdown cancellation ends here, including a cancellation that
            // was not caused by ct, and leaves the state as Failed.
            _log.LogWarning(ex, "업데이트 확인 실패");
            // 배포 서버의 404 는 아직 공개된 버전이 없다는 뜻으로 알린다
            var message = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
                ? "아직 공개된 새 버전이 없습니다."
                : ex is HttpRequestException ? "업데이트 서버에 연결할 수 없습니다." : ex.Message;
            // A 404 is shown as no published version. Any other HTTP failure is shown as the
            // server being unreachable, and every other error shows the exception's own message.
            _state.SetUpdate(UpdateState.Failed, message, null);
        }
        finally
        {
            // Reached only after _busy was acquired, because the early returns before the try
            // never took it.
            _busy.Release();
        }
    }

    /// <summary>
    /// Deletes the whole folder recursively, including the previous run's install.log.
    /// </summary>
    private static void ResetUpdatesDir()
    {
        if (Directory.Exists(AppInfo.UpdatesDir)) Directory.Delete(AppInfo.UpdatesDir, true);
        Directory.CreateDirectory(AppInfo.UpdatesDir);
    }
}

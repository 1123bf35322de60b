/*
 * Talks to the update server named by the ServiceSettings UpdateServer setting, read again on each
 * call. Each channel has its manifest at {server}/{channel}/manifest.json, naming the version, the
 * installer's SHA-256, the installer file (relative to the manifest or a full address) and the
 * release notes. DownloadAsync saves the installer into the given folder; UpdateWorker checks its
 * hash and Authenticode signature on the saved file, with the file held open.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Syvenia.Core;
using ValtaLio.Config;

namespace ValtaLio;

/// <summary>채널의 최신 버전 정보 (서버의 manifest.json).</summary>
public sealed record UpdateManifest(string Version, string Sha256, string File, string? Notes = null)
{
    /// <summary>세 자리 버전 (AppInfo.Version 과 같은 모양). 1.4 는 1.4.0.</summary>
    [JsonIgnore]
    public System.Version ParsedVersion
    {
        get { var v = System.Version.Parse(Version); return new(v.Major, v.Minor, Math.Max(v.Build, 0)); }
    }

    /// <summary>매니페스트를 읽어 온 주소 — 설치 파일의 상대 주소를 여기에 붙인다.</summary>
    [JsonIgnore]
    public Uri? Source { get; init; }
}

/// <summary>업데이트 서버에서 매니페스트와 설치 파일을 받는다.</summary>
public sealed class UpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>채널의 매니페스트. 서버가 없다고 하면(404) HttpRequestException.</summary>
    public async Task<UpdateManifest> GetLatestAsync(string channel, CancellationToken ct)
    {
        var server = ServiceSettings.Load().UpdateServer.TrimEnd('/');
        var url = new Uri($"{server}/{Uri.EscapeDataString(channel)}/manifest.json");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var m = await Http.GetFromJsonAsync<UpdateManifest>(url, Signing.Json, timeout.Token);
        // 버전·해시·파일이 모두 있어야 쓸 수 있다.
        if (m is not { Version: { } v, Sha256.Length: 64, File.Length: > 0 } || !System.Version.TryParse(v, out _))
            throw new InvalidOperationException("업데이트 서버의 버전 정보가 올바르지 않습니다.");
        return m with { Source = url };
    }

    /// <summary>설치 파일을 dir 에 내려받아 경로를 돌려준다. progress 는 받은 바이트 수.</summary>
    public async Task<string> DownloadAsync(UpdateManifest m, string dir, IProgress<long>? progress, CancellationToken ct)
    {
        var url = m.Source is { } src ? new Uri(src, m.File) : new Uri(m.File);
        // 서버가 준 이름에서 경로는 버린다.
        var name = Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath));
        if (name.Length == 0) name = $"{AppInfo.Name}-{m.Version}-setup.exe";
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using var body = await res.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);
        var buf = new byte[256 * 1024];
        long total = 0;
        int n;
        while ((n = await body.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            progress?.Report(total += n);
        }
        return path;
    }
}

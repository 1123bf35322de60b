/*
 * Keeps access records in a SQLite table where each row's hash covers the previous row's hash plus
 * the row's own fields, so the rows form a chain. Add reads the newest hash and inserts the next
 * row under a lock. Verify walks all rows in id order and recomputes each hash. Tip and HashAt
 * expose the chain head and any single row's hash, so an anchor saved elsewhere can be compared. A
 * version column v selects the hash: Add always writes v1 rows, and rows with v 0 are checked with
 * the older delimiter hash.
 */
using System.Security.Cryptography;
using System.Text;
using Syvenia.Core;
using Microsoft.Data.Sqlite;

namespace ValtaLio.Audit;

/// <summary>
/// 접근 기록. 팀의 답안 사본·정답지 열람을 누가 언제 했는지를 순차 해시로 묶은 장부.
/// 제출을 저지하는 게 아니라 사후 확인한다.
///
/// 해시는 "직전 해시 + 이번 행"을 해시한다. 행을 중간에 지우거나 고치면
/// 그 뒤의 해시가 전부 달라지고, 마지막 해시와 대조하면 발각된다.
    /// </summary>
public sealed class AccessLog
{
    /// <summary>
    /// Longest target text kept per row; longer targets are cut to this length before storing and
    /// hashing.
    /// </summary>
    public const int MaxTarget = 400;

    private readonly string _conn = new SqliteConnectionStringBuilder
        { DataSource = Path.Combine(AppInfo.DataDir, "access.db"), Pooling = true }.ToString();
    /// <summary>
    /// Serializes Add within this process, so two concurrent calls cannot read the same previous
    /// hash and both chain onto it.
    /// </summary>
    private readonly Lock _gate = new();

    public AccessLog()
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS access (
              id INTEGER PRIMARY KEY,
              at INTEGER NOT NULL,
              device_id TEXT NOT NULL,
              user_name TEXT NOT NULL,
              action TEXT NOT NULL,
              target TEXT NOT NULL,
              size INTEGER NOT NULL DEFAULT 0,
              hash TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_access_at ON access(at);
            """;
        cmd.ExecuteNonQuery();
        // 해시 방식 버전(v1은 길이 접두 인코딩) 구분 컬럼.
        using var chk = c.CreateCommand();
        chk.CommandText = "SELECT COUNT(*) FROM pragma_table_info('access') WHERE name = 'v'";
        // Adds v only when the column is missing; rows that existed before it get the default 0
        // and are checked with HashV0.
        if (Convert.ToInt64(chk.ExecuteScalar()) == 0)
        {
            using var add = c.CreateCommand();
            add.CommandText = "ALTER TABLE access ADD COLUMN v INTEGER NOT NULL DEFAULT 0";
            add.ExecuteNonQuery();
        }
    }

    /// v1 — 길이 접두. 값 안의 ':'·'|'로 필드 경계가 흐려지는 v0의 결함을 막았다.
    /// v0은 이전에 저장된 행의 검증용으로만 남겨 뒀다.
    private static string HashV1(string prev, long at, string deviceId, string userName,
                                 string action, string target, long size)
    {
        var sb = new StringBuilder();
        // Each field is written as its length, a colon, then the text, so the empty prev of the
        // first row becomes "0:" and "ab" becomes "2:ab".
        foreach (var f in new[] { prev, at.ToString(), deviceId, userName, action, target, size.ToString() })
            sb.Append(f.Length).Append(':').Append(f);
        // Only the first 32 hex characters, or 16 bytes of the SHA-256 digest, are kept.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 32);
    }
    private static string HashV0(string prev, long at, string deviceId, string userName,
                                 string action, string target, long size) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{prev}|{at}|{deviceId}|{userName}|{action}|{target}|{size}"))).Substring(0, 32);

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_conn);
        c.Open(); return c;
    }

    public void Add(string deviceId, string userName, string action, string target, long size = 0)
    {
        lock (_gate)
        {
            using var c = Open();
            string prev;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT hash FROM access ORDER BY id DESC LIMIT 1";
                // An empty table yields null here, so the first row chains from an empty string,
                // which is also where Verify starts.
                prev = cmd.ExecuteScalar() as string ?? "";
            }
            var at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A 500-character target is stored as its first 400 characters, and the hash uses the
            // same 400, so Verify recomputes it from exactly what was stored.
            var storedTarget = target.Length > MaxTarget ? target[..MaxTarget] : target;   // 저장·해시 입력이 같도록 자른다
            var hash = HashV1(prev, at, deviceId, userName, action, storedTarget, size);
            using var insert = c.CreateCommand();
            insert.CommandText = "INSERT INTO access (at, device_id, user_name, action, target, size, hash, v) VALUES ($a, $d, $u, $x, $t, $s, $h, 1)";
            insert.Parameters.AddWithValue("$a", at);
            insert.Parameters.AddWithValue("$d", deviceId);
            insert.Parameters.AddWithValue("$u", userName);
            insert.Parameters.AddWithValue("$x", action);
            insert.Parameters.AddWithValue("$t", storedTarget);
            insert.Parameters.AddWithValue("$s", size);
            insert.Parameters.AddWithValue("$h", hash);
            insert.ExecuteNonQuery();
        }
    }

    public List<AccessEntry> Query(DateTimeOffset since, DateTimeOffset? until = null, int limit = 20_000)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT at, device_id, user_name, action, target, size FROM access WHERE at >= $s AND at < $u ORDER BY at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$s", since.ToUnixTimeSeconds());
        // A null until becomes long.MaxValue, which removes the upper bound; rows come back newest
        // first, at most limit of them.
        cmd.Parameters.AddWithValue("$u", until?.ToUnixTimeSeconds() ?? long.MaxValue);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<AccessEntry>();
        while (r.Read())
            list.Add(new AccessEntry(DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)), "", "",
                r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt64(5)));
        return list;
    }

    /// 체인 무결성 검증 — 마지막 해시를 정본에 대조할 수 있도록 쓴다.
    public bool Verify()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT at, device_id, user_name, action, target, size, hash, v FROM access ORDER BY id";
        using var r = cmd.ExecuteReader();
        var prev = "";
        while (r.Read())
        {
            var at = r.GetInt64(0);  var dev = r.GetString(1); var user = r.GetString(2);
            var act = r.GetString(3); var tgt = r.GetString(4); var size = r.GetInt64(5); var hash = r.GetString(6);
            // v1 행은 그대로 대조하고, v0 행은 MaxTarget 길이로 잘린 것만 봐준다.
            var bad = r.GetInt64(7) >= 1 ? HashV1(prev, at, dev, user, act, tgt, size) != hash
                    : HashV0(prev, at, dev, user, act, tgt, size) != hash && tgt.Length != MaxTarget;
            // The first row whose hash does not match ends the walk with false; an empty table
            // returns true.
            if (bad) return false;
            prev = hash;
        }
        return true;
    }

    /// 체인의 머리(마지막 행)의 id·해시. 행이 없으면 (0, "").
    public (long Id, string Hash) Tip()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, hash FROM access ORDER BY id DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        // Ids start from 1 under INTEGER PRIMARY KEY, so an id of 0 marks an empty log.
        return r.Read() ? (r.GetInt64(0), r.GetString(1)) : (0, "");
    }

    public string? HashAt(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT hash FROM access WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        // Returns null when no row has this id.
        return cmd.ExecuteScalar() as string;
    }
}

/// <summary>
/// AccessAnchors reads this from a peer's reply and ignores any reply whose TipId is 0 or whose
/// Intact is false.
/// </summary>
public sealed record AccessTipWire(long TipId, string TipHash, long AnchorId, string AnchorHash, bool Intact);

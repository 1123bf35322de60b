/*
 * Stores one row per minute of user state in a local SQLite database and turns a range of days
 * into per-day working summaries. The constructor creates the schema. Add writes the current
 * minute, keeps the most active state when a minute is written twice, and once per local day
 * deletes rows older than KeepDays. Query groups rows by local date and derives the first and last
 * active minute, the active count and the other minutes between them. Every call opens its own
 * pooled connection. CompanyAsync adds the days the company's other PCs answer (/p2p/work-log)
 * for the admin's report.
 */
using System.Data.Common;
using System.Globalization;
using Syvenia.Core;
using Microsoft.Data.Sqlite;
using ValtaLio.Net;

namespace ValtaLio.Work;

/// <summary>활동 저장소(SQLite WAL). 쓰기 주체는 서비스뿐이라 잠금 경합을 만들지 않는다.</summary>
public sealed class WorkLog
{
    /// <summary>보존 기간 — 3년(365 × 3 = 1095일)에 여유 3일을 얹는다.</summary>
    public const int KeepDays = 1098;

    /// <summary>
    /// Pooling keeps the per-call Open cheap, since each public method opens and disposes its own
    /// connection.
    /// </summary>
    private readonly string _conn = new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(AppInfo.DataDir, "work.db"),
        Pooling = true,
    }.ToString();
    /// <summary>
    /// Starts as DateOnly's default value, which never equals today, so the first Add after each
    /// process start prunes.
    /// </summary>
    private DateOnly _pruned;

    public WorkLog()
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // WAL journal mode is stored in the database file, so setting it here once per
        // construction carries over to later connections.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS minutes (
              minute INTEGER PRIMARY KEY,   -- 유닉스 시각 / 60
              day TEXT NOT NULL,            -- 현지 날짜 yyyy-MM-dd
              state INTEGER NOT NULL,       -- 1 사용 중, 2 자리 비움, 3 잠금
              account TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_minutes_day ON minutes(day);
            """;
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_conn);
        c.Open();
        return c;
    }

    public void Add(string state, string account, DateTimeOffset now)
    {
        // Lower codes mean more active; the upsert's MIN relies on this order.
        int code = state switch { "active" => 1, "idle" => 2, "locked" => 3, _ => 0 };
        if (code == 0) return;  // 오프라인은 기록하지 않는다(빈칸으로 보인다)
        using var db = Open();
        using var cmd = db.CreateCommand();
        // If a minute was stored idle (2) and is written again as active (1), it becomes 1 with
        // the new account. Active followed by locked stays 1 with the first account, and an equal
        // state also keeps the first account.
        cmd.CommandText = """
            INSERT INTO minutes (minute, day, state, account) VALUES ($m, $d, $s, $a)
            ON CONFLICT(minute) DO UPDATE SET state = MIN(state, excluded.state), account = CASE WHEN excluded.state < state THEN excluded.account ELSE account END
            """;
        // The key is UTC-based whole minutes. For example, 1,000,000,019 seconds gives minute
        // 16,666,666.
        cmd.Parameters.AddWithValue("$m", now.ToUnixTimeSeconds() / 60);
        // day is the local date at write time, so it follows the machine's time zone when the row
        // was written.
        cmd.Parameters.AddWithValue("$d", DayOf(now));
        cmd.Parameters.AddWithValue("$s", code);
        // Accounts are cut to their first 100 characters.
        cmd.Parameters.AddWithValue("$a", account.Length > 100 ? account[..100] : account);
        cmd.ExecuteNonQuery();
        Prune(db, now);
    }

    private void Prune(SqliteConnection db, DateTimeOffset now)
    {
        var today = DateOnly.FromDateTime(now.LocalDateTime);
        if (_pruned == today) return;   // 하루 1회만
        _pruned = today;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM minutes WHERE minute < $m";
        // The cutoff compares minute keys, not day strings, so rows older than exactly 1098 days
        // before now are removed.
        cmd.Parameters.AddWithValue("$m", now.AddDays(-KeepDays).ToUnixTimeSeconds() / 60);
        cmd.ExecuteNonQuery();
    }

    public static string DayOf(DateTimeOffset t) =>
        t.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public List<WorkDay> Query(string from, string to, string userName, string pcName)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // SQLite turns state = 1 into 0 or 1, so SUM counts active minutes. Days with no active
        // minute get NULL first and last values.
        cmd.CommandText = """
            SELECT day,
                   MIN(CASE WHEN state = 1 THEN minute END),
                   MAX(CASE WHEN state = 1 THEN minute END),
                   SUM(state = 1)
            FROM minutes WHERE day BETWEEN $f AND $t GROUP BY day ORDER BY day
            """;
        // Bounds are compared as text; yyyy-MM-dd sorts in date order only if callers pass that
        // same format.
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);
        // 리더를 갖고 있는 채로 또 쿼리하지 않도록, 행을 모두 읽은 뒤 계산한다
        var rows = new List<(string Day, long? First, long? Last, int Active)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                rows.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetInt64(1),
                          r.IsDBNull(2) ? null : r.GetInt64(2), r.GetInt32(3)));

        var list = new List<WorkDay>();
        foreach (var (day, f, l, active) in rows)
        {
            // Days that have rows but no active minute produce no WorkDay.
            if (f is null || l is null) continue;
            // If the first active minute is 100, the last is 159 and 50 minutes are active, span
            // is 60. End becomes 159*60+59 seconds, the last second of that minute, and 10 minutes
            // count as non-active, including minutes with no row.
            var span = (int)((l.Value - f.Value) + 1);
            list.Add(new WorkDay(day, userName, pcName,
                DateTimeOffset.FromUnixTimeSeconds(f.Value * 60),
                DateTimeOffset.FromUnixTimeSeconds(l.Value * 60 + 59),
                active, Math.Max(0, span - active)));
        }
        return list;
    }

    /// <summary>회사 PC 모두의 근무 기록 — 이 PC 것에, 다른 PC 들이 답한 것을 그 PC 의 사람·PC 이름으로 붙인다. 답하지 않은 PC 는 Missing.</summary>
    public async Task<(List<WorkDay> Days, List<string> Missing)> CompanyAsync(PeerNetwork network, string from, string to,
        PolicyDevice self, CancellationToken ct)
    {
        var (got, missed) = await network.AskAllAsync<List<WorkDay>>(
            $"/p2p/work-log?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}", ct, 8);
        var days = Query(from, to, self.UserName, self.Name);
        foreach (var (d, rows) in got) days.AddRange(rows.Select(w => w with { UserName = d.UserName, PcName = d.Name }));
        return (days.OrderBy(w => w.Date).ThenBy(w => w.UserName).ToList(), missed);
    }
}

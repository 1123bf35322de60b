/*
 * Polls the Windows Security event log on a timer and turns selected logon events into rows of a
 * local SQLite database. For an administrator, it also merges failure rows from this PC and its
 * peers into burst alerts. ExecuteAsync drives the loop: each interval it calls Tick, which reads
 * events after the saved record id through Read, filters and translates them with Parse, and
 * stores them with Insert. On a slower period it calls CollectAlertsAsync. The read position lives
 * in _state and is written to a JSON file after each tick, so a restart resumes there. When the
 * SYVENIA_LOGON_TEST variable names a file, events come from that JSON file and both timings
 * shrink.
 */
using System.Data.Common;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using Syvenia.Core;
using ValtaLio.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValtaLio.Audit;

///<summary>
///   Record Windows logons and logoffs into the database.
///
///   Only the Security log holds them, and the service runs as SYSTEM — under it the log reads unconditionally, with no
///   right to ask for. Polling every minute from the last record id keeps what time alone would drop: an event on the
///   minute's edge, and one logged while the service restarted. The first tick only takes a position — the whole
///   history need not be kept on top of what is being watched now.
///</summary>
public sealed class LogonLog(CompanyStore company, PeerNetwork peers, ILogger<LogonLog> log): BackgroundService
{
    ///<summary>
    ///   The company is bound to the Windows login. While on, every logon/logoff lands in <c>logon.db</c>, old ones go
    ///   on the next write. Off when <c>Rules.LogonLog</c> is off or the business feature check reports something
    ///   outstanding — then nothing ticks.
    ///</summary>
    public bool On => company.State == CompanyState.On && company.Rules.LogonLog && company.BusinessFeature() == null;

    ///<summary>Where reading stands — kept across restarts.</summary>
    private readonly State _state = JsonFile.Load<State>(StatePath) ?? new State();

    /// <summary>
    /// Loaded once at construction. When JsonFile.Load gives null, the fresh instance has Last 0
    /// and Started false, so the first On tick takes a position instead of reading.
    /// </summary>
    public sealed class State
    {
        ///<summary>The id of the last logon event examined — the poll reads only what comes after it.</summary>
        public long Last { get; set; }

        ///<summary>The position taken already — the first tick takes it whatever the log holds right here.</summary>
        public bool Started { get; set; }
    }

    /// <summary>
    /// The delay comes before the work, so the first tick runs one interval after start. Only
    /// cancellation ends the loop; a failure in Tick or in collection is logged and the loop goes
    /// on.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var interval  = TestFile == null ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(2);
        var collectEvery = TestFile == null ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(4);
        // MinValue makes the elapsed check pass on the first pass, so alerts are gathered right
        // after the first tick.
        var collected = DateTimeOffset.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                Tick();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogWarning(e, "Windows 로그인 기록 처리 실패");
            }

            // With 60 s ticks and a 2-minute period, the check fails one tick after a collection
            // and passes on the next. Alerts are therefore gathered about every second tick.
            if (DateTimeOffset.UtcNow - collected < collectEvery)
            {
                continue;
            }

            // Stamped before the call, so a collection that throws still waits a full period
            // before it is tried again.
            collected = DateTimeOffset.UtcNow;

            try
            {
                await CollectAlertsAsync(ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogWarning(e, "로그인 실패 모으기 실패");
            }
        }
    }

    /// <summary>
    /// Does one poll: it takes or resets the position, reads every record after _state.Last, keeps
    /// what Parse accepts and Insert stores, then persists the position.
    /// </summary>
    private void Tick()
    {
        //  Under a debug run the log is only taken when the test file is used — the real one is read under SYSTEM.
        if (TestFile == null && !System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
        {
            return;
        }

        // Clearing Started while off means turning back on takes a fresh position. Events logged
        // during the off time are then skipped rather than read.
        if (!On)
        {
            if (_state.Started)
            {
                _state.Started = false;
                Save();
            }

            return;
        }

        // The newest record id of any kind, read before the filtered read. On the first tick it
        // becomes the starting point.
        var latest = Latest();

        //  The first tick only takes the position — what the log held before it is not read.
        if (!_state.Started)
        {
            _state.Last    = latest;
            _state.Started = true;
            Save();
            return;
        }

        // Example: the saved Last is 9000 but the log now tops out at 120, so reading restarts
        // from 0.
        if (latest < _state.Last)
        {
            _state.Last = 0; //  The log was cleared (or moved to a machine where the ids start again) — read it all.
        }

        var written = 0;

        // Read yields at most 5000 events per call, and any beyond that come on the next tick.
        // Last advances over records that Parse rejects or Insert drops as duplicates, so they are
        // not read again.
        foreach (var (record, id, at, d) in Read(_state.Last))
        {
            // Max keeps the position from moving backwards if a record id arrives lower than one
            // already seen.
            _state.Last = Math.Max(_state.Last, record);
            var e = Parse(id, at, d);

            if (e != null && Insert(e))
            {
                written++;
            }
        }

        // Saved even when nothing was written, so progress over skipped records survives a
        // restart.
        Save();

        if (written > 0)
        {
            log.LogInformation("Windows 로그인 기록 {Count}건", written);
        }
    }

    private void Save()
    {
        try
        {
            // An IOException is swallowed; the position stays in memory and the next Save writes
            // it again.
            JsonFile.Save(StatePath, _state);
        }
        catch (IOException)
        {
        }
    }

    #region The log file

    //  The system and service accounts that log in mechanically dominate the log — without leaving them out the trail
    //  this is meant for drowns in noise. The local SYSTEM logs in every boot, a user session creates DWM/UMFD ones.
    private static readonly HashSet<string> SystemAccounts = new (StringComparer.OrdinalIgnoreCase)
    {
        "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE", "ANONYMOUS LOGON", "IUSR", "DefaultAccount", "WDAGUtilityAccount",
    };

    /// <summary>
    /// Matched against TargetDomainName; any account under one of these domains is treated as a
    /// system account.
    /// </summary>
    private static readonly HashSet<string> SystemDomains = new (StringComparer.OrdinalIgnoreCase)
    {
        "NT AUTHORITY", "NT SERVICE", "Window Manager", "Font Driver Host", "NT VIRTUAL MACHINE", "IIS APPPOOL",
    };

    ///<summary>
    ///   Read a log-in event the way a person looks at the Event Viewer — not as a pile of numbers in the machine's own
    ///   tongue. <c>null</c> is an event to set aside: a logoff of a kind not tracked, an event of no interest, or a
    ///   system account's log-in.
    ///</summary>
    public static LogonEvent? Parse(int id, DateTimeOffset at, IReadOnlyDictionary<string, string> d)
    {
        // A missing key and a null value both become "", so absent fields parse as empty rather
        // than throwing.
        string G(string k) => d.TryGetValue(k, out var v) ? v ?? "" : "";

        // A missing or non-numeric LogonType becomes 0. That matches none of the typed 4624/4634
        // arms, and for 4625 it leaves Method null.
        var type   = int.TryParse(G("LogonType"), out var t0) ? t0 : 0;
        var account = G("TargetUserName");
        var domain  = G("TargetDomainName");

        // Runs before the id switch, so it filters every kind alike, including failures, locks and
        // unlocks.
        if (IsSystemAccount(account, domain))
        {
            //  The account logs in too — but is no one's date of entering and leaving.
            return null;
        }

        return id switch
        {
            4624 when type == 7                 => new LogonEvent(at, "unlock", account, MethodText(type), null, null),
            4624 when type is 2 or 10 or 11     => new LogonEvent(at, "logon", account, MethodText(type),
                                                                  type == 10 ? Remote(G("IpAddress")) : null, null),
            4634 when type is 2 or 10 or 11     => new LogonEvent(at, "logoff", account, MethodText(type), null, null),
            4647                                => new LogonEvent(at, "logoff", account, null, null, null),
            4625                                => new LogonEvent(at, "fail", account, type > 0 ? MethodText(type) : null,
                                                                  Remote(G("IpAddress")), ReasonText(G("Status"), G("SubStatus"))),
            4800                                => new LogonEvent(at, "lock", account, null, null, null),
            4801                                => new LogonEvent(at, "unlock", account, null, null, null),
            _                                   => null, //  4634 of a service, a scheduled job and the like.
        };
    }

    /// <summary>
    /// Example: "PC01$" (trailing $), "DWM-3", "" and "-" are all system accounts, as is any
    /// account in an NT AUTHORITY domain.
    /// </summary>
    public static bool IsSystemAccount(string account, string domain) =>
        account.Length == 0 || account == "-" || SystemAccounts.Contains(account)
        || SystemDomains.Contains(domain) || account.StartsWith("DWM-", StringComparison.OrdinalIgnoreCase)
        || account.StartsWith("UMFD-", StringComparison.OrdinalIgnoreCase) || account.EndsWith('$');

    ///<summary>The kind of logon (LogonType) in Windows terms — not what the event id separately means.</summary>
    public static string MethodText(int type) => type switch
    {
        2  => "대화형",
        3  => "네트워크",
        4  => "예약 작업",
        5  => "서비스",
        7  => "잠금 해제",
        8  => "네트워크(평문)",
        9  => "다른 자격 증명",
        10 => "원격 데스크톱",
        11 => "캐시된 자격 증명",
        _  => $"종류 {type}",
    };

    ///<summary>
    ///   The failure code (SubStatus, else Status), spelled out — why a log-in was refused.
    ///</summary>
    public static string ReasonText(string status, string sub)
    {
        // SubStatus wins unless it is empty or "0x0". Example: sub "0x0" with status "0xC000006D"
        // uses the status.
        var code = sub is {Length: > 0} && !sub.Equals("0x0", StringComparison.OrdinalIgnoreCase) ? sub : status;

        // Lowercased first, so codes match in any case. An empty code gives the unknown text, and
        // an unlisted code is echoed inside the fallback text.
        return code.ToLowerInvariant() switch
        {
            "0xc000006a" => "비밀번호가 틀림",
            "0xc0000064" => "없는 사용자 이름",
            "0xc0000234" => "계정이 잠김",
            "0xc0000072" => "사용하지 않는 계정",
            "0xc000006f" => "로그인할 수 있는 시간이 아님",
            "0xc0000070" => "이 PC 에서 로그인할 수 없는 계정",
            "0xc0000071" => "비밀번호가 만료됨",
            "0xc0000193" => "계정이 만료됨",
            "0xc0000224" => "비밀번호를 바꿔야 함",
            "0xc000015b" => "허용되지 않은 로그인 방식",
            "0xc000006d" => "사용자 이름 또는 비밀번호가 틀림",
            "0xc0000133" => "PC 시계가 맞지 않음",
            "0xc000005e" => "로그인 서버를 찾을 수 없음",
            "" => "알 수 없음",
            _ => $"기타 ({code})",
        };
    }

    //  Only a real place to come from is written — the "-" on a console log-in and the local machine are no place.
    private static string? Remote(string ip) =>
        ip is {Length: > 0} and not "-" and not "127.0.0.1" and not "::1" ? ip : null;

    #endregion

    #region The database

    //  Rows older than this go on the first write of a day.
    public const int KeepDays = 1098;

    //  SYSTEM reads the Security log without any right to ask for it — the same for every running OS.
    public const string Channel = "Security";

    //  4624 log-on · 4625 failure · 4634 / 4647 log-off · 4800 / 4801 locked and unlocked.
    private static readonly int[] Ids = [4624, 4625, 4634, 4647, 4800, 4801];

    /// <summary>
    /// Pooling lets the fresh connection that Insert and Query open on every call reuse an
    /// underlying one.
    /// </summary>
    private readonly string _conn = new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(AppInfo.DataDir, "logon.db"),
        Pooling    = true,
    }.ToString();

    /// <summary>
    /// Set after the schema script succeeds, so each process runs the script once, on its first
    /// Open.
    /// </summary>
    private bool _dbReady;

    //  The day old rows were last deleted — taken at most once a day.
    private DateOnly _pruned;

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        if (!_dbReady)
        {
            Directory.CreateDirectory(AppInfo.DataDir);
        }

        var db = new SqliteConnection(_conn);
        db.Open();

        if (_dbReady)
        {
            return db;
        }

        using var cmd = db.CreateCommand();
        // WAL journaling is set with the schema. The day index serves Query's date-range filter.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS events (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              at INTEGER NOT NULL,          -- 유닉스 시각(초)
              day TEXT NOT NULL,            -- 현지 날짜 yyyy-MM-dd
              kind TEXT NOT NULL,           -- logon · logoff · fail · lock · unlock
              account TEXT NOT NULL,
              method TEXT, address TEXT, reason TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_events_day ON events(day);
            """;
        cmd.ExecuteNonQuery();
        _dbReady = true;
        return db;
    }

    ///<summary>Keep one event. <c>false</c> when it was already there — two sources describe one change.</summary>
    public bool Insert(LogonEvent e)
    {
        // Each insert opens and disposes its own connection.
        using var db = Open();

        // Stored in whole seconds, which sets the unit of the ±10 window below.
        var at = e.At.ToUnixTimeSeconds();

        //  Failures are all kept — their bursts are what the alerts count.
        if (e.Kind != "fail")
        {
            //  Two events may describe the same change within seconds — keep one row of it.
            using var dup  = db.CreateCommand();
            // Example: a logoff by one account at 1000 when a row of that kind and account exists
            // at 995 makes the count 1, and nothing is inserted.
            dup.CommandText = "SELECT COUNT(*) FROM events WHERE kind = $k AND account = $a AND at BETWEEN $f AND $t";
            dup.Parameters.AddWithValue("$k", e.Kind);
            dup.Parameters.AddWithValue("$a", e.Account);
            dup.Parameters.AddWithValue("$f", at - 10);
            dup.Parameters.AddWithValue("$t", at + 10);

            // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
            if ((long)dup.ExecuteScalar()! > 0)
            {
                return false;
            }
        }

        using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO events (at, day, kind, account, method, address, reason) VALUES ($at, $d, $k, $a, $m, $ip, $r)";
        cmd.Parameters.AddWithValue("$at", at);
        // The local date at insert time, in the same format as Day, so Query's text comparison on
        // day matches.
        cmd.Parameters.AddWithValue("$d", e.At.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$k", e.Kind);
        cmd.Parameters.AddWithValue("$a", e.Account.Length > 100 ? e.Account[..100] : e.Account);
        cmd.Parameters.AddWithValue("$m", (object?)e.Method ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ip", (object?)e.Address ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$r", (object?)e.Reason ?? DBNull.Value);
        cmd.ExecuteNonQuery();

        // Pruning runs only after a row was actually inserted.
        Prune(db);

        return true;
    }

    private void Prune(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        // Local calendar date. _pruned starts as the default DateOnly, so the first insert of a
        // process always prunes.
        var today = DateOnly.FromDateTime(DateTime.Now);

        if (_pruned == today)
        {
            return;
        }

        _pruned = today;

        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM events WHERE at < $at";
        // The cutoff is now minus 1098 days, in Unix seconds, compared with the at column.
        cmd.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.AddDays(-KeepDays).ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    ///<summary>The rows of one day range — newest first.</summary>
    public List<LogonEvent> Query(string from, string to, bool failsOnly, string pcName, string owner)
    {
        // The from and to values are yyyy-MM-dd strings, compared as text and inclusive. At most
        // 20000 rows are returned; id DESC orders rows from the same second.
        using var db = Open();

        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT at, kind, account, method, address, reason FROM events WHERE day BETWEEN $f AND $t"
                          + (failsOnly ? " AND kind = 'fail'" : "") + " ORDER BY at DESC, id DESC LIMIT 20000";
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);

        var list = new List<LogonEvent>();
        using var r = cmd.ExecuteReader();

        while (r.Read())
        {
            // Every row gets the given pcName and owner, since this database holds only this PC's
            // events.
            list.Add(new LogonEvent(
                DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), pcName, owner));
        }

        return list;
    }

    #endregion

    #region The Security log

    ///<summary>The local date of an instant, the way the rows carry it.</summary>
    private static string Day(DateTimeOffset t) => t.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    ///   Recent burst-of-failures alerts across the whole company's PCs — this PC's own, and what every other PC
    ///   saw, asked over the network. Only an administrator gets them.
    /// </summary>
    private async Task CollectAlertsAsync(CancellationToken ct)
    {
        // Off or not an administrator leaves no alerts, so RecentAlerts returns an empty list.
        if (!On || !company.IsAdmin)
        {
            lock (_gate) { _alerts = []; }
            return;
        }

        //  The last day — the dates it spans, yesterday and today, are asked for.
        var since = DateTimeOffset.UtcNow.AddDays(-1);
        // The two local dates cover the last 24 hours; rows from earlier on the first date are cut
        // by the At filter below.
        var yesterday = Day(since);
        var today = Day(DateTimeOffset.UtcNow);

        // First throws InvalidOperationException if this device is absent from the policy, and
        // ExecuteAsync logs it as a failed collection.
        var me = company.Policy.Devices.First(d => d.DeviceId == company.File.DeviceId);
        var fails = Query(yesterday, today, true, me.Name, me.UserName);

        // Only the answers are used; the second element of the returned pair is ignored.
        var (all, _) = await peers.AskAllAsync<List<LogonEvent>>(
            $"/p2p/logon-log?from={yesterday}&to={today}&fails=true", ct);

        foreach (var (d, peer) in all)
        {
            // Peer rows are stamped with the answering device's name and user, replacing whatever
            // they carried.
            fails.AddRange(peer.Select(e => e with {PcName = d.Name, Owner = d.UserName}));
        }

        var alerts = LogonText.Bursts(fails.Where(e => e.At >= since));

        // The list is swapped whole under the lock, so readers see either the old alerts or the
        // new ones.
        lock (_gate)
        {
            _alerts = alerts;
        }
    }

    ///<summary>The most recent alerts — re-found on a timer.</summary>
    private List<LogonAlert> _alerts = [];
    /// <summary>
    /// Guards _alerts between the collection loop and readers of RecentAlerts.
    /// </summary>
    private readonly Lock _gate = new ();

    public List<LogonAlert> RecentAlerts
    {
        // Returns a new list, so callers never hold the field that a later collection replaces.
        get { lock (_gate) { return [.. _alerts]; } }
    }

    //  Where a test stands in for the Event Viewer — reading the machine's own log would take the tester's real history
    //  and names of people, and needs a right only SYSTEM has.
    private static string? TestFile =>
        Environment.GetEnvironmentVariable("SYVENIA_LOGON_TEST") is {Length: > 0} file ? file : null;

    ///<summary>Position taken — without it a restart reads (and counts) everything again.</summary>
    private static string StatePath => Path.Combine(AppInfo.DataDir, "logonlog.json");

    /// <summary>
    /// The shape of one entry in the test file: record id, event id, time and named data values.
    /// </summary>
    public sealed record TestEvent(long Record, int Id, DateTimeOffset At, Dictionary<string, string> Data);

    /// <summary>
    /// Reloaded from disk on every call, so Latest and Read each see the file as it is at that
    /// moment.
    /// </summary>
    private static List<TestEvent> TestEvents() => JsonFile.Load<List<TestEvent>>(TestFile!) ?? [];

    /// <summary>
    /// Example: after 500 gives an XPath that selects any of the six ids with EventRecordID&gt;500.
    /// </summary>
    private static string Filter(long after)
    {
        var ids = string.Join(" or ", Ids.Select(i => $"EventID={i}"));

        return $"*[System[({ids}) and (EventRecordID>{after})]]";
    }

    /// <summary>
    /// In test mode this is the highest record id in the file, or 0 when it is empty.
    /// </summary>
    private static long Latest()
    {
        if (TestFile != null)
        {
            return TestEvents().Select(e => e.Record).DefaultIfEmpty(0).Max();
        }

        // Reading in reverse makes the first event returned the newest one. No filter is applied,
        // so it is the newest record of any id, and 0 for an empty log.
        using var reader = new EventLogReader(new EventLogQuery(Channel, PathType.LogName)
        {
            ReverseDirection = true,
        });
        using var e = reader.ReadEvent();
        return e?.RecordId ?? 0;
    }

    /// <summary>
    /// A lazy iterator: nothing is read until Tick enumerates it, and the reader is disposed when
    /// enumeration ends.
    /// </summary>
    private static IEnumerable<(long Record, int Id, DateTimeOffset At, Dictionary<string, string> Data)> Read(long after)
    {
        if (TestFile != null)
        {
            // Sorted by record id, so Tick's position moves up in order, just as it does with the
            // real log.
            foreach (var e in TestEvents().Where(e => e.Record > after).OrderBy(e => e.Record))
            {
                yield return (e.Record, e.Id, e.At, e.Data);
            }

            yield break;
        }

        using var reader = new EventLogReader(new EventLogQuery(Channel, PathType.LogName, Filter(after)));

        //  A Data element the log omits simply has no entry — a system account's logon carries no elevated-token flag
        //  at all, where an administrator's carries one. Read by name, not by position.
        var data = (XNamespace)"http://schemas.microsoft.com/win/2004/08/events/event";

        // Caps one call at 5000 events, counting ones whose XML fails; the rest follow on later
        // ticks.
        for (var n = 0; n < 5000; n++)
        {
            using var e = reader.ReadEvent();

            if (e == null)
            {
                yield break;
            }

            //  A record whose XML does not parse is set aside.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Only Data elements with a Name attribute are kept. A repeated name keeps the
                // last value.
                foreach (var v in XDocument.Parse(e.ToXml()).Descendants(data + "Data"))
                {
                    var name = v.Attribute("Name")?.Value;

                    if (name != null)
                    {
                        d[name] = v.Value;
                    }
                }
            }
            catch (System.Xml.XmlException)
            {
                // The bad record is not yielded, so it never reaches Tick's position update; later
                // records still move the position past it.
                continue;
            }

            // A missing record id becomes 0, and a missing creation time becomes the current time.
            yield return (e.RecordId ?? 0, e.Id, e.TimeCreated is {} c ? new DateTimeOffset(c) : DateTimeOffset.UtcNow, d);
        }
    }

    #endregion
}

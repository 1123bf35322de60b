/*
 * Stores direct and room chat messages in one SQLite table, using the peer column for either a
 * device or a room id, and records the room message's per-member delivery and read state in
 * room_out. Every public method opens its own pooled connection, runs one or a few statements, and
 * disposes it. Senders add outgoing rows, then later mark them delivered or read as peers report
 * back. Incoming rows are deduplicated by id, and Received fires when one is new or is nudged.
 * Outbox lookups check the stored messages, so a file is served only to a peer it was addressed
 * to.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Syvenia.Core;

namespace ValtaLio.Messages;
// SQLite store for chat messages and file messages. Each row is one
// message as seen from this account: outgoing or not, delivery state and a
// generated id used to deduplicate retransmissions. The store also
// keeps an `outbox` dir that is served to peers asking for a
// file we sent them.
public sealed class MessageStore
{
    /// <summary>
    /// Query reads columns by position, so this order must match the index order in Query and every
    /// hand-written SELECT list that is passed to it.
    /// </summary>
    private const string Cols = "id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at";
    /// <summary>
    /// Pooling lets the open-per-call pattern below reuse the underlying SQLite handles instead of
    /// reopening the file each time.
    /// </summary>
    private readonly string _conn = new SqliteConnectionStringBuilder { DataSource = Path.Combine(AppInfo.DataDir, "messages.db"), Pooling = true }.ToString();
    public string OutboxDir { get; } = Path.Combine(AppInfo.DataDir, "outbox");

    public event Action? Received; // fires whenever a new incoming message lands

    public MessageStore()
    {
        Directory.CreateDirectory(OutboxDir);
        using var db = Open();
        // WAL mode lets readers proceed while another connection writes. The IF NOT EXISTS clauses
        // make the constructor safe to run on every start.
        Exec(db, """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS messages (
              id TEXT PRIMARY KEY,
              peer TEXT NOT NULL,
              outgoing INTEGER NOT NULL,
              text TEXT NOT NULL,
              file_name TEXT,
              file_size INTEGER NOT NULL DEFAULT 0,
              file_token TEXT,
              sent_at INTEGER NOT NULL,
              read_at INTEGER,
              delivered INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_messages_peer ON messages(peer, sent_at);
            CREATE TABLE IF NOT EXISTS rooms (
              id TEXT PRIMARY KEY,
              name TEXT NOT NULL,
              members TEXT NOT NULL,
              owner TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS room_out (
              msg_id TEXT NOT NULL,
              device TEXT NOT NULL,
              delivered INTEGER NOT NULL DEFAULT 0,
              read_at INTEGER,
              PRIMARY KEY (msg_id, device)
            );
            CREATE INDEX IF NOT EXISTS idx_room_out_device ON room_out(device, delivered);
            """);
        var have = new HashSet<string>();
        using (var pc = db.CreateCommand()) { pc.CommandText = "PRAGMA table_info(messages)"; using var pr = pc.ExecuteReader(); while (pr.Read()) have.Add(pr.GetString(1)); }
        if (!have.Contains("sender")) Exec(db, "ALTER TABLE messages ADD COLUMN sender TEXT");
        if (!have.Contains("notice")) Exec(db, "ALTER TABLE messages ADD COLUMN notice INTEGER NOT NULL DEFAULT 0");
        if (!have.Contains("nudged_at")) Exec(db, "ALTER TABLE messages ADD COLUMN nudged_at INTEGER");
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it with using.
    /// </summary>
    private SqliteConnection Open() { var db = new SqliteConnection(_conn); db.Open(); return db; }

    /// <summary>
    /// Null arguments are bound as DBNull.Value so they become SQL NULL. The return value is the
    /// affected row count, which AddIncoming and Nudge use to detect whether anything changed.
    /// </summary>
    private static int Exec(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps rows positionally, so the SQL must select exactly the Cols columns in Cols order, or
    /// MCols in a join. Nullable columns are checked with IsDBNull, and 0/1 integers become bools.
    /// </summary>
    private static List<StoredMessage> Query(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<StoredMessage>();
        while (r.Read())
            list.Add(new StoredMessage(r.GetString(0), r.GetString(1), r.GetInt64(2) == 1, r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.GetInt64(5), r.IsDBNull(6) ? null : r.GetString(6),
                r.GetInt64(7), r.IsDBNull(8) ? null : r.GetInt64(8), r.GetInt64(9) == 1,
                r.IsDBNull(10) ? null : r.GetString(10), r.GetInt64(11) == 1,
                r.IsDBNull(12) ? null : r.GetInt64(12)));
        return list;
    }

    /// <summary>
    /// Every timestamp in the table is whole Unix seconds in UTC.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// The id is a fresh 32-character hex GUID. The row starts undelivered and unread, with no
    /// sender, so it shows up in Pending until MarkDelivered runs.
    /// </summary>
    public StoredMessage AddOutgoing(string peer, string text, string? fileName = null, long fileSize = 0, string? fileToken = null)
    {
        var m = new StoredMessage(Guid.NewGuid().ToString("N"), peer, true, text, fileName, fileSize, fileToken, Now(), null, false, null, false, null);
        using var db = Open();
        Exec(db, "INSERT INTO messages (id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at) VALUES ($i, $p, 1, $t, $fn, $fs, $ft, $s, NULL, 0, NULL, 0, NULL)",
            ("$i", m.Id), ("$p", peer), ("$t", text), ("$fn", fileName), ("$fs", fileSize), ("$ft", fileToken), ("$s", m.SentAt));
        return m;
    }

    /// <summary>
    /// The room id goes in the peer column. One room_out row is created per member other than self,
    /// and the transaction makes the message and all its delivery rows commit together or not at
    /// all.
    /// </summary>
    public StoredMessage AddOutgoingRoom(Room room, string self, string text, string? fileName, long fileSize, string? fileToken, bool notice)
    {
        var m = new StoredMessage(Guid.NewGuid().ToString("N"), room.Id, true, text, fileName, fileSize, fileToken, Now(), null, false, null, notice, null);
        using var db = Open();
        using var tx = db.BeginTransaction();
        Exec(db, "INSERT INTO messages (id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at) VALUES ($i, $p, 1, $t, $fn, $fs, $ft, $s, NULL, 0, NULL, $n, NULL)",
            ("$i", m.Id), ("$p", room.Id), ("$t", text), ("$fn", fileName), ("$fs", fileSize), ("$ft", fileToken), ("$s", m.SentAt), ("$n", notice ? 1 : 0));
        foreach (var device in room.Members.Where(d => d != self))
            Exec(db, "INSERT OR IGNORE INTO room_out (msg_id, device) VALUES ($i, $d)", ("$i", m.Id), ("$d", device));
        tx.Commit();
        return m;
    }

    // Stores a message some peer sent us; ignored if we already have it (the sender retries until we ack).
    // Received fires only for messages that were actually new.
    public void AddIncoming(string peer, string id, string text, string? fileName, long fileSize, string? fileToken, long sentAt, string? sender = null, bool notice = false)
    {
        using var db = Open();
        // A sentAt in the future is clamped to now, so for example now+3600 is stored as now,
        // which keeps such a message from staying at the bottom of sent_at orderings. Incoming
        // rows are stored as delivered.
        if (Exec(db, "INSERT OR IGNORE INTO messages (id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at) VALUES ($i, $p, 0, $t, $fn, $fs, $ft, $s, NULL, 1, $sd, $n, NULL)",
            ("$i", id), ("$p", peer), ("$t", text), ("$fn", fileName), ("$fs", fileSize), ("$ft", fileToken), ("$s", Math.Min(sentAt, Now())), ("$sd", sender), ("$n", notice ? 1 : 0)) > 0)
            Received?.Invoke();
    }

    // Outgoing messages this account has not had confirmed by the peer yet.
    public List<StoredMessage> Pending(string peer)
    {
        using var db = Open();
        // Results are oldest first, so retries resend in the original order.
        return Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE peer = $p AND outgoing = 1 AND delivered = 0 ORDER BY sent_at", ("$p", peer));
    }

    // Room messages this device hasn't been handed yet.
    public List<StoredMessage> PendingRoom(string device)
    {
        using var db = Open();
        // MCols qualifies every column, because delivered and read_at exist in both tables and
        // would be ambiguous unqualified.
        return Query(db, $"SELECT {MCols} FROM messages m JOIN room_out o ON o.msg_id = m.id WHERE o.device = $d AND o.delivered = 0 ORDER BY m.sent_at", ("$d", device));
    }
    /// <summary>
    /// Turns "id, peer, ..." into "m.id, m.peer, ...".
    /// </summary>
    private static readonly string MCols = string.Join(", ", Cols.Split(", ").Select(c => "m." + c));
    /// <summary>
    /// The message row becomes delivered only when no room_out row for it is still 0. For example,
    /// with three recipients and two delivered, it stays 0 until the third is delivered.
    /// </summary>
    public void MarkRoomDelivered(string id, string device)
    {
        using var db = Open();
        Exec(db, "UPDATE room_out SET delivered = 1 WHERE msg_id = $i AND device = $d", ("$i", id), ("$d", device));
        Exec(db, "UPDATE messages SET delivered = 1 WHERE id = $i AND NOT EXISTS (SELECT 1 FROM room_out WHERE msg_id = $i AND delivered = 0)", ("$i", id));
    }

    /// <summary>
    /// Builds one numbered parameter per id ($m0, $m1, ...) for the IN list. Empty input returns an
    /// empty map without touching the database. Ids that have no room_out rows, such as direct
    /// messages, are absent from the result.
    /// </summary>
    public Dictionary<string, List<Receipt>> Receipts(IEnumerable<string> ids)
    {
        var byMsg = new Dictionary<string, List<Receipt>>();
        var list = ids.ToList();
        if (list.Count == 0) return byMsg;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT msg_id, device, delivered, read_at FROM room_out WHERE msg_id IN (" + string.Join(",", list.Select((_, i) => $"$m{i}")) + ")";
        for (int i = 0; i < list.Count; i++) cmd.Parameters.AddWithValue($"$m{i}", list[i]);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (!byMsg.TryGetValue(r.GetString(0), out var got)) byMsg[r.GetString(0)] = got = new();
            got.Add(new(r.GetString(1), r.GetInt64(2) == 1, r.IsDBNull(3) ? null : r.GetInt64(3)));
        }
        return byMsg;
    }

    /// <summary>
    /// Loads every room and filters in memory. Null is returned when no room has that id.
    /// </summary>
    public Room? GetRoom(string id) => Rooms().FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Members are stored as a JSON array of strings. A stored JSON null becomes an empty list.
    /// </summary>
    public List<Room> Rooms()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id, name, members, owner FROM rooms";
        using var r = cmd.ExecuteReader();
        var list = new List<Room>();
        while (r.Read())
            list.Add(new Room(r.GetString(0), r.GetString(1),
                JsonSerializer.Deserialize<List<string>>(r.GetString(2)) ?? new() , r.GetString(3)));
        return list;
    }

    /// <summary>
    /// This upsert overwrites the name, members and owner. Existing room_out rows are untouched, so
    /// a membership change only affects messages sent afterward.
    /// </summary>
    public void SaveRoom(Room room)
    {
        using var db = Open();
        Exec(db, "INSERT INTO rooms (id, name, members, owner) VALUES ($i, $n, $m, $o) ON CONFLICT(id) DO UPDATE SET name = excluded.name, members = excluded.members, owner = excluded.owner",
            ("$i", room.Id), ("$n", room.Name), ("$m", JsonSerializer.Serialize(room.Members)), ("$o", room.Owner));
    }

    /// <summary>
    /// Only the first 50 ids are processed. A row is stamped only if it is incoming, unread, and
    /// from the caller, where the sender is the room member, or the peer for direct messages.
    /// Received fires only if at least one row changed.
    /// </summary>
    public bool Nudge(string from, IEnumerable<string> ids)
    {
        using var db = Open();
        int hit = 0;
        foreach (var id in ids.Take(50)) hit += Exec(db, "UPDATE messages SET nudged_at = $t WHERE id = $i AND outgoing = 0 AND read_at IS NULL AND COALESCE(sender, peer) = $f", ("$t", Now()), ("$i", id), ("$f", from));
        if (hit > 0) Received?.Invoke();
        return hit > 0;
    }

    public StoredMessage? LatestUnreadNotice()
    {
        using var db = Open();
        // Ranks by the later of the send time and the nudge time, so a notice sent at 100 and
        // nudged at 500 comes before one sent at 400.
        return Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE outgoing = 0 AND notice = 1 AND read_at IS NULL ORDER BY MAX(sent_at, COALESCE(nudged_at, 0)) DESC LIMIT 1").FirstOrDefault();
    }

    /// <summary>
    /// Matches by id alone, with no peer or direction check.
    /// </summary>
    public void MarkDelivered(string id)
    {
        using var db = Open();
        Exec(db, "UPDATE messages SET delivered = 1 WHERE id = $i", ("$i", id));
    }

    // The peer has read these of our outgoing messages.
    public void MarkReadOutgoing(string peer, IEnumerable<string> ids)
    {
        using var db = Open();
        // Only the first 500 ids are handled. A direct message matches the first update. A room
        // message matches only the second, because its messages row holds the room id as its peer.
        // The IS NULL guards keep the first read time.
        foreach (var id in ids.Take(500))
        {
            Exec(db, "UPDATE messages SET read_at = $r WHERE id = $i AND peer = $p AND outgoing = 1 AND read_at IS NULL", ("$r", Now()), ("$i", id), ("$p", peer));
            Exec(db, "UPDATE room_out SET read_at = $r, delivered = 1 WHERE msg_id = $i AND device = $p AND read_at IS NULL", ("$r", Now()), ("$i", id), ("$p", peer));
        }
    }

    // We read this peer's messages: returns (sender, id) pairs so the caller can tell each of them it happened.
    public List<(string Sender, string Id)> MarkReadIncoming(string peer)
    {
        using var db = Open();
        // For room messages the reply target is the member who sent the message, and for direct
        // messages it is the peer itself.
        var done = Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE peer = $p AND outgoing = 0 AND read_at IS NULL", ("$p", peer)).Select(m => (Sender: m.Sender ?? m.Peer, Id: m.Id)).ToList();
        foreach (var d in done) Exec(db, "UPDATE messages SET read_at = $r WHERE id = $i AND peer = $p AND outgoing = 0 AND read_at IS NULL", ("$r", Now()), ("$i", d.Id), ("$p", peer));
        return done;
    }

    public List<StoredMessage> Thread(string peer, int limit = 300)
    {
        using var db = Open();
        // Takes the newest `limit` rows and then reverses them. For example, with 1000 messages
        // and limit 300, the latest 300 are returned oldest first.
        var list = Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE peer = $p ORDER BY sent_at DESC LIMIT $l", ("$p", peer), ("$l", limit));
        list.Reverse();
        return list;
    }

    // Latest message plus unread count per peer, for the list view.
    public Dictionary<string, (StoredMessage Last, int Unread)> Summary()
    {
        using var db = Open();
        // The correlated subquery keeps each peer's newest rows. GROUP BY peer collapses a tie on
        // sent_at to one of them, so ToDictionary never sees a duplicate key.
        var last = Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages m WHERE sent_at = (SELECT MAX(sent_at) FROM messages x WHERE x.peer = m.peer) GROUP BY peer");
        var unread = new Dictionary<string, int>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT peer, COUNT(*) FROM messages WHERE outgoing = 0 AND read_at IS NULL GROUP BY peer";
            using var r = cmd.ExecuteReader();
            while (r.Read()) unread[r.GetString(0)] = r.GetInt32(1);
        }
        // Peers that have no unread incoming messages get an unread count of 0.
        return last.ToDictionary(m => m.Peer, m => (m, unread.GetValueOrDefault(m.Peer)));
    }

    public StoredMessage? Find(string id)
    {
        using var db = Open();
        return Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE id = $i", ("$i", id)).FirstOrDefault();
    }

    // Where a file for this peer+token lives in the outbox, or null if we never sent it to that peer.
    public string? OutboxFileFor(string peer, string token)
    {
        // Token comes off the wire as raw URL path; reject anything that isn't the 32 hex the
        // sender generates, so a crafted value can't walk Path.Combine out of the outbox.
        if (token.Length != 32 || !token.All(char.IsAsciiHexDigit)) return null;
        using var db = Open();
        // A file counts as known if a direct outgoing message to this peer carries the token, or
        // if a room message carrying it lists this peer in room_out.
        var known = Query(db, "SELECT id, peer, outgoing, text, file_name, file_size, file_token, sent_at, read_at, delivered, sender, notice, nudged_at FROM messages WHERE peer = $p AND outgoing = 1 AND file_token = $t", ("$p", peer), ("$t", token)).Count > 0
                || Query(db, $"SELECT {MCols} FROM messages m JOIN room_out o ON o.msg_id = m.id WHERE o.device = $p AND m.outgoing = 1 AND m.file_token = $t", ("$p", peer), ("$t", token)).Count > 0;
        // The token itself is the file name inside the outbox. The path is returned only when the
        // message check passes and the file exists.
        var path = Path.Combine(OutboxDir, token);
        return known && File.Exists(path) ? path : null;
    }
}

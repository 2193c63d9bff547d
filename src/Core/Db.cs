/*
 * Stores tracked usage in a single SQLite file: app rows, timed sessions, category rules, time
 * limits, alerts and JSON state, all through one connection opened in the constructor. Every
 * statement runs under `_gate`, and because a C# `lock` can be re-entered by the thread that holds
 * it, `Batch`, `EnsureApp` and the other multi-step methods can call `Exec` and `Scalar` while
 * already holding it. Sessions are millisecond ranges; the readers clip or filter them against a
 * `[from, to)` window with the shared `Overlap` clause. `DeleteRange` and `DeleteApp` run their
 * steps inside `Batch`, so a failure rolls back every step.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Hourglass.Core;

/// <summary>The database handle. Every access goes through one lock.</summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    private const string Overlap = "start_ms < @to AND end_ms > @from AND start_ms >= @from - 172800000";
    private readonly object _gate = new();

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets readers continue while a write is in progress, and busy_timeout makes a locked
        // database wait up to 5000 ms before the call fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // Tables are created only if missing, so opening an existing file leaves its data in
        // place.
        Exec(
            """
            CREATE TABLE IF NOT EXISTS apps (id INTEGER PRIMARY KEY AUTOINCREMENT, exe TEXT NOT NULL UNIQUE, name TEXT NOT NULL, path TEXT NOT NULL DEFAULT '', icon BLOB);
            CREATE TABLE IF NOT EXISTS sessions (id INTEGER PRIMARY KEY AUTOINCREMENT, start_ms INTEGER NOT NULL, end_ms INTEGER NOT NULL, app_id INTEGER NOT NULL,
                title TEXT NOT NULL DEFAULT '', site TEXT, private INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS sessions_start ON sessions (start_ms);
            CREATE INDEX IF NOT EXISTS sessions_app ON sessions (app_id, start_ms);
            CREATE TABLE IF NOT EXISTS rules (kind TEXT NOT NULL, key TEXT NOT NULL, category INTEGER NOT NULL, rating INTEGER NOT NULL, PRIMARY KEY (kind, key)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS limits (id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, key TEXT NOT NULL, minutes INTEGER NOT NULL, enabled INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);
            """);
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Does not take the lock; every caller must already hold `_gate` while the command runs. A
    /// null value is bound as `DBNull.Value`, which stores SQL NULL for nullable columns such as
    /// `site` and `icon`.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string Name, object Value)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string Name, object Value)[] args)
    {
        lock (_gate) using (var cmd = Cmd(sql, args)) cmd.ExecuteNonQuery();
    }

    private long Scalar(string sql, params (string Name, object Value)[] args)
    {
        // Returns 0 when the result is not a long, such as NULL or no row. Callers treat 0 as
        // "none", which works because AUTOINCREMENT ids start at 1.
        lock (_gate) using (var cmd = Cmd(sql, args)) return cmd.ExecuteScalar() is long v ? v : 0;
    }

    /// <summary>
    /// Holds the lock for the whole transaction, so no other thread's statements can run inside it.
    /// If `work` throws, the transaction is rolled back and the exception is rethrown. Calls must
    /// not be nested, because SQLite rejects a `BEGIN` while a transaction is already open.
    /// </summary>
    public void Batch(Action work)
    {
        lock (_gate)
        {
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    // State is a JSON blob keyed by name, any shape fits without migrations.
    public void SetState<T>(string key, T value) => Exec(
        "INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null both when the key is absent and when the stored JSON does not deserialize into
    /// `T`. Callers such as `LoadSettings` then fall back to a default.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            if (cmd.ExecuteScalar() is not string json) return null;
            try { return JsonSerializer.Deserialize<T>(json); } catch { return null; }
        }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <summary>
    /// The lookup and the insert share one lock, so two threads cannot both insert the same exe.
    /// `describe` runs only for an exe not yet stored, and it runs while the lock is held.
    /// </summary>
    public long EnsureApp(string exe, string path, Func<(string Name, byte[]? Icon)> describe)
    {
        lock (_gate)
        {
            long existing = Scalar("SELECT id FROM apps WHERE exe = @e", ("@e", exe));
            if (existing != 0) return existing;
            var (name, icon) = describe();
            using var cmd = Cmd(
                "INSERT INTO apps (exe, name, path, icon) VALUES (@e, @n, @p, @i); SELECT last_insert_rowid();",
                ("@e", exe), ("@n", name), ("@p", path), ("@i", icon));
            return cmd.ExecuteScalar() is long v ? v : 0;
        }
    }

    /// <summary>
    /// Keyed by app id so session rows can be resolved to their app; `Icon` is null when no icon
    /// was stored.
    /// </summary>
    public Dictionary<long, AppRow> Apps()
    {
        var map = new Dictionary<long, AppRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, exe, name, path, icon FROM apps");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                map[r.GetInt64(0)] = new AppRow
                {
                    Id = r.GetInt64(0), Exe = r.GetString(1), Name = r.GetString(2), Path = r.GetString(3),
                    Icon = r.IsDBNull(4) ? null : (byte[])r[4],
                };
        }
        return map;
    }

    public long InsertSession(long start, long end, long appId, string title, string? site, bool priv)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "INSERT INTO sessions (start_ms, end_ms, app_id, title, site, private) VALUES (@s, @e, @a, @t, @site, @p); SELECT last_insert_rowid();",
                ("@s", start), ("@e", end), ("@a", appId), ("@t", title), ("@site", site), ("@p", priv ? 1 : 0));
            return cmd.ExecuteScalar() is long v ? v : 0;
        }
    }

    /// <summary>
    /// Only the end, title and site change; start, app and private flag are fixed when the session
    /// is inserted.
    /// </summary>
    public void UpdateSession(long id, long end, string title, string? site) => Exec(
        "UPDATE sessions SET end_ms = @e, title = @t, site = @site WHERE id = @id",
        ("@e", end), ("@t", title), ("@site", site), ("@id", id));

    public void DeleteSession(long id) => Exec("DELETE FROM sessions WHERE id = @id", ("@id", id));

    // Every session overlapping the window, clipped to it. Overlap looks back at most 48h from the
    // window's start, so the start index bounds the scan.
    public List<Seg> Segs(long from, long to, long appId = 0)
    {
        var list = new List<Seg>();
        lock (_gate)
        {
            // An `appId` of 0 drops the app filter and returns all apps. `@a` is still bound but
            // not used.
            using var cmd = Cmd($"""
                SELECT id, start_ms, end_ms, app_id, site, private FROM sessions
                WHERE {Overlap}{(appId != 0 ? " AND app_id = @a" : "")} ORDER BY start_ms
                """, ("@from", from), ("@to", to), ("@a", appId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Seg(r.GetInt64(0), Math.Max(from, r.GetInt64(1)), Math.Min(to, r.GetInt64(2)), r.GetInt64(3),
                    r.IsDBNull(4) ? null : r.GetString(4), r.GetInt64(5) != 0));
        }
        return list;
    }

    public List<(string Title, long Ms)> TopTitles(long appId, long from, long to, int limit)
    {
        // Private collapses into one pseudo-title, otherwise it leaks as a table of its own domains.
        var list = new List<(string, long)>();
        lock (_gate)
        {
            // Each duration is clipped to the window before summing, so a session that crosses the
            // window edge counts only its part inside. Empty titles group under "(no title)".
            using var cmd = Cmd($"""
                SELECT CASE WHEN private = 1 THEN 'Private' WHEN title = '' THEN '(no title)' ELSE title END AS t, sum(min(end_ms, @to) - max(start_ms, @from)) AS ms
                FROM sessions WHERE {Overlap} AND app_id = @a GROUP BY t ORDER BY ms DESC LIMIT @n
                """, ("@from", from), ("@to", to), ("@a", appId), ("@n", limit));
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetString(0), r.GetInt64(1)));
        }
        return list;
    }

    // Streams every session in a range for export, no giant list in memory.
    public int ReadSessions(long from, long to, Action<long, long, string, string, string, string?, bool> each)
    {
        int n = 0;
        lock (_gate)
        {
            // Uses the plain overlap test without the lookback bound and does not clip times, so
            // exported rows keep their stored start and end. The LEFT JOIN keeps sessions whose
            // app row is gone, with an empty name and exe.
            using var cmd = Cmd("""
                SELECT s.start_ms, s.end_ms, coalesce(a.name, ''), coalesce(a.exe, ''), s.title, s.site, s.private
                FROM sessions s LEFT JOIN apps a ON a.id = s.app_id WHERE s.end_ms > @from AND s.start_ms < @to ORDER BY s.start_ms
                """, ("@from", from), ("@to", to));
            using var r = cmd.ExecuteReader();
            // `each` runs while the lock is held; it may call back into this class on the same
            // thread, but other threads wait until the export finishes.
            while (r.Read())
            {
                each(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                     r.IsDBNull(5) ? null : r.GetString(5), r.GetInt64(6) != 0);
                n++;
            }
        }
        return n;
    }

    public (long Rows, long OldestMs) SessionStats()
    {
        lock (_gate)
        {
            // On an empty table this returns (0, 0) because of the coalesce.
            using var cmd = Cmd("SELECT count(*), coalesce(min(start_ms), 0) FROM sessions");
            using var r = cmd.ExecuteReader();
            r.Read();
            return (r.GetInt64(0), r.GetInt64(1));
        }
    }

    // Erases a window exactly: straddling sessions are cut in two, like closing and reopening the app.
    public long DeleteRange(long from, long to)
    {
        // `n` is the number of sessions that overlapped the window before any change.
        long n = 0;
        Batch(() =>
        {
            n = Scalar("SELECT count(*) FROM sessions WHERE start_ms < @to AND end_ms > @from", ("@from", from), ("@to", to));
            // Must run before the trim below: once the straddler's end is set to `@from` it no
            // longer matches. Example with from=10 and to=20: a session 5–25 gains a copy 20–25
            // here and is then cut to 5–10.
            Exec("INSERT INTO sessions (start_ms, end_ms, app_id, title, site, private) SELECT @to, end_ms, app_id, title, site, private FROM sessions WHERE start_ms < @from AND end_ms > @to", ("@from", from), ("@to", to));
            Exec("UPDATE sessions SET end_ms = @from WHERE start_ms < @from AND end_ms > @from", ("@from", from));
            // A session 15–25 becomes 20–25. The straddler already ends at `@from`, so it is not
            // matched here.
            Exec("UPDATE sessions SET start_ms = @to WHERE start_ms < @to AND end_ms > @to AND start_ms >= @from", ("@from", from), ("@to", to));
            // Whatever remains inside the window, such as a session 12–18, is removed.
            Exec("DELETE FROM sessions WHERE start_ms >= @from AND end_ms <= @to", ("@from", from), ("@to", to));
        });
        return n;
    }

    /// <summary>
    /// Deletes the app's sessions and app row, plus any rules and limits keyed by its exe with kind
    /// 'app', and returns how many sessions were removed.
    /// </summary>
    public long DeleteApp(long appId, string exe)
    {
        long n = 0;
        Batch(() =>
        {
            n = Scalar("SELECT count(*) FROM sessions WHERE app_id = @a", ("@a", appId));
            Exec("DELETE FROM sessions WHERE app_id = @a", ("@a", appId));
            Exec("DELETE FROM apps WHERE id = @a", ("@a", appId));
            Exec("DELETE FROM rules WHERE kind = 'app' AND key = @e", ("@e", exe));
            Exec("DELETE FROM limits WHERE kind = 'app' AND key = @e", ("@e", exe));
        });
        return n;
    }

    public void DeleteAll()
    {
        // Rules, limits and state are kept. VACUUM runs after the transaction ends, because SQLite
        // cannot vacuum inside an open one.
        Batch(() => Exec("DELETE FROM sessions; DELETE FROM apps; DELETE FROM alerts;"));
        Exec("VACUUM");
    }

    public List<RuleRow> Rules()
    {
        var list = new List<RuleRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT kind, key, category, rating FROM rules");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new RuleRow(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3)));
        }
        return list;
    }

    /// <summary>
    /// Upsert: one rule per (kind, key); a repeat replaces the category and rating.
    /// </summary>
    public void SetRule(RuleRow rule) => Exec(
        "INSERT INTO rules (kind, key, category, rating) VALUES (@k, @key, @c, @r) ON CONFLICT(kind, key) DO UPDATE SET category = excluded.category, rating = excluded.rating",
        ("@k", rule.Kind), ("@key", rule.Key), ("@c", rule.Category), ("@r", rule.Rating));

    public List<LimitRow> Limits()
    {
        var list = new List<LimitRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, kind, key, minutes, enabled FROM limits ORDER BY id");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new LimitRow { Id = r.GetInt64(0), Kind = r.GetString(1), Key = r.GetString(2), Minutes = r.GetInt32(3), On = r.GetInt64(4) != 0 });
        }
        return list;
    }

    /// <summary>
    /// Keeps one limit per (kind, key). The replacement gets a new id and goes back to enabled
    /// through the column default.
    /// </summary>
    public void AddLimit(string kind, string key, int minutes)
    {
        Exec("DELETE FROM limits WHERE kind = @k AND key = @key", ("@k", kind), ("@key", key));
        Exec("INSERT INTO limits (kind, key, minutes) VALUES (@k, @key, @m)", ("@k", kind), ("@key", key), ("@m", minutes));
    }

    public void SetLimitOn(long id, bool on) => Exec("UPDATE limits SET enabled = @on WHERE id = @id", ("@on", on ? 1 : 0), ("@id", id));

    public void DeleteLimit(long id) => Exec("DELETE FROM limits WHERE id = @id", ("@id", id));

    // One alert per key: a key that is already stored is not added again.
    public bool AddAlert(string key, string title, string message)
    {
        lock (_gate)
        {
            // Check and insert share the lock, so the same key cannot be added twice from two
            // threads.
            if (Scalar("SELECT count(*) FROM alerts WHERE key = @k", ("@k", key)) > 0) return false;
            Exec("INSERT INTO alerts (ts, key, title, message) VALUES (@ts, @k, @t, @m)",
                ("@ts", Fmt.NowMs), ("@k", key), ("@t", title), ("@m", message));
            return true;
        }
    }

    // Returns the alerts not shown yet and marks them shown.
    public List<AlertRow> TakeUnshownAlerts()
    {
        var list = new List<AlertRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, ts, key, title, message FROM alerts WHERE shown = 0 ORDER BY id");
            // The reader is closed by its `using` before the UPDATE runs on the same connection.
            using (var r = cmd.ExecuteReader())
                while (r.Read()) list.Add(new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Title = r.GetString(3), Message = r.GetString(4) });
            // Rows are read in id order, so the last id is the largest. Marking every row up to it
            // covers the whole list, and the lock keeps new alerts from arriving between the read
            // and the update.
            if (list.Count > 0) Exec("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id));
        }
        return list;
    }

    /// <summary>
    /// Static and lock-free: it only adds the lengths of the main file and its WAL file, counting
    /// only files that exist.
    /// </summary>
    public static long FileSize()
    {
        long size = 0;
        foreach (var suffix in new[] { "", "-wal" })
        {
            var fi = new FileInfo(Paths.DbFile + suffix);
            if (fi.Exists) size += fi.Length;
        }
        return size;
    }
}

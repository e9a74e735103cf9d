/*
 * Stores and reads the automation host's persistent state in one SQLite file: triggers, flow watch
 * policies, per-project coordinators with their message inbox, and flow run history with per-run
 * log lines. The constructor builds the schema once, then every public method takes the same lock,
 * opens a fresh connection through Open, runs its statements and disposes the connection before
 * returning, so no connection outlives a call. Writes that touch several rows run in one
 * transaction so they commit together. Times go in as UTC round-trip text through FormatTime and
 * come back through ParseTime, while booleans are kept as 0/1 integers.
 */
using System.Globalization;
using System.Text.Json;
using Evrizo.Shared.Ade;
using Microsoft.Data.Sqlite;

namespace Evrizo.Ade.Host;

/// <summary>
/// The user's automation state: triggers, saved flow watches, the per-project coordinator and
/// its inbox, and the run + log history. One SQLite file under the root; every access opens,
/// uses, and disposes its own connection on a lock, with WAL journaling.
/// </summary>
public sealed class AutomationDatabase
{
    /// <summary>
    /// Full path of the database file, fixed at construction; every connection opens this same
    /// file.
    /// </summary>
    private readonly string file;
    /// <summary>
    /// Serializes all access through this instance, so two calls on it never hold connections at
    /// once; other instances or processes on the same file are held back only by SQLite locking and
    /// the busy timeout set in Open.
    /// </summary>
    private readonly object gate = new();

    public AutomationDatabase(string root)
    {
        // Creates the root folder if it is missing (an existing folder is left as is) so the first
        // connection can create the file inside it.
        Directory.CreateDirectory(root);
        file = Path.Combine(root, "automation.sqlite");
        Initialize();
    }

    private SqliteConnection Open()
    {
        // ReadWriteCreate makes the file on first use, and Pooling=false means disposing the
        // connection really closes the file handle instead of parking it in a pool.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        try
        {
            conn.Open();
            using var pragma = conn.CreateCommand();
            // WAL mode is stored in the file itself, so setting it again on each open just
            // confirms it; busy_timeout only lasts for this connection and makes a locked database
            // wait up to 5000 ms before failing.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    private void Initialize()
    {
        lock (gate)
        {
            using var conn = Open();
            // The schema check and the table creation share one transaction, so a failure partway
            // rolls everything back when the transaction is disposed uncommitted, and the next
            // start finds user_version still 0 and tries again.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "PRAGMA user_version";
            // A new SQLite file reports user_version 0; the script below ends by setting it to 1,
            // so later starts skip creation and a file already at 1 or higher is left untouched.
            if ((long)cmd.ExecuteScalar()! == 0)
            {
                cmd.CommandText = """
                    CREATE TABLE triggers (
                        id TEXT PRIMARY KEY,
                        project TEXT NOT NULL,
                        flow_path TEXT NOT NULL,
                        kind TEXT NOT NULL,
                        enabled INTEGER NOT NULL,
                        spec TEXT NOT NULL,
                        concurrency TEXT NOT NULL,
                        debounce_ms INTEGER NOT NULL,
                        max_failures INTEGER NOT NULL,
                        consecutive_failures INTEGER NOT NULL,
                        auto_paused INTEGER NOT NULL,
                        next_run_utc TEXT,
                        last_run_utc TEXT,
                        last_error TEXT
                    );
                    CREATE TABLE flow_watches (
                        project TEXT NOT NULL,
                        flow_path TEXT NOT NULL,
                        policy TEXT NOT NULL,
                        PRIMARY KEY (project, flow_path)
                    );
                    CREATE TABLE coordinators (
                        project TEXT PRIMARY KEY,
                        enabled INTEGER NOT NULL,
                        session_id TEXT,
                        checkin_spec TEXT NOT NULL,
                        next_checkin_utc TEXT,
                        last_checkin_utc TEXT,
                        automation_paused INTEGER NOT NULL
                    );
                    CREATE TABLE coordinator_inbox (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        project TEXT NOT NULL,
                        kind TEXT NOT NULL,
                        payload_json TEXT NOT NULL,
                        created_utc TEXT NOT NULL,
                        delivered INTEGER NOT NULL DEFAULT 0
                    );
                    CREATE TABLE flow_runs (
                        run_id TEXT PRIMARY KEY,
                        project TEXT NOT NULL,
                        flow_path TEXT NOT NULL,
                        flow_name TEXT NOT NULL,
                        state TEXT NOT NULL,
                        trigger_source TEXT NOT NULL,
                        trigger_id TEXT,
                        started_at TEXT NOT NULL,
                        finished_at TEXT,
                        elapsed_ms INTEGER,
                        error TEXT,
                        failed_node_id TEXT,
                        has_result INTEGER NOT NULL,
                        result_json TEXT,
                        snapshot_json TEXT NOT NULL
                    );
                    CREATE INDEX ix_flow_runs_project_started ON flow_runs(project, started_at DESC);
                    CREATE TABLE flow_logs (
                        run_id TEXT NOT NULL,
                        seq INTEGER NOT NULL,
                        timestamp TEXT NOT NULL,
                        level TEXT NOT NULL,
                        node_id TEXT,
                        message TEXT NOT NULL,
                        PRIMARY KEY (run_id, seq)
                    );
                    PRAGMA user_version=1;
                    """;
                cmd.ExecuteNonQuery();
            }
            // Committed on both paths, since the version read also ran inside the transaction.
            tx.Commit();
        }
    }

    // ---- triggers -----------------------------------------------------------------------

    public FlowTriggerView[] ListTriggers(string? project = null)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // A null project lists every trigger grouped by project; otherwise the project matches
            // case-insensitively, so "Demo" and "demo" return the same rows.
            cmd.CommandText = project is null
                ? "SELECT id,project,flow_path,kind,enabled,spec,concurrency,debounce_ms,max_failures,consecutive_failures,auto_paused,next_run_utc,last_run_utc,last_error FROM triggers ORDER BY project, flow_path, id"
                : "SELECT id,project,flow_path,kind,enabled,spec,concurrency,debounce_ms,max_failures,consecutive_failures,auto_paused,next_run_utc,last_run_utc,last_error FROM triggers WHERE project=$p COLLATE NOCASE ORDER BY flow_path, id";
            if (project is not null) cmd.Parameters.AddWithValue("$p", project);
            using var r = cmd.ExecuteReader();
            var list = new List<FlowTriggerView>();
            while (r.Read()) list.Add(ReadTrigger(r));
            return list.ToArray();
        }
    }

    /// <summary>
    /// Inserts a new trigger or updates an existing one with the same id. On update only the
    /// settings and run-state columns change; project, flow_path and kind keep the values from the
    /// first insert, so saving a view with a changed FlowPath under an old id does not move the
    /// trigger.
    /// </summary>
    public void UpsertTrigger(FlowTriggerView trigger)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO triggers (id,project,flow_path,kind,enabled,spec,concurrency,debounce_ms,max_failures,consecutive_failures,auto_paused,next_run_utc,last_run_utc,last_error)
                VALUES ($id,$project,$flow,$kind,$enabled,$spec,$conc,$deb,$maxf,$conf,$autop,$next,$last,$err)
                ON CONFLICT(id) DO UPDATE SET
                    enabled=excluded.enabled, spec=excluded.spec, concurrency=excluded.concurrency,
                    debounce_ms=excluded.debounce_ms, max_failures=excluded.max_failures,
                    consecutive_failures=excluded.consecutive_failures, auto_paused=excluded.auto_paused,
                    next_run_utc=excluded.next_run_utc, last_run_utc=excluded.last_run_utc, last_error=excluded.last_error
                """;
            cmd.Parameters.AddWithValue("$id", trigger.Id);
            cmd.Parameters.AddWithValue("$project", trigger.Project);
            cmd.Parameters.AddWithValue("$flow", trigger.FlowPath);
            cmd.Parameters.AddWithValue("$kind", trigger.Kind);
            cmd.Parameters.AddWithValue("$enabled", trigger.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$spec", trigger.Spec);
            cmd.Parameters.AddWithValue("$conc", trigger.Concurrency);
            cmd.Parameters.AddWithValue("$deb", trigger.DebounceMs);
            cmd.Parameters.AddWithValue("$maxf", trigger.MaxConsecutiveFailures);
            cmd.Parameters.AddWithValue("$conf", trigger.ConsecutiveFailures);
            cmd.Parameters.AddWithValue("$autop", trigger.AutoPaused ? 1 : 0);
            // FormatTime turns a null time into DBNull so the column stores SQL NULL, and any
            // other value into UTC round-trip text.
            cmd.Parameters.AddWithValue("$next", FormatTime(trigger.NextRunUtc));
            cmd.Parameters.AddWithValue("$last", FormatTime(trigger.LastRunUtc));
            // A null LastError is passed as DBNull because AddWithValue needs a non-null value;
            // the cast to object lets the ?? combine the two types.
            cmd.Parameters.AddWithValue("$err", (object?)trigger.LastError ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    public bool DeleteTrigger(string id)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM triggers WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            // True only when a row was removed; an unknown id deletes nothing and returns false
            // without throwing.
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    // ---- flow watches --------------------------------------------------------------------

    public FlowWatchRule[] ListWatches(string project)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Only the given project's rules, matched case-insensitively and sorted by flow path.
            cmd.CommandText = "SELECT project,flow_path,policy FROM flow_watches WHERE project=$p COLLATE NOCASE ORDER BY flow_path";
            cmd.Parameters.AddWithValue("$p", project);
            using var r = cmd.ExecuteReader();
            var list = new List<FlowWatchRule>();
            while (r.Read()) list.Add(new FlowWatchRule(r.GetString(0), r.GetString(1), r.GetString(2)));
            return list.ToArray();
        }
    }

    public string GetWatchPolicy(string project, string flowPath)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT policy FROM flow_watches WHERE project=$p COLLATE NOCASE AND flow_path=$f COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$p", project);
            cmd.Parameters.AddWithValue("$f", flowPath);
            // ExecuteScalar gives null when no row matches, which maps to "never"; this pairs with
            // SetWatch, which deletes the row instead of storing "never", so a missing row and a
            // "never" policy read the same.
            return cmd.ExecuteScalar() as string ?? "never";
        }
    }

    public void SetWatch(FlowWatchRule rule)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The compare is exact and case-sensitive: only the string "never" deletes, and any
            // other text, such as "Never", is stored as a policy.
            if (rule.Policy == "never")
            {
                // Removing the row is how "never" is stored, which keeps the table limited to
                // flows that are actually watched.
                cmd.CommandText = "DELETE FROM flow_watches WHERE project=$p COLLATE NOCASE AND flow_path=$f COLLATE NOCASE";
                cmd.Parameters.AddWithValue("$p", rule.Project);
                cmd.Parameters.AddWithValue("$f", rule.FlowPath);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // One row per (project, flow_path); saving again replaces only the policy.
                cmd.CommandText = """
                    INSERT INTO flow_watches (project,flow_path,policy) VALUES ($p,$f,$pol)
                    ON CONFLICT(project,flow_path) DO UPDATE SET policy=excluded.policy
                    """;
                cmd.Parameters.AddWithValue("$p", rule.Project);
                cmd.Parameters.AddWithValue("$f", rule.FlowPath);
                cmd.Parameters.AddWithValue("$pol", rule.Policy);
                cmd.ExecuteNonQuery();
            }
        }
    }

    // ---- coordinator + inbox -------------------------------------------------------------

    public CoordinatorView GetCoordinator(string project)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT project,enabled,session_id,checkin_spec,next_checkin_utc,last_checkin_utc,automation_paused FROM coordinators WHERE project=$p COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$p", project);
            using var r = cmd.ExecuteReader();
            // A project with no stored row gets a disabled default view built in memory; nothing
            // is written, so a later SaveCoordinator creates the row.
            return r.Read() ? ReadCoordinator(r) : new CoordinatorView(project, false);
        }
    }

    public CoordinatorView[] ListCoordinators()
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // No ORDER BY, so callers must not rely on the order of the returned coordinators.
            cmd.CommandText = "SELECT project,enabled,session_id,checkin_spec,next_checkin_utc,last_checkin_utc,automation_paused FROM coordinators";
            using var r = cmd.ExecuteReader();
            var list = new List<CoordinatorView>();
            while (r.Read()) list.Add(ReadCoordinator(r));
            return list.ToArray();
        }
    }

    /// <summary>
    /// Upserts the coordinator row keyed by project; on conflict every other column is overwritten
    /// from the view, including a null SessionId, which clears the stored session.
    /// </summary>
    public void SaveCoordinator(CoordinatorView view)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO coordinators (project,enabled,session_id,checkin_spec,next_checkin_utc,last_checkin_utc,automation_paused)
                VALUES ($p,$en,$sid,$spec,$next,$last,$paused)
                ON CONFLICT(project) DO UPDATE SET
                    enabled=excluded.enabled, session_id=excluded.session_id, checkin_spec=excluded.checkin_spec,
                    next_checkin_utc=excluded.next_checkin_utc, last_checkin_utc=excluded.last_checkin_utc,
                    automation_paused=excluded.automation_paused
                """;
            cmd.Parameters.AddWithValue("$p", view.Project);
            cmd.Parameters.AddWithValue("$en", view.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$sid", (object?)view.SessionId ?? DBNull.Value);
            // The column is NOT NULL, so a null spec is stored as an empty string and reads back
            // as "" rather than null.
            cmd.Parameters.AddWithValue("$spec", view.CheckInSpec ?? "");
            cmd.Parameters.AddWithValue("$next", FormatTime(view.NextCheckInUtc));
            cmd.Parameters.AddWithValue("$last", FormatTime(view.LastCheckInUtc));
            cmd.Parameters.AddWithValue("$paused", view.AutomationPaused ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appends a message to a project's inbox as undelivered. The AUTOINCREMENT id grows with each
    /// insert and gives the delivery order that ReadPendingInbox sorts by.
    /// </summary>
    public void EnqueueInbox(string project, string kind, string payloadJson)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO coordinator_inbox (project,kind,payload_json,created_utc,delivered) VALUES ($p,$k,$j,$c,0)";
            cmd.Parameters.AddWithValue("$p", project);
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$j", payloadJson);
            // Stamped here at insert time in UTC round-trip format, which is the form ParseTime
            // reads back in ReadPendingInbox.
            cmd.Parameters.AddWithValue("$c", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns undelivered items oldest first without marking them. Calling it twice returns the
    /// same items until their ids are passed to MarkInboxDelivered, so a caller that fails between
    /// the two calls sees them again.
    /// </summary>
    public CoordinatorInboxItem[] ReadPendingInbox(string project)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id,project,kind,payload_json,created_utc FROM coordinator_inbox WHERE project=$p COLLATE NOCASE AND delivered=0 ORDER BY id";
            cmd.Parameters.AddWithValue("$p", project);
            using var r = cmd.ExecuteReader();
            var list = new List<CoordinatorInboxItem>();
            while (r.Read())
                list.Add(new CoordinatorInboxItem(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), ParseTime(r.GetString(4))!.Value));
            return list.ToArray();
        }
    }

    public int CountPendingInbox(string project)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM coordinator_inbox WHERE project=$p COLLATE NOCASE AND delivered=0";
            cmd.Parameters.AddWithValue("$p", project);
            // SQLite count(*) comes back as a 64-bit integer, so it is converted to int here.
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    public void MarkInboxDelivered(long[] ids)
    {
        // An empty array returns before taking the lock or opening the file.
        if (ids.Length == 0) return;
        lock (gate)
        {
            using var conn = Open();
            // All ids are marked in one transaction, so either all or none are flagged if an
            // update fails; ids that match no row update nothing and are skipped without error.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE coordinator_inbox SET delivered=1 WHERE id=$id";
            // One command with one bound parameter is reused for every id; only its value changes
            // inside the loop.
            var p = cmd.Parameters.Add("$id", SqliteType.Integer);
            foreach (var id in ids)
            {
                p.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    // ---- runs + logs ---------------------------------------------------------------------

    public void SaveRun(FlowRunView run, FlowLogRow[] logs)
    {
        lock (gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // On conflict only the outcome columns change; project, flow path and name,
                // trigger source and id, and started_at keep the values from the first save of
                // this run_id.
                cmd.CommandText = """
                    INSERT INTO flow_runs (run_id,project,flow_path,flow_name,state,trigger_source,trigger_id,started_at,finished_at,elapsed_ms,error,failed_node_id,has_result,result_json,snapshot_json)
                    VALUES ($id,$p,$fp,$fn,$st,$ts,$tid,$sa,$fa,$el,$err,$fnode,$hr,$rj,$sj)
                    ON CONFLICT(run_id) DO UPDATE SET
                        state=excluded.state, finished_at=excluded.finished_at, elapsed_ms=excluded.elapsed_ms,
                        error=excluded.error, failed_node_id=excluded.failed_node_id, has_result=excluded.has_result,
                        result_json=excluded.result_json, snapshot_json=excluded.snapshot_json
                    """;
                cmd.Parameters.AddWithValue("$id", run.RunId);
                cmd.Parameters.AddWithValue("$p", run.Project);
                cmd.Parameters.AddWithValue("$fp", run.FlowPath);
                cmd.Parameters.AddWithValue("$fn", run.FlowName);
                cmd.Parameters.AddWithValue("$st", run.State);
                cmd.Parameters.AddWithValue("$ts", run.TriggerSource);
                cmd.Parameters.AddWithValue("$tid", (object?)run.TriggerId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$sa", run.StartedAt.ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$fa", FormatTime(run.FinishedAt));
                cmd.Parameters.AddWithValue("$el", (object?)run.ElapsedMs ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$err", (object?)run.Error ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$fnode", (object?)run.FailedNodeId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$hr", run.HasResult ? 1 : 0);
                cmd.Parameters.AddWithValue("$rj", (object?)run.ResultJson ?? DBNull.Value);
                // The whole view is also kept as JSON, and ListRecentRuns returns runs only from
                // this snapshot, so any field not in a column above still round-trips through it.
                cmd.Parameters.AddWithValue("$sj", JsonSerializer.Serialize(run));
                cmd.ExecuteNonQuery();
            }
            // With no logs, no second command is created and the transaction holds just the run
            // upsert.
            if (logs.Length > 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // INSERT OR REPLACE keyed on (run_id, seq) means that saving a line again with the
                // same seq overwrites it instead of failing, so a caller may resend lines already
                // saved.
                cmd.CommandText = "INSERT OR REPLACE INTO flow_logs (run_id,seq,timestamp,level,node_id,message) VALUES ($id,$seq,$ts,$lv,$nid,$msg)";
                var pId = cmd.Parameters.Add("$id", SqliteType.Text);
                var pSeq = cmd.Parameters.Add("$seq", SqliteType.Integer);
                var pTs = cmd.Parameters.Add("$ts", SqliteType.Text);
                var pLv = cmd.Parameters.Add("$lv", SqliteType.Text);
                var pNid = cmd.Parameters.Add("$nid", SqliteType.Text);
                var pMsg = cmd.Parameters.Add("$msg", SqliteType.Text);
                // The run id is the same for every line, so it is bound once before the loop.
                pId.Value = run.RunId;
                foreach (var log in logs)
                {
                    pSeq.Value = log.Seq;
                    pTs.Value = log.Timestamp.ToString("O", CultureInfo.InvariantCulture);
                    pLv.Value = log.Level;
                    // A log line with no node stores SQL NULL, which ReadLogs maps back to null.
                    pNid.Value = (object?)log.NodeId ?? DBNull.Value;
                    pMsg.Value = log.Message;
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns the project's most recent runs, newest first by started_at, built from the stored
    /// JSON snapshots.
    /// </summary>
    public FlowRunView[] ListRecentRuns(string project, int limit = 50)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT snapshot_json FROM flow_runs WHERE project=$p COLLATE NOCASE ORDER BY started_at DESC LIMIT $lim";
            cmd.Parameters.AddWithValue("$p", project);
            // The limit is clamped to 1..200, so 0 returns one run and 1000 returns at most 200.
            cmd.Parameters.AddWithValue("$lim", Math.Clamp(limit, 1, 200));
            using var r = cmd.ExecuteReader();
            var list = new List<FlowRunView>();
            while (r.Read())
            {
                var view = JsonSerializer.Deserialize<FlowRunView>(r.GetString(0));
                // A snapshot that deserializes to null (the JSON text null) is skipped, so the
                // array can be shorter than the row count.
                if (view is not null) list.Add(view);
            }
            return list.ToArray();
        }
    }

    /// <summary>
    /// Pages through one run's log lines in seq order. Offset counts rows, not seq values: with
    /// offset 100 and limit 50 it returns the 101st to 150th stored lines, whatever their seq
    /// numbers.
    /// </summary>
    public FlowLogRow[] ReadLogs(string runId, int offset, int limit)
    {
        lock (gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT seq,timestamp,level,node_id,message FROM flow_logs WHERE run_id=$id ORDER BY seq LIMIT $lim OFFSET $off";
            cmd.Parameters.AddWithValue("$id", runId);
            // The limit is clamped to 1..500 and a negative offset is treated as 0.
            cmd.Parameters.AddWithValue("$lim", Math.Clamp(limit, 1, 500));
            cmd.Parameters.AddWithValue("$off", Math.Max(0, offset));
            using var r = cmd.ExecuteReader();
            var list = new List<FlowLogRow>();
            while (r.Read())
                list.Add(new FlowLogRow(r.GetInt64(0), ParseTime(r.GetString(1))!.Value, r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4)));
            return list.ToArray();
        }
    }

    /// <summary>
    /// Maps one row of the ListTriggers SELECT by column position: the first four columns go to the
    /// constructor, and 0/1 integers become booleans. NULL time and error columns stay null.
    /// </summary>
    private static FlowTriggerView ReadTrigger(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3))
    {
        Enabled = r.GetInt32(4) != 0,
        Spec = r.GetString(5),
        Concurrency = r.GetString(6),
        DebounceMs = r.GetInt32(7),
        MaxConsecutiveFailures = r.GetInt32(8),
        ConsecutiveFailures = r.GetInt32(9),
        AutoPaused = r.GetInt32(10) != 0,
        NextRunUtc = r.IsDBNull(11) ? null : ParseTime(r.GetString(11)),
        LastRunUtc = r.IsDBNull(12) ? null : ParseTime(r.GetString(12)),
        LastError = r.IsDBNull(13) ? null : r.GetString(13)
    };

    /// <summary>
    /// Maps one row by column position; the SELECT lists in GetCoordinator and ListCoordinators
    /// must both keep this column order.
    /// </summary>
    private static CoordinatorView ReadCoordinator(SqliteDataReader r) => new(r.GetString(0), r.GetInt32(1) != 0)
    {
        SessionId = r.IsDBNull(2) ? null : r.GetString(2),
        CheckInSpec = r.GetString(3),
        NextCheckInUtc = r.IsDBNull(4) ? null : ParseTime(r.GetString(4)),
        LastCheckInUtc = r.IsDBNull(5) ? null : ParseTime(r.GetString(5)),
        AutomationPaused = r.GetInt32(6) != 0
    };

    /// <summary>
    /// Returns object so the result can go straight into AddWithValue: DBNull for a missing time,
    /// otherwise the value shifted to UTC and written with the "O" pattern. A time at +02:00 is
    /// moved back two hours and ends in +00:00.
    /// </summary>
    private static object FormatTime(DateTimeOffset? value) =>
        value is { } v ? v.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;

    /// <summary>
    /// Returns null instead of throwing when the text does not parse; RoundtripKind keeps the
    /// stored offset, and the result is normalized to UTC.
    /// </summary>
    private static DateTimeOffset? ParseTime(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value.ToUniversalTime() : null;
}

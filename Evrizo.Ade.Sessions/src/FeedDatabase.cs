/*
 * Keeps one session's feed in a SQLite file as JSON payloads keyed by row index, with triggers
 * that add one to a stored revision on every insert or update. FeedDatabase.Initialize builds the
 * schema on a fresh file, imports an older line-per-row JSON feed in the same transaction, and
 * reports the next index and the current revision. Write is the upsert that both classes share, so
 * writing an existing index replaces its payload. The read methods each open their own connection,
 * while FeedImport keeps one connection and transaction open across its Append and Replace calls
 * and commits only in Complete.
 */
using Microsoft.Data.Sqlite;
using Evrizo.Shared.Ade;
using System.Globalization;
using System.Text.Json;

namespace Evrizo.Ade.Sessions
{
    internal sealed class FeedDatabase(string directory)
    {
        internal const string FileName = "feed.sqlite";
        private readonly string file = Path.Combine(directory, FileName);

        public bool Exists => File.Exists(file);
        public SqliteConnection Open(SqliteOpenMode mode = default)
        {
            // With pooling off, disposing the connection closes the file instead of keeping it
            // open in a pool.
            SqliteConnection connection = new(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
            // If Open throws, the connection is disposed before the exception goes on, so the
            // caller never receives a half-built object.
            try { connection.Open(); return connection; }
            catch { connection.Dispose(); throw; }
        }

        public (int Count, long Revision) Initialize()
        {
            using SqliteConnection connection = Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version";
            long version = (long)command.ExecuteScalar()!;
            // A new SQLite file reports user_version 0; the script below sets it to 1, so later
            // calls skip creation.
            if (version == 0)
            {
                command.CommandText = """
                    CREATE TABLE rows (id INTEGER PRIMARY KEY, payload TEXT NOT NULL);
                    CREATE TABLE state (revision INTEGER NOT NULL);
                    INSERT INTO state VALUES (0);
                    CREATE TRIGGER appended AFTER INSERT ON rows BEGIN UPDATE state SET revision=revision+1; END;
                    CREATE TRIGGER patched AFTER UPDATE ON rows BEGIN UPDATE state SET revision=revision+1; END;
                    PRAGMA user_version=1;
                    """;
                command.ExecuteNonQuery();
                // The import runs inside the same uncommitted transaction, so if it throws, the
                // new schema is not committed either.
                ImportLegacy(command);
            }
            else if (version != 1)
            {
                throw new InvalidDataException("Unsupported ADE feed version.");
            }

            // The count is the highest id plus one, and 0 for an empty table; with ids 0, 1 and 4
            // it is 5.
            command.CommandText = "SELECT (SELECT coalesce(max(id)+1,0) FROM rows), revision FROM state";
            using SqliteDataReader reader = command.ExecuteReader();
            reader.Read();
            (int Count, long Revision) result = (reader.GetInt32(0), reader.GetInt64(1));
            reader.Close();
            transaction.Commit();
            return result;
        }

        private void ImportLegacy(SqliteCommand command)
        {
            string legacy = Path.Combine(directory, "feed.jsonl");
            if (!File.Exists(legacy))
            {
                return;
            }

            using FileStream source = File.OpenRead(legacy);
            using MemoryStream line = new();
            // Holds the next index that an append would use; a legacy row may repeat an earlier
            // index as a replacement or take exactly this one.
            int expected = 0;
            int value;
            // The file is split on '\n' byte by byte, and each line's bytes are collected in the
            // memory stream until the newline arrives.
            while ((value = source.ReadByte()) >= 0)
            {
                if (value != (int)'\n')
                {
                    line.WriteByte((byte)value);
                    continue;
                }

                // The buffer is rewound so the deserializer reads the whole collected line.
                line.Position = 0;
                // A line holding JSON null has no row and stops the import.
                FeedRow row = JsonSerializer.Deserialize<FeedRow>(line) ?? throw new InvalidDataException("Empty legacy feed row.");
                // The cast to uint also rejects negative indices: -1 becomes 4294967295, which is
                // larger than any expected value.
                if ((uint)row.Index > expected)
                {
                    throw new InvalidDataException("Invalid legacy feed index.");
                }
                // A repeated index goes through the upsert, so the last line for that index wins.
                Write(command, row);
                if (row.Index == expected)
                {
                    expected++;
                }
                // The buffer is truncated so the next line starts empty at position 0.
                line.SetLength(0);
            }
            // A trailing partial JSON row is ignored, preserving the old tolerance for interrupted writes.
        }

        internal static void Write(SqliteCommand command, FeedRow row)
        {
            // An insert fires the appended trigger and a conflict fires the patched trigger, so
            // each call adds exactly one to the revision.
            command.CommandText = "INSERT INTO rows(id,payload) VALUES ($id,$payload) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload";
            // The same command object is reused for many rows, so the previous row's parameters
            // have to be cleared first.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$id", row.Index);
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(row));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when there is no database file.
        /// </summary>
        public FeedMatch? Search(FeedSearch query, CancellationToken ct)
        {
            if (!Exists)
            {
                return null;
            }
            try
            {
                using SqliteConnection connection = Open(SqliteOpenMode.ReadOnly);
                using SqliteCommand command = connection.CreateCommand();
                // Rows are read newest first; Match only accepts a strictly higher score, so when
                // two rows tie the newer one is kept.
                command.CommandText = "SELECT json_extract(payload,'$.Text'),json_extract(payload,'$.Output'),json_extract(payload,'$.Kind'),json_extract(payload,'$.Status') FROM rows ORDER BY id DESC";
                using SqliteDataReader reader = command.ExecuteReader();
                FeedMatch? best = null;
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    string? kind = reader.GetString(2);
                    // A status is read only for End rows; for other kinds the Outcome stays null.
                    string? status = kind == FeedKind.End && !reader.IsDBNull(3) ? reader.GetString(3) : null;
                    for (int field = 0; field < 2; field++)
                    {
                        if (reader.IsDBNull(field))
                        {
                            continue;
                        }

                        string text = reader.GetString(field);
                        // When an End row's text is just its status, the readable label is
                        // searched instead, so queries match the text that is shown.
                        if (field == 0 && status is not null && text == status)
                        {
                            text = RoundStatus.Label(status);
                        }

                        FeedMatch? match = query.Match(text, best?.Score ?? -1);
                        if (match is null)
                        {
                            continue;
                        }

                        best = match with { Outcome = status };
                        // No later row can score higher than the maximum, so the search stops
                        // early.
                        if (query.IsBest(match))
                        {
                            return best;
                        }
                    }
                }
                return best;
            }
            catch (SqliteException) when (!Exists)
            {
                return null;
            }
        }

        public DateTimeOffset? ReadLastMessageUtc()
        {
            using SqliteConnection connection = Open(SqliteOpenMode.ReadOnly);
            using SqliteCommand command = connection.CreateCommand();
            // Picks the newest agent or user row that has a timestamp.
            command.CommandText = """
                SELECT json_extract(payload,'$.Timestamp') FROM rows
                WHERE json_extract(payload,'$.Kind') IN ('agent','user') AND json_extract(payload,'$.Timestamp') IS NOT NULL
                ORDER BY id DESC LIMIT 1
                """;
            // A NULL result, meaning no such row exists, gives null; otherwise the stored text is
            // parsed and converted to UTC.
            return command.ExecuteScalar() is string value
                ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).ToUniversalTime()
                : null;
        }

        public (int Index, FeedRow Row)? ReadFailedTurn()
        {
            using SqliteConnection connection = Open(SqliteOpenMode.ReadOnly);
            using SqliteCommand command = connection.CreateCommand();
            // The tail is the newest row other than a model or effort row, and preceding is the
            // last user or end row before it. A result appears only when the tail is an error End
            // directly preceded by a user prompt; an empty table gives no row.
            command.CommandText = """
                WITH tail AS (
                    SELECT id, payload FROM rows WHERE json_extract(payload,'$.Kind') NOT IN ('model','effort') ORDER BY id DESC LIMIT 1
                ), preceding AS (
                    SELECT payload FROM rows WHERE id < (SELECT id FROM tail) AND json_extract(payload,'$.Kind') IN ('user','end') ORDER BY id DESC LIMIT 1
                )
                SELECT tail.id, preceding.payload FROM tail, preceding
                WHERE json_extract(tail.payload,'$.Kind') = 'end' AND json_extract(tail.payload,'$.Status') = 'error'
                    AND json_extract(preceding.payload,'$.Kind') = 'user'
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            // Returns the tail's id together with the user row that started the failed round.
            return reader.Read()
                ? (reader.GetInt32(0), JsonSerializer.Deserialize<FeedRow>(reader.GetString(1))!)
                : null;
        }

        public FeedRow[] Page(int offset, int limit)
        {
            using SqliteConnection connection = Open();
            using SqliteCommand command = connection.CreateCommand();
            // The offset is compared with ids, not with row positions.
            command.CommandText = "SELECT payload FROM rows WHERE id >= $offset ORDER BY id LIMIT $limit";
            command.Parameters.AddWithValue("$offset", offset);
            command.Parameters.AddWithValue("$limit", limit);
            using SqliteDataReader reader = command.ExecuteReader();
            List<FeedRow> rows = [];
            while (reader.Read())
            {
                rows.Add(JsonSerializer.Deserialize<FeedRow>(reader.GetString(0))!);
            }
            return [.. rows];
        }
    }

    internal sealed class FeedImport : IFeedWriter, IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly SqliteTransaction transaction;
        private readonly SqliteCommand command;
        private int count;

        /// <summary>
        /// Deletes only the known feed files, leaves a linked directory untouched, and removes the
        /// directory only if nothing else is left in it.
        /// </summary>
        public static void Discard(string directory)
        {
            DirectoryInfo source = new(directory);
            if (!source.Exists || source.LinkTarget is not null)
            {
                return;
            }
            foreach (FileInfo file in source.EnumerateFiles())
            {
                if (file.Name is "feed.jsonl" or "rows.idx" or "indexed" or "feed.sqlite" or "feed.sqlite-journal")
                {
                    file.Delete();
                }
            }
            if (!source.EnumerateFileSystemInfos().Any())
            {
                source.Delete();
            }
        }

        public FeedImport(string directory)
        {
            Directory.CreateDirectory(directory);
            FeedDatabase database = new(directory);
            // Creation or import is committed on its own connection before this connection starts
            // its long-running transaction.
            database.Initialize();
            connection = database.Open();
            try
            {
                transaction = connection.BeginTransaction();
                command = connection.CreateCommand();
                command.Transaction = transaction;
            }
            catch
            {
                // If the transaction cannot be started, the connection is released before the
                // exception goes on.
                connection.Dispose();
                throw;
            }
        }

        public int Append(FeedRow row)
        {
            // Indices come from this instance's counter starting at zero, whatever Index the
            // caller set; the assigned index is returned.
            FeedDatabase.Write(command, row with { Index = count });
            return count++;
        }

        public void Replace(FeedRow row)
        {
            // Only indices that this instance has already appended can be replaced; the uint cast
            // rejects negative values.
            if ((uint)row.Index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(row));
            }
            FeedDatabase.Write(command, row);
        }

        /// <summary>
        /// Until this commit, rows written through this import stay in the open transaction.
        /// </summary>
        public void Complete() => transaction.Commit();
        public void Dispose()
        {
            command.Dispose();
            transaction.Dispose();
            connection.Dispose();
        }
    }
}

/*
 * Stores audio segments and holdings as rows in a SQLite database, writing each segment's PCM as a
 * WAV file in a blob directory and keeping that file's name in the row. The constructor creates
 * both directories, opens one connection that lives until Dispose, and runs the setup statements
 * before anything else can use it. Every public method that touches the connection takes the same
 * lock, so calls from several threads run one at a time on that connection. Trim links the two
 * stores: it drops rows and files by age, idle time and total file size, then deletes files that
 * no row names.
 */
using System.Text;
using Localization;
using Microsoft.Data.Sqlite;

namespace Accentuation;

public sealed class AudioCache : IDisposable
{
    private readonly SqliteConnection connection;
    private readonly TimeSpan maxAge;
    private readonly TimeSpan idleLimit;
    /// <summary>
    /// The only limit that can change after construction; it is read and written through
    /// Interlocked so MaxBytes can be set while Trim runs on another thread.
    /// </summary>
    private long maxBytes;

    public string DbPath { get; }

    public string BlobDirectory { get; }

    public TimeSpan MaxAge => this.maxAge;

    public TimeSpan IdleLimit => this.idleLimit;

    public long MaxBytes
    {
        get => Interlocked.Read(in this.maxBytes);
        // Negative values are clamped, so setting -5 stores 0 and the next Trim evicts until no
        // file bytes remain or it runs out of candidates.
        set => Interlocked.Exchange(ref this.maxBytes, Math.Max(0L, value));
    }

    private readonly object sync = new object();

    /// <summary>
    /// Defaults are 30 days for age, 14 days for idle time and 2147483648 bytes (2^31, 2 GiB) for
    /// total file size.
    /// </summary>
    public AudioCache(string directory, TimeSpan? maxAge = null, TimeSpan? idleLimit = null, long maxBytes = 2147483648L)
    {
        this.DbPath = Path.Combine(directory, StringTable.GetString561());
        this.BlobDirectory = Path.Combine(directory, StringTable.GetString562(), StringTable.GetString563());
        SqliteConnectionStringBuilder connectionStringBuilder;
        this.maxAge = maxAge ?? TimeSpan.FromDays(30.0);
        this.idleLimit = idleLimit ?? TimeSpan.FromDays(14.0);
        this.maxBytes = maxBytes;
        // CreateDirectory does nothing when the directory already exists, so reopening an existing
        // cache is fine; the blob directory sits two levels below it.
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(this.BlobDirectory);
        connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = this.DbPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        this.connection = new SqliteConnection(connectionStringBuilder.ToString());
        this.connection.Open();
        // The two setup statements run in this order before Migrate, whose statement runs on every
        // construction, including against databases that already ran it.
        this.Execute(StringTable.GetString564());
        this.Execute(StringTable.GetString565());
        this.Migrate();
    }

    private void Migrate()
    {
        this.Execute(StringTable.GetString566());
    }

    private void Execute(string sql)
    {
        using SqliteCommand command = this.connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public long Store(Holding holding, long? timestamp = null)
    {
        lock (this.sync)
        {
            // A holding carries no audio, so the row gets zeros for the audio fields and the same
            // placeholder blob name that segments without PCM get.
            return this.Insert(Mode.Standard, timestamp ?? Now(), holding.Title, holding.Code, holding.Amount, holding.Count, holding.Total, holding.Total, holding.Limit, holding.Ratio, 0, 0, StringTable.GetString22(), holding.Note, holding.IsEnabled);
        }
    }

    public long Store(AudioSegment segment, long? timestamp = null)
    {
        lock (this.sync)
        {
            // The placeholder stays when there is no PCM or the sample rate is not positive, so
            // such a segment is inserted without a file.
            string blobName = StringTable.GetString22();
            byte[]? pcm = segment.Pcm16;
            if (pcm != null && pcm.Length > 0 && segment.SampleRate > 0)
            {
                // The name combines a UTC timestamp with the first 8 characters of a new GUID,
                // which makes two segments stored in the same instant unlikely to collide.
                blobName = $"{(StringTable.GetString567())}{(DateTime.UtcNow.ToString(StringTable.GetString568()))}{(StringTable.GetString569())}{(Guid.NewGuid().ToString(StringTable.GetString570()).Substring(0, 8))}{(StringTable.GetString571())}";
                byte[] header = WavWriter.WriteWavHeader(segment.SampleRate, pcm.Length, false);
                using FileStream fileStream = File.Create(Path.Combine(this.BlobDirectory, blobName));
                fileStream.Write(header);
                fileStream.Write(pcm);
            }
            // The file is written before its row exists; if the insert throws, the file is deleted
            // and the exception rethrown, so a failed Store leaves no file without a row.
            try
            {
                return this.Insert(Mode.Alternate, timestamp ?? Now(), segment.Name, StringTable.GetString22(), 0.0, segment.SampleRate, segment.Channels, segment.BitsPerSample, segment.FrameCount, segment.Duration, segment.StartOffset, segment.EndOffset, blobName, segment.Format, false);
            }
            catch
            {
                this.DeleteBlob(blobName);
                throw;
            }
        }
    }

    /// <summary>
    /// Binds each argument to its named parameter and returns the statement's scalar result
    /// converted to Int64, which both Store overloads return.
    /// </summary>
    private long Insert(Mode mode, long timestamp, string text, string code, double amount, int sampleRate, int channels, int bitsPerSample, int frameCount, double duration, int startOffset, int endOffset, string blobName, string format, bool favorite)
    {
        using SqliteCommand command = this.connection.CreateCommand();
        command.CommandText = StringTable.GetString572();
        command.Parameters.AddWithValue(StringTable.GetString573(), (mode == Mode.Standard) ? StringTable.GetString575() : StringTable.GetString574());
        command.Parameters.AddWithValue(StringTable.GetString576(), timestamp);
        command.Parameters.AddWithValue(StringTable.GetString577(), text);
        // A lowercased copy of the text is bound separately; List lowercases its search term with
        // the same invariant rules.
        command.Parameters.AddWithValue(StringTable.GetString578(), text.ToLowerInvariant());
        command.Parameters.AddWithValue(StringTable.GetString579(), code);
        command.Parameters.AddWithValue(StringTable.GetString580(), amount);
        command.Parameters.AddWithValue(StringTable.GetString581(), sampleRate);
        command.Parameters.AddWithValue(StringTable.GetString582(), channels);
        command.Parameters.AddWithValue(StringTable.GetString583(), bitsPerSample);
        command.Parameters.AddWithValue(StringTable.GetString584(), frameCount);
        command.Parameters.AddWithValue(StringTable.GetString585(), duration);
        command.Parameters.AddWithValue(StringTable.GetString586(), startOffset);
        command.Parameters.AddWithValue(StringTable.GetString587(), endOffset);
        command.Parameters.AddWithValue(StringTable.GetString588(), blobName);
        command.Parameters.AddWithValue(StringTable.GetString589(), format);
        // The flag is stored as 1 or 0; List turns any nonzero value back into true.
        command.Parameters.AddWithValue(StringTable.GetString590(), favorite ? 1 : 0);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Builds the SQL from one fragment per supplied filter and binds parameters only for those
    /// filters; a search that is null or only whitespace counts as absent.
    /// </summary>
    public IReadOnlyList<Snapshot> List(Mode? mode = null, string? search = null, int limit = 200, long? since = null, long? until = null)
    {
        StringBuilder stringBuilder = new StringBuilder(StringTable.GetString591());
        if (mode.HasValue)
        {
            stringBuilder.Append(StringTable.GetString592());
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            stringBuilder.Append(StringTable.GetString593());
        }
        if (since.HasValue)
        {
            stringBuilder.Append(StringTable.GetString594());
        }
        if (until.HasValue)
        {
            stringBuilder.Append(StringTable.GetString595());
        }
        // The closing fragment is appended last; the text is built outside the lock because it
        // only touches locals.
        stringBuilder.Append(StringTable.GetString596());
        lock (this.sync)
        {
            using SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = stringBuilder.ToString();
            if (mode.HasValue)
            {
                command.Parameters.AddWithValue(StringTable.GetString573(), (mode == Mode.Standard) ? StringTable.GetString575() : StringTable.GetString574());
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The term is trimmed, lowercased and passed through EscapeLike, which also
                // rewrites the same text that is then placed on both sides of it.
                command.Parameters.AddWithValue(StringTable.GetString597(), StringTable.GetString598() + EscapeLike(search.Trim().ToLowerInvariant()) + StringTable.GetString598());
            }
            if (since.HasValue)
            {
                command.Parameters.AddWithValue(StringTable.GetString599(), since.Value);
            }
            if (until.HasValue)
            {
                command.Parameters.AddWithValue(StringTable.GetString600(), until.Value);
            }
            // The limit is clamped, so 0 becomes 1 and 10000 becomes 5000.
            command.Parameters.AddWithValue(StringTable.GetString601(), Math.Clamp(limit, 1, 5000));
            using SqliteDataReader reader = command.ExecuteReader();
            List<Snapshot> list = new List<Snapshot>();
            while (reader.Read())
            {
                // Columns are read by position 0 to 15, so the selected column order must match
                // this mapping; any mode text other than the Standard text maps to Alternate.
                list.Add(new Snapshot(reader.GetInt64(0), (reader.GetString(1) == StringTable.GetString575()) ? Mode.Standard : Mode.Alternate, reader.GetInt64(2), reader.GetString(3), reader.GetString(4), reader.GetDouble(5), reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9), reader.GetDouble(10), reader.GetInt32(11), reader.GetInt32(12), reader.GetString(13), reader.GetString(14), reader.GetInt32(15) != 0));
            }
            return list;
        }
    }

    /// <summary>
    /// Returns the full path only when the row has a nonempty blob name whose file still exists,
    /// and null otherwise, including when no row matches or the value is not a string.
    /// </summary>
    public string? PathFor(long id)
    {
        lock (this.sync)
        {
            using SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = StringTable.GetString602();
            command.Parameters.AddWithValue(StringTable.GetString603(), id);
            string? blobName = command.ExecuteScalar() as string;
            return (blobName != null && blobName.Length > 0 && File.Exists(Path.Combine(this.BlobDirectory, blobName))) ? Path.Combine(this.BlobDirectory, blobName) : null;
        }
    }

    public void Clear()
    {
        lock (this.sync)
        {
            // Rows go first, then every file matching the pattern is removed; a file that throws
            // IOException on deletion is left behind without error.
            this.Execute(StringTable.GetString604());
            foreach (string file in Directory.EnumerateFiles(this.BlobDirectory, StringTable.GetString605()))
            {
                this.DeleteBlob(Path.GetFileName(file));
            }
        }
    }

    /// <summary>
    /// All times are Unix milliseconds. The work runs in four phases under one lock: expiry, idle,
    /// size, then orphaned files. Each phase reads its candidates fully before acting on them.
    /// </summary>
    public (int entriesDeleted, int filesDeleted, long bytesFreed) Trim(long? now = null)
    {
        long current = now ?? Now();
        // For example, with current 1700000000000 and 30 days (2592000000 ms), the expiry cutoff
        // is 1697408000000.
        long expiryCutoff = current - (long)this.maxAge.TotalMilliseconds;
        long idleCutoff = current - (long)this.idleLimit.TotalMilliseconds;
        int entriesDeleted = 0;
        int filesDeleted = 0;
        long bytesFreed = 0L;
        lock (this.sync)
        {
            // The candidates are collected into a list first so the reader is disposed before the
            // per-row commands run on the same connection.
            List<(long, string)> expired = new List<(long, string)>();
            using (SqliteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = StringTable.GetString606();
                command.Parameters.AddWithValue(StringTable.GetString607(), expiryCutoff);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    expired.Add((reader.GetInt64(0), reader.GetString(1)));
                }
            }
            foreach (var (id, blobName) in expired)
            {
                using (SqliteCommand command = this.connection.CreateCommand())
                {
                    command.CommandText = StringTable.GetString608();
                    command.Parameters.AddWithValue(StringTable.GetString603(), id);
                    // entriesDeleted counts only this phase; the idle and size phases run a
                    // different per-row statement and never add to it.
                    entriesDeleted += command.ExecuteNonQuery();
                    if (this.TryDeleteBlob(blobName, out var size))
                    {
                        filesDeleted++;
                        bytesFreed += size;
                    }
                }
            }
            List<(long, string)> idle = new List<(long, string)>();
            using (SqliteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = StringTable.GetString609();
                command.Parameters.AddWithValue(StringTable.GetString607(), idleCutoff);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    idle.Add((reader.GetInt64(0), reader.GetString(1)));
                }
            }
            // Unlike the expiry phase, the file is removed here before the row statement runs.
            foreach (var (id, blobName) in idle)
            {
                if (this.TryDeleteBlob(blobName, out var size))
                {
                    filesDeleted++;
                    bytesFreed += size;
                }
                using SqliteCommand command = this.connection.CreateCommand();
                command.CommandText = StringTable.GetString610();
                command.Parameters.AddWithValue(StringTable.GetString603(), id);
                command.ExecuteNonQuery();
            }
            // The total comes from the files on disk, not from the database.
            long totalBytes = this.BlobBytes();
            if (totalBytes > this.MaxBytes)
            {
                List<(long, string)> oldest = new List<(long, string)>();
                using (SqliteCommand command = this.connection.CreateCommand())
                {
                    command.CommandText = StringTable.GetString611();
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        oldest.Add((reader.GetInt64(0), reader.GetString(1)));
                    }
                }
                foreach (var (id, blobName) in oldest)
                {
                    // The limit is re-read before each candidate. For example, with a 100 MB
                    // limit, a 130 MB total and candidates of 20 MB and 15 MB, the total drops to
                    // 110 and then 95, and the loop stops. A candidate whose file is missing frees
                    // nothing but its row statement still runs.
                    if (totalBytes <= this.MaxBytes)
                    {
                        break;
                    }
                    if (this.TryDeleteBlob(blobName, out var size))
                    {
                        filesDeleted++;
                        bytesFreed += size;
                        totalBytes -= size;
                    }
                    using SqliteCommand command = this.connection.CreateCommand();
                    command.CommandText = StringTable.GetString610();
                    command.Parameters.AddWithValue(StringTable.GetString603(), id);
                    command.ExecuteNonQuery();
                }
            }
            // Names compare ignoring case, so a file whose name differs only in case from a row's
            // blob name is kept.
            HashSet<string> referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = StringTable.GetString612();
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    referenced.Add(reader.GetString(0));
                }
            }
            // 120000 ms is two minutes; unreferenced files written more recently than that are
            // kept this pass.
            long orphanCutoff = current - 120000;
            foreach (string file in Directory.EnumerateFiles(this.BlobDirectory, StringTable.GetString605()))
            {
                string fileName = Path.GetFileName(file);
                if (referenced.Contains(fileName))
                {
                    continue;
                }
                try
                {
                    if (new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero).ToUnixTimeMilliseconds() > orphanCutoff)
                    {
                        continue;
                    }
                }
                catch (IOException)
                {
                    // A file whose write time cannot be read is skipped rather than deleted.
                    continue;
                }
                if (this.TryDeleteBlob(fileName, out var size))
                {
                    filesDeleted++;
                    bytesFreed += size;
                }
            }
        }
        return (entriesDeleted, filesDeleted, bytesFreed);
    }

    public (int entries, int favorites, long bytes) Stats()
    {
        lock (this.sync)
        {
            using SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = StringTable.GetString613();
            using SqliteDataReader reader = command.ExecuteReader();
            reader.Read();
            int entries = reader.GetInt32(0);
            // A null second column is reported as zero favorites; the byte count comes from the
            // files on disk.
            int favorites = (!reader.IsDBNull(1)) ? reader.GetInt32(1) : 0;
            return (entries, favorites, this.BlobBytes());
        }
    }

    /// <summary>
    /// A file that throws IOException while its length is read, such as one deleted after
    /// enumeration, adds nothing to the total.
    /// </summary>
    private long BlobBytes()
    {
        long total = 0L;
        foreach (string fileName in Directory.EnumerateFiles(this.BlobDirectory, StringTable.GetString605()))
        {
            try
            {
                total += new FileInfo(fileName).Length;
            }
            catch (IOException)
            {
            }
        }
        return total;
    }

    /// <summary>
    /// Returns false for an empty name, a missing file or an IOException; size is nonzero only when
    /// the file was measured and deleted.
    /// </summary>
    private bool TryDeleteBlob(string blobName, out long size)
    {
        size = 0L;
        if (blobName.Length == 0)
        {
            return false;
        }
        string path = Path.Combine(this.BlobDirectory, blobName);
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            size = new FileInfo(path).Length;
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            size = 0L;
            return false;
        }
    }

    /// <summary>
    /// Used where the outcome does not matter, such as cleanup after a failed insert.
    /// </summary>
    private void DeleteBlob(string blobName)
    {
        if (blobName.Length > 0)
        {
            TryDeleteBlob(blobName, out var _);
        }
    }

    private static string EscapeLike(string value)
    {
        return value.Replace(StringTable.GetString614(), StringTable.GetString615()).Replace(StringTable.GetString598(), StringTable.GetString616()).Replace(StringTable.GetString617(), StringTable.GetString618());
    }

    /// <summary>
    /// Unix milliseconds in UTC, the unit used by every stored timestamp and cutoff.
    /// </summary>
    private static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for any operation in progress before the connection
        // closes.
        lock (this.sync)
        {
            this.connection.Dispose();
        }
    }
}

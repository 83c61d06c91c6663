/*
 * Stores downloads and queues as JSON text in two SQLite tables keyed by id, over a single
 * connection opened in the constructor. Every read and write takes the same lock, so calls from
 * several threads run one command at a time. Loading deserializes row by row and skips rows that
 * fail. LoadAll records the number of skipped rows in UnreadableRows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeRen.Core.Download;
using MeldeRen.Core.Queue;
using Microsoft.Data.Sqlite;

namespace MeldeRen.Core.Storage;

/// <summary>
/// La lista de descargas y las colas, en SQLite (modo WAL). Cada fila guarda el registro como
/// JSON; una fila que ya no se lee se salta y se cuenta.
/// </summary>
public sealed class SqliteDownloadStore : IDisposable
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeldeRen", "downloads.db");

    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    readonly SqliteConnection _db;
    readonly Lock _lock = new();

    /// <summary>Filas que la última carga no pudo leer.</summary>
    public int UnreadableRows { get; private set; }

    public SqliteDownloadStore(string path)
    {
        // The database folder is created first, because SQLite cannot open a file in a folder that
        // does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        try
        {
            Execute("PRAGMA journal_mode=WAL;");
            Execute("CREATE TABLE IF NOT EXISTS downloads (id TEXT PRIMARY KEY, state TEXT NOT NULL);");
            Execute("CREATE TABLE IF NOT EXISTS queues (id TEXT PRIMARY KEY, queue TEXT NOT NULL);");
        }
        catch
        {
            // If setup fails, the connection is closed before rethrowing, since the caller never
            // gets an object to dispose.
            _db.Dispose();
            throw;
        }
    }

    void Execute(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<DownloadState> LoadAll()
    {
        var list = Load<DownloadState>("SELECT state FROM downloads;", out var bad);
        // Only LoadAll updates this count; LoadQueues discards its own.
        UnreadableRows = bad;
        return list;
    }

    public void Save(DownloadState state) => Upsert("downloads", "state", state.Id, JsonSerializer.Serialize(state, Json));

    public void Delete(Guid id) => Remove("downloads", id);

    public IReadOnlyList<DownloadQueue> LoadQueues() => Load<DownloadQueue>("SELECT queue FROM queues;", out _);

    public void SaveQueue(DownloadQueue queue) => Upsert("queues", "queue", queue.Id, JsonSerializer.Serialize(queue, Json));

    public void DeleteQueue(Guid id) => Remove("queues", id);

    List<T> Load<T>(string sql, out int unreadable) where T : class
    {
        var list = new List<T>();
        unreadable = 0;
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    // A row holding JSON null deserializes to null and counts as unreadable, the
                    // same as a row that throws.
                    if (JsonSerializer.Deserialize<T>(reader.GetString(0), Json) is { } item) list.Add(item);
                    else unreadable++;
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidCastException
                                             or ArgumentException or UriFormatException)
                {
                    unreadable++;
                }
            }
        }
        return list;
    }

    void Upsert(string table, string column, Guid id, string json)
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            // Table and column names come from constant strings in this class; the id and the JSON
            // are bound as parameters. An existing id has its JSON replaced, so Save serves both
            // new and changed records.
            cmd.CommandText = $"INSERT INTO {table} (id, {column}) VALUES ($id, $json) " +
                              $"ON CONFLICT(id) DO UPDATE SET {column} = excluded.{column};";
            // Ids are stored as Guid.ToString(), the same form Remove matches against.
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.Parameters.AddWithValue("$json", json);
            cmd.ExecuteNonQuery();
        }
    }

    void Remove(string table, Guid id)
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = $"DELETE FROM {table} WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        // Disposing under the lock waits for any command already running.
        lock (_lock) _db.Dispose();
    }
}

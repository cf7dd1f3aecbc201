/*
 * Loads and saves one JSON document of type T. Files with an older schema are upgraded step by
 * step through a caller-supplied migration chain. When the primary file can't be read, the store
 * falls back to a ".bak" copy. Saving goes through a temp file. Load sets WriteProtected when the
 * file on disk carries a newer schema than this code knows, and Save then refuses to write, so
 * Load should run before Save.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Stormbreak.Core.Persistence;

/// A versioned JSON file with atomic writes, a rolling backup and schema migrations.
public sealed class JsonDocumentStore<T> where T : class, new() {
    /// <summary>
    /// Turns a document of one schema version into the next version; TryRead writes the new
    /// SchemaVersion after each step.
    /// </summary>
    public delegate JsonObject Migration(JsonObject doc);

    private readonly string _path;
    private readonly int _currentSchema;
    /// <summary>
    /// Maps a source version to the step that upgrades it by one; a null step makes TryRead treat
    /// the file as unreadable.
    /// </summary>
    private readonly Func<int, Migration> _migrations;
    private readonly JsonTypeInfo<T> _typeInfo;

    /// Set when the file on disk came from a newer schema; saving is refused then.
    public bool WriteProtected { get; private set; }

    public JsonDocumentStore(string path, int currentSchema, JsonTypeInfo<T> typeInfo, Func<int, Migration> migrations = null) {
        _path = path;
        _typeInfo = typeInfo;
        _currentSchema = currentSchema;
        // Without migrations every version maps to null, so any file older than currentSchema
        // fails to read.
        _migrations = migrations ?? (_ => null);
    }

    public string PrimaryPath => _path;
    public string BackupPath => _path + ".bak";
    public string TempPath => _path + ".tmp";

    public LoadResult<T> Load() {
        WriteProtected = false;
        if (!File.Exists(_path) && !File.Exists(BackupPath))
            return new LoadResult<T>(new T(), LoadStatus.Defaults);

        var primary = TryRead(_path, out string error);
        if (primary.Document != null)
            return new LoadResult<T>(primary.Document, primary.Migrated ? LoadStatus.Migrated : LoadStatus.Loaded);

        // Stops before the backup is consulted, so a newer file is neither replaced nor copied to
        // .corrupt.
        if (primary.Newer) {
            WriteProtected = true;
            return new LoadResult<T>(new T(), LoadStatus.NewerSchema, "Save written by a newer version.");
        }

        var backup = TryRead(BackupPath, out _);
        Preserve(_path);
        if (backup.Document != null && !backup.Newer)
            return new LoadResult<T>(backup.Document, LoadStatus.RecoveredFromBackup,
                Path.GetFileName(_path) + " was damaged (" + error + "); restored the previous copy.");
        return new LoadResult<T>(new T(), LoadStatus.CorruptReset,
            Path.GetFileName(_path) + " was damaged and no backup was usable; defaults restored. The damaged file was kept as .corrupt.");
    }

    private (T Document, bool Migrated, bool Newer) TryRead(string path, out string error) {
        error = null;
        try {
            if (!File.Exists(path)) {
                error = "missing";
                return (null, false, false);
            }
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject node) {
                error = "not an object";
                return (null, false, false);
            }

            // A missing SchemaVersion counts as 1; with currentSchema 3, steps for versions 1 and
            // 2 run and the node ends stamped 3.
            int version = node["SchemaVersion"]?.GetValue<int>() ?? 1;
            if (version > _currentSchema) return (null, false, true);

            bool migrated = false;
            while (version < _currentSchema) {
                // The thrown exception is caught below and reported as a read failure, not
                // propagated.
                Migration step = _migrations(version) ?? throw new InvalidDataException($"no migration from schema {version}");
                node = step(node);
                version++;
                node["SchemaVersion"] = version;
                migrated = true;
            }

            T doc = JsonSerializer.Deserialize(node, _typeInfo);
            if (doc == null) {
                error = "empty document";
                return (null, false, false);
            }
            return (doc, migrated, false);
        } catch (Exception e) when (e is JsonException or InvalidDataException or InvalidOperationException or FormatException or IOException) {
            // The exception type name becomes the error text that Load places in the player
            // message.
            error = e.GetType().Name;
            return (null, false, false);
        }
    }

    /// Keeps a damaged file beside the original as .corrupt.
    private static void Preserve(string path) {
        try {
            // Overwrites any earlier .corrupt copy; copy failures are ignored so loading still
            // finishes.
            if (File.Exists(path)) File.Copy(path, path + ".corrupt", true);
        } catch (IOException) {
        }
    }

    /// Writes through a temp file and rolls the previous file into the backup;
    /// returns false when the file on disk is protected from this version.
    public bool Save(T doc) {
        if (WriteProtected) return false;

        // GetFullPath makes a bare file name resolve to the working directory, so dir is rarely
        // empty.
        string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(doc, _typeInfo);
        using (var stream = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
            stream.Write(bytes, 0, bytes.Length);
            // Flushes to disk before the swap, so an interrupted save leaves the old primary in
            // place.
            stream.Flush(true);
        }

        // Replace rolls the old primary into .bak; the very first save has nothing to roll, so no
        // backup exists until the second save.
        if (File.Exists(_path)) File.Replace(TempPath, _path, BackupPath, true);
        else File.Move(TempPath, _path);
        return true;
    }
}

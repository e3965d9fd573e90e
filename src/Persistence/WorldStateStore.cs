/*
 * Keeps one world's mod state as JSON in a folder under the BepInEx config path, named from the
 * sanitized world name and UID, and declares the DTO shapes for the journal and history files.
 * Open loads or creates the state and fills in missing lists. MarkDirty followed by Tick saves
 * once 30 seconds have accumulated, and Close saves and then clears the state. Every save fires
 * BeforeSave and then goes through WriteAtomic, and ReadJson falls back to the .bak copy that this
 * write leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Persistence
{
    [Serializable]
    public class JournalFileDto
    {
        public List<JournalDto> journals = new List<JournalDto>();
    }

    [Serializable]
    public class HistoryFileDto
    {
        public List<HistoryEntryDto> entries = new List<HistoryEntryDto>();
    }

    [Serializable]
    public class HistoryEntryDto
    {
        public long utcTicks;
        public int day;
        public string locationId;
        public string locationName;
        public string mode;
        public string result;
        public string detail;
        public int removed;
        public int spawned;
        public int duplicates;
        public string requestedBy;
    }

    /// <summary>
    /// Per-world persistence folder, atomic JSON persistence and dirty-based
    /// autosave. One folder per dedicated server world; a new world creates a
    /// new folder.
    /// </summary>
    internal sealed class WorldStateStore
    {
        /// <summary>
        /// Seconds of Tick time, accumulated only while dirty, before an automatic save.
        /// </summary>
        private const float AutoSaveSeconds = 30f;

        public string Folder { get; private set; }
        public WorldStateDto State { get; private set; }

        public string StatePath => Folder == null ? null : Path.Combine(Folder, "state.json");
        public string HistoryPath => Folder == null ? null : Path.Combine(Folder, "history.json");
        public string JournalPath => Folder == null ? null : Path.Combine(Folder, "journal.json");

        /// <summary>Called just before state is written so callers can refresh the dto.</summary>
        public event Action BeforeSave;

        private bool _dirty;
        /// <summary>
        /// Reset only by a successful save, so after a failed write the timer stays at or above the
        /// limit and the next Tick retries.
        /// </summary>
        private float _timer;

        public bool IsOpen => State != null;

        public void Open(string worldName, long worldUid)
        {
            // Example: world "My World!" with UID 42 gives the folder My_World__42.
            Folder = Path.Combine(Paths.ConfigPath, "Dorlatra.ValheimLocationRestorer", "worlds", Sanitize(worldName) + "_" + worldUid);
            Directory.CreateDirectory(Folder);

            // A missing or unreadable file yields null, so a fresh state is used. The name and UID
            // are then overwritten and null lists filled, so later code can use them without null
            // checks.
            State = ReadJson<WorldStateDto>(StatePath) ?? new WorldStateDto();
            State.worldName = worldName;
            State.worldUid = worldUid;
            if (State.cycle == null) State.cycle = new CycleStateDto();
            if (State.locations == null) State.locations = new List<LocationStateDto>();
            if (State.banners == null) State.banners = new List<BannerDto>();

            Log.Info("Estado do mundo carregado de " + Folder);
        }

        public void Close()
        {
            // Closing an unopened store does nothing; otherwise the state is saved before it is
            // cleared.
            if (State == null) return;
            SaveNow();
            State = null;
            Folder = null;
        }

        public void MarkDirty()
        {
            _dirty = true;
        }

        public void Tick(float deltaTime)
        {
            if (State == null || !_dirty) return;
            _timer += deltaTime;
            if (_timer >= AutoSaveSeconds) SaveNow();
        }

        public bool SaveNow()
        {
            if (State == null) return false;
            // A throwing BeforeSave handler is logged and the save still goes ahead with the
            // current dto.
            try { BeforeSave?.Invoke(); }
            catch (Exception ex) { Log.Exception("BeforeSave", ex); }

            State.savedUtcTicks = DateTime.UtcNow.Ticks;
            bool ok = WriteAtomic(StatePath, MiniJson.Serialize(State));
            if (ok)
            {
                _dirty = false;
                _timer = 0f;
            }
            return ok;
        }

        /// <summary>
        /// Reads a JSON file, falling back to its .bak copy when the primary
        /// file is missing or was corrupted.
        /// </summary>
        public static T ReadJson<T>(string path) where T : class, new()
        {
            // The primary file is tried first. A missing, blank or failing candidate, or one that
            // deserializes to null, moves on to the backup, and null is returned if neither yields
            // a value.
            string[] candidates = { path, path + ".bak" };
            foreach (string candidate in candidates)
            {
                try
                {
                    if (candidate == null || !File.Exists(candidate)) continue;
                    string json = File.ReadAllText(candidate, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(json)) continue;

                    T value = MiniJson.Deserialize<T>(json);
                    if (value != null)
                    {
                        if (candidate.EndsWith(".bak")) Log.Warn("Arquivo principal ilegível; usando backup " + candidate);
                        return value;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Falha ao ler " + candidate + ": " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>Atomic write: .tmp -> .bak -> final file.</summary>
        public static bool WriteAtomic(string path, string content)
        {
            if (string.IsNullOrEmpty(path)) return false;

            // The content is written completely to .tmp first, so a failure during the write
            // leaves the existing file untouched.
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            try
            {
                File.WriteAllText(tmp, content, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Move does not overwrite an existing target, so the old backup is
                    // deleted before the current file becomes the new backup.
                    if (File.Exists(bak)) File.Delete(bak);
                    File.Move(path, bak);
                }
                // If this final move fails, the previous content remains in .bak, where ReadJson
                // will find it.
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao gravar " + path + ": " + ex.Message);
                return false;
            }
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "world";
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Any character other than a letter, a digit, '-' or '_' becomes '_', so the world
                // name can be used in a folder name.
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return sb.ToString();
        }
    }
}

/*
 * Keeps named presets per aircraft key, plus one last-used preset per key, in one JSON file read
 * and written with Newtonsoft.Json. Load fills the in-memory PresetFile, and every query and
 * change works on that copy. Save always rewrites the whole file from it. Upsert and Delete save
 * at once, while SetLast only marks the store dirty until FlushIfDirty runs. Load must come first,
 * because a save before it writes the empty default over the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace LoadoutPresets
{
    public class PresetStore
    {
        public readonly string FilePath;
        PresetFile data = new PresetFile();

        public PresetStore(string path) { FilePath = path; }

        public void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                // A file holding only the JSON null deserialises to null and is replaced by an
                // empty PresetFile. The next two lines add any dictionary missing from the JSON,
                // so other methods can index them without null checks.
                data = JsonConvert.DeserializeObject<PresetFile>(File.ReadAllText(FilePath)) ?? new PresetFile();
                data.Presets ??= new Dictionary<string, List<PresetData>>();
                data.Last ??= new Dictionary<string, PresetData>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to read {FilePath}, starting empty (old file kept as .bad): {e.Message}");
                // The unreadable file is copied aside, overwriting any older .bad copy. If the
                // copy itself fails, that is ignored and loading still falls back to empty data.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
                data = new PresetFile();
            }
        }

        // Atomic: write temp then replace, so a crash mid-write can't truncate the file.
        public void Save()
        {
            try
            {
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(data, Formatting.Indented));
                // File.Replace needs an existing destination, so the very first save moves the
                // temp file into place instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to write {FilePath}: {e.Message}");
            }
        }

        public List<PresetData> GetPresets(string aircraftKey)
        {
            // A missing key gets a new empty list that is stored in memory but not saved. The list
            // returned is the live one that Save serialises.
            if (!data.Presets.TryGetValue(aircraftKey, out var list))
            {
                list = new List<PresetData>();
                data.Presets[aircraftKey] = list;
            }
            return list;
        }

        // Stored sorted by name so the list order never jumps around.
        public void Upsert(string aircraftKey, PresetData preset)
        {
            var list = GetPresets(aircraftKey);
            // Names match without regard to case, so saving "Strike" over "strike" replaces that
            // entry, and the stored name takes the new casing.
            int i = list.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) list[i] = preset;
            else list.Add(preset);
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        public bool Delete(string aircraftKey, string name)
        {
            int removed = GetPresets(aircraftKey).RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) Save();
            return removed > 0;
        }

        public PresetData GetLast(string aircraftKey)
        {
            return data.Last.TryGetValue(aircraftKey, out var p) ? p : null;
        }

        // The last-used row is rewritten often, so it batches: mark dirty and flush later
        // instead of writing the whole file each time.
        public void SetLast(string aircraftKey, PresetData preset)
        {
            data.Last[aircraftKey] = preset;
            // DirtySince is stamped only when the store goes from clean to dirty, so it holds the
            // unscaled time of the oldest unsaved change.
            if (!Dirty) DirtySince = Time.unscaledTime;
            Dirty = true;
        }

        public void FlushIfDirty()
        {
            if (!Dirty) return;
            Dirty = false;
            Save();
        }

        public bool Dirty { get; private set; }
        public float DirtySince { get; private set; }
    }
}

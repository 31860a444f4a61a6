using System;
using System.Collections.Generic;

namespace LoadoutPresets
{
    /// <summary>One saved loadout: fuel, livery and the weapon choices.</summary>
    public class PresetData {
        public string Name;
        public float Fuel;
        public string Livery;
        public DateTime SavedUtc;
        public List<string> Weapons = new List<string>();
    }

    /// <summary>The stored presets per aircraft key, and the last loadout per aircraft key.</summary>
    public class PresetFile {
        /// <summary>
        /// Format number of the stored file, 1 for this layout.
        /// </summary>
        public int Version = 1;
        public Dictionary<string, List<PresetData>> Presets = new Dictionary<string, List<PresetData>>();
        /// <summary>
        /// One remembered loadout per aircraft key, separate from the named presets.
        /// </summary>
        public Dictionary<string, PresetData> Last = new Dictionary<string, PresetData>();
    }
}

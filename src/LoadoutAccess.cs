/*
 * Gives the rest of the plugin typed access to private fields of the game's loadout selector,
 * weapon selectors, game manager and aircraft selection menu, each resolved once by name through
 * Harmony. On top of these it builds a per-aircraft key, a check for an existing session
 * customization, and a capture/apply pair. Capture turns the current weapon choices, fuel slider
 * and livery into a PresetData. Apply writes one back in the same selector order, then calls the
 * game's own weapon, fuel, livery and save methods so the game's state follows. Weapons are stored
 * by selector index as mount jsonKeys, so a preset only lines up with selectors in that same
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Central access point for the game's loadout/weapon-selector internals.
    // Private fields are resolved by name through Harmony's AccessTools.
    internal static class LoadoutAccess
    {
        // ---------------------------------------------------------------
        // Field references (by name)
        // ---------------------------------------------------------------
        static readonly AccessTools.FieldRef<LoadoutSelector, List<WeaponSelector>> SelectorsRef =
            AccessTools.FieldRefAccess<LoadoutSelector, List<WeaponSelector>>("weaponSelectors");
        static readonly AccessTools.FieldRef<LoadoutSelector, Aircraft> AircraftRef =
            AccessTools.FieldRefAccess<LoadoutSelector, Aircraft>("aircraft");
        static readonly AccessTools.FieldRef<LoadoutSelector, Slider> FuelRef =
            AccessTools.FieldRefAccess<LoadoutSelector, Slider>("fuelLevel");
        static readonly AccessTools.FieldRef<LoadoutSelector, TMP_Dropdown> LiveryRef =
            AccessTools.FieldRefAccess<LoadoutSelector, TMP_Dropdown>("liveryDropdown");
        static readonly AccessTools.FieldRef<LoadoutSelector, Transform> BackgroundRef =
            AccessTools.FieldRefAccess<LoadoutSelector, Transform>("backgroundTransform");
        /// <summary>
        /// Kept as a plain FieldInfo rather than a typed ref: AvailableMounts reads it as a
        /// non-generic IList and pulls each element's Item2 by reflection. If the name does not
        /// resolve, the field stays null and every selector reports no mounts.
        /// </summary>
        static readonly FieldInfo DropdownOptionsField =
            AccessTools.Field(typeof(WeaponSelector), "dropdownOptions");
        /// <summary>
        /// Read with GetValue(null) in SessionHasCustomization, so it is used as a static field. If
        /// it fails to resolve, that check returns false for every aircraft.
        /// </summary>
        static readonly FieldInfo CustomizationField =
            AccessTools.Field(typeof(GameManager), "aircraftCustomization");
        static readonly AccessTools.FieldRef<WeaponSelector, TMP_Dropdown> SelDropdownRef =
            AccessTools.FieldRefAccess<WeaponSelector, TMP_Dropdown>("dropdown");
        static readonly AccessTools.FieldRef<WeaponSelector, TMP_Text> SelHeaderRef =
            AccessTools.FieldRefAccess<WeaponSelector, TMP_Text>("hardpointName");
        static readonly AccessTools.FieldRef<AircraftSelectionMenu, Button> FlyButtonRef =
            AccessTools.FieldRefAccess<AircraftSelectionMenu, Button>("flyButton");

        // ---------------------------------------------------------------
        // Basic accessors
        // ---------------------------------------------------------------
        public static Aircraft GetAircraft(LoadoutSelector ls) => AircraftRef(ls);
        public static TMP_Dropdown GetLiveryDropdown(LoadoutSelector ls) => LiveryRef(ls);
        public static Slider GetFuelSlider(LoadoutSelector ls) => FuelRef(ls);
        public static Transform GetBackground(LoadoutSelector ls) => BackgroundRef(ls);
        public static List<WeaponSelector> GetSelectors(LoadoutSelector ls) => SelectorsRef(ls);
        public static TMP_Dropdown GetSelectorDropdown(WeaponSelector s) => SelDropdownRef(s);
        public static TMP_Text GetSelectorHeader(WeaponSelector s) => SelHeaderRef(s);

        /// <summary>
        /// This is the only accessor with a null guard; the others pass their argument straight to
        /// the field ref.
        /// </summary>
        public static Button GetFlyButton(AircraftSelectionMenu m) => m == null ? null : FlyButtonRef(m);

        // Stable per-aircraft key: jsonKey -> unitName -> asset name.
        public static string AircraftKey(AircraftDefinition def)
        {
            if (def == null) return null;
            // The first non-empty name wins. For example, an empty jsonKey with unitName "X"
            // returns "X", and if both are empty the asset name is used.
            if (!string.IsNullOrEmpty(def.jsonKey)) return def.jsonKey;
            if (!string.IsNullOrEmpty(def.unitName)) return def.unitName;
            return def.name;
        }

        public static string AircraftKey(LoadoutSelector ls)
        {
            Aircraft a = AircraftRef(ls);
            // Returns null while no aircraft is assigned, and RecordLast then skips recording.
            return a == null ? null : AircraftKey(a.definition);
        }

        // True when the saved session already contains a loadout for this
        // aircraft (i.e. the user has set one up before). False for a fresh
        // session, which is what triggers "restore last loadout".
        public static bool SessionHasCustomization(AircraftDefinition def)
        {
            if (def == null || CustomizationField == null) return false;
            // The dictionary is read non-generically and looked up with the definition object
            // itself as the key, not with the string from AircraftKey.
            IDictionary d = CustomizationField.GetValue(null) as IDictionary;
            return d != null && d.Contains(def);
        }

        // ---------------------------------------------------------------
        // Weapon selectors
        // ---------------------------------------------------------------
        static IEnumerable<WeaponMount> AvailableMounts(WeaponSelector selector)
        {
            // When the field is unresolved or holds no list, the iterator yields nothing.
            IList options = DropdownOptionsField?.GetValue(selector) as IList;
            if (options == null) yield break;
            foreach (object opt in options)
            {
                if (opt == null) continue;
                // The Item2 FieldInfo is cached from the first non-null option's runtime type and
                // reused for every later option of every selector, so all options are read as that
                // same tuple type.
                if (_tupleItem2 == null) _tupleItem2 = opt.GetType().GetField("Item2");
                WeaponMount mount = _tupleItem2?.GetValue(opt) as WeaponMount;
                // Null entries are skipped, through WeaponMount's own equality operator if it
                // defines one.
                if (mount != null) yield return mount;
            }
        }

        static FieldInfo _tupleItem2;

        static WeaponMount FindAvailable(WeaponSelector selector, string jsonKey)
        {
            // This is a linear search that returns the first mount whose jsonKey matches by
            // ordinal string equality. It returns null when none matches, which Apply counts as
            // missing.
            foreach (WeaponMount m in AvailableMounts(selector))
            {
                if (m.jsonKey == jsonKey) return m;
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Capture / apply a loadout
        // ---------------------------------------------------------------
        public static PresetData Capture(LoadoutSelector ls, string name)
        {
            PresetData p = new PresetData { Name = name, SavedUtc = DateTime.UtcNow };
            foreach (WeaponSelector s in SelectorsRef(ls))
            {
                WeaponMount m = null;
                // An exception from GetValue is swallowed and the slot is recorded as null. This
                // keeps Weapons index-aligned with the selector list.
                try { m = s.GetValue(); } catch { }
                p.Weapons.Add(m == null ? null : m.jsonKey);
            }
            Slider fuel = FuelRef(ls);
            // With no slider, fuel is saved as 1.
            p.Fuel = fuel != null ? fuel.value : 1f;
            TMP_Dropdown livery = LiveryRef(ls);
            // The range check covers a -1 or out-of-range index. Livery is stored by its display
            // text, not its index.
            if (livery != null && livery.value >= 0 && livery.value < livery.options.Count)
            {
                p.Livery = livery.options[livery.value].text;
            }
            return p;
        }

        // Applies a preset. Returns the number of weapons that could not be
        // restored (e.g. the mount is not available on this aircraft).
        public static int Apply(LoadoutSelector ls, PresetData p)
        {
            List<WeaponSelector> selectors = SelectorsRef(ls);
            int missing = 0;
            // The loop runs over the selectors, not the preset. For example, a 3-entry preset on 5
            // selectors clears selectors 3 and 4, and a 6-entry preset has its last entries
            // ignored.
            for (int i = 0; i < selectors.Count; i++)
            {
                string key = i < p.Weapons.Count ? p.Weapons[i] : null;
                WeaponMount target = null;
                if (!string.IsNullOrEmpty(key))
                {
                    target = FindAvailable(selectors[i], key);
                    // Only non-empty keys that cannot be found count as missing; empty or null
                    // keys simply clear the selector.
                    if (target == null) missing++;
                }
                selectors[i].SetValue(target); // empty selection when null
            }
            // UpdateWeapons runs once, after every selector has been set.
            ls.UpdateWeapons(true);

            Slider fuel = FuelRef(ls);
            if (fuel != null)
            {
                // The value is clamped to the slider's range without firing its event (a saved 1.2
                // on a 0–1 slider becomes 1), and the game's fuel handler is then called
                // explicitly. ChangeFuelLevel, SelectLivery and SaveDefaults are postfixed in
                // Patches, so outside AssignAircraft each of these calls records the last loadout.
                fuel.SetValueWithoutNotify(Mathf.Clamp(p.Fuel, fuel.minValue, fuel.maxValue));
                ls.ChangeFuelLevel();
            }
            TMP_Dropdown livery = LiveryRef(ls);
            if (livery != null && !string.IsNullOrEmpty(p.Livery))
            {
                // This is an exact text match. When the saved livery is not in the list, the
                // current livery is left unchanged.
                int idx = livery.options.FindIndex(o => o.text == p.Livery);
                if (idx >= 0)
                {
                    livery.SetValueWithoutNotify(idx);
                    livery.RefreshShownValue();
                    ls.SelectLivery();
                }
            }
            ls.SaveDefaults();
            return missing;
        }
    }
}

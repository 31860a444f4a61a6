// Stand-in for the game: the loadout panel and its weapon cards. The methods the plug-in patches are
// real methods that are never inlined, so every call reaches the patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoadoutSelector : MonoBehaviour
{
    private List<WeaponSelector> weaponSelectors = new List<WeaponSelector>();
    private Aircraft aircraft;
    private Slider fuelLevel;
    private TMP_Dropdown liveryDropdown;
    private Transform backgroundTransform;

    internal void Init(Slider fuel, TMP_Dropdown livery, Transform background)
    {
        fuelLevel = fuel;
        liveryDropdown = livery;
        backgroundTransform = background;
        fuelLevel.onValueChanged.AddListener(_ => ChangeFuelLevel());
        liveryDropdown.onValueChanged.AddListener(_ => SelectLivery());
    }

    // Shows the aircraft's cards with the session's loadout for it, or its default loadout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignAircraft(Aircraft aircraft)
    {
        this.aircraft = aircraft;
        AircraftDefinition def = aircraft.definition;
        ShowHardpoints();
        liveryDropdown.ClearOptions();
        liveryDropdown.AddOptions(def.liveries);
        if (GameManager.aircraftCustomization.TryGetValue(def, out AircraftCustomization saved))
        {
            Show(saved.weapons, saved.fuel, saved.livery);
        }
        else
        {
            Show(def.hardpointSets.ConvertAll(h => h.defaultMount), def.defaultFuel, 0);
        }
        UpdateWeapons(true);
    }

    void Show(List<WeaponMount> weapons, float fuel, int livery)
    {
        for (int i = 0; i < weaponSelectors.Count; i++) weaponSelectors[i].SetValue(i < weapons.Count ? weapons[i] : null);
        fuelLevel.SetValueWithoutNotify(fuel);
        liveryDropdown.SetValueWithoutNotify(livery);
        liveryDropdown.RefreshShownValue();
    }

    // One card per hardpoint set, replacing the previous aircraft's cards.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHardpoints()
    {
        foreach (WeaponSelector old in weaponSelectors) Destroy(old.gameObject);
        weaponSelectors.Clear();
        List<HardpointSet> sets = aircraft.definition.hardpointSets;
        for (int i = 0; i < sets.Count; i++)
        {
            WeaponSelector selector = GameUi.WeaponCard(transform, i + 1, sets[i].name);
            selector.Init(this, sets[i]);
            selector.PopulateOptions();
            weaponSelectors.Add(selector);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDefaults() => Keep();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeFuelLevel() => Keep();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectLivery() => Keep();

    // Mounts the chosen weapons on the aircraft; the game also swaps the weapon models, which the
    // stand-in doesn't draw, so the flag changes nothing here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeapons(bool refreshModels)
    {
        if (aircraft == null) return;
        aircraft.mountedWeapons = weaponSelectors.ConvertAll(s => s.GetValue());
    }

    // The session keeps the panel's loadout for this aircraft.
    void Keep()
    {
        if (aircraft == null) return;
        GameManager.aircraftCustomization[aircraft.definition] = new AircraftCustomization
        {
            weapons = weaponSelectors.ConvertAll(s => s.GetValue()),
            fuel = fuelLevel.value,
            livery = liveryDropdown.value,
        };
    }
}

public class WeaponSelector : MonoBehaviour
{
    // Parallel to the dropdown's options; the empty choice has no mount.
    private List<(string, WeaponMount)> dropdownOptions = new List<(string, WeaponMount)>();
    private TMP_Dropdown dropdown;
    private TMP_Text hardpointName;
    private LoadoutSelector loadoutSelector;
    private HardpointSet hardpointSet;

    internal void Init(LoadoutSelector owner, HardpointSet set)
    {
        loadoutSelector = owner;
        hardpointSet = set;
        dropdown = GetComponentInChildren<TMP_Dropdown>(true);
        hardpointName = transform.Find("HardpointName").GetComponent<TMP_Text>();
        hardpointName.text = set.name;
        dropdown.onValueChanged.AddListener(_ => DropdownChanged());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateOptions()
    {
        dropdownOptions.Clear();
        dropdownOptions.Add(("Empty", null));
        foreach (WeaponMount m in hardpointSet.weaponOptions) dropdownOptions.Add((m.mountName, m));
        dropdown.ClearOptions();
        dropdown.AddOptions(dropdownOptions.ConvertAll(o => o.Item1));
    }

    // A pick mounts the weapon and keeps the loadout for the session.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropdownChanged()
    {
        loadoutSelector.UpdateWeapons(false);
        loadoutSelector.SaveDefaults();
    }

    public WeaponMount GetValue()
    {
        int i = dropdown.value;
        return i >= 0 && i < dropdownOptions.Count ? dropdownOptions[i].Item2 : null;
    }

    // Null, or a mount this hardpoint doesn't offer, selects the empty choice.
    public void SetValue(WeaponMount mount)
    {
        int i = dropdownOptions.FindIndex(o => o.Item2 == mount);
        dropdown.SetValueWithoutNotify(Math.Max(0, i));
        dropdown.RefreshShownValue();
    }
}

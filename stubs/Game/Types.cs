// Stand-in for the game: its aircraft, weapon and session types, with the field names the plug-in
// binds by reflection.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AircraftDefinition : ScriptableObject
{
    public string jsonKey;
    public string unitName;
    public List<HardpointSet> hardpointSets = new List<HardpointSet>();
    public List<string> liveries = new List<string>();
    public float defaultFuel = 0.5f;
}

// The mounts one hardpoint (or pair of hardpoints) can take, and the one it has by default.
[Serializable]
public class HardpointSet
{
    public string name;
    public List<WeaponMount> weaponOptions = new List<WeaponMount>();
    public WeaponMount defaultMount;
}

public class Aircraft : MonoBehaviour
{
    public AircraftDefinition definition;
    // The weapons mounted now, as UpdateWeapons last set them.
    public List<WeaponMount> mountedWeapons = new List<WeaponMount>();
}

public class WeaponInfo : ScriptableObject
{
    public bool nuclear, gun, energy, glideBomb, bomb, jammer, cargo, troops, missile;
    public GameObject weaponPrefab;
    public Effectiveness effectiveness;
    public TargetRequirements targetRequirements;
}

[Serializable]
public struct Effectiveness
{
    public float antiAir;
    public float antiSurface;
}

[Serializable]
public struct TargetRequirements
{
    public float minIR;
}

public class WeaponMount : ScriptableObject
{
    public string jsonKey;
    public string mountName;
    public WeaponInfo info;
    public bool tailHook, slingloadHook, radar, countermeasure, Cargo, Troops;
}

public class MissileSeeker : MonoBehaviour { }
public class IRSeeker : MissileSeeker { }
public class SARHSeeker : MissileSeeker { }
public class ARHSeeker : MissileSeeker { }

// What the player set up for one aircraft during this session.
public class AircraftCustomization
{
    public List<WeaponMount> weapons = new List<WeaponMount>();
    public float fuel;
    public int livery;
}

public class GameManager : MonoBehaviour
{
    // Kept for the session only: a new game start begins with none.
    public static Dictionary<AircraftDefinition, AircraftCustomization> aircraftCustomization =
        new Dictionary<AircraftDefinition, AircraftCustomization>();
}

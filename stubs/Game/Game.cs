// Stand-in for the game: its start (fonts and content), its two screens built in code in place of
// engine scenes, and the aircraft and weapons they offer. Art is a blank placeholder.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using UnityEngine.UI;

public static class Game
{
    internal static TMP_FontAsset MenuFont, HudFont, DefaultFont;
    internal static readonly List<AircraftDefinition> Aircraft = new List<AircraftDefinition>();

    const string Ascii = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~";

    // Loads the fonts and the content once, as the game does on start.
    public static void Boot()
    {
        if (DefaultFont != null) return;
        MenuFont = Font("regular_comfortable SDF", "Brass Mono", Ascii + "…");
        HudFont = Font("Magzetician Regular SDF", "Magzetician", Ascii.ToUpperInvariant());
        DefaultFont = Font("LiberationSans SDF", "Liberation Sans", Ascii + "…–—’°ÀÁÂÄÇÈÉÊËÎÏÔÖÙÚÛÜàáâäçèéêëîïôöùúûü");
        Content.Load(Aircraft);
    }

    static TMP_FontAsset Font(string name, string family, string characters)
    {
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        foreach (string p in new[] { "_OutlineWidth", "_OutlineSoftness", "_FaceDilate", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" })
            material.SetFloat(p, 0f);
        material.SetColor("_OutlineColor", Color.black);
        material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.5f));
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = name;
        font.faceInfo = new FaceInfo { familyName = family };
        font.material = material;
        font.TryAddCharacters(characters);
        return font;
    }

    public static void OpenMainMenu()
    {
        SceneManager.LoadScene("MainMenu");
        RectTransform root = GameUi.Canvas("MainMenuCanvas");
        RectTransform panel = GameUi.Panel("LeftPanel", root, new Color(0.08f, 0.1f, 0.12f, 0.9f));
        panel.anchorMin = new Vector2(0f, 0f);
        panel.anchorMax = new Vector2(0f, 1f);
        panel.pivot = new Vector2(0f, 0.5f);
        panel.sizeDelta = new Vector2(420f, 0f);
        RectTransform container = GameUi.Panel("Container", panel, new Color(0.12f, 0.14f, 0.16f, 0.8f));
        var items = new Dictionary<string, Button>();
        string[] names = { "SinglePlayer", "Multiplayer", "MissionEditor", "Workshop", "Encyclopedia", "Settings", "Exit" };
        string[] labels = { "Single Player", "Multiplayer", "Mission Editor", "Workshop", "Encyclopedia", "Settings", "Exit" };
        for (int i = 0; i < names.Length; i++)
        {
            Color color = names[i] == "SinglePlayer" ? new Color(0.2f, 0.55f, 0.3f)
                : names[i] == "Exit" ? new Color(0.7f, 0.2f, 0.2f) : new Color(0.3f, 0.33f, 0.36f);
            items[names[i]] = GameUi.Button(names[i] + "Button", container, labels[i], color);
            ((RectTransform)items[names[i]].transform).anchoredPosition = new Vector2(0f, 150f - i * 50f);
        }
        GameUi.Input("playerNameInput", panel, "Pilot name").text = "Pilot";
        GameUi.Image("NewLogo", root, GameUi.Placeholder("Logo"), Color.white);
        var news = GameUi.Rect("NewsPanel", root).gameObject.AddComponent<Text>();
        news.text = "Version 0.1 (stand-in build)";
        news.fontSize = 16;
        root.gameObject.AddComponent<MainMenu>().Init(items["SinglePlayer"], items["Exit"]);
        // Shown at once, the way a loaded scene comes up.
        root.gameObject.SetActive(true);
    }

    public static void OpenAircraftSelection()
    {
        SceneManager.LoadScene("AircraftSelection");
        var hangar = new GameObject("Hangar");
        RectTransform root = GameUi.Canvas("AircraftSelectionCanvas");

        RectTransform panel = GameUi.Panel("LoadoutSelector", root, new Color(0.1f, 0.12f, 0.14f, 0.85f));
        panel.anchorMin = new Vector2(0f, 0f);
        panel.anchorMax = new Vector2(1f, 0f);
        panel.pivot = new Vector2(0.5f, 0f);
        panel.sizeDelta = new Vector2(-40f, 140f);
        panel.anchoredPosition = new Vector2(0f, 20f);
        var group = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.padding = new RectOffset(8, 8, 8, 8);
        group.spacing = 6f;
        RectTransform background = GameUi.Panel("Background", panel, new Color(0f, 0f, 0f, 0.3f));
        background.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        RectTransform fuelCard = GameUi.Card("FuelCard", panel, "FUEL", HudFont);
        Slider fuel = GameUi.Slider("FuelSlider", fuelCard);
        RectTransform liveryCard = GameUi.Card("LiveryCard", panel, "Livery", DefaultFont);
        TMP_Dropdown livery = GameUi.Dropdown("LiveryDropdown", liveryCard);
        fuelCard.gameObject.SetActive(true);
        liveryCard.gameObject.SetActive(true);
        var selector = panel.gameObject.AddComponent<LoadoutSelector>();
        selector.Init(fuel, livery, background);

        RectTransform list = GameUi.Panel("AircraftList", root, new Color(0.1f, 0.12f, 0.14f, 0.85f));
        for (int i = 0; i < Aircraft.Count; i++)
        {
            var aircraft = new GameObject(Aircraft[i].unitName).AddComponent<global::Aircraft>();
            aircraft.transform.SetParent(hangar.transform, false);
            aircraft.definition = Aircraft[i];
            Button b = GameUi.Button(Aircraft[i].unitName + "Button", list, Aircraft[i].unitName, new Color(0.25f, 0.3f, 0.35f));
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0f, 60f - i * 50f);
            b.gameObject.AddComponent<AircraftSelectionButton>().Init(aircraft, selector);
        }
        Button fly = GameUi.Button("FlyButton", root, "Fly", new Color(0.2f, 0.7f, 0.3f));
        root.gameObject.AddComponent<AircraftSelectionMenu>().Init(fly);
        root.gameObject.SetActive(true);
    }
}

// The aircraft and the weapons they can carry, covering every kind of weapon the game has.
static class Content
{
    internal static void Load(List<AircraftDefinition> aircraft)
    {
        WeaponMount ir = Missile("srm_ir", "2x SRM-2 IR", Prefab("SRM-2", typeof(IRSeeker)), 1f, 0.1f, 0f);
        WeaponMount sarh = Missile("mrm_sarh", "2x MRM-1 SARH", Prefab("MRM-1", typeof(SARHSeeker)), 1f, 0.1f, 0f);
        WeaponMount arh = Missile("lrm_arh", "2x LRM-3 ARH", Prefab("LRM-3", typeof(ARHSeeker)), 1f, 0.2f, 0f);
        WeaponMount oldIr = Missile("srm_old", "4x SRM-1 (old)", Prefab("SRM-1", typeof(MissileSeeker)), 1f, 0f, 0.5f);
        WeaponMount agm = Missile("agm_5", "2x AGM-5", Prefab("AGM-5", null), 0f, 1f, 0f);
        WeaponMount rockets = Mount("rocket_pod", "2x Rocket Pod 19", new WeaponInfo { weaponPrefab = Prefab("Rocket", null) });
        WeaponMount bomb = Mount("bomb_500", "4x 500 lb Bomb", new WeaponInfo { bomb = true });
        WeaponMount glide = Mount("glide_bomb", "2x Glide Bomb", new WeaponInfo { bomb = true, glideBomb = true });
        WeaponMount nuke = Mount("nuke_t1", "1x Tactical Nuke", new WeaponInfo { nuclear = true, bomb = true });
        WeaponMount gun = Mount("gun_pod", "Gun Pod 30mm", new WeaponInfo { gun = true });
        WeaponMount jammer = Mount("ecm_pod", "ECM Pod", new WeaponInfo { jammer = true });
        WeaponMount flares = Mount("flare_pod", "Flare Dispenser", new WeaponInfo());
        flares.countermeasure = true;
        WeaponMount tank = Mount("fuel_tank", "Drop Tank", null);
        WeaponMount hook = Mount("tail_hook", "Tail Hook", null);
        hook.tailHook = true;

        aircraft.Add(Aircraft("kestrel", "Kestrel", new[] { "Grey", "Splinter", "Désert" },
            Set("Wingtips", ir, ir, oldIr),
            Set("Outer Wings", sarh, sarh, arh, ir, rockets),
            Set("Inner Wings", arh, arh, agm, bomb, glide, tank),
            Set("Centerline", tank, gun, jammer, tank, flares),
            Set("Tail", null, hook)));
        aircraft.Add(Aircraft("bison", "Bison", new[] { "Green", "Arctic" },
            Set("Outer Wings", ir, ir, rockets),
            Set("Inner Wings", agm, agm, bomb, glide),
            Set("Centerline", bomb, nuke, bomb, tank),
            Set("Bay", gun, gun, jammer)));
    }

    // A weapon prefab, with its seeker if it has one; kept as an inactive asset outside the scenes.
    static GameObject Prefab(string name, System.Type seeker)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        if (seeker != null) prefab.AddComponent(seeker);
        return prefab;
    }

    static WeaponMount Missile(string key, string name, GameObject prefab, float antiAir, float antiSurface, float minIR) =>
        Mount(key, name, new WeaponInfo
        {
            missile = true, weaponPrefab = prefab,
            effectiveness = new Effectiveness { antiAir = antiAir, antiSurface = antiSurface },
            targetRequirements = new TargetRequirements { minIR = minIR },
        });

    static WeaponMount Mount(string key, string name, WeaponInfo info)
    {
        var m = ScriptableObject.CreateInstance<WeaponMount>();
        m.name = key;
        m.jsonKey = key;
        m.mountName = name;
        if (info != null) info.name = key + "_info";
        m.info = info;
        return m;
    }

    static HardpointSet Set(string name, WeaponMount defaultMount, params WeaponMount[] options) =>
        new HardpointSet { name = name, defaultMount = defaultMount, weaponOptions = new List<WeaponMount>(options) };

    static AircraftDefinition Aircraft(string key, string unitName, string[] liveries, params HardpointSet[] sets)
    {
        var def = ScriptableObject.CreateInstance<AircraftDefinition>();
        def.name = unitName + "Definition";
        def.jsonKey = key;
        def.unitName = unitName;
        def.liveries.AddRange(liveries);
        def.hardpointSets.AddRange(sets);
        return def;
    }
}

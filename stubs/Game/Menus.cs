// Stand-in for the game: the main menu and the aircraft selection screen's scripts.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : MonoBehaviour
{
    private Button singlePlayerButton;
    private Button exitButton;

    internal void Init(Button singlePlayer, Button exit)
    {
        singlePlayerButton = singlePlayer;
        exitButton = exit;
    }

    // The stand-in has the single player and exit paths; the other items lead nowhere.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        singlePlayerButton.onClick.AddListener(Game.OpenAircraftSelection);
        exitButton.onClick.AddListener(Application.Quit);
    }
}

public class AircraftSelectionMenu : MonoBehaviour
{
    // Missions are not part of the stand-in, so flying leads nowhere.
    private Button flyButton;

    internal void Init(Button fly) { flyButton = fly; }
}

public class AircraftSelectionButton : MonoBehaviour
{
    private Aircraft aircraft;
    private LoadoutSelector loadoutSelector;

    internal void Init(Aircraft target, LoadoutSelector selector)
    {
        aircraft = target;
        loadoutSelector = selector;
        GetComponent<Button>().onClick.AddListener(() => loadoutSelector.AssignAircraft(aircraft));
    }
}

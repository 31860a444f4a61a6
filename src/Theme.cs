using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    public enum Accent { Neutral, StoreField, WeaponButton, Go, Danger }
    public enum ButtonLook { Plain, OffOn, Loadout }

    // Marks a themed control with what it should look like.
    public class ThemeHint : MonoBehaviour
    {
        public Accent accent;
        public ButtonLook look;
        public bool always;
    }
}

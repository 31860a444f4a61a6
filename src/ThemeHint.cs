using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LoadoutPresets
{
    // Marks a themed control with what it should look like.
    public class ThemeHint : MonoBehaviour
    {
        public Accent accent;
        public ButtonLook look;
        public bool always;
    }
}

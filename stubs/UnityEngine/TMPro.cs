// Stand-in for the Unity engine's TextMeshPro package: texts, font assets that know their characters,
// the dropdown and the input field. Text is measured from its length and font size; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }

    public class TMP_FontAsset : ScriptableObject
    {
        readonly HashSet<uint> characters = new HashSet<uint>();

        public FaceInfo faceInfo { get; set; }
        public Material material { get; set; }

        /// <summary>
        /// Every character is added and true is always returned, whereas a TextMeshPro font asset
        /// can add only glyphs its source font has and returns false when some could not be added.
        /// </summary>
        public bool TryAddCharacters(string text)
        {
            foreach (char ch in text) characters.Add(ch);
            return true;
        }

        // False when the font lacks any character of the text; those are listed.
        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            // searchFallbacks and tryAddCharacter are ignored here: fallback fonts are never
            // searched and no missing character is added, as TextMeshPro does when asked.
            var missing = new List<uint>();
            foreach (char ch in text)
                if (!char.IsControl(ch) && !characters.Contains(ch) && !missing.Contains(ch)) missing.Add(ch);
            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string textValue = "";
        TMP_FontAsset fontAsset;
        Material sharedMaterial;
        Color fontColor = Color.white;
        float size = 36f;
        float sizeMin = 18f;
        float sizeMax = 72f;
        bool autoSize;
        bool wordWrap = true;
        TextAlignmentOptions alignmentValue = TextAlignmentOptions.TopLeft;
        TextOverflowModes overflow;
        float spacing;
        bool rich = true;
        FontStyles style;

        public virtual string text { get => textValue; set => textValue = value ?? ""; }

        // A new font brings its own material.
        public TMP_FontAsset font
        {
            get => fontAsset;
            set
            {
                fontAsset = value;
                if (value != null) sharedMaterial = value.material;
            }
        }

        public Material fontSharedMaterial { get => sharedMaterial; set => sharedMaterial = value; }

        public override Color color
        {
            get => fontColor;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => fontColor = value;
        }

        public float alpha { get => fontColor.a; set => fontColor.a = value; }
        public float fontSize { get => size; set => size = value; }
        public float fontSizeMin { get => sizeMin; set => sizeMin = value; }
        public float fontSizeMax { get => sizeMax; set => sizeMax = value; }
        public bool enableAutoSizing { get => autoSize; set => autoSize = value; }
        public bool enableWordWrapping { get => wordWrap; set => wordWrap = value; }
        public TextAlignmentOptions alignment { get => alignmentValue; set => alignmentValue = value; }
        public TextOverflowModes overflowMode { get => overflow; set => overflow = value; }
        public float characterSpacing { get => spacing; set => spacing = value; }
        public bool richText { get => rich; set => rich = value; }
        public FontStyles fontStyle { get => style; set => style = value; }

        // Each character is taken as 0.6 em wide and a line as 1.2 em high.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Width, height, character spacing and font style are ignored, so text never wraps as
            // it would in TextMeshPro: "ab\ncde" at font size 10 gives 3 × 6 = 18 wide and 2 × 12
            // = 24 high.
            int lines = 1, longest = 0, current = 0;
            foreach (char ch in text ?? "")
            {
                if (ch == '\n') { lines++; current = 0; continue; }
                longest = Math.Max(longest, ++current);
            }
            return new Vector2(longest * size * 0.6f, lines * size * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnable() { }
    }

    // The world-space kind.
    public class TextMeshPro : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        List<OptionData> optionList = new List<OptionData>();
        int current;

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public TMP_Text itemText { get; set; }
        public Image itemImage { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options => optionList;

        // Setting the value notifies listeners when it changes.
        public int value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            if (input == current || optionList.Count == 0) return;
            current = Mathf.Clamp(input, 0, optionList.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(current);
        }

        // Shows the chosen option's text and image in the caption.
        public void RefreshShownValue()
        {
            OptionData data = current >= 0 && current < optionList.Count ? optionList[current] : null;
            if (captionText != null) captionText.text = data != null ? data.text ?? "" : "";
            if (captionImage != null)
            {
                captionImage.sprite = data?.image;
                captionImage.enabled = captionImage.sprite != null;
            }
        }

        public void ClearOptions()
        {
            optionList.Clear();
            current = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> list)
        {
            optionList.AddRange(list);
            RefreshShownValue();
        }

        public void AddOptions(List<string> list)
        {
            foreach (string s in list) optionList.Add(new OptionData(s));
            RefreshShownValue();
        }
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string textValue = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }

        public string text { get => textValue; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        // The limit and the single line are enforced; the text component shows the text and the
        // placeholder shows while it is empty.
        void Set(string input, bool notify)
        {
            string v = input ?? "";
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == textValue) return;
            textValue = v;
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}

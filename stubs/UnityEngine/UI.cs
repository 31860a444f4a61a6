// Stand-in for the Unity engine: events, canvases, graphics and the UI controls. Controls keep their
// settings and raise their events; layout components only hold their settings (no layout pass).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventTrigger : MonoBehaviour
    {
        public class Entry { }
        public List<Entry> triggers { get; set; } = new List<Entry>();
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        /// <summary>
        /// The alpha is only stored here. In Unity it also fades what the renderer draws.
        /// </summary>
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color colorValue = Color.white;
        bool raycast = true;

        public virtual Color color
        {
            get => colorValue;
            // The setter only stores the colour. Unity's Graphic also marks its vertices dirty so
            // the change is redrawn.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => colorValue = value;
        }

        public bool raycastTarget { get => raycast; set => raycast = value; }
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        // Every graphic draws through a CanvasRenderer on its object.
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        Sprite spriteValue;
        Type typeValue;
        bool fill = true;
        float ppum = 1f;
        bool keepAspect;

        public Sprite sprite { get => spriteValue; set => spriteValue = value; }
        public Type type { get => typeValue; set => typeValue = value; }
        public bool fillCenter { get => fill; set => fill = value; }
        public float pixelsPerUnitMultiplier { get => ppum; set => ppum = value; }
        public bool preserveAspect { get => keepAspect; set => keepAspect = value; }
    }

    public class Text : MaskableGraphic
    {
        string textValue = "";
        int size = 14;
        TextAnchor anchor;
        FontStyle style;
        bool bestFit;
        int bestFitMax = 40;
        HorizontalWrapMode wrap;
        bool rich = true;

        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public int fontSize { get => size; set => size = value; }
        public TextAnchor alignment { get => anchor; set => anchor = value; }
        public FontStyle fontStyle { get => style; set => style = value; }
        public bool resizeTextForBestFit { get => bestFit; set => bestFit = value; }
        public int resizeTextMaxSize { get => bestFitMax; set => bestFitMax = value; }
        public HorizontalWrapMode horizontalOverflow { get => wrap; set => wrap = value; }
        public bool supportRichText { get => rich; set => rich = value; }

        /// <summary>
        /// This is an empty body. Unity's Text starts tracking its font for texture rebuilds and
        /// marks itself dirty when enabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnable() { }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f), selectedColor = new Color(0.96f, 0.96f, 0.96f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    // The sprites a SpriteSwap transition shows; only copied between controls here.
    public struct SpriteState { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        static readonly List<Selectable> Enabled = new List<Selectable>();

        ColorBlock colorBlock = ColorBlock.defaultColorBlock;
        Transition transitionValue = Transition.ColorTint;
        Graphic target;
        bool interactableValue = true;
        Navigation navigationValue = new Navigation { mode = Navigation.Mode.Automatic };
        SpriteState spriteStateValue;

        // The selectables that are active and enabled.
        public static Selectable[] allSelectablesArray => Enabled.ToArray();

        public ColorBlock colors { get => colorBlock; set => colorBlock = value; }
        public Transition transition { get => transitionValue; set => transitionValue = value; }
        public Graphic targetGraphic { get => target; set => target = value; }
        /// <summary>
        /// Setting interactable only stores the flag. Unity's Selectable also replays its
        /// transition and clears the selection from this object when the flag turns false.
        /// </summary>
        public bool interactable { get => interactableValue; set => interactableValue = value; }
        public Navigation navigation { get => navigationValue; set => navigationValue = value; }
        public SpriteState spriteState { get => spriteStateValue; set => spriteStateValue = value; }
        /// <summary>
        /// This returns the flag alone. Unity's version also returns false when an enclosing
        /// CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactableValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnable() => Enabled.Add(this);

        protected virtual void OnDisable() => Enabled.Remove(this);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
    }

    public class Scrollbar : Selectable { }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float min;
        float max = 1f;
        float current;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue or maxValue only stores the bound, so the current value can stay
        /// outside the new range. Unity's Slider re-clamps the value when either bound changes.
        /// </summary>
        public float minValue { get => min; set => min = value; }
        public float maxValue { get => max; set => max = value; }
        public float value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, min, max);
            if (v == current) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Dropdown : Selectable
    {
        public RectTransform template { get; set; }
    }

    public class InputField : Selectable { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
}

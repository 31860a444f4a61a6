// Stand-in for the Unity engine: Transform and RectTransform. Positions are local; there is no layout
// pass, so a rect is worked out from the anchors, the size delta and the parent's rect alone.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Scale is fixed at one and there is no localScale, so lossyScale is always one here,
        /// unlike Unity.
        /// </summary>
        readonly Vector3 scale = Vector3.one;

        public Transform parent => parentTransform;

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public Vector3 lossyScale => parentTransform == null ? scale : Vector3.Scale(parentTransform.lossyScale, scale);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        // Local values are kept either way: the stand-in has no world space to preserve.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentTransform != null) parentTransform.children.Remove(this);
            else SceneManager.Roots.Remove(gameObject);
            if (p != null) Attach(p);
            else
            {
                parentTransform = null;
                // An unparented object moves to the active scene here, while in Unity it stays in
                // the scene it was in.
                gameObject.sceneHandle = SceneManager.ActiveHandle;
                SceneManager.Roots.Add(gameObject);
            }
            Messages.HierarchyChanged(gameObject, wasActive);
        }

        internal void Attach(Transform p)
        {
            parentTransform = p;
            p.children.Add(this);
        }

        internal void TakeHierarchyFrom(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentTransform = this;
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        // A root canvas covers a 1920 x 1080 screen.
        internal static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 anchoredPositionValue;
        Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }

        // The corners relative to the anchors, as in Unity.
        public Vector2 offsetMin
        {
            get => anchoredPositionValue - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDeltaValue -= d;
                anchoredPositionValue += Vector2.Scale(d, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPositionValue + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDeltaValue += d;
                anchoredPositionValue += Vector2.Scale(d, pivotValue);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        Vector2 Size()
        {
            if (parentTransform == null) return GetComponent<Canvas>() != null ? ScreenSize : sizeDeltaValue;
            Vector2 parentSize = parentTransform is RectTransform prt ? prt.Size() : ScreenSize;
            return Vector2.Scale(anchorMaxValue - anchorMinValue, parentSize) + sizeDeltaValue;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.Names.TryGetValue(handle, out string n) ? n : "";
    }

    // Scenes as plain groups of root objects: loading one unloads every root outside
    // DontDestroyOnLoad at once, and objects created afterwards belong to the new scene.
    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { DontDestroyOnLoadHandle, "DontDestroyOnLoad" }, { 0, "Untitled" } };
        internal static int ActiveHandle;

        /// <summary>
        /// Any name is accepted and makes a new empty scene here, whereas Unity loads only scenes
        /// in the build settings and makes the swap on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject root in Roots.ToArray())
                if (root.sceneHandle != DontDestroyOnLoadHandle) Object.DestroyImmediate(root);
            ActiveHandle = Names.Count;
            Names[ActiveHandle] = sceneName;
        }
    }
}

// Stand-in for the Unity engine: the frame loop, which the host drives (one call, one frame), time
// that advances by a fixed step so runs are repeatable, and quitting.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 0.05f;
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        // Pending Starts, Update, LateUpdate, then the destroys asked for during the frame.
        public static void RunFrame()
        {
            Time.Advance(FrameTime);
            foreach (Behaviour b in ActiveBehaviours())
            {
                if (b.started || !b.isActiveAndEnabled || b.destroyed) continue;
                b.started = true;
                Messages.Send(b, "Start");
            }
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour b in ActiveBehaviours())
                    if (b.started && b.isActiveAndEnabled) Messages.Send(b, message);
            Object[] doomed = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in doomed) Object.DestroyImmediate(o);
        }

        // Runs frames until that much game time has passed.
        public static void RunFor(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameTime) RunFrame();
        }

        static List<Behaviour> ActiveBehaviours()
        {
            var found = new List<Behaviour>();
            foreach (GameObject root in SceneManager.Roots.ToArray()) Collect(root, found);
            return found;
        }

        static void Collect(GameObject go, List<Behaviour> found)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is Behaviour b && b.enabled) found.Add(b);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found);
        }

        internal static void SendToAll(string message)
        {
            foreach (Behaviour b in ActiveBehaviours()) Messages.Send(b, message);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float step)
        {
            unscaledTime += step;
            realtimeSinceStartup += step;
        }
    }

    public static class Application
    {
        public static event Action quitting;

        // Sends OnApplicationQuit to every active script, then tells the host.
        public static void Quit()
        {
            EngineLoop.SendToAll("OnApplicationQuit");
            quitting?.Invoke();
        }
    }
}

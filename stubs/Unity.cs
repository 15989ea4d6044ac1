// Plain stand-in for the Unity engine: only the members the plugin calls and the host uses to drive
// it. Objects, components and messages run in-process; GUI records the controls drawn each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int next;
        readonly int id = ++next;
        public string name { get; set; }
        public int GetInstanceID() { return id; }

        /// <summary>Runs OnDisable and OnDestroy on a component, or on each of a GameObject's, and removes it.</summary>
        public static void Destroy(Object o)
        {
            Component[] gone = o is GameObject go ? go.components.ToArray() : new[] { (Component)o };
            foreach (Component c in gone)
            {
                GameObject.Call(c, "OnDisable", null);
                GameObject.Call(c, "OnDestroy", null);
                c.gameObject.components.Remove(c);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        /// <summary>
        /// Calls only Awake, while Unity also calls OnEnable at once and Start before the next
        /// Update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            components.Add(c);
            Call(c, "Awake", null);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public void SendMessage(string method, object value = null)
        {
            foreach (Component c in components.ToArray()) Call(c, method, value);
        }

        internal static void Call(object target, string method, object value)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { value }, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public bool IsChildOf(Transform t)
        {
            for (Transform p = this; p != null; p = p.parent) if (p == t) return true;
            return false;
        }
    }

    /// <summary>
    /// The order is ignored here; Unity runs the scripts' event functions in the given order.
    /// </summary>
    public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }

    public struct Vector2 { }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Clamp(int v, int min, int max) { return Math.Clamp(v, min, max); }
    }

    public static class Time { public static float unscaledTime { get; set; } }
    public static class Screen { public static int width = 1920, height = 1080; }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum KeyCode { Escape, F7 }
    public static class Input
    {
        /// <summary>The keys the host pressed in this frame.</summary>
        public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }

    public static class GUI
    {
        public static bool enabled = true;
        /// <summary>Each control drawn in this frame; a Button returns true when its position is click.</summary>
        public static readonly List<(string kind, string text, bool enabled)> drawn = new List<(string, string, bool)>();
        public static int click = -1;
        static bool Draw(string kind, string text)
        {
            drawn.Add((kind, text, enabled));
            return enabled && drawn.Count - 1 == click;
        }
        public static void Box(Rect r, string text) { Draw("Box", text); }
        public static void Label(Rect r, string text) { Draw("Label", text); }
        public static bool Button(Rect r, string text) { return Draw("Button", text); }
        /// <summary>
        /// Returns the scroll position unchanged, unlike Unity, which returns it moved by the
        /// user's input.
        /// </summary>
        public static Vector2 BeginScrollView(Rect r, Vector2 scroll, Rect view) { Draw("ScrollView", ""); return scroll; }
        public static void EndScrollView() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// Raises sceneLoaded during the call, whereas Unity completes the load in a later frame.
        /// </summary>
        public static void LoadScene(string name) { sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single); }
    }
}

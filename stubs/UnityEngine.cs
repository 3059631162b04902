// Stand-in for the Unity engine: only the members the plug-in calls, and Engine, the frame loop
// that the host drives. It draws no pixels: IMGUI text goes, in order, to Engine.ScreenText.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equals stays reference equality, so dictionaries still find destroyed keys.
    /// <summary>
    /// Imitates the engine: objects compare equal to null once destroyed, behaviours get Awake,
    /// Update, LateUpdate, OnGUI and OnDestroy by reflection from Engine's frame loop, and IMGUI
    /// calls only append their text to Engine.ScreenText.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroy acts at once here, sending OnDestroy and taking the behaviour out of the frame
        /// loop within this call; Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) foreach (var c in go.components) Destroy(c);
            if (obj is MonoBehaviour b) { Engine.Send(b, "OnDestroy"); Engine.Live.Remove(b); }
            obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object { }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            Engine.Live.Add(c);
            // Only Awake is sent; this stub never sends OnEnable or Start, which Unity calls
            // before a component's first Update.
            Engine.Send(c, "Awake");
            return c;
        }
    }

    /// <summary>The host's side of the engine: one call a frame, and what that frame drew.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly HashSet<KeyCode> Held = new();
        private static readonly Stack<bool> groups = new(); // true for a horizontal group
        private static bool sameLine;
        private static string click, clicked;

        public static readonly List<string> ScreenText = new();

        /// <summary>The button with this text returns true once, in the next frame's OnGUI.</summary>
        public static void Click(string text) { click = text; }

        /// <summary>Advances the clocks, holds the keys down for this frame, and sends Update,
        /// LateUpdate and OnGUI to each live behaviour.</summary>
        public static void Frame(float seconds, params KeyCode[] keys)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Held.Clear();
            Held.UnionWith(keys);
            foreach (var b in Live.ToArray()) Send(b, "Update");
            foreach (var b in Live.ToArray()) Send(b, "LateUpdate");
            ScreenText.Clear();
            groups.Clear();
            sameLine = false;
            (clicked, click) = (click, null);
            foreach (var b in Live.ToArray()) Send(b, "OnGUI");
            clicked = null;
            Held.Clear();
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            if (b.destroyed) return;
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        // Texts in one horizontal group share a line.
        internal static void Draw(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (sameLine) ScreenText[^1] += "  " + text; else ScreenText.Add(text);
            sameLine = groups.Count > 0 && groups.Peek();
        }

        internal static bool Button(string text)
        {
            Draw("[" + text + "]");
            if (clicked != text) return false;
            clicked = null;
            return true;
        }

        internal static void Begin(bool horizontal) { groups.Push(horizontal); sameLine = false; }
        internal static void End() { groups.Pop(); sameLine = false; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None, Escape, F8, LeftShift }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Held.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed width, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
    }

    public record struct Rect(float x, float y, float width, float height);
    public record struct Vector2(float x, float y);
    public record struct Color(float r, float g, float b);

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new(), button = new();
    }

    public record GUILayoutOption(string kind, float value);

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new();
        public static void Box(Rect position, string text) => Engine.Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Draw(text);
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Engine.Draw(text);
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Draw(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Engine.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Button(text);
        public static void BeginHorizontal() => Engine.Begin(true);
        public static void EndHorizontal() => Engine.End();
        public static void BeginVertical(params GUILayoutOption[] options) => Engine.Begin(false);
        public static void EndVertical() => Engine.End();
        public static void BeginArea(Rect screenRect) => Engine.Begin(false);
        public static void EndArea() => Engine.End();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Engine.Begin(false);
            return scrollPosition;
        }
        public static void EndScrollView() => Engine.End();
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new("Width", width);
        public static GUILayoutOption ExpandHeight(bool expand) => new("ExpandHeight", expand ? 1f : 0f);
    }
}

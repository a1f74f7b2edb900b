// Stand-in for the Unity engine (UnityEngine): a plain replacement, no engine. Only the members the plug-in
// calls, plus what the example and tests need to play the engine's part: run Awake on AddComponent, send
// Update and OnGUI to enabled behaviours, set the time, and read what the GUI drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int next;
        private readonly int id = ++next;
        internal bool destroyed;
        public string name { get; set; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        /// <summary>Destroys a game object and its components, or one component; OnDestroy runs as in Unity.</summary>
        public static void Destroy(Object value)
        {
            if (value is GameObject owner) { foreach (Component component in owner.components.ToArray()) Destroy(component); }
            else if (value is Component component && !component.destroyed) GameObject.Call(component, "OnDestroy");
            // The object counts as destroyed at once; Unity destroys it only after the current
            // Update loop, so until then it would still test true.
            value.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public bool activeInHierarchy => active && !destroyed;
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component, new()
        {
            // The name is copied once here; in Unity a component's name is its game object's name
            // and follows later renames.
            T component = new() { gameObject = this, name = name };
            components.Add(component); Call(component, "Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>Calls the method on every enabled component, as the engine calls Update and OnGUI.</summary>
        public void SendMessage(string method) { foreach (Component component in components.ToArray()) if (component is not Behaviour behaviour || behaviour.enabled) Call(component, method); }
        internal static void Call(Component target, string method) => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // There is no hierarchy: parent and children are the object itself, which Unity includes too.
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }
    public sealed class Transform : Component { public Vector3 position { get; set; } }
    public class Collider : Component { public Bounds bounds { get; set; } }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 max => center + size * .5f;
    }

    /// <summary>A pinhole camera at its position looking along +z; z of a screen point is the depth.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// main is whatever was set and null until then; Unity has no setter and finds the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60;
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            Vector3 local = point - transform.position;
            float focal = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360);
            return new Vector3(Screen.width / 2f + focal * local.x / local.z, Screen.height / 2f + focal * local.y / local.z, local.z);
        }
    }

    /// <summary>
    /// The screen stays at 1920 by 1080 unless set; Unity reports the real window size and has no
    /// setters here.
    /// </summary>
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }
    /// <summary>
    /// Time moves only when set; Unity advances unscaledTime by itself every frame and has no
    /// setter.
    /// </summary>
    public static class Time { public static float unscaledTime { get; set; } }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Min(max, Math.Max(min, value));
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    /// <summary>
    /// Colours here compare only by exact field values through Equals; Unity's Color also has an ==
    /// that allows a tiny difference.
    /// </summary>
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#} x {height:0.#})";
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new() { name = "white" }; }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Repaint, Layout }
    public sealed class Event { public static Event current { get; set; } = new(); public EventType type { get; set; } }
    public sealed class GUIStyleState { public Color textColor { get; set; } }

    public sealed class GUIStyle
    {
        public TextAnchor alignment; public bool richText, wordWrap; public FontStyle fontStyle; public int fontSize; public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap; fontStyle = other.fontStyle; fontSize = other.fontSize; normal = new() { textColor = other.normal.textColor }; }
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new(); }

    /// <summary>One draw of the GUI: "label" (colour is the text's) or "box" (a texture, colour is GUI.color).</summary>
    public readonly record struct Drawn(string Kind, Rect Rect, string Text, Color Color);

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        /// <summary>Every draw since it was last cleared, in order.</summary>
        public static readonly List<Drawn> Draws = new();
        public static void Label(Rect position, string text, GUIStyle style) => Draws.Add(new("label", position, text, style.normal.textColor));
        public static void DrawTexture(Rect position, Texture image) => Draws.Add(new("box", position, image.name, color));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public int handle { get; set; } public string name { get; set; } }
    public static class SceneManager
    {
        /// <summary>The scene that GetActiveScene gives; the example and tests may set it.</summary>
        public static Scene Active { get; set; } = new() { handle = 1, name = "Level" };
        public static Scene GetActiveScene() => Active;
    }
}

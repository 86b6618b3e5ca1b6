// Stand-in of the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI): GameObjects with
// components in a parent and child hierarchy, and a player loop that calls Update. No renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, this one has no == overload, so a destroyed object still compares
    /// unequal to null.
    /// </summary>
    public class Object
    {
        // Calls a message such as Awake, Update or OnDestroy, as Unity does, where the type has it.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }

        /// <summary>
        /// Here destruction happens at once and takes only a GameObject. Unity defers it until
        /// after the current frame's updates and also accepts a component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = (GameObject)obj;
            go.transform.SetParent(null, false);
            foreach (var c in go.transform.GetComponentsInChildren<Component>(true))
            {
                GameObject.All.Remove(c.gameObject);
                c.Send("OnDestroy");
            }
        }

        // Only components of active GameObjects are found, as in Unity.
        public static Object[] FindObjectsOfType(Type type)
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).Where(type.IsInstanceOfType).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Component types other than RectTransform are ignored here, whereas Unity adds each
            // listed component.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
        }

        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes here; Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component, new() { return (T)Attach(new T()); }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            c.Send("Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components.OfType<T>()) return c;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 lossyScale = new Vector3(1, 1, 1);
        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index) { return Children[index]; }

        /// <summary>
        /// worldPositionStays is ignored, because nothing in this stub has a laid-out world
        /// position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;

        // Nothing is laid out here: every corner is the position.
        public void GetWorldCorners(Vector3[] corners) { for (int i = 0; i < 4; i++) corners[i] = position; }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Canvas : Behaviour { }
    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() { return new T(); }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        // Stand-in only: runs frames of 0.1 s, calling Update on each enabled MonoBehaviour of an active GameObject.
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                unscaledTime += 0.1f;
                foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                    if (b.enabled) b.Send("Update");
            }
        }
    }

    public enum LogType { Error, Warning, Log }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Log(string message, LogType type) { Console.WriteLine(message); logMessageReceived?.Invoke(message, "", type); }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Log(message.ToString(), LogType.Log); }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        UnityAction _calls;
        public void AddListener(UnityAction call) { _calls += call; }
        public void Invoke() { _calls?.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) { _calls += call; }
        public void Invoke(T0 arg0) { _calls?.Invoke(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour { public Graphic targetGraphic; }

    public class Button : Selectable { public UnityEvent onClick = new UnityEvent(); }

    public class Toggle : Selectable
    {
        bool _isOn;
        public Graphic graphic;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        // A new value fires onValueChanged, as in Unity.
        public bool isOn { get { return _isOn; } set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Password }
        /// <summary>
        /// Setting text here fires no event and leaves textComponent untouched, unlike uGUI's
        /// InputField, which updates its label and fires onValueChanged.
        /// </summary>
        public string text { get; set; } = "";
        public ContentType contentType;
        public Text textComponent;
    }
}

/*
 * STAND-IN for the Unity engine (UnityEngine, UnityEngine.SceneManagement, Unity.Collections).
 * Unity cannot be had here, so this is a plain replacement with only the members the plug-in and
 * the example call: objects with a destroyed state, game objects with components and a hierarchy,
 * MonoBehaviour messages called by name, coroutines, a frame loop (Engine.Frame, stand-in only),
 * transforms, rect transforms, simple math types, colours and scenes. There is no renderer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            return copy;
        }

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o != null;
        public override bool Equals(object? other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        // Components of live game objects that are active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().Where(c => !c.destroyed).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault()!;

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = GameObject.Clone(original);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.RegisterTree();
            if (copy.activeInHierarchy) copy.Activate();
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here: the object compares equal to null, a component leaves
        /// its list, and OnDestroy runs during this call. Unity delays destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c)
            {
                c.Retire();
                c.gameObject.Components.Remove(c);
            }
            else obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal List<Component> Components = new();
        private bool active = true;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the types replaces the plain Transform, as in Unity.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            All.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating only clears the flag here and sends nothing, while Unity sends OnDisable to
        /// the behaviours that leave the active hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Activate();
        }

        // Awake (once) and OnEnable for this object and its active children.
        internal void Activate()
        {
            foreach (Component c in Components.ToArray())
                if (c is MonoBehaviour mb) Engine.Enable(mb);
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Enable(mb);
            return c;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;

        /// <summary>
        /// The clone keeps the original's name, unlike Unity's Instantiate, which appends
        /// "(Clone)".
        /// </summary>
        internal static GameObject Clone(GameObject original)
        {
            var copy = (GameObject)original.CloneRaw();
            copy.Components = new List<Component>();
            foreach (Component c in original.Components)
            {
                // MemberwiseClone is shallow, so fields other than the ones reset below still
                // point at the original's objects and share its lists. Unity copies serialized
                // fields and remaps references inside the copied hierarchy.
                var cc = (Component)c.CloneRaw();
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                if (cc is Transform t) { t.Children = new List<Transform>(); t.parent = null; copy.transform = t; }
                copy.Components.Add(cc);
            }
            foreach (Transform child in original.transform.Children)
                Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void RegisterTree()
        {
            if (!All.Contains(this)) All.Add(this);
            foreach (Transform child in transform.Children) child.gameObject.RegisterTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components) c.Retire();
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Marks the component destroyed, with OnDestroy for a behaviour that has woken.
        internal void Retire()
        {
            if (this is MonoBehaviour mb && mb.awoken) Engine.Send(mb, "OnDestroy");
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so changing it sends no OnEnable or OnDisable, unlike Unity's
        /// enabled property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal int ResumeFrame;
        internal float ResumeTime, ResumeRealtime;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }

        // Runs until the next yield; false when the routine has ended.
        internal bool Step()
        {
            while (Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                if (!top.MoveNext()) { Stack.Pop(); continue; }
                ResumeFrame = Time.frameCount + 1;
                ResumeTime = ResumeRealtime = 0f;
                // Any other yielded value waits just one frame here, including a Coroutine from
                // StartCoroutine. Unity waits for a yielded Coroutine to finish.
                switch (top.Current)
                {
                    case IEnumerator nested: Stack.Push(nested); continue;
                    case WaitForSeconds w: ResumeTime = Time.time + w.Seconds; break;
                    case WaitForSecondsRealtime w: ResumeRealtime = Time.realtimeSinceStartup + w.Seconds; break;
                }
                return true;
            }
            return false;
        }

        internal bool Ready => Time.frameCount >= ResumeFrame && Time.time >= ResumeTime
                               && Time.realtimeSinceStartup >= ResumeRealtime;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        /// <summary>
        /// A coroutine starts here even on an inactive game object and is dropped at the next
        /// Frame. Unity refuses to start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This is plain construction with no Awake or OnEnable, unlike Unity's CreateInstance,
        /// which sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Stand-in only: the player loop that the Unity engine runs. Each Frame calls Start once and
    /// Update on every active behaviour, then resumes the coroutines that are due.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Coroutine> coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> methods = new();

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Realtime advances by the given step rather than by the wall clock as in Unity, so
            // Frame(0.5f) adds exactly 0.5 however long the frame took.
            Time.realtimeSinceStartup += deltaTime;
            MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour mb in live)
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Send(mb, "Start"); }
            // Only Start, Update and coroutines run here. The LateUpdate and FixedUpdate calls of
            // Unity's player loop are never sent.
            foreach (MonoBehaviour mb in live)
                if (mb.isActiveAndEnabled) Send(mb, "Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) { coroutines.Remove(co); continue; }
                if (co.Ready && !Run(co)) coroutines.Remove(co);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (Run(co)) coroutines.Add(co);
            return co;
        }

        private static bool Run(Coroutine co)
        {
            try { return co.Step(); }
            catch (Exception e) { Console.Error.WriteLine("Coroutine error: " + e); return false; }
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        // Calls a parameterless message method of any access, declared on the type or a base.
        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo? method))
            {
                for (Type? t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{message} of {target.name} failed: {e.InnerException}"); }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        public Transform? parent { get; internal set; }
        public Vector3 localPosition;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            // Only the parent's position is added, because this Transform has no rotation or
            // scale. Unity applies both.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
            if (!was && gameObject.activeInHierarchy) gameObject.Activate();
        }

        // A path of child names separated by '/'.
        public Transform? Find(string path)
        {
            Transform? current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform? t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f);
        /// <summary>
        /// anchoredPosition is a separate field and is not linked to localPosition, whereas in
        /// Unity moving one moves the other.
        /// </summary>
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f), pivot = new(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // The size follows the parent's rect through the anchors.
        public Rect rect
        {
            get
            {
                Rect p = parent is RectTransform r ? r.rect : new Rect(0, 0, 0, 0);
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x.ToString(CultureInfo.InvariantCulture)}, {y.ToString(CultureInfo.InvariantCulture)})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public bool Contains(Vector3 p) =>
            Math.Abs(p.x - center.x) <= size.x / 2 && Math.Abs(p.y - center.y) <= size.y / 2 && Math.Abs(p.z - center.z) <= size.z / 2;
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new(1f, 1f, 1f);
        /// <summary>
        /// The size is used as given, without the transform's scale and rotation that Unity's
        /// world-space bounds include.
        /// </summary>
        public override Bounds bounds => new(transform.position + center, size);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "FF0000", ["cyan"] = "00FFFF", ["blue"] = "0000FF", ["darkblue"] = "0000A0",
            ["lightblue"] = "ADD8E6", ["purple"] = "800080", ["yellow"] = "FFFF00", ["lime"] = "00FF00",
            ["fuchsia"] = "FF00FF", ["white"] = "FFFFFF", ["silver"] = "C0C0C0", ["grey"] = "808080",
            ["black"] = "000000", ["orange"] = "FFA500", ["brown"] = "A52A2A", ["maroon"] = "800000",
            ["green"] = "008000", ["olive"] = "808000", ["navy"] = "000080", ["teal"] = "008080",
            ["aqua"] = "00FFFF", ["magenta"] = "FF00FF",
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex;
            if (htmlString.StartsWith("#")) hex = htmlString.Substring(1);
            else if (!names.TryGetValue(htmlString, out hex!)) return false;
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
            return true;
        }

        /// <summary>
        /// There is no clamping here, so a channel of 2 gives 510, shown as "1FE". Unity clamps
        /// each channel to 0–255 first.
        /// </summary>
        public static string ToHtmlStringRGB(Color c) =>
            $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public class AudioClip : Object { }
    public class Material : Object { }

    public static class Application
    {
        /// <summary>Stand-in: settable, the folder that holds the save files.</summary>
        public static string persistentDataPath { get; set; } = Environment.CurrentDirectory;
    }
}

namespace UnityEngine.UI
{
    // The base of every UI graphic, here the TMP texts.
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new() { name = "" };
        public static event Action<Scene, LoadSceneMode>? sceneLoaded;
        public static Scene GetActiveScene() => active;

        // Destroys every root object not marked to survive, then reports the new scene; the
        // caller builds the scene's objects afterwards.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null && (go.hideFlags & HideFlags.DontSave) == 0) Object.Destroy(go);
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

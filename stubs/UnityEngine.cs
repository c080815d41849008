// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.SceneManagement),
// which cannot be had here. It holds the members the plug-in calls: an object tree of GameObjects
// and components, the MonoBehaviour life cycle with coroutines, and one call, FrameLoop.Tick, that
// plays a frame. There is no renderer and no layout engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, OpenGLCore, Vulkan }
}

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Marks the object for destruction at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) FrameLoop.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// Does nothing here; in Unity the object is kept alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            if (copy is GameObject go) go.transform.position = position;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            // Only GameObjects can be copied in this stub; Unity also instantiates a Component by
            // cloning its whole GameObject and returning the matching component of the copy.
            throw new NotSupportedException("Only GameObjects are instantiated here.");
        }

        internal virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>The first live, active object of that name.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal static GameObject[] Roots() => All.Where(g => g.transform.parent == null).ToArray();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            active = value;
            if (!wasActive && activeInHierarchy) FrameLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) FrameLoop.Register(behaviour);
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            var list = new List<T>(components.OfType<T>());
            foreach (Transform child in transform) list.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return list.ToArray();
        }

        /// <summary>Copies this object, its components and its children, as Instantiate does.</summary>
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { active = active };
            if (transform is RectTransform) copy.components[0] = new RectTransform { owner = copy };
            transform.CopyTo(copy.transform);
            foreach (Component component in components.Skip(1))
            {
                Component clone = component.CloneFor(copy);
                copy.components.Add(clone);
                if (clone is MonoBehaviour behaviour) FrameLoop.Register(behaviour);
            }
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Clone(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            return copy;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToList()) DestroyNow(child.gameObject);
            foreach (Component component in components) component.destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => owner.GetComponentInChildren<T>();

        internal virtual Component CloneFor(GameObject target)
        {
            var copy = (Component)MemberwiseClone();
            copy.owner = target;
            return copy;
        }

        internal override void OnDestroyed() => owner?.components.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Always points along +Z in this stub; in Unity it follows the transform's rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0, 0, 1);
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => Children.Count;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetAsFirstSibling() => Move(0);
        public void SetAsLastSibling() => Move(parentTransform == null ? 0 : parentTransform.Children.Count - 1);

        private void Move(int index)
        {
            if (parentTransform == null) return;
            parentTransform.Children.Remove(this);
            parentTransform.Children.Insert(index, this);
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal virtual void CopyTo(Transform target)
        {
            target.position = position;
            target.localScale = localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Built from sizeDelta alone with a zero origin; Unity derives the rect from the anchors,
        /// the pivot and the parent's size.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        internal override void CopyTo(Transform target)
        {
            base.CopyTo(target);
            var r = (RectTransform)target;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.offsetMin = offsetMin;
            r.offsetMax = offsetMax; r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => FrameLoop.Start(this, routine);

        internal override Component CloneFor(GameObject target)
        {
            var copy = (MonoBehaviour)base.CloneFor(target);
            copy.awoken = copy.started = false;
            return copy;
        }
        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int ResumeFrame;
        internal float ResumeGameTime;
        internal float ResumeRealTime;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    /// <summary>
    /// The frame loop that Unity runs for a game. The host and the tests call Tick once a frame.
    /// </summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>Runs the action on the main thread in the next frame; safe from any thread.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        /// <summary>
        /// Plays one frame of the given length: advances Time, runs posted work, Start and Update of
        /// every active behaviour, the coroutines that are due, then the destroys of this frame.
        /// </summary>
        public static void Tick(float deltaTime = 0.05f)
        {
            Time.Advance(deltaTime);
            while (Posted.TryDequeue(out Action action)) Guard(action);
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
            {
                if (behaviour.destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                // A coroutine here stops only when its owner is destroyed; Unity also stops a
                // behaviour's coroutines when its GameObject is deactivated.
                if (coroutine.Owner.destroyed) { Coroutines.Remove(coroutine); continue; }
                if (Time.frameCount >= coroutine.ResumeFrame && Time.time >= coroutine.ResumeGameTime &&
                    Time.realtimeSinceStartup >= coroutine.ResumeRealTime)
                    Step(coroutine);
            }
            foreach (Object obj in PendingDestroy.ToList()) GameObject.DestroyNow(obj);
            PendingDestroy.Clear();
            Behaviours.RemoveAll(b => b.destroyed);
            Input.EndFrame();
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Awake(behaviour);
        }

        internal static void AwakeTree(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>()) Awake(behaviour);
        }

        private static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            Call(behaviour, "Awake");
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = owner, Routine = routine };
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            bool more;
            try { more = coroutine.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); more = false; }
            if (!more) { Coroutines.Remove(coroutine); return; }
            object current = coroutine.Routine.Current;
            coroutine.ResumeFrame = Time.frameCount + 1;
            // Any yielded value other than the two wait types, including a nested Coroutine, only
            // delays the routine to the next frame; Unity waits for a yielded Coroutine to finish.
            coroutine.ResumeGameTime = current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
            coroutine.ResumeRealTime = current is WaitForSecondsRealtime real ? Time.realtimeSinceStartup + real.Seconds : 0f;
        }

        private static void Call(MonoBehaviour behaviour, string method)
        {
            Type type = behaviour.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info != null) Guard(() => info.Invoke(behaviour, null));
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            catch (Exception e) { Debug.LogError(e); }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            time += delta;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>Presses a key; GetKeyDown answers true for it during the next frame.</summary>
        public static void Press(KeyCode key) { lock (Pressed) Pressed.Add(key); }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void EndFrame()
        {
            Down.Clear();
            lock (Pressed) { Down.UnionWith(Pressed); Pressed.Clear(); }
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size in this stub; Unity reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Only logs the address; Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[OpenURL] " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Writes to the console exactly as Log does; Unity records it as an error entry.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 right => new Vector2(1, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        /// <summary>
        /// default gives all four components zero, unlike Unity's identity, whose w component is 1.
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color yellow => new Color(1, .92f, .016f);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// SetPixels and Apply do nothing here; Unity stores the pixels and uploads them to the
        /// graphics card.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }

        /// <summary>Reads the size from a PNG header; anything else is refused.</summary>
        internal bool Load(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only a PNG header is checked and its size read, without decoding pixels; Unity's
            // LoadImage also decodes JPG data and fills the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return width > 0 && height > 0;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Load(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored; Unity builds the sprite from that part of
        /// the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, name = texture?.name ?? "" };
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class Resources
    {
        /// <summary>The game's art is not here, so nothing is found.</summary>
        public static T[] FindObjectsOfTypeAll<T>() => new T[0];

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>
        /// The stream is never read and a bundle is always returned; Unity reads the bundle data
        /// and gives null when it is invalid.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle();

        /// <summary>The placeholder bundle holds no art.</summary>
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>The live objects that have no parent.</summary>
        public GameObject[] GetRootGameObjects() => GameObject.Roots();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}

// Stand-in for Unity's object model, frame loop, time and input: only what the plugin, the game's
// stand-in and the host call, written from their use. FrameLoop is the one member with no real
// counterpart: the host drives frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        /// <summary>
        /// Gives the name alone here; Unity's ToString adds the object's type in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) FrameLoop.ScheduleDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) FrameLoop.DestroyNow(obj); }
        /// <summary>
        /// Does nothing here, and FrameLoop.Reset destroys such objects too; Unity keeps them
        /// through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored: the copy always keeps its local position under the
        /// parent, as if false were passed, while Unity with true keeps the world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here; Unity
        /// returns the active GameObjects for that type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            FrameLoop.Live.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().Where(c => c).ToArray();

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (source == null)
            {
                // A shallow member copy that keeps the original's name and instance id; Unity
                // gives a new id and adds (Clone) to the name.
                Object copy = (Object)original.MemberwiseClone();
                copy._destroyed = false;
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, position.HasValue);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            // References between the copied objects point at the copies, as Unity remaps them.
            foreach (Object copied in map.Values)
            {
                if (!(copied is Component copiedComponent) || copiedComponent is Transform) continue;
                for (Type type = copied.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields typed as an Object are remapped; references held in lists or
                        // arrays still point at the originals, where Unity remaps those too.
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(copied) is Object value && map.TryGetValue(value, out Object mapped))
                            field.SetValue(copied, mapped);
                    }
                }
            }
            FrameLoop.Activate(clone);
            return original is Component ? map[original] : clone;
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes, false)
            {
                layer = source.layer, tag = source.tag, hideFlags = source.hideFlags,
            };
            copy._activeSelf = source._activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyLocalTo(copy.transform);
            foreach (Component component in source._components)
            {
                if (component is Transform) continue;
                // Every field is copied, unserialized private ones too, collections are shared,
                // and the original's instance id is kept; Unity copies serialized fields only,
                // into new collections, under a new id.
                var cloned = (Component)component.MemberwiseClone();
                cloned._destroyed = false;
                cloned._gameObject = copy;
                if (cloned is Behaviour behaviour) behaviour._awoken = behaviour._started = behaviour._enabledCalled = false;
                copy._components.Add(cloned);
                map[component] = cloned;
            }
            foreach (Transform child in source.transform._children.ToArray())
                CopyHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, components, true) { }

        internal GameObject(string name, Type[] components, bool activate)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            FrameLoop.Live.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            if (!value) FrameLoop.Deactivate(this);
            _activeSelf = value;
            if (value) FrameLoop.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            var component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            _components.Add(component);
            if (activeInHierarchy) FrameLoop.Wake(component);
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Compares whole names only, so a name with / finds nothing unless an object bears that
        /// name; Unity walks such a name as a hierarchy path.
        /// </summary>
        public static GameObject Find(string name) => FrameLoop.Live.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string value) => _gameObject.tag == value;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too; Unity's GetComponentInParent without
            // includeInactive skips inactive GameObjects.
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node._children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _awoken, _started, _enabledCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!_awoken || !gameObject.activeInHierarchy) return;
                if (value) FrameLoop.Enable(this);
                else FrameLoop.Disable(this);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal MonoBehaviour _owner;
        internal float _resumeAt;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive object; Unity refuses to start a coroutine there and logs
            // an error.
            var coroutine = new Coroutine { _owner = this };
            coroutine._stack.Push(routine);
            FrameLoop.Step(coroutine);
            if (coroutine._stack.Count > 0) FrameLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) => FrameLoop.Coroutines.Remove(routine);
        public void StopAllCoroutines() => FrameLoop.Coroutines.RemoveAll(c => c._owner == this);
        public void Invoke(string methodName, float time) =>
            StartCoroutine(Delayed(time, () => FrameLoop.Call(this, methodName)));
        /// <summary>
        /// Stops every coroutine of this behaviour, not only the pending Invoke calls that Unity's
        /// CancelInvoke cancels.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();

        private static IEnumerator Delayed(float time, Action action)
        {
            yield return new WaitForSeconds(time);
            action();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs here; Unity calls both on a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // On a root this does nothing, and GetSiblingIndex gives 0 for every root; Unity
            // orders root objects within their scene.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Nothing stops a transform from being parented under itself or one of its children,
            // after which position and activeInHierarchy recurse without end; Unity refuses such a
            // parent.
            if (_parent == newParent) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive && !isActive) FrameLoop.Deactivate(gameObject);
            else if (!wasActive && isActive) FrameLoop.Activate(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
        public void SetLocalPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { localPosition = newPosition; localRotation = newRotation; }
        public void Rotate(Vector3 eulers) => localRotation *= Quaternion.Euler(eulers);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        internal void CopyLocalTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
            if (this is RectTransform rect && other is RectTransform otherRect)
            {
                otherRect.anchorMin = rect.anchorMin; otherRect.anchorMax = rect.anchorMax; otherRect.pivot = rect.pivot;
                otherRect.anchoredPosition = rect.anchoredPosition; otherRect.sizeDelta = rect.sizeDelta;
            }
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }
        /// <summary>
        /// The size is sizeDelta alone; Unity adds the parent's size spread between the anchors, so
        /// a stretched RectTransform comes out smaller here.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        public enum Axis { Horizontal, Vertical }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Moves only when Tick runs, by the unscaled time it is given; Unity's
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => Down.Count > 0;

        // Stand-in only: what a run presses or releases; Down and Up last until the next frame ends.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && Held.Add(key)) Down.Add(key);
            if (!pressed && Held.Remove(key)) Up.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
        }

        internal static void Reset()
        {
            Held.Clear();
            EndFrame();
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    // Holds what is set on it; the system cursor is not drawn here.
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        /// <summary>
        /// The process's working directory here; Unity gives a per-product folder under the user's
        /// data.
        /// </summary>
        public static string persistentDataPath => System.IO.Directory.GetCurrentDirectory();
        public static string version => "stand-in";
    }

    public static class Debug
    {
        /// <summary>
        /// All three write a plain line to standard output, with no severity and no log handlers,
        /// unlike Unity's Debug.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine(message);
        public static void LogError(object message) => System.Console.WriteLine(message);
    }

    public static class Resources
    {
        /// <summary>
        /// Only components are searched, inactive ones included, so GameObjects, assets and
        /// ScriptableObjects are never found here, unlike in Unity.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            FrameLoop.Live.SelectMany(g => g._components).OfType<T>().Where(c => c).ToArray();
        /// <summary>
        /// Always null here; Unity loads the asset at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>
    /// Stand-in only: the frame loop that the host and the tests drive, in place of the engine's
    /// player loop.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: Start where due, Update, coroutines, LateUpdate, FixedUpdate, then due destroys.</summary>
        public static void Tick(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            foreach (Behaviour behaviour in Running())
            {
                if (!behaviour._started)
                {
                    behaviour._started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (Behaviour behaviour in Running()) Call(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                // Only a destroyed owner stops a coroutine here; Unity also stops a behaviour's
                // coroutines when its GameObject is deactivated.
                if (!coroutine._owner || Time.time < coroutine._resumeAt) continue;
                Step(coroutine);
                if (coroutine._stack.Count == 0) Coroutines.Remove(coroutine);
            }
            foreach (Behaviour behaviour in Running()) Call(behaviour, "LateUpdate");
            // FixedUpdate runs once per Tick, after LateUpdate; Unity runs it zero or more times
            // per frame, before Update, by fixedDeltaTime.
            foreach (Behaviour behaviour in Running()) Call(behaviour, "FixedUpdate");
            foreach (var pending in PendingDestroy.ToArray())
            {
                if (pending.Value > Time.time) continue;
                PendingDestroy.Remove(pending);
                DestroyNow(pending.Key);
            }
            Input.EndFrame();
        }

        /// <summary>Destroys every object and clears input, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in Live.Where(g => g.transform.parent == null).ToArray()) DestroyNow(gameObject);
            Live.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            Input.Reset();
        }

        private static List<Behaviour> Running() =>
            Live.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<Behaviour>())
                .Where(b => b._awoken && b.enabled && !b._destroyed).ToList();

        internal static void Step(Coroutine coroutine)
        {
            while (coroutine._stack.Count > 0)
            {
                IEnumerator top = coroutine._stack.Peek();
                if (!top.MoveNext())
                {
                    coroutine._stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine._stack.Push(nested);
                    continue;
                }
                // Anything else yielded, null and a Coroutine from StartCoroutine included,
                // resumes on the next Tick; Unity waits for a yielded Coroutine to finish.
                coroutine._resumeAt = top.Current is WaitForSeconds wait ? Time.time + wait._seconds : Time.time;
                return;
            }
        }

        internal static void ScheduleDestroy(Object obj, float at)
        {
            if (PendingDestroy.All(p => !ReferenceEquals(p.Key, obj))) PendingDestroy.Add(new KeyValuePair<Object, float>(obj, at));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is Component component && !(obj is Transform))
            {
                if (component is Behaviour behaviour && component.gameObject.activeInHierarchy) Disable(behaviour);
                if (component is Behaviour awoken && awoken._awoken) Call(component, "OnDestroy");
                component._destroyed = true;
                component.gameObject._components.Remove(component);
                return;
            }
            // A Transform given here destroys its whole GameObject; Unity refuses to destroy a
            // Transform and logs an error instead.
            GameObject gameObject = obj as GameObject ?? (obj as Transform)?.gameObject;
            if (gameObject == null)
            {
                obj._destroyed = true;
                return;
            }
            if (gameObject.activeInHierarchy) Deactivate(gameObject);
            foreach (Transform child in gameObject.transform._children.ToArray()) DestroyNow(child.gameObject);
            foreach (Behaviour behaviour in gameObject._components.OfType<Behaviour>().ToArray())
            {
                if (behaviour._awoken) Call(behaviour, "OnDestroy");
                behaviour._destroyed = true;
            }
            gameObject.transform.parent?._children.Remove(gameObject.transform);
            foreach (Component each in gameObject._components) each._destroyed = true;
            gameObject._destroyed = true;
            Live.Remove(gameObject);
        }

        internal static void Wake(Component component)
        {
            if (!(component is Behaviour behaviour))
            {
                Call(component, "Awake");
                return;
            }
            if (behaviour._awoken) return;
            behaviour._awoken = true;
            Call(behaviour, "Awake");
            if (behaviour.enabled && !behaviour._destroyed && behaviour.gameObject.activeInHierarchy) Enable(behaviour);
        }

        internal static void Enable(Behaviour behaviour)
        {
            if (behaviour._enabledCalled) return;
            behaviour._enabledCalled = true;
            Call(behaviour, "OnEnable");
        }

        internal static void Disable(Behaviour behaviour)
        {
            if (!behaviour._enabledCalled) return;
            behaviour._enabledCalled = false;
            Call(behaviour, "OnDisable");
        }

        internal static void Activate(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject._components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour._awoken) { if (behaviour.enabled) Enable(behaviour); }
                else Wake(component);
            }
            foreach (Transform child in gameObject.transform._children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Transform child in gameObject.transform._children.ToArray()) Deactivate(child.gameObject);
            foreach (Behaviour behaviour in gameObject._components.OfType<Behaviour>().ToArray()) Disable(behaviour);
        }

        internal static void Call(Component target, string message)
        {
            if (target._destroyed) return;
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                // As in the engine, an exception in a message is logged and the frame goes on.
                Debug.LogError(exception.InnerException);
            }
        }
    }
}

// Stand-in for Unity's rendering, particle, animation and physics types: only the
// members the plugin and the other stand-ins call, written from their use. Everything here holds
// the values set on it and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Enums, textures, meshes, renderers, particle systems, animators and rigid bodies that keep
    /// whatever is set on them; materials and animators check an owner reference before every table
    /// access and copy their tables when it points at another object.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55,
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private Shader() { }
        // Every name resolves to a shader (one per name), so materials can always be made.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Known.TryGetValue(name, out Shader shader) || shader == null) Known[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>
        /// Always true here, unlike Unity, which gives false for a shader the current platform
        /// cannot run.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private HashSet<string> _keywords = new HashSet<string>();
        private object _owner;
        public Material(Shader shader) { this.shader = shader; _owner = this; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // A stand-in shader has every property.
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => Values[name] = value;
        public float GetFloat(string name) => Values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => Values[name] = value;
        public Color GetColor(string name) => Values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) { _ = Values; _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // An instantiated copy gets its own property tables instead of sharing the original's.
        private Dictionary<string, object> Values
        {
            get
            {
                if (!ReferenceEquals(_owner, this)) { _values = new Dictionary<string, object>(_values); _keywords = new HashSet<string>(_keywords); _owner = this; }
                return _values;
            }
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
        }
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != width * height) throw new ArgumentException("Array size must match the texture's size.");
            _pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Returns the pixels even after Apply(…, true) has cleared isReadable, unlike Unity, which
        /// throws when a texture that is not readable is read.
        /// </summary>
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private int[][] _submeshes = { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }
        public int subMeshCount
        {
            get => _submeshes.Length;
            set { var next = new int[Math.Max(1, value)][]; for (int i = 0; i < next.Length; i++) next[i] = i < _submeshes.Length ? _submeshes[i] : new int[0]; _submeshes = next; }
        }
        public int[] triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set { _submeshes = new[] { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _submeshes.Length) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i + baseVertex < 0 || i + baseVertex >= _vertices.Length))
                throw new ArgumentException("Triangle indices must come in threes and refer to existing vertices.");
            var next = (int[][])_submeshes.Clone();
            next[submesh] = triangles.Select(i => i + baseVertex).ToArray();
            _submeshes = next;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (int[] tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    sums[tris[i]] += n; sums[tris[i + 1]] += n; sums[tris[i + 2]] += n;
                }
            _normals = sums.Select(n => n.normalized).ToArray();
        }
        /// <summary>
        /// Empty here, unlike Unity, which computes tangents from the positions, normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// Only clears isReadable: vertices, triangles and the other getters keep returning data
        /// afterwards, unlike Unity, which refuses to read a mesh that is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Gives the shared mesh itself, unlike Unity, whose mesh getter makes and assigns a copy
        /// on first access, so changes made through it here reach every filter that shares the
        /// mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Bounds? _bounds;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // World-space box around the local bounds (the mesh's, or a point at the pivot), unless set.
        public Bounds bounds
        {
            get
            {
                if (_bounds.HasValue) return _bounds.Value;
                Bounds local = LocalBounds(out Transform space);
                Vector3 e = local.extents;
                var world = new Bounds(space.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(space.TransformPoint(local.center + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
            set => _bounds = value;
        }
        public void ResetBounds() => _bounds = null;
        internal virtual Bounds LocalBounds(out Transform space) { space = transform; return default; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds(out Transform space)
        {
            space = transform;
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : default;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds(out Transform space) { space = rootBone != null ? rootBone : transform; return localBounds; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        // The modules are views that write through to these fields, as in Unity; all are values, so an
        // instantiated copy keeps its own settings.
        internal bool _loop = true, _playOnAwake = true, _emissionEnabled = true, _shapeEnabled = true;
        internal bool _velocityEnabled, _noiseEnabled, _colorEnabled, _sizeEnabled, _isPlaying;
        internal float _duration = 5f, _radius = 1f, _noiseFrequency = 0.5f;
        internal int _maxParticles = 1000, _octaveCount = 1, _particleCount;
        internal MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startRotation = 0f, _gravityModifier = 0f;
        internal MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f, _velocityX = 0f, _velocityY = 0f, _velocityZ = 0f;
        internal MinMaxCurve _noiseStrength = 1f, _scrollSpeed = 0f, _size = 1f;
        internal MinMaxGradient _startColor = Color.white, _colorOverLifetime = Color.white;
        internal ParticleSystemSimulationSpace _simulationSpace, _velocitySpace;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 _shapeScale = Vector3.one;

        // As in Unity, a particle system brings its renderer, and starts playing when playOnAwake is set.
        private void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (_playOnAwake) _isPlaying = true;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public bool isPlaying => _isPlaying;
        public int particleCount => _particleCount;

        /// <summary>
        /// Only sets flags on each system: nothing simulates, so particleCount changes only through
        /// Emit, Clear or Stop with StopEmittingAndClear, never with time.
        /// </summary>
        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p._isPlaying = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p._isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._particleCount = 0;
            }
        }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p._particleCount = 0; }
        public void Emit(int count) => _particleCount = Mathf.Clamp(_particleCount + count, 0, _maxParticles);
        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public bool loop { get => s._loop; set => s._loop = value; }
            public float duration { get => s._duration; set => s._duration = value; }
            public bool playOnAwake { get => s._playOnAwake; set => s._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s._startLifetime; set => s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => s._startSpeed; set => s._startSpeed = value; }
            public MinMaxCurve startSize { get => s._startSize; set => s._startSize = value; }
            public MinMaxCurve startRotation { get => s._startRotation; set => s._startRotation = value; }
            public MinMaxGradient startColor { get => s._startColor; set => s._startColor = value; }
            public MinMaxCurve gravityModifier { get => s._gravityModifier; set => s._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._simulationSpace; set => s._simulationSpace = value; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._emissionEnabled; set => s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s._rateOverTime; set => s._rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s._rateOverDistance; set => s._rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._shapeEnabled; set => s._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s._shapeType; set => s._shapeType = value; }
            public float radius { get => s._radius; set => s._radius = value; }
            public Vector3 scale { get => s._shapeScale; set => s._shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._velocityEnabled; set => s._velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s._velocitySpace; set => s._velocitySpace = value; }
            public MinMaxCurve x { get => s._velocityX; set => s._velocityX = value; }
            public MinMaxCurve y { get => s._velocityY; set => s._velocityY = value; }
            public MinMaxCurve z { get => s._velocityZ; set => s._velocityZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._noiseEnabled; set => s._noiseEnabled = value; }
            public MinMaxCurve strength { get => s._noiseStrength; set => s._noiseStrength = value; }
            public float frequency { get => s._noiseFrequency; set => s._noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s._scrollSpeed; set => s._scrollSpeed = value; }
            public int octaveCount { get => s._octaveCount; set => s._octaveCount = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._colorEnabled; set => s._colorEnabled = value; }
            public MinMaxGradient color { get => s._colorOverLifetime; set => s._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s._sizeEnabled; set => s._sizeEnabled = value; }
            public MinMaxCurve size { get => s._size; set => s._size = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Only stored: no physics step moves the transform by this velocity, unlike Unity.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class AnimatorControllerParameter
    {
        private string _name = string.Empty;
        public string name { get => _name; set { _name = value; nameHash = Animator.StringToHash(value); } }
        public int nameHash { get; private set; } = Animator.StringToHash(string.Empty);
        public AnimatorControllerParameterType type { get; set; }
        public bool defaultBool { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        internal static AnimatorControllerParameter ForHash(int hash, AnimatorControllerParameterType type) =>
            new AnimatorControllerParameter { type = type, nameHash = hash };
    }

    public sealed class Avatar : Object
    {
        internal Dictionary<string, string> _bones = new Dictionary<string, string>();
        private Avatar() { }
        /// <summary>
        /// Always true here, unlike Unity, which reports false for an avatar whose description
        /// could not be applied.
        /// </summary>
        public bool isValid => true;
        public bool isHuman => _bones.Count > 0;
        internal static Avatar Create(HumanBone[] human) =>
            new Avatar { _bones = (human ?? new HumanBone[0]).GroupBy(b => b.humanName).ToDictionary(g => g.Key, g => g.First().boneName) };
    }

    public struct HumanBone
    {
        public string humanName { get; set; }
        public string boneName { get; set; }
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// Ignores the game object, so bone names are never checked against its hierarchy, unlike
        /// Unity, which builds against that skeleton.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription) => Avatar.Create(humanDescription.human);
    }

    public class Animator : Behaviour
    {
        // Parameters are created by the first Set call that names them (a stand-in has no controller).
        private Dictionary<int, AnimatorControllerParameter> _parameters = new Dictionary<int, AnimatorControllerParameter>();
        private object _owner;

        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => Parameters.Values.ToArray();
        public int parameterCount => Parameters.Count;

        /// <summary>
        /// Unity instead warns and changes nothing when its controller has no parameter of that
        /// name, so here a misspelled name silently makes a new parameter.
        /// </summary>
        public void SetBool(string name, bool value) => Parameter(name, AnimatorControllerParameterType.Bool).defaultBool = value;
        public void SetBool(int id, bool value) => Parameter(id, AnimatorControllerParameterType.Bool).defaultBool = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Parameters.TryGetValue(id, out var p) && p.defaultBool;
        public void SetFloat(string name, float value) => Parameter(name, AnimatorControllerParameterType.Float).defaultFloat = value;
        public void SetFloat(int id, float value) => Parameter(id, AnimatorControllerParameterType.Float).defaultFloat = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Parameters.TryGetValue(id, out var p) ? p.defaultFloat : 0f;
        public void SetInteger(string name, int value) => Parameter(name, AnimatorControllerParameterType.Int).defaultInt = value;
        public void SetInteger(int id, int value) => Parameter(id, AnimatorControllerParameterType.Int).defaultInt = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => Parameters.TryGetValue(id, out var p) ? p.defaultInt : 0;
        /// <summary>
        /// The flag stays true until SetBool clears it, unlike Unity, where a transition that uses
        /// the trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => Parameter(name, AnimatorControllerParameterType.Trigger).defaultBool = true;
        public void SetTrigger(int id) => Parameter(id, AnimatorControllerParameterType.Trigger).defaultBool = true;

        // The avatar maps a human bone to a transform name, looked up below the animator.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar._bones.TryGetValue(humanBoneId.ToString(), out string boneName)) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
        }

        // CRC-32 of the name, so a hash is the same in every run.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        private AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = Parameter(StringToHash(name), type);
            if (p.name.Length == 0) p.name = name;
            return p;
        }
        private AnimatorControllerParameter Parameter(int id, AnimatorControllerParameterType type)
        {
            if (!Parameters.TryGetValue(id, out var p)) Parameters[id] = p = AnimatorControllerParameter.ForHash(id, type);
            return p;
        }
        // An instantiated copy gets its own parameter values instead of sharing the original's.
        private Dictionary<int, AnimatorControllerParameter> Parameters
        {
            get
            {
                if (!ReferenceEquals(_owner, this))
                {
                    _parameters = _parameters.ToDictionary(e => e.Key, e => new AnimatorControllerParameter
                    { name = e.Value.name, type = e.Value.type, defaultBool = e.Value.defaultBool, defaultFloat = e.Value.defaultFloat, defaultInt = e.Value.defaultInt });
                    foreach (var e in _parameters.Where(e => e.Value.name.Length == 0).ToList()) _parameters[e.Key] = AnimatorControllerParameter.ForHash(e.Key, e.Value.type);
                    _owner = this;
                }
                return _parameters;
            }
        }
    }
}

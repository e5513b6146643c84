/*
 * Loads an embedded binary wing model, validating every field, and builds a bone hierarchy with a
 * skinned renderer under a given parent. The model holds a skeleton, a two-submesh skinned mesh,
 * two materials and seven bone-rotation clips. The load runs only once, and the one loaded asset
 * is shared by every rig that TryCreate makes. Each frame, Tick feeds movement to a
 * SkyWingAnimationState and writes bone rotations: inactive wings follow the deploy clip, active
 * wings blend the loop clips, and takeoff overlays an opening clip. A start or stop snapshots the
 * current pose so that the next motion eases in from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CharacterProgressionMod.Core;
using Jotunn;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CharacterProgressionMod.Skills
{
    internal sealed class SkyLivingWingRig
    {
        /// <summary>
        /// Shared by all rigs; it stays null if loading failed.
        /// </summary>
        private static Asset _asset;
        /// <summary>
        /// Set before loading begins, so a failed load is never retried by later TryCreate calls.
        /// </summary>
        private static bool _loadAttempted;
        /// <summary>
        /// Uses the same indices as the asset's bone list, the renderer's bones array and each
        /// clip's rotation table.
        /// </summary>
        private readonly Transform[] _bones;
        /// <summary>
        /// The pose captured on a start or stop; transitions blend from it.
        /// </summary>
        private readonly Quaternion[] _transitionPose;
        /// <summary>
        /// One clip per SkyWingAnimationState.LoopNames entry, in that order, so
        /// Animation.Weights[i] applies to _loops[i] and _loops[0] is the sign reference in
        /// BlendLoops.
        /// </summary>
        private readonly Clip[] _loops;
        private readonly Clip _deploy;
        private readonly Clip _takeoff;

        private SkyLivingWingRig(Transform parent, Asset asset)
        {
            var root = new GameObject("Living Raven Wings").transform;
            root.SetParent(parent, false);
            _bones = new Transform[asset.Names.Length];
            _transitionPose = new Quaternion[_bones.Length];
            // The dictionary lookups cannot miss here, because EnsureLoaded checks that all these
            // clip names exist before it publishes the asset.
            _loops = SkyWingAnimationState.LoopNames.Select(name => asset.Clips[name]).ToArray();
            _deploy = asset.Clips["deploy"];
            _takeoff = asset.Clips["takeoff"];
            // A loaded parent index is always lower than the bone's own index, so _bones[parent]
            // already exists when each child is created.
            for (var i = 0; i < _bones.Length; ++i)
            {
                var bone = new GameObject(asset.Names[i]).transform;
                bone.SetParent(asset.Parents[i] < 0 ? root : _bones[asset.Parents[i]], false);
                bone.localPosition = asset.Offsets[i];
                // Each bone starts at the first deploy frame until Tick writes a pose.
                bone.localRotation = _deploy.Sample(i, _bones.Length, 0f);
                _bones[i] = bone;
            }
            var renderer = root.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = asset.Mesh;
            renderer.bones = _bones;
            // Load checks leave bone 0 as the only bone with parent -1, so it is the single root.
            renderer.rootBone = _bones[0];
            renderer.sharedMaterials = asset.Materials;
            renderer.quality = SkinQuality.Bone2;
            // Culling uses these fixed local bounds, since the bounds are not recomputed while
            // offscreen. Wing geometry that reaches past them could be culled while still visible.
            renderer.localBounds = new Bounds(new Vector3(0f, 0.15f, -0.15f), new Vector3(9f, 9f, 5f));
            renderer.updateWhenOffscreen = false;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            // Trail anchors attach to the outer primary bones when those bones exist.
            LeftTip = CreateTip(asset, root, "L.primary.09.flex");
            RightTip = CreateTip(asset, root, "R.primary.09.flex");
        }

        public Transform LeftTip { get; }
        public Transform RightTip { get; }
        public readonly SkyWingAnimationState Animation = new SkyWingAnimationState();

        private Transform CreateTip(Asset asset, Transform fallback, string boneName)
        {
            var index = Array.IndexOf(asset.Names, boneName);
            var anchor = new GameObject("Living Wingtip Trail Anchor").transform;
            // If the named bone is missing, the anchor hangs from the rig root instead.
            anchor.SetParent(index >= 0 ? _bones[index] : fallback, false);
            // Names starting with 'L' get -0.62 on x and all other names get +0.62, so the two
            // anchors sit mirrored.
            var side = boneName[0] == 'L' ? -1f : 1f;
            anchor.localPosition = new Vector3(side * 0.62f, 0.29f, -0.05f);
            return anchor;
        }

        public static SkyLivingWingRig TryCreate(Transform parent)
        {
            EnsureLoaded();
            // Returns null when loading failed, so callers must handle a missing rig.
            return _asset == null ? null : new SkyLivingWingRig(parent, _asset);
        }

        public void Tick(bool active, Vector3 velocity, float yawRate, float dt)
        {
            var config = PluginRuntime.Config;
            // Speed thresholds come from live config; when there is no config, 7 and 12 are used.
            Animation.SetSpeedRange(config?.SkyWingsCruiseSpeed.Value ?? 7f,
                config?.SkyWingsSprintSpeed.Value ?? 12f);
            // Horizontal speed is the XZ length and vertical speed is passed on its own; for
            // example velocity (3, -2, 4) gives 5 and -2.
            Animation.Tick(active, new Vector2(velocity.x, velocity.z).magnitude, velocity.y, yawRate, dt);
            // This snapshot is taken before this frame's poses are written, so it keeps the last
            // shown pose, which the transition then leaves.
            if (Animation.Started || Animation.Stopped)
            {
                for (var i = 0; i < _bones.Length; ++i)
                    _transitionPose[i] = _bones[i].localRotation;
            }
            // While the state reports the wings as not visible, the bones keep their last
            // rotations.
            if (!Animation.Visible) return;

            for (var bone = 0; bone < _bones.Length; ++bone)
            {
                Quaternion pose;
                if (!active)
                {
                    // Inactive wings are sampled along the deploy clip by Unfold, and the snapshot
                    // is blended out as Age goes from 0 to 0.24.
                    pose = _deploy.Sample(bone, _bones.Length, Animation.Unfold);
                    pose = Quaternion.Slerp(_transitionPose[bone], pose, SkyWingAnimationState.Smooth(Animation.Age / 0.24f));
                }
                else
                {
                    pose = BlendLoops(bone);
                    if (Animation.Mode == SkyWingFlightMode.Takeoff)
                    {
                        // The takeoff clip runs from the unfold at which the transition began up
                        // to fully open. For example, a start of 0.4 at progress 0.5 samples 0.4 +
                        // 0.6 × 0.5 = 0.7.
                        var progress = Mathf.Clamp01(Animation.Age / SkyWingAnimationState.TakeoffDuration);
                        var startingUnfold = Animation.TransitionStartUnfold;
                        var openingPose = _takeoff.Sample(bone, _bones.Length, startingUnfold + (1f - startingUnfold) * progress);
                        // The loop blend takes over as progress goes from 0.76 to 1.
                        pose = Quaternion.Slerp(openingPose, pose, SkyWingAnimationState.Smooth((progress - 0.76f) / 0.24f));
                        // The snapshot is faded out over the first 16% of progress, so takeoff
                        // does not jump from the previous pose.
                        pose = Quaternion.Slerp(_transitionPose[bone], pose, SkyWingAnimationState.Smooth(progress / 0.16f));
                    }
                }
                _bones[bone].localRotation = pose;
            }
        }

        /// <summary>
        /// Blends by a weighted sum of quaternion components, then normalizes. This works well when
        /// the samples are close together.
        /// </summary>
        private Quaternion BlendLoops(int bone)
        {
            var primary = _loops[0].Sample(bone, _bones.Length, Animation.Phase);
            var xSum = 0f;
            var ySum = 0f;
            var zSum = 0f;
            var wSum = 0f;
            for (var loop = 0; loop < _loops.Length; ++loop)
            {
                var sample = loop == 0 ? primary : _loops[loop].Sample(bone, _bones.Length, Animation.Phase);
                // q and -q are the same rotation, so a sample facing away from the primary has its
                // weight negated; without this, opposite-signed samples would cancel each other.
                var weight = Animation.Weights[loop] * (Quaternion.Dot(primary, sample) < 0f ? -1f : 1f);
                xSum += sample.x * weight;
                ySum += sample.y * weight;
                zSum += sample.z * weight;
                wSum += sample.w * weight;
            }
            return new Quaternion(xSum, ySum, zSum, wSum).normalized;
        }

        private static Stream OpenResource(string file)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix, since manifest resource names carry a namespace and folder
            // prefix. The comparison is ordinal, and the first match wins.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(value =>
                value.EndsWith("Resources.sky_wings." + file, StringComparison.Ordinal));
            if (name == null)
                throw new InvalidDataException("Missing living wing resource: " + file);
            return assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException(name);
        }

        /// <summary>
        /// The name is prefixed by a single length byte, so it holds at most 255 bytes of UTF-8.
        /// </summary>
        private static string ReadName(BinaryReader reader) =>
            System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));

        /// <summary>
        /// Every float in the file is read through here, so one NaN or infinity anywhere aborts the
        /// whole load.
        /// </summary>
        private static float ReadFloat(BinaryReader reader)
        {
            var value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("Non-finite wing value.");
            return value;
        }

        private static Vector3 ReadVector(BinaryReader reader) =>
            new Vector3(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));

        /// <summary>
        /// The whole file is read inside one try block. Any exception destroys the Unity objects
        /// created so far and leaves _asset null. _asset is assigned only after every check, the
        /// textures and both materials have succeeded, so no rig ever sees a partly built asset.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loadAttempted) return;
            _loadAttempted = true;
            Mesh mesh = null;
            Texture2D albedo = null, normal = null;
            Material feather = null, rachis = null;
            try
            {
                using var stream = OpenResource("living_raven_wings.bin");
                using var reader = new BinaryReader(stream);
                // The eight-byte header must match exactly, including its trailing NUL.
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "LSWING3\0")
                    throw new InvalidDataException("Unsupported living wing format.");
                var boneCount = reader.ReadUInt16();
                if (boneCount < 7 || boneCount > 256) throw new InvalidDataException("Invalid wing skeleton.");
                var asset = new Asset { Names = new string[boneCount], Parents = new int[boneCount], Offsets = new Vector3[boneCount] };
                var worldBindPose = new Vector3[boneCount];
                var bindposes = new Matrix4x4[boneCount];
                var seenNames = new HashSet<string>();
                for (var i = 0; i < boneCount; ++i)
                {
                    asset.Names[i] = ReadName(reader);
                    asset.Parents[i] = reader.ReadInt16();
                    asset.Offsets[i] = ReadVector(reader);
                    // Rules for each bone: a unique name and a parent index below its own; bone 0
                    // must have parent -1 and every other bone a non-negative parent. Together
                    // these allow world positions to be accumulated in one forward pass.
                    if (!seenNames.Add(asset.Names[i]) || asset.Parents[i] >= i ||
                        (i == 0 ? asset.Parents[i] != -1 : asset.Parents[i] < 0))
                        throw new InvalidDataException("Invalid wing bone hierarchy.");
                    // The world bind position is the sum of offsets up the parent chain, so
                    // offsets (0,1,0) then (0.5,0,0) place the child at (0.5,1,0). The bind pose
                    // is the inverse translation, and it carries no rotation.
                    worldBindPose[i] = asset.Offsets[i] + (asset.Parents[i] >= 0 ? worldBindPose[asset.Parents[i]] : Vector3.zero);
                    bindposes[i] = Matrix4x4.Translate(-worldBindPose[i]);
                }
                var vertexCount = reader.ReadInt32();
                if (vertexCount < 3 || vertexCount > 250000) throw new InvalidDataException("Invalid wing vertex count.");
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                var weights = new BoneWeight[vertexCount];
                for (var i = 0; i < vertexCount; ++i)
                {
                    vertices[i] = ReadVector(reader);
                    normals[i] = ReadVector(reader);
                    uvs[i] = new Vector2(ReadFloat(reader), ReadFloat(reader));
                    // Each vertex has two bone influences, and the second weight is the remainder,
                    // so the pair always sums to 1.
                    var first = reader.ReadUInt16();
                    var second = reader.ReadUInt16();
                    var firstWeight = ReadFloat(reader);
                    if (first >= boneCount || second >= boneCount || firstWeight < 0f || firstWeight > 1f)
                        throw new InvalidDataException("Invalid wing skin weight.");
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = first,
                        boneIndex1 = second,
                        weight0 = firstWeight,
                        weight1 = 1f - firstWeight
                    };
                }
                // There are exactly two index lists, one per submesh, and they pair in order with
                // the feather and rachis materials.
                var triangles = new int[2][];
                for (var material = 0; material < 2; ++material)
                {
                    var count = reader.ReadInt32();
                    // Each list must be a whole number of triangles, and every index must point at
                    // a vertex that exists.
                    if (count < 3 || count > 1500000 || count % 3 != 0)
                        throw new InvalidDataException("Invalid wing triangles.");
                    triangles[material] = new int[count];
                    for (var i = 0; i < count; ++i)
                    {
                        var index = reader.ReadInt32();
                        if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid wing index.");
                        triangles[material][i] = index;
                    }
                }
                // Exactly 7 clips are required. A repeated name would make Dictionary.Add throw,
                // which the catch block below handles.
                var clipCount = reader.ReadByte();
                if (clipCount != 7)
                    throw new InvalidDataException("Incomplete living wing animations.");
                for (var clip = 0; clip < clipCount; ++clip)
                {
                    var name = ReadName(reader);
                    var value = new Clip
                    {
                        Frames = reader.ReadUInt16(),
                        Duration = ReadFloat(reader),
                        Loop = reader.ReadBoolean()
                    };
                    if (value.Frames < 2 || value.Frames > 240 || value.Duration <= 0f || value.Duration > 10f)
                        throw new InvalidDataException("Invalid wing animation.");
                    // Rotations are stored frame-major: frame f of bone b sits at index f ×
                    // boneCount + b, which is the layout Clip.Sample reads.
                    value.Rotations = new Quaternion[value.Frames * boneCount];
                    for (var i = 0; i < value.Rotations.Length; ++i)
                    {
                        var rotation = new Quaternion(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));
                        // A rotation whose squared length is more than 0.01 from 1 is rejected;
                        // the others are normalized.
                        if (Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) > 0.01f)
                            throw new InvalidDataException("Invalid wing rotation.");
                        value.Rotations[i] = rotation.normalized;
                    }
                    asset.Clips.Add(name, value);
                }
                foreach (var name in SkyWingAnimationState.LoopNames.Concat(new[] { "deploy", "takeoff" }))
                    if (!asset.Clips.ContainsKey(name)) throw new InvalidDataException("Missing animation: " + name);
                // Any trailing bytes count as invalid data, so the file must end exactly after the
                // last clip.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected wing data suffix.");

                mesh = new Mesh
                {
                    name = "Living Raven Wings",
                    hideFlags = HideFlags.HideAndDontSave,
                    indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
                };
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.boneWeights = weights;
                mesh.bindposes = bindposes;
                mesh.subMeshCount = 2;
                mesh.SetTriangles(triangles[0], 0);
                mesh.SetTriangles(triangles[1], 1);
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                // Passing true frees the CPU-side mesh data after upload, so scripts can no longer
                // read the mesh afterwards.
                mesh.UploadMeshData(true);
                albedo = ReadTexture("raven_feather_color.png", false);
                normal = ReadTexture("raven_feather_normal.png", true);
                var shader = FindSurfaceShader();
                if (shader == null) throw new InvalidOperationException("No wing surface shader.");
                feather = new Material(shader) { name = "Living Raven Feather", hideFlags = HideFlags.HideAndDontSave, mainTexture = albedo, color = Color.white };
                // The property checks let this setup work with whichever fallback shader was
                // found; properties the shader lacks are skipped.
                if (feather.HasProperty("_Metallic")) feather.SetFloat("_Metallic", 0.07f);
                if (feather.HasProperty("_Glossiness")) feather.SetFloat("_Glossiness", 0.44f);
                if (feather.HasProperty("_BumpMap"))
                {
                    feather.SetTexture("_BumpMap", normal);
                    feather.SetFloat("_BumpScale", 0.34f);
                    feather.EnableKeyword("_NORMALMAP");
                }
                rachis = new Material(shader) { name = "Living Raven Rachis", hideFlags = HideFlags.HideAndDontSave, color = new Color(0.040f, 0.051f, 0.058f, 1f) };
                if (rachis.HasProperty("_Glossiness")) rachis.SetFloat("_Glossiness", 0.45f);
                asset.Mesh = mesh;
                asset.Materials = new[] { feather, rachis };
                _asset = asset;
                Jotunn.Logger.LogInfo($"Loaded living raven wings: {boneCount} bones, {clipCount} animations, {vertexCount} vertices; shader {shader.name}.");
            }
            catch (Exception ex)
            {
                // Only objects created before the failure are non-null, so each one is destroyed
                // at most once.
                if (mesh != null) Object.Destroy(mesh);
                if (feather != null) Object.Destroy(feather);
                if (rachis != null) Object.Destroy(rachis);
                if (albedo != null) Object.Destroy(albedo);
                if (normal != null) Object.Destroy(normal);
                Jotunn.Logger.LogError("Living raven wings could not load; using legacy wings. " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the names in order of preference. For each name it looks for an already loaded
        /// supported shader first, then Shader.Find. Returns null only if none of the five names is
        /// available and supported.
        /// </summary>
        private static Shader FindSurfaceShader()
        {
            var shaders = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var name in new[] { "Custom/Creature", "Standard", "Custom/StaticRock", "Legacy Shaders/Bumped Diffuse", "Legacy Shaders/Diffuse" })
            {
                var shader = shaders.FirstOrDefault(value => value != null && value.name == name && value.isSupported);
                if (shader != null) return shader;
                shader = Shader.Find(name);
                if (shader != null && shader.isSupported) return shader;
            }
            return null;
        }

        /// <summary>
        /// LoadImage replaces the 2×2 placeholder with the decoded image, and its true argument
        /// makes the texture non-readable after upload. Because LoadImage is found by reflection, a
        /// missing module fails the same way as bad image data. On any failure the texture is
        /// destroyed before the exception propagates.
        /// </summary>
        private static Texture2D ReadTexture(string name, bool linear)
        {
            using var stream = OpenResource(name);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = name, hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            try
            {
                var imageType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                var loader = imageType?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (loader == null || !(bool)loader.Invoke(null, new object[] { texture, memory.ToArray(), true }))
                    throw new InvalidDataException("Invalid wing texture: " + name);
                return texture;
            }
            catch
            {
                Object.Destroy(texture);
                throw;
            }
        }

        private sealed class Clip
        {
            public int Frames;
            public float Duration;
            public bool Loop;
            public Quaternion[] Rotations;

            /// <summary>
            /// Time is wrapped to 0 to 1 for looping clips and clamped otherwise, then spread
            /// across Frames - 1 intervals. Min keeps the frame index one below the last, so time 1
            /// yields frame Frames - 2 with fraction 1, which is the final frame. For example, 5
            /// frames at time 0.6 gives scaled 2.4, frame 2, and a 40% slerp toward frame 3.
            /// </summary>
            public Quaternion Sample(int bone, int boneCount, float time)
            {
                time = Loop ? Mathf.Repeat(time, 1f) : Mathf.Clamp01(time);
                var scaled = time * (Frames - 1);
                var frame = Mathf.Min(Frames - 2, (int)scaled);
                return Quaternion.Slerp(Rotations[frame * boneCount + bone], Rotations[(frame + 1) * boneCount + bone], scaled - frame);
            }
        }

        /// <summary>
        /// Holds the loaded data; Names, Parents and Offsets all use the same bone indexing as the
        /// clip rotation tables.
        /// </summary>
        private sealed class Asset
        {
            public string[] Names;
            public int[] Parents;
            public Vector3[] Offsets;
            public Mesh Mesh;
            public Material[] Materials;
            public readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
        }
    }
}

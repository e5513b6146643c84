/*
 * Drives two per-player abilities and their visuals: holding Space while airborne with the Gliding
 * skill caps fall speed and opens a short fall-damage protection window, and the FireFist skill
 * keeps particle fire with a point light on the fists or on the right-hand weapon. Awake caches
 * the player's components. Update runs gliding every frame but rebuilds or moves the fire only
 * five times a second. Static helpers build every particle layer from code and share lazily
 * created materials and textures. PlayFireImpact is a static entry point for one-shot hit bursts,
 * throttled by a timestamp shared by all players.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    internal sealed class RareSkillEffects : MonoBehaviour
    {
        /// <summary>
        /// Falls back to 0.75 when no config is loaded. In this class it only scales and enables
        /// the impact light. The persistent fire light uses fixed intensities.
        /// </summary>
        internal static float LightIntensity => Core.PluginRuntime.Config?.FireFistLightIntensity.Value ?? 0.75f;
        /// <summary>
        /// Read again on every access. It multiplies every emission rate and burst count, so a
        /// change only reaches already built fire when UpdateFireVisuals notices it and rebuilds.
        /// </summary>
        private static float Density => Core.PluginRuntime.Config?.FireFistVfxDensity.Value ?? 1.0f;
        /// <summary>
        /// Starts at -1 so the first visual refresh sees any non-negative configured density as
        /// changed and records it.
        /// </summary>
        private float _visualDensity = -1f;
        /// <summary>
        /// Reflection handle to VisEquipment's private right-hand item instance. AccessTools.Field
        /// yields null if the field is absent, which is why the read below uses ?.
        /// </summary>
        private static readonly FieldInfo RightItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        /// <summary>
        /// These four caches are static, so every player's fire and every impact share one flame
        /// material, one spark material and their two textures.
        /// </summary>
        private static Material _flameMaterial;
        private static Material _sparkMaterial;
        private static Texture2D _softParticleTexture;
        private static Texture2D _sparkTexture;
        private Player _player;
        private PlayerSkillProgression _skills;
        private Rigidbody _body;
        private GameObject _rightFire;
        private GameObject _leftFire;
        /// <summary>
        /// Time.time at which the next visual refresh may run.
        /// </summary>
        private float _nextVisualRefresh;
        /// <summary>
        /// Refreshed each frame while gliding. ShouldNegateFallDamage compares against it.
        /// </summary>
        private float _glideProtectionUntil;
        /// <summary>
        /// Static on purpose: the impact cooldown is global across all players, not per instance.
        /// </summary>
        private static float _nextImpactAt;
        /// <summary>
        /// Looked up lazily and retried on each refresh while still null.
        /// </summary>
        private VisEquipment _equipment;

        /// <summary>
        /// Gates all fire visuals. It fails in batch mode, without a main camera, beyond 60 m from
        /// the camera, or when the FireFistVfx option is off (on by default). Comparing squared
        /// distances avoids a square root: 59 m gives 3481, which is under 3600, so it passes.
        /// </summary>
        private static bool CanRender(Vector3 position)
        {
            Camera camera = Camera.main;
            return !Application.isBatchMode
                && camera != null
                && (camera.transform.position - position).sqrMagnitude < 60f * 60f
                && (Core.PluginRuntime.Config?.FireFistVfx.Value ?? true);
        }

        /// <summary>
        /// Tears the fire down when disabled. Both references become null, so the next refresh
        /// after re-enabling builds fresh objects.
        /// </summary>
        private void OnDisable()
        {
            DestroyFire(ref _rightFire);
            DestroyFire(ref _leftFire);
        }

        /// <summary>
        /// Stays true for 1.5 s after the last gliding frame. Releasing Space at t=10.0 and landing
        /// at t=11.2 is still protected, but landing at t=11.6 is not.
        /// </summary>
        public bool ShouldNegateFallDamage => Time.time < _glideProtectionUntil;

        /// <summary>
        /// Any of these may be null. Every later use checks before touching them.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            _skills = GetComponent<PlayerSkillProgression>();
            _body = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Gliding must run every frame to hold the fall-speed cap. Only the heavier visual
        /// bookkeeping is throttled.
        /// </summary>
        private void Update()
        {
            UpdateGliding();
            if (Time.time < _nextVisualRefresh)
            {
                return;
            }

            // Schedules from the current time, so a long frame delays the next refresh rather than
            // causing catch-up runs.
            _nextVisualRefresh = Time.time + 0.2f;
            UpdateFireVisuals();
        }

        private void OnDestroy()
        {
            DestroyFire(ref _rightFire);
            DestroyFire(ref _leftFire);
        }

        /// <summary>
        /// Acts only for the owning player, with the Gliding skill, while off the ground and
        /// holding Space. It refreshes the protection window and clamps only downward speed,
        /// leaving horizontal and upward motion alone. With a max of 3, a y velocity of -10 becomes
        /// -3, while -2 or +4 are untouched.
        /// </summary>
        private void UpdateGliding()
        {
            if (_player == null || !_player.IsOwner() || _skills == null || _body == null ||
                !_skills.HasSkill(SkillId.Gliding) || _player.IsOnGround() || !Input.GetKey(KeyCode.Space))
            {
                return;
            }

            _glideProtectionUntil = Time.time + 1.5f;
            Vector3 velocity = _body.linearVelocity;
            // Uses 3 m/s when no config is loaded.
            float maximumFallSpeed = Core.PluginRuntime.Config?.GlideMaxFallSpeed.Value ?? 3f;
            if (velocity.y < -maximumFallSpeed)
            {
                velocity.y = -maximumFallSpeed;
                _body.linearVelocity = velocity;
            }
        }

        /// <summary>
        /// Removes both fires whenever the player is missing, dead, out of render range, or lacks
        /// FireFist. Otherwise it rebuilds on density changes and places fire on the right weapon
        /// if one is held, else on both bare hands.
        /// </summary>
        private void UpdateFireVisuals()
        {
            if (_player == null || _player.IsDead() || !CanRender(transform.position) ||
                _skills == null || !_skills.HasSkill(SkillId.FireFist))
            {
                DestroyFire(ref _rightFire);
                DestroyFire(ref _leftFire);
                return;
            }

            // Emission rates are baked into the particle systems at creation, so a density change
            // destroys both fires. The calls below then recreate them with the new value in the
            // same refresh.
            if (!Mathf.Approximately(_visualDensity, Density))
            {
                DestroyFire(ref _rightFire);
                DestroyFire(ref _leftFire);
                _visualDensity = Density;
            }

            if (_equipment == null)
            {
                _equipment = _player.GetComponentInChildren<VisEquipment>();
            }

            // Without equipment there is no hand or weapon transform to attach to.
            if (_equipment == null)
            {
                DestroyFire(ref _rightFire);
                DestroyFire(ref _leftFire);
                return;
            }

            // Yields null when the field handle is missing, the slot is empty, or the value is not
            // a GameObject. Each of these falls back to the bare right hand.
            GameObject rightWeapon = RightItemInstanceField?.GetValue(_equipment) as GameObject;
            Transform rightTarget = rightWeapon != null ? rightWeapon.transform : _equipment.m_rightHand;
            // Switching between hand and weapon changes the target transform, which makes
            // EnsureFire rebuild with the matching weapon or fist sizing.
            EnsureFire(ref _rightFire, rightTarget, rightWeapon != null);

            // A held weapon carries the only fire. The left fist burns only when the right hand is
            // empty.
            if (rightWeapon == null)
            {
                EnsureFire(ref _leftFire, _equipment.m_leftHand, false);
            }
            else
            {
                DestroyFire(ref _leftFire);
            }
        }

        /// <summary>
        /// Keeps an existing fire only if it is still parented to the requested transform. A null
        /// parent removes it, and a changed parent destroys and recreates it. The isWeapon flag is
        /// not compared, so a fire under the same parent is kept as built.
        /// </summary>
        private static void EnsureFire(ref GameObject fire, Transform parent, bool isWeapon)
        {
            if (parent == null)
            {
                DestroyFire(ref fire);
                return;
            }

            if (fire != null && fire.transform.parent != parent)
            {
                DestroyFire(ref fire);
            }

            if (fire == null)
            {
                fire = CreateFire(parent, isWeapon);
            }
        }

        /// <summary>
        /// Centres a root object on the target's local visual bounds, adds four particle layers and
        /// a flickering point light, then returns the root. Weapon scale is the largest bounds axis
        /// divided by 0.75, clamped to 0.85 to 1.65: a 0.9 m sword gives 1.2, and a 0.3 m dagger
        /// gives 0.4, raised to 0.85. Fists always use 0.8.
        /// </summary>
        private static GameObject CreateFire(Transform parent, bool isWeapon)
        {
            Bounds visualBounds = GetLocalVisualBounds(parent, isWeapon);
            GameObject fire = new GameObject(isWeapon ? "LevelingSystem Fire Weapon" : "LevelingSystem Fire Fist");
            // worldPositionStays false makes the position, rotation and scale set next relative to
            // the parent.
            fire.transform.SetParent(parent, false);
            fire.transform.localPosition = visualBounds.center;
            fire.transform.localRotation = Quaternion.identity;
            fire.transform.localScale = Vector3.one;

            float maxSize = Mathf.Max(visualBounds.size.x, Mathf.Max(visualBounds.size.y, visualBounds.size.z));
            float scale = isWeapon ? Mathf.Clamp(maxSize / 0.75f, 0.85f, 1.65f) : 0.8f;
            CreateFlameLayer(fire.transform, visualBounds.size, scale, isWeapon);
            CreateGlowLayer(fire.transform, visualBounds.size, scale, isWeapon);
            CreateEmberLayer(fire.transform, visualBounds.size, scale, isWeapon);
            CreateSwingTrail(fire.transform, visualBounds.size, scale);

            GameObject lightObject = new GameObject("Fire Light");
            lightObject.transform.SetParent(fire.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.34f, 0.045f, 1.0f);
            light.range = isWeapon ? 2.25f : 1.35f;
            light.intensity = isWeapon ? 0.72f : 0.48f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.Auto;
            // Hands the light and its base intensity to FireFistLightFlicker.
            fire.AddComponent<FireFistLightFlicker>().Initialize(light, light.intensity);
            return fire;
        }

        /// <summary>
        /// Fists get a fixed small box at the parent's origin. For weapons, every non-particle
        /// renderer under the parent, inactive ones included, is folded in by taking the eight
        /// corners of its world-space bounds into parent-local space. Particle renderers are
        /// skipped so particle effects under the weapon, this class's own fire included, do not
        /// widen the box.
        /// </summary>
        private static Bounds GetLocalVisualBounds(Transform parent, bool isWeapon)
        {
            if (!isWeapon)
            {
                return new Bounds(Vector3.zero, new Vector3(0.2f, 0.22f, 0.2f));
            }

            bool initialized = false;
            Bounds localBounds = default(Bounds);
            Renderer[] renderers = parent.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                Vector3 extents = bounds.extents;
                // x, y and z each take -1 and 1, visiting all eight corners of the box.
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 worldCorner = bounds.center + Vector3.Scale(extents, new Vector3(x, y, z));
                            Vector3 localCorner = parent.InverseTransformPoint(worldCorner);
                            // Seeding from the first corner, not from default Bounds, keeps the
                            // local origin out of the result unless a corner lies there.
                            if (!initialized)
                            {
                                localBounds = new Bounds(localCorner, Vector3.zero);
                                initialized = true;
                            }
                            else
                            {
                                localBounds.Encapsulate(localCorner);
                            }
                        }
                    }
                }
            }

            // No usable renderer: fall back to a long thin box along local z.
            if (!initialized)
            {
                return new Bounds(Vector3.zero, new Vector3(0.18f, 0.18f, 0.85f));
            }

            // Pads each axis by 0.06, then clamps it to 0.14 to 2.4. A size of 0.03 pads to 0.09
            // and rises to 0.14, and 3.0 is cut to 2.4. Assigning size keeps the centre.
            Vector3 size = localBounds.size + new Vector3(0.06f, 0.06f, 0.06f);
            size.x = Mathf.Clamp(size.x, 0.14f, 2.4f);
            size.y = Mathf.Clamp(size.y, 0.14f, 2.4f);
            size.z = Mathf.Clamp(size.z, 0.14f, 2.4f);
            localBounds.size = size;
            return localBounds;
        }

        /// <summary>
        /// World simulation space leaves spawned flames behind as the hand or weapon moves, which
        /// reads as a trail. The spawn box is 88% of the visual bounds.
        /// </summary>
        private static void CreateFlameLayer(Transform parent, Vector3 area, float scale, bool isWeapon)
        {
            ParticleSystem particles = CreateParticleSystem(parent, "Rising Flames");
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.duration = 1.0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.68f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.015f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f * scale, 0.18f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.28f, 0.015f, 0.95f),
                new Color(1.0f, 0.92f, 0.20f, 1.0f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A fixed cap regardless of Density. At density 1, 58 per second with lives up to 0.68
            // s keeps about 40 alive, far below 260.
            main.maxParticles = isWeapon ? 260 : 150;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = (isWeapon ? 58f : 38f) * Density;

            ConfigureBoxShape(particles, area * 0.88f);

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.055f, 0.055f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.32f, 0.72f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.055f, 0.055f);

            ParticleSystem.NoiseModule noise = particles.noise;
            noise.enabled = true;
            noise.strength = 0.085f * scale;
            noise.frequency = 0.75f;
            noise.scrollSpeed = 0.4f;
            noise.octaveCount = 2;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = CreateFireGradient(1f);

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // Particles start at half size, peak at 22% of their life, and shrink to 8% by the
            // end.
            size.size = new ParticleSystem.MinMaxCurve(
                1.0f,
                new AnimationCurve(
                    new Keyframe(0f, 0.5f),
                    new Keyframe(0.22f, 1.0f),
                    new Keyframe(0.72f, 0.68f),
                    new Keyframe(1f, 0.08f)));

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = GetFlameMaterial();
            particles.Play();
        }

        /// <summary>
        /// A brighter, tighter core: a 76% box, shorter lives, smaller particles, and only upward
        /// drift with no sideways spread.
        /// </summary>
        private static void CreateGlowLayer(Transform parent, Vector3 area, float scale, bool isWeapon)
        {
            ParticleSystem particles = CreateParticleSystem(parent, "Golden Flame Core");
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.duration = 1.0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.30f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.11f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f * scale, 0.095f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.78f, 0.12f, 0.95f),
                new Color(1.0f, 1.0f, 0.65f, 1.0f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = isWeapon ? 180 : 100;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = (isWeapon ? 42f : 28f) * Density;

            ConfigureBoxShape(particles, area * 0.76f);

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.y = new ParticleSystem.MinMaxCurve(0.16f, 0.42f);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = CreateCoreGradient();

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = GetFlameMaterial();
            particles.Play();
        }

        /// <summary>
        /// Few, small, long-lived sparks with wider sideways spread. They use the sharp spark
        /// texture and are stretched along their motion.
        /// </summary>
        private static void CreateEmberLayer(Transform parent, Vector3 area, float scale, bool isWeapon)
        {
            ParticleSystem particles = CreateParticleSystem(parent, "Flying Embers");
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.duration = 1.0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.38f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.36f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f * scale, 0.024f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.35f, 0.02f, 1.0f),
                new Color(1.0f, 0.95f, 0.42f, 1.0f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = isWeapon ? 90 : 55;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = (isWeapon ? 18f : 10f) * Density;

            ConfigureBoxShape(particles, area * 0.70f);

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.13f, 0.13f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.40f, 0.95f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.13f, 0.13f);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = CreateEmberGradient();

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.25f;
            // Adds a little extra length in proportion to speed on top of the length scale.
            renderer.velocityScale = 0.08f;
            renderer.sharedMaterial = GetSparkMaterial();
            particles.Play();
        }

        /// <summary>
        /// The time rate is zero and only distance drives emission, so this layer emits only while
        /// the emitter moves. At density 1, a 0.5 m swing emits about 14 particles. Start colour is
        /// white, so the gradient alone sets the colour.
        /// </summary>
        private static void CreateSwingTrail(Transform parent, Vector3 area, float scale)
        {
            ParticleSystem particles = CreateParticleSystem(parent, "Swing Embers");
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            main.startSpeed = 0.025f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f * scale, 0.08f * scale);
            main.startColor = Color.white;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 28f * Density;

            ConfigureBoxShape(particles, area * 0.70f);

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = CreateFireGradient(0.7f);

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = GetFlameMaterial();
            particles.Play();
        }

        /// <summary>
        /// One-shot hit effect at a world position. At most one burst per 0.06 s of unscaled time
        /// across all players, so rapid hits collapse into one. The object, its particles and its
        /// light remove themselves after 1.8 s, which outlasts the longest particle life of 0.80 s.
        /// </summary>
        public static void PlayFireImpact(Vector3 position)
        {
            if (!CanRender(position) || Time.unscaledTime < _nextImpactAt)
            {
                return;
            }

            _nextImpactAt = Time.unscaledTime + 0.06f;
            GameObject impact = new GameObject("LevelingSystem Fire Fist Impact");
            impact.transform.position = position;

            ParticleSystem flame = CreateParticleSystem(impact.transform, "Flame Burst");
            ParticleSystem.MainModule flameMain = flame.main;
            flameMain.loop = false;
            flameMain.startLifetime = new ParticleSystem.MinMaxCurve(0.20f, 0.52f);
            flameMain.startSpeed = new ParticleSystem.MinMaxCurve(0.55f, 1.65f);
            flameMain.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.24f);
            flameMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.18f, 0.01f, 1.0f),
                new Color(1.0f, 0.95f, 0.28f, 1.0f));
            flameMain.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.ShapeModule shape = flame.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.08f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = flame.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = CreateFireGradient(1f);
            flame.GetComponent<ParticleSystemRenderer>().sharedMaterial = GetFlameMaterial();

            ParticleSystem.SizeOverLifetimeModule size = flame.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.18f, 1f), new Keyframe(1f, 0f)));
            flame.Play();
            // CreateParticleSystem zeroed the rates, so this explicit Emit is the whole burst: 24
            // × Density rounded. Density 1.5 gives 36, and a very small density rounds to 0.
            flame.Emit(Mathf.RoundToInt(24f * Density));

            ParticleSystem sparks = CreateParticleSystem(impact.transform, "Spark Burst");
            ParticleSystem.MainModule sparkMain = sparks.main;
            sparkMain.loop = false;
            sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.80f);
            sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(1.10f, 3.10f);
            sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.034f);
            sparkMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.40f, 0.02f, 1.0f),
                new Color(1.0f, 1.0f, 0.55f, 1.0f));
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.ShapeModule sparkShape = sparks.shape;
            sparkShape.shapeType = ParticleSystemShapeType.Sphere;
            sparkShape.radius = 0.05f;

            ParticleSystemRenderer sparkRenderer = sparks.GetComponent<ParticleSystemRenderer>();
            sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            sparkRenderer.lengthScale = 1.4f;
            sparkRenderer.sharedMaterial = GetSparkMaterial();
            // A mild downward pull that lets sparks arc instead of flying straight.
            sparkMain.gravityModifier = 0.35f;

            ParticleSystem.ColorOverLifetimeModule sparkColor = sparks.colorOverLifetime;
            sparkColor.enabled = true;
            sparkColor.color = CreateEmberGradient();

            sparks.Play();
            // Rounds 22 × Density to a whole count: density 1 gives 22 sparks.
            sparks.Emit(Mathf.RoundToInt(22f * Density));

            Light light = impact.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.28f, 0.025f, 1.0f);
            light.range = 2.8f;
            // Scales with the config intensity. A value of 0 or below disables the light rather
            // than leaving a dark light.
            light.intensity = 1.4f * LightIntensity;
            light.enabled = LightIntensity > 0f;
            light.shadows = LightShadows.None;

            // FireFistImpactFade receives the light and 0.55. Destruction of the whole impact
            // object is scheduled separately below.
            impact.AddComponent<FireFistImpactFade>().Initialize(light, 0.55f);
            UnityEngine.Object.Destroy(impact, 1.8f);
        }

        /// <summary>
        /// AddComponent gives a system with default settings that may already run. Stopping and
        /// clearing it, turning off playOnAwake, and zeroing both emission rates makes each caller
        /// start from a silent emitter and enable only what it sets.
        /// </summary>
        private static ParticleSystem CreateParticleSystem(Transform parent, string name)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            ParticleSystem particles = holder.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            return particles;
        }

        /// <summary>
        /// Each axis is floored at 0.06 so a flat or tiny bounds box still gives a spawn volume.
        /// </summary>
        private static void ConfigureBoxShape(ParticleSystem particles, Vector3 area)
        {
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(
                Mathf.Max(0.06f, area.x),
                Mathf.Max(0.06f, area.y),
                Mathf.Max(0.06f, area.z));
        }

        /// <summary>
        /// Yellow-white to orange to deep red, fading to fully transparent at the end. The alpha
        /// argument sets the start opacity, with 85% of it kept at 45% of life. The swing trail
        /// passes 0.7 for a fainter look.
        /// </summary>
        private static ParticleSystem.MinMaxGradient CreateFireGradient(float alpha)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1.0f, 1.0f, 0.50f), 0f),
                    new GradientColorKey(new Color(1.0f, 0.42f, 0.025f), 0.38f),
                    new GradientColorKey(new Color(0.85f, 0.035f, 0.005f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(alpha, 0f),
                    new GradientAlphaKey(alpha * 0.85f, 0.45f),
                    new GradientAlphaKey(0f, 1f)
                });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        private static ParticleSystem.MinMaxGradient CreateCoreGradient()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1.0f, 0.80f, 0.14f), 0.45f),
                    new GradientColorKey(new Color(1.0f, 0.18f, 0.01f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.70f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        private static ParticleSystem.MinMaxGradient CreateEmberGradient()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1.0f, 1.0f, 0.65f), 0f),
                    new GradientColorKey(new Color(1.0f, 0.28f, 0.015f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.8f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// Created on first use. If no shader is found the field stays null, and each call retries
        /// creation.
        /// </summary>
        private static Material GetFlameMaterial()
        {
            if (_flameMaterial == null)
            {
                _flameMaterial = CreateParticleMaterial(
                    "Fire Fist Flame Material",
                    GetParticleTexture(false));
            }

            return _flameMaterial;
        }

        private static Material GetSparkMaterial()
        {
            if (_sparkMaterial == null)
            {
                _sparkMaterial = CreateParticleMaterial(
                    "Fire Fist Spark Material",
                    GetParticleTexture(true));
            }

            return _sparkMaterial;
        }

        /// <summary>
        /// Tries three particle-capable shaders in order and returns null if none exists. The
        /// material is hidden and not saved, so it lives outside any scene.
        /// </summary>
        private static Material CreateParticleMaterial(string name, Texture2D texture)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = name;
            material.mainTexture = texture;
            material.color = Color.white;
            material.hideFlags = HideFlags.HideAndDontSave;
            // Legacy particle shaders multiply by _TintColor. Setting it to white keeps the
            // texture and particle colours unchanged, and the HasProperty check skips shaders that
            // lack it.
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", Color.white);
            }

            return material;
        }

        /// <summary>
        /// Builds and caches a 64×64 white radial sprite whose alpha is (1 − d/30.72) raised to a
        /// power, where d is the distance from the centre. At half radius, the sharp exponent 0.42
        /// gives about 0.75, a hard-edged disc, while the soft 1.65 gives about 0.32, a gentle
        /// falloff. Pixels past 48% of the size are fully transparent.
        /// </summary>
        private static Texture2D GetParticleTexture(bool sharp)
        {
            if (sharp && _sparkTexture != null)
            {
                return _sparkTexture;
            }

            if (!sharp && _softParticleTexture != null)
            {
                return _softParticleTexture;
            }

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = sharp ? "Fire Fist Spark" : "Fire Fist Soft Flame";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color[] pixels = new Color[size * size];
            Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
            float maxDistance = size * 0.48f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres sit at +0.5, so the image is symmetric about the texture's
                    // centre.
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / maxDistance;
                    float alpha = Mathf.Clamp01(1f - distance);
                    alpha = Mathf.Pow(alpha, sharp ? 0.42f : 1.65f);
                    pixels[(y * size) + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read
            // back afterwards.
            texture.Apply(false, true);
            if (sharp)
            {
                _sparkTexture = texture;
            }
            else
            {
                _softParticleTexture = texture;
            }

            return texture;
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame. Nulling the reference at once lets callers
        /// recreate immediately, and a null input does nothing.
        /// </summary>
        private static void DestroyFire(ref GameObject fire)
        {
            if (fire != null)
            {
                UnityEngine.Object.Destroy(fire);
                fire = null;
            }
        }
    }
}

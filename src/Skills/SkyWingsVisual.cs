/*
 * Builds a wing visual under a parent transform and animates it each frame. The constructor asks
 * SkyLivingWingRig.TryCreate for a wing rig; if that returns null it builds two SkyWingRig wings
 * and a back mantle instead. On top of whichever rig it gets, it adds wingtip particle trails,
 * wingtip ribbons, a back aura and a pulsing point light, then leaves the root hidden. Tick shows
 * the root, advances the unfold amount and flap state, and scales emission with speed, hiding
 * everything again once the wings are inactive and fully folded. Materials and the particle
 * texture are static and built lazily by EnsureMaterials, so every instance and every
 * PlayTransitionBurst shares them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CharacterProgressionMod.Skills;

internal sealed class SkyWingsVisual
{
	/// <summary>
	/// Static feather, rune, gold and particle materials are shared by all instances and bursts.
	/// Each stays null if EnsureMaterials finds no usable shader.
	/// </summary>
	private static Material _featherMaterial;

	private static Material _featherHighlightMaterial;

	private static Material _featherShaftMaterial;

	private static Material _runeMaterial;

	private static Material _goldMaterial;

	private static Material _particleMaterial;

	/// <summary>
	/// Cached soft round alpha texture, built once by GetParticleTexture.
	/// </summary>
	private static Texture2D _particleTexture;

	/// <summary>
	/// Owns every child visual, so destroying it in Dispose removes the trails, ribbons, mantle and
	/// light too.
	/// </summary>
	private readonly GameObject _root;

	/// <summary>
	/// Procedural wings are set only when _livingWings is null; otherwise both stay null.
	/// </summary>
	private readonly SkyWingRig _leftWing;

	private readonly SkyWingRig _rightWing;

	/// <summary>
	/// Null when TryCreate fails. This one check, made in the constructor, decides which branch
	/// Tick takes.
	/// </summary>
	private readonly SkyLivingWingRig _livingWings;

	private readonly ParticleSystem _leftTrail;

	private readonly ParticleSystem _rightTrail;

	private readonly ParticleSystem _wingAura;

	private readonly TrailRenderer _leftRibbon;

	private readonly TrailRenderer _rightRibbon;

	private readonly Light _runeLight;

	/// <summary>
	/// Ranges from 0 (folded) to 1 (open). The procedural path moves it with MoveTowards; the
	/// living path copies it from Animation.Unfold.
	/// </summary>
	private float _unfold;

	/// <summary>
	/// Accumulates without bound and is only ever fed to Sin, so its growth changes nothing
	/// visible.
	/// </summary>
	private float _flapPhase;

	private float _smoothedSpeed;

	private float _smoothedVerticalSpeed;

	/// <summary>
	/// Yaw seen on the previous Tick, used to turn per-frame yaw change into a turn rate.
	/// </summary>
	private float _lastYaw;

	/// <summary>
	/// Null when the procedural fallback rig is in use.
	/// </summary>
	public SkyWingAnimationState Animation => _livingWings?.Animation;

	public SkyWingsVisual(Transform parent)
	{
		// Runs first because the rigs, trails and ribbons below take the static materials as
		// arguments.
		EnsureMaterials();
		_root = new GameObject("LevelingSystem Runic Sky Wings");
		_root.transform.SetParent(parent, worldPositionStays: false);
		_root.transform.localPosition = new Vector3(0f, 1.2f, -0.12f);
		_root.transform.localRotation = Quaternion.Euler(3f, 0f, 0f);
		// Reads yaw from the parent's parent when there is one, the same choice Tick makes.
		// Seeding it here keeps the first Tick from reporting a turn from zero degrees.
		_lastYaw = (parent.parent != null ? parent.parent : parent).eulerAngles.y;
		_livingWings = SkyLivingWingRig.TryCreate(_root.transform);
		if (_livingWings == null)
		{
			_leftWing = new SkyWingRig(_root.transform, -1, _featherMaterial, _featherHighlightMaterial, _featherShaftMaterial, _goldMaterial);
			_rightWing = new SkyWingRig(_root.transform, 1, _featherMaterial, _featherHighlightMaterial, _featherShaftMaterial, _goldMaterial);
		}
		else
		{
			// The living rig sits higher on the body, at 1.46 instead of 1.2.
			_root.transform.localPosition = new Vector3(0f, 1.46f, -0.12f);
		}
		// Trails and ribbons are parented to whichever rig's wingtips exist, so they follow the
		// tips as they move.
		Transform leftTip = ((_livingWings != null) ? _livingWings.LeftTip : _leftWing.Tip);
		Transform rightTip = ((_livingWings != null) ? _livingWings.RightTip : _rightWing.Tip);
		_leftTrail = CreateWingTrail(leftTip);
		_rightTrail = CreateWingTrail(rightTip);
		_leftRibbon = CreateWingRibbon(leftTip);
		_rightRibbon = CreateWingRibbon(rightTip);
		_wingAura = CreateWingAura(_root.transform);
		if (_livingWings == null)
		{
			GameObject mantle = new GameObject("Raven Feather Back Mantle");
			mantle.transform.SetParent(_root.transform, worldPositionStays: false);
			mantle.transform.localPosition = new Vector3(0f, 0.02f, -0.04f);
			// Uses the library's "M_BackMantle" mesh when it returns one, otherwise a mesh
			// generated by SkyWingRig.
			mantle.AddComponent<MeshFilter>().sharedMesh = SkyWingMeshLibrary.GetSection("M_BackMantle") ?? SkyWingRig.CreateBackMantleMesh();
			MeshRenderer mantleRenderer = mantle.AddComponent<MeshRenderer>();
			mantleRenderer.sharedMaterials = new Material[3] { _featherMaterial, _featherHighlightMaterial, _featherShaftMaterial };
			mantleRenderer.shadowCastingMode = ShadowCastingMode.On;
			mantleRenderer.receiveShadows = true;
		}
		GameObject heart = new GameObject("Runic Wing Heart");
		heart.transform.SetParent(_root.transform, worldPositionStays: false);
		heart.transform.localPosition = new Vector3(0f, 0.08f, -0.06f);
		// Starts dark; Tick sets the intensity every frame from the unfold amount.
		_runeLight = heart.AddComponent<Light>();
		_runeLight.type = LightType.Point;
		_runeLight.color = new Color(0.12f, 0.72f, 1f, 1f);
		_runeLight.range = 2.3f;
		_runeLight.intensity = 0f;
		_runeLight.shadows = LightShadows.None;
		// Hidden until the first Tick with active set to true.
		_root.SetActive(value: false);
	}

	/// <summary>
	/// Meant to be called once per frame with dt in seconds. active chooses between opening and
	/// folding, and velocity drives flap speed, pitch, bank and emission.
	/// </summary>
	public void Tick(bool active, Vector3 velocity, float dt)
	{
		if (_root == null)
		{
			return;
		}
		if (active && !_root.activeSelf)
		{
			_root.SetActive(value: true);
		}
		if (_livingWings != null)
		{
			Transform parent = _root.transform.parent;
			float y = ((parent.parent != null) ? parent.parent : parent).eulerAngles.y;
			// Turn rate is in degrees per second. DeltaAngle wraps, so a yaw change from 359 to 1
			// counts as +2 degrees, which gives 100 deg/s at dt 0.02. A near-zero dt yields 0
			// instead of a huge spike.
			float turnRate = ((dt > 0.0001f) ? (Mathf.DeltaAngle(_lastYaw, y) / dt) : 0f);
			_lastYaw = y;
			_livingWings.Tick(active, velocity, turnRate, dt);
			_unfold = _livingWings.Animation.Unfold;
		}
		else
		{
			// Opens at 3.6 per second, about 0.28 s from closed to open, and folds at 2.8 per
			// second, about 0.36 s.
			_unfold = Mathf.MoveTowards(_unfold, active ? 1f : 0f, dt * (active ? 3.6f : 2.8f));
		}
		// Once the wings are inactive and fully folded, all emission stops and the root is hidden
		// until the next active Tick.
		if (!active && _unfold <= 0f)
		{
			SetTrailEmission(_leftTrail, 0f);
			SetTrailEmission(_rightTrail, 0f);
			SetTrailEmission(_wingAura, 0f);
			_leftRibbon.emitting = false;
			_rightRibbon.emitting = false;
			_root.SetActive(value: false);
			return;
		}
		// Smoothing that does not depend on frame rate: each frame closes 1 - exp(-dt*k) of the
		// gap. With dt 0.02 and k 4.5 that is about 8.6% per frame.
		_smoothedSpeed = Mathf.Lerp(_smoothedSpeed, velocity.magnitude, 1f - Mathf.Exp(-dt * 4.5f));
		_smoothedVerticalSpeed = Mathf.Lerp(_smoothedVerticalSpeed, velocity.y, 1f - Mathf.Exp(-dt * 5.5f));
		// speedFactor reaches 1 at 12 units/s. climbFactor counts only upward speed and reaches 1
		// at 5 units/s, so descending gives 0.
		float speedFactor = Mathf.Clamp01(_smoothedSpeed / 12f);
		float climbFactor = Mathf.Clamp01(_smoothedVerticalSpeed / 5f);
		// Flaps are fast when slow and slower at speed, with a boost for climbing. At speed 6 and
		// no climb, speedFactor is 0.5, so flapSpeed = 5.975 rad/s.
		float flapSpeed = Mathf.Lerp(7.8f, 4.15f, speedFactor) + climbFactor * 1.4f;
		_flapPhase += dt * flapSpeed;
		float flapAmplitude = Mathf.Lerp(23f, 8.5f, speedFactor) + climbFactor * 4f;
		// A main sine plus a 14% second harmonic, shifted in phase, shapes the stroke. SmoothStep
		// on unfold keeps half-open wings nearly still. At rest the amplitude is 23.
		float flapEase = (Mathf.Sin(_flapPhase) + Mathf.Sin(_flapPhase * 2f - 0.65f) * 0.14f) * flapAmplitude * Mathf.SmoothStep(0f, 1f, _unfold);
		// The twist trails the flap by 0.72 rad and uses 42% of its amplitude.
		float flapTwist = Mathf.Sin(_flapPhase - 0.72f) * flapAmplitude * 0.42f;
		// Vertical speed sets the pitch, clamped to ±14. For example, climbing at 5 units/s gives
		// 5.75.
		float pitch = Mathf.Clamp(_smoothedVerticalSpeed * 1.15f, -14f, 14f);
		// Velocity is moved into the parent's local space so that bank reacts to sideways motion
		// relative to the body. Bank is subtracted on the left wing and added on the right.
		Vector3 localVelocity = ((_root.transform.parent == null) ? velocity : _root.transform.parent.InverseTransformDirection(velocity));
		float bank = Mathf.Clamp(localVelocity.x * 1.15f, -9f, 9f);
		// Only the procedural wings are posed here; the living rig is driven through its own Tick
		// above. The root also grows from 78% to full size as the wings open.
		if (_livingWings == null)
		{
			_leftWing.Animate(_unfold, flapEase - bank, flapTwist, pitch, dt);
			_rightWing.Animate(_unfold, flapEase + bank, flapTwist, pitch, dt);
			_root.transform.localScale = Vector3.one * Mathf.Lerp(0.78f, 1f, _unfold);
		}
		// The light pulses between 0.24 and 0.52 at 5.5 rad/s of game time, scaled by unfold.
		_runeLight.intensity = _unfold * (0.38f + 0.14f * Mathf.Sin(Time.time * 5.5f));
		// Trail emission drops to zero while folding, even though the wings are still animating
		// shut.
		float trailRate = (active ? (Mathf.Lerp(10f, 31f, speedFactor) * _unfold) : 0f);
		SetTrailEmission(_leftTrail, trailRate);
		SetTrailEmission(_rightTrail, trailRate);
		SetTrailEmission(_wingAura, active ? (Mathf.Lerp(8f, 20f, speedFactor) * _unfold) : 0f);
		// Ribbons draw only when the wings are mostly open (unfold above 0.72) and speedFactor is
		// above 0.18, about 2.16 units/s. The right ribbon mirrors the left.
		_leftRibbon.emitting = active && _unfold > 0.72f && speedFactor > 0.18f;
		_rightRibbon.emitting = _leftRibbon.emitting;
	}

	public void Dispose()
	{
		if (_root != null)
		{
			Object.Destroy(_root);
		}
	}

	/// <summary>
	/// Static one-shot effect for takeoff or folding. It does nothing in batch mode. Takeoff uses a
	/// larger radius, faster particles, more particles and a brighter light.
	/// </summary>
	public static void PlayTransitionBurst(Vector3 position, bool takeoff)
	{
		if (Application.isBatchMode)
		{
			return;
		}
		EnsureMaterials();
		GameObject gameObject = new GameObject(takeoff ? "LevelingSystem Sky Wings Takeoff" : "LevelingSystem Sky Wings Fold");
		gameObject.transform.position = position;
		ParticleSystem particleSystem = gameObject.AddComponent<ParticleSystem>();
		ParticleSystem.MainModule main = particleSystem.main;
		main.loop = false;
		main.playOnAwake = false;
		main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.25f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(takeoff ? 1.5f : 0.7f, takeoff ? 4.2f : 2.2f);
		main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.105f);
		main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.68f, 1f, 1f), new Color(1f, 0.68f, 0.16f, 1f));
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.maxParticles = 100;
		ParticleSystem.ShapeModule shape = particleSystem.shape;
		shape.shapeType = ParticleSystemShapeType.Sphere;
		shape.radius = (takeoff ? 0.34f : 0.2f);
		ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
		colorOverLifetime.enabled = true;
		colorOverLifetime.color = CreateParticleGradient();
		ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particleSystem.sizeOverLifetime;
		sizeOverLifetime.enabled = true;
		// Particles grow from 25% to full size over the first 18% of their life, then shrink to
		// nothing.
		sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.18f, 1f), new Keyframe(1f, 0f)));
		ParticleSystemRenderer particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
		particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
		particleRenderer.lengthScale = 2.1f;
		particleRenderer.velocityScale = 0.12f;
		particleRenderer.sharedMaterial = _particleMaterial;
		Light light = gameObject.AddComponent<Light>();
		light.type = LightType.Point;
		light.color = new Color(0.14f, 0.72f, 1f, 1f);
		light.range = (takeoff ? 4.2f : 2.6f);
		light.intensity = (takeoff ? 1.45f : 0.75f);
		light.shadows = LightShadows.None;
		// Hands the light to SkyWingsBurstFade with a duration of 0.65.
		gameObject.AddComponent<SkyWingsBurstFade>().Initialize(light, 0.65f);
		particleSystem.Emit(takeoff ? 72 : 38);
		// The 1.8 s lifetime outlasts the longest particle life of 1.25 s, so the burst finishes
		// before the object goes. 72 or 38 particles stay under the cap of 100.
		Object.Destroy(gameObject, 1.8f);
	}

	/// <summary>
	/// Creates a looping emitter that starts at rate zero; SetTrailEmission raises the rate from
	/// Tick. World-space simulation leaves particles behind as the wingtip moves.
	/// </summary>
	private static ParticleSystem CreateWingTrail(Transform parent)
	{
		GameObject gameObject = new GameObject("Runic Feather Trail");
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		ParticleSystem particleSystem = gameObject.AddComponent<ParticleSystem>();
		ParticleSystem.MainModule main = particleSystem.main;
		main.loop = true;
		main.playOnAwake = true;
		main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.95f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.4f);
		main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.07f);
		main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.08f, 0.75f, 1f, 0.95f), new Color(1f, 0.7f, 0.2f, 0.8f));
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.maxParticles = 60;
		ParticleSystem.EmissionModule emission = particleSystem.emission;
		emission.rateOverTime = 0f;
		ParticleSystem.ShapeModule shape = particleSystem.shape;
		shape.shapeType = ParticleSystemShapeType.Sphere;
		shape.radius = 0.04f;
		ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime = particleSystem.velocityOverLifetime;
		velocityOverLifetime.enabled = true;
		velocityOverLifetime.space = ParticleSystemSimulationSpace.World;
		velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(-0.25f, 0.08f);
		ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
		colorOverLifetime.enabled = true;
		colorOverLifetime.color = CreateParticleGradient();
		ParticleSystemRenderer particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
		particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
		particleRenderer.lengthScale = 1.6f;
		particleRenderer.velocityScale = 0.08f;
		particleRenderer.sharedMaterial = _particleMaterial;
		particleSystem.Play();
		return particleSystem;
	}

	/// <summary>
	/// Starts with emitting off; Tick switches it on. The end alpha of 0 fades out the ribbon's
	/// tail.
	/// </summary>
	private static TrailRenderer CreateWingRibbon(Transform parent)
	{
		GameObject gameObject = new GameObject("Runic Wingtip Ribbon");
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		TrailRenderer trailRenderer = gameObject.AddComponent<TrailRenderer>();
		trailRenderer.time = 0.38f;
		trailRenderer.minVertexDistance = 0.045f;
		trailRenderer.startWidth = 0.045f;
		trailRenderer.endWidth = 0.002f;
		trailRenderer.numCornerVertices = 3;
		trailRenderer.numCapVertices = 2;
		trailRenderer.alignment = LineAlignment.View;
		trailRenderer.textureMode = LineTextureMode.Stretch;
		trailRenderer.sharedMaterial = _runeMaterial;
		trailRenderer.startColor = new Color(0.18f, 0.84f, 1f, 0.7f);
		trailRenderer.endColor = new Color(0.08f, 0.3f, 1f, 0f);
		trailRenderer.emitting = false;
		return trailRenderer;
	}

	/// <summary>
	/// Creates a flat, wide box emitter slightly behind the root, with noise for drift. Its rate
	/// starts at zero and Tick sets it.
	/// </summary>
	private static ParticleSystem CreateWingAura(Transform parent)
	{
		GameObject gameObject = new GameObject("Runic Wing Aura");
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		gameObject.transform.localPosition = new Vector3(0f, 0.02f, -0.18f);
		ParticleSystem particleSystem = gameObject.AddComponent<ParticleSystem>();
		ParticleSystem.MainModule main = particleSystem.main;
		main.loop = true;
		main.playOnAwake = true;
		main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.1f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.18f);
		main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.045f);
		main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.72f, 1f, 0.72f), new Color(1f, 0.62f, 0.14f, 0.55f));
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.maxParticles = 70;
		ParticleSystem.EmissionModule emission = particleSystem.emission;
		emission.rateOverTime = 0f;
		ParticleSystem.ShapeModule shape = particleSystem.shape;
		shape.shapeType = ParticleSystemShapeType.Box;
		shape.scale = new Vector3(1.8f, 0.12f, 0.55f);
		ParticleSystem.NoiseModule noise = particleSystem.noise;
		noise.enabled = true;
		noise.strength = 0.11f;
		noise.frequency = 0.65f;
		ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
		colorOverLifetime.enabled = true;
		colorOverLifetime.color = CreateParticleGradient();
		ParticleSystemRenderer particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
		particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
		particleRenderer.lengthScale = 1.1f;
		particleRenderer.sharedMaterial = _particleMaterial;
		particleSystem.Play();
		return particleSystem;
	}

	/// <summary>
	/// Accepts null. It restarts playback only when the rate is positive and the system has
	/// stopped.
	/// </summary>
	private static void SetTrailEmission(ParticleSystem particles, float rate)
	{
		if (particles != null)
		{
			ParticleSystem.EmissionModule emission = particles.emission;
			emission.rateOverTime = rate;
			if (rate > 0f && !particles.isPlaying)
			{
				particles.Play();
			}
		}
	}

	/// <summary>
	/// Returns a new gradient on each call, fading from pale cyan through blue to violet. Alpha
	/// falls to 0 at end of life, so particles fade out instead of popping.
	/// </summary>
	private static ParticleSystem.MinMaxGradient CreateParticleGradient()
	{
		Gradient gradient = new Gradient();
		gradient.SetKeys(new GradientColorKey[3]
		{
			new GradientColorKey(new Color(0.75f, 0.95f, 1f), 0f),
			new GradientColorKey(new Color(0.04f, 0.55f, 1f), 0.55f),
			new GradientColorKey(new Color(0.2f, 0.08f, 0.42f), 1f)
		}, new GradientAlphaKey[3]
		{
			new GradientAlphaKey(1f, 0f),
			new GradientAlphaKey(0.78f, 0.55f),
			new GradientAlphaKey(0f, 1f)
		});
		return new ParticleSystem.MinMaxGradient(gradient);
	}

	private static void EnsureMaterials()
	{
		// _featherMaterial guards the whole batch. If no surface shader is found it stays null,
		// and the next call tries again.
		if (_featherMaterial == null)
		{
			Shader surfaceShader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
			// Tries the legacy additive particle shader first, then the fallbacks in order.
			Shader additiveShader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
			_featherMaterial = CreateSurfaceMaterial("Raven Wings Charcoal Feathers", surfaceShader, new Color(0.07f, 0.085f, 0.115f, 1f), new Color(0.003f, 0.008f, 0.018f, 1f), 0.03f, 0.34f);
			_featherHighlightMaterial = CreateSurfaceMaterial("Raven Wings Blue Iridescence", surfaceShader, new Color(0.085f, 0.15f, 0.245f, 1f), new Color(0.006f, 0.025f, 0.065f, 1f), 0.06f, 0.46f);
			_featherShaftMaterial = CreateSurfaceMaterial("Raven Wings Feather Shafts", surfaceShader, new Color(0.19f, 0.25f, 0.34f, 1f), new Color(0.008f, 0.024f, 0.055f, 1f), 0.08f, 0.4f);
			_goldMaterial = CreateSurfaceMaterial("Runic Wings Gold", surfaceShader, new Color(0.72f, 0.39f, 0.08f, 1f), new Color(0.45f, 0.16f, 0.015f, 1f), 0.82f, 0.72f);
			_runeMaterial = CreateAdditiveMaterial("Runic Wings Cyan Runes", additiveShader, new Color(0.12f, 0.78f, 1f, 1f));
			_particleMaterial = CreateAdditiveMaterial("Runic Wings Particles", additiveShader, Color.white, GetParticleTexture());
		}
	}

	private static Material CreateSurfaceMaterial(string name, Shader shader, Color color, Color emission, float metallic, float smoothness)
	{
		if (shader == null)
		{
			return null;
		}
		Material material = new Material(shader)
		{
			name = name,
			color = color,
			hideFlags = HideFlags.HideAndDontSave
		};
		// Each property is set only if the shader has it, so the "Diffuse" fallback still yields a
		// usable material.
		if (material.HasProperty("_Metallic"))
		{
			material.SetFloat("_Metallic", metallic);
		}
		if (material.HasProperty("_Glossiness"))
		{
			material.SetFloat("_Glossiness", smoothness);
		}
		if (material.HasProperty("_EmissionColor"))
		{
			material.EnableKeyword("_EMISSION");
			material.SetColor("_EmissionColor", emission);
		}
		if (material.HasProperty("_Cull"))
		{
			// A _Cull value of 0 turns back-face culling off, so both sides of the feather meshes
			// render.
			material.SetFloat("_Cull", 0f);
		}
		return material;
	}

	private static Material CreateAdditiveMaterial(string name, Shader shader, Color color, Texture texture = null)
	{
		if (shader == null)
		{
			return null;
		}
		Material material = new Material(shader)
		{
			name = name,
			color = color,
			mainTexture = texture,
			hideFlags = HideFlags.HideAndDontSave
		};
		// Legacy particle shaders tint with _TintColor rather than the main color, so both are
		// set.
		if (material.HasProperty("_TintColor"))
		{
			material.SetColor("_TintColor", color);
		}
		return material;
	}

	/// <summary>
	/// Builds a 48×48 white texture whose alpha falls off from the center. Distance is divided by
	/// 23.04 so alpha reaches zero just inside the edge. Raising it to the power 1.25 steepens the
	/// falloff: the centre pixels reach about 0.96, and the corners clamp to 0.
	/// </summary>
	private static Texture2D GetParticleTexture()
	{
		if (_particleTexture != null)
		{
			return _particleTexture;
		}
		Texture2D texture = new Texture2D(48, 48, TextureFormat.RGBA32, mipChain: false)
		{
			name = "Runic Wings Soft Particle",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp,
			hideFlags = HideFlags.HideAndDontSave
		};
		Color[] pixels = new Color[48 * 48];
		Vector2 center = new Vector2(24f, 24f);
		for (int i = 0; i < 48; i++)
		{
			for (int j = 0; j < 48; j++)
			{
				float distance = Vector2.Distance(new Vector2(j + 0.5f, i + 0.5f), center) / 23.04f;
				float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), 1.25f);
				pixels[i * 48 + j] = new Color(1f, 1f, 1f, alpha);
			}
		}
		texture.SetPixels(pixels);
		// Uploads the pixels and drops the CPU-side copy, so the texture cannot be read back
		// afterwards.
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		_particleTexture = texture;
		return texture;
	}
}

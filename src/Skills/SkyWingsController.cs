/*
 * Per-player component that runs the wing flight skill. On the owning client, a double tap of jump
 * starts or stops flight. While flying it switches the player into the native flying state with
 * configured speeds, drains stamina, and writes an active flag into the player's network object.
 * Other clients read that flag to show the wings. Update restores bones, refreshes state and ticks
 * the wing visual before animation; LateUpdate then applies the flight pose on top of the
 * animator's result. The public Prepare, Complete and UpdateFlightRotation methods act only for
 * the owner while flight is active.
 */
using CharacterProgressionMod.Core;
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    internal sealed class SkyWingsController : MonoBehaviour
    {
        private const float DoubleTapWindow = 0.34f;
        /// <summary>
        /// A stable hash of a fixed string gives every client the same key for the replicated flag.
        /// </summary>
        private static readonly int NetworkActiveKey =
            "LevelingSystem.SkyWings.Active".GetStableHashCode();

        private Player _player;
        private PlayerSkillProgression _skills;
        private Rigidbody _body;
        private SkyWingsVisual _visual;
        private SkyWingsFlightPose _flightPose;
        private bool _active;
        private bool _networkInitialized;
        private bool _remoteActive;
        private float _lastJumpPress = -10f;
        private float _takeoffGraceUntil;
        private float _fallProtectionUntil;
        private float _previousFlySlowSpeed;
        private float _previousFlyFastSpeed;
        private float _flightYawVelocity;

        public bool IsActive => _active;
        /// <summary>
        /// This stays true while the pose is still blending out after landing, so the tilt is not
        /// handed back mid-blend.
        /// </summary>
        public bool ControlsVisualTilt =>
            _flightPose != null && (_active || _remoteActive || _flightPose.IsBlending);
        /// <summary>
        /// Covers 1.5 s after takeoff and every flight frame, and 1.25 s after flight stops.
        /// </summary>
        public bool ShouldNegateFallDamage => _active || Time.time < _fallProtectionUntil;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _skills = GetComponent<PlayerSkillProgression>();
            _body = GetComponent<Rigidbody>();
        }

        private void Update()
        {
            if (_player == null)
            {
                return;
            }

            // Bones are restored before any state changes so the pose applied in the previous
            // LateUpdate does not build up.
            _flightPose?.RestoreBones();
            if (_player.IsOwner())
            {
                UpdateOwner();
            }
            else
            {
                UpdateRemoteState();
            }

            // The owner uses its local flag; other clients use the replicated one.
            var visible = _player.IsOwner() ? _active : _remoteActive;
            if (visible)
            {
                EnsureVisual();
            }

            _flightPose?.PrepareAnimator(visible);
            _visual?.Tick(visible, _player.GetVelocity(), Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (_flightPose == null || _player == null)
            {
                return;
            }

            var visible = _player.IsOwner() ? _active : _remoteActive;
            _flightPose.Tick(visible, _player.GetVelocity(), Time.deltaTime,
                _visual?.Animation);
        }

        private void OnDestroy()
        {
            if (_player != null && _player.IsOwner())
            {
                SetNetworkActive(false);
                RestoreNativeFlightSettings();
                _player.m_flying = false;
            }

            _visual?.Dispose();
            _visual = null;
            _flightPose?.Dispose();
            _flightPose = null;
        }

        private void UpdateOwner()
        {
            // The flag is cleared once, as soon as the network object exists, so remote clients
            // start from false.
            if (!_networkInitialized && _player.m_nview?.GetZDO() != null)
            {
                _networkInitialized = true;
                SetNetworkActive(false);
            }

            if (_active && !CanContinueFlight())
            {
                StopFlight(false, false);
            }

            // The 0.8 s grace lets a takeoff from the ground lift off before the ground check can
            // land it again.
            if (_active && Time.time > _takeoffGraceUntil && _player.IsOnGround() &&
                _body != null && _body.linearVelocity.y <= 0.15f)
            {
                StopFlight(false, false);
            }

            if (_player != Player.m_localPlayer || !CanReadInput())
            {
                return;
            }

            var jumpPressed = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
            if (!jumpPressed)
            {
                return;
            }

            // Unscaled time keeps the 0.34 s window independent of time scale. Presses at 5.00 and
            // 5.30 toggle flight; a press at 5.40 starts a new window.
            var now = Time.unscaledTime;
            if (now - _lastJumpPress <= DoubleTapWindow)
            {
                // Resetting the stored press means a third quick press starts a new pair and does
                // not toggle again.
                _lastJumpPress = -10f;
                if (_active)
                {
                    StopFlight(true, false);
                }
                else
                {
                    TryStartFlight();
                }
            }
            else
            {
                _lastJumpPress = now;
            }
        }

        private void UpdateRemoteState()
        {
            var zdo = _player.m_nview?.GetZDO();
            _remoteActive = zdo != null && zdo.GetBool(NetworkActiveKey, false);
        }

        private bool TryStartFlight()
        {
            if (_skills == null || !_skills.HasSkill(SkillId.SkyWings) || !CanContinueFlight() ||
                _player.IsFlying() || _player.IsDebugFlying())
            {
                return false;
            }

            var takeoffStamina = PluginRuntime.Config?.SkyWingsTakeoffStamina.Value ?? 8f;
            // The 0.001 tolerance lets stamina equal to the cost pass despite float rounding.
            if (_player.GetStamina() + 0.001f < takeoffStamina)
            {
                ShowMessage("$ls_sky_wings_no_stamina");
                return false;
            }

            // The native fly speeds are saved before PrepareNativeFlight overwrites them, so
            // stopping can restore them.
            _previousFlySlowSpeed = _player.m_flySlowSpeed;
            _previousFlyFastSpeed = _player.m_flyFastSpeed;
            _flightYawVelocity = 0f;
            _active = true;
            _player.m_flying = true;
            _takeoffGraceUntil = Time.time + 0.8f;
            _fallProtectionUntil = Time.time + 1.5f;
            SetNetworkActive(true);
            if (takeoffStamina > 0f)
            {
                _player.UseStamina(takeoffStamina);
            }

            if (_body != null)
            {
                var velocity = _body.linearVelocity;
                // Upward speed is raised to at least 3.8 and never lowered.
                velocity.y = Mathf.Max(velocity.y, 3.8f);
                _body.linearVelocity = velocity;
            }

            EnsureVisual();
            SkyWingsVisual.PlayTransitionBurst(
                _player.transform.position + Vector3.up * 1.1f, true);
            ShowMessage("$ls_sky_wings_takeoff");
            return true;
        }

        private void StopFlight(bool showMessage, bool exhausted)
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            _player.m_flying = false;
            _player.m_zanim?.SetBool("flying", false);
            // The move direction is flattened to drop the vertical component set during flight.
            _player.m_moveDir = Vector3.ProjectOnPlane(_player.m_moveDir, Vector3.up);
            _flightYawVelocity = 0f;
            _fallProtectionUntil = Time.time + 1.25f;
            RestoreNativeFlightSettings();
            SetNetworkActive(false);
            SkyWingsVisual.PlayTransitionBurst(
                _player.transform.position + Vector3.up * 1.05f, false);
            if (exhausted)
            {
                ShowMessage("$ls_sky_wings_exhausted");
                if (Hud.instance != null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
            }
            else if (showMessage)
            {
                ShowMessage("$ls_sky_wings_landing");
            }
        }

        public void PrepareNativeFlight(float dt)
        {
            if (!_active || _player == null || !_player.IsOwner())
            {
                return;
            }

            if (!CanContinueFlight())
            {
                StopFlight(false, false);
                return;
            }

            var config = PluginRuntime.Config;
            _player.m_flying = true;
            // Cruise 7 and sprint 12 are used when no config is loaded.
            _player.m_flySlowSpeed = config?.SkyWingsCruiseSpeed.Value ?? 7f;
            _player.m_flyFastSpeed = config?.SkyWingsSprintSpeed.Value ?? 12f;

            var flightMove = Vector3.ProjectOnPlane(_player.m_moveDir, Vector3.up);
            if (flightMove.sqrMagnitude > 1f)
            {
                flightMove.Normalize();
            }

            var ascending = false;
            if (CanReadInput())
            {
                var jump = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                var crouch = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
                // Pressing jump and crouch together cancels both, leaving level flight.
                if (jump && !crouch)
                {
                    flightMove.y = 0.82f;
                    ascending = true;
                }
                else if (crouch && !jump)
                {
                    flightMove.y = -0.7f;
                }
            }

            // Clamping keeps the total input at length 1. Full forward plus climb, (1, 0.82) in
            // length, becomes about 0.77 forward and 0.63 up.
            _player.m_moveDir = Vector3.ClampMagnitude(flightMove, 1f);
            _fallProtectionUntil = Time.time + 1.5f;

            // Drain is per second times dt. With the defaults, climbing costs 3+2 = 5 per second,
            // or 0.1 at dt 0.02.
            var stamina = config?.SkyWingsStaminaPerSecond.Value ?? 3f;
            if (ascending)
            {
                stamina += config?.SkyWingsAscendStaminaPerSecond.Value ?? 2f;
            }

            if (stamina > 0f)
            {
                _player.UseStamina(stamina * dt);
            }

            // Flight ends as exhausted once stamina is nearly gone, which also flashes the stamina
            // bar.
            if (_player.GetStamina() <= 0.05f)
            {
                StopFlight(false, true);
            }
        }

        public void CompleteNativeFlight()
        {
            // This forces the animator into flying after the native movement has set its ground
            // and fall flags.
            if (!_active || _player == null || !_player.IsOwner() || _player.m_zanim == null)
            {
                return;
            }

            _player.m_zanim.SetBool("falling", false);
            _player.m_zanim.SetBool("onGround", false);
            _player.m_zanim.SetBool("flying", true);
        }

        public float UpdateFlightRotation(float nativeTurnSpeed, float dt)
        {
            if (!_active || _player == null || !_player.IsOwner() || dt <= 0f)
            {
                return 0f;
            }

            // The heading falls back from move direction (length at least 0.08), to look
            // direction, to current facing; with no usable direction the yaw is left alone.
            var desiredForward = Vector3.ProjectOnPlane(_player.m_moveDir, Vector3.up);
            if (desiredForward.sqrMagnitude < 0.0064f)
            {
                desiredForward = Vector3.ProjectOnPlane(_player.m_lookDir, Vector3.up);
            }

            if (desiredForward.sqrMagnitude < 0.0001f)
            {
                desiredForward = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up);
            }

            if (desiredForward.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            var current = _player.transform.eulerAngles.y;
            var target = Mathf.Atan2(desiredForward.x, desiredForward.z) * Mathf.Rad2Deg;
            // Turn speed is at least 180 degrees per second, or 1.35 times the native speed; a
            // native 200 gives 270.
            var maxSpeed = Mathf.Max(180f, nativeTurnSpeed * 1.35f);
            var yaw = Mathf.SmoothDampAngle(current, target, ref _flightYawVelocity,
                0.16f, maxSpeed, dt);
            _player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Returns the yaw rate in radians per second, clamped to the same limit.
            return Mathf.Clamp(_flightYawVelocity, -maxSpeed, maxSpeed) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Flight needs the skill and a living player who is not in a cutscene, teleporting,
        /// swimming, sleeping, attached or encumbered.
        /// </summary>
        private bool CanContinueFlight() =>
            _player != null && !_player.IsDead() && !_player.InCutscene() &&
            !_player.IsTeleporting() && !_player.IsSwimming() && !_player.IsSleeping() &&
            !_player.IsAttached() && !_player.IsEncumbered() && _skills != null &&
            _skills.HasSkill(SkillId.SkyWings);

        /// <summary>
        /// Input counts only when no console, text field, store, inventory, menu, map, focused
        /// chat, radial menu or piece selection is open.
        /// </summary>
        internal static bool CanReadInput() =>
            !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible() &&
            !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() &&
            (Chat.instance == null || !Chat.instance.HasFocus()) &&
            (Hud.instance == null || (!Hud.InRadial() && !Hud.IsPieceSelectionVisible()));

        private void RestoreNativeFlightSettings()
        {
            if (_player == null)
            {
                return;
            }

            // Only positive saved values are written back, so a speed that was never saved (still
            // 0) does not overwrite the player's.
            if (_previousFlySlowSpeed > 0f)
            {
                _player.m_flySlowSpeed = _previousFlySlowSpeed;
            }

            if (_previousFlyFastSpeed > 0f)
            {
                _player.m_flyFastSpeed = _previousFlyFastSpeed;
            }
        }

        private void SetNetworkActive(bool active)
        {
            _player?.m_nview?.GetZDO()?.Set(NetworkActiveKey, active);
        }

        private void EnsureVisual()
        {
            // No visuals are built in batch mode or before the player's visual root exists. The
            // visual and the pose are created together.
            if (_visual != null || Application.isBatchMode || _player?.m_visual == null)
            {
                return;
            }

            _visual = new SkyWingsVisual(_player.m_visual.transform);
            _flightPose = new SkyWingsFlightPose(_player, _player.m_visual.transform);
        }

        private void ShowMessage(string token)
        {
            if (_player == Player.m_localPlayer)
            {
                _player.Message(MessageHud.MessageType.Center,
                    LocalizationSetup.Translate(token));
            }
        }
    }
}

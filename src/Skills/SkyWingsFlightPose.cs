/*
 * Builds a procedural flight pose each frame by tilting and nudging a character's visual transform
 * and layering rotations onto its humanoid bones. Tick first undoes the previous tick's bone
 * writes, then advances a blend weight and smooths pitch, bank, speed and limb travel toward
 * targets. It then poses the visual, adds euler offsets and limb alignments to the bones, and
 * finally smooths each listed bone and records what it wrote. The blend, the smoothed angles and
 * the per-bone records persist between ticks, so Tick is meant to run once per frame. Dispose puts
 * the bones and the visual back to rest.
 */
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    // A whole-body flight pose driven from the measured speed, banking and
    // vertical velocity. It touches only the visual transform and the humanoid
    // bones beneath it, never the player root, and restores the rest pose when
    // the blend fades out or the pose is disposed.
    internal sealed class SkyWingsFlightPose
    {
        // Animator flags set while flying, when the controller exposes them.
        private static readonly int FallingHash = Animator.StringToHash("falling");
        private static readonly int FlyingHash = Animator.StringToHash("flying");
        private static readonly int OnGroundHash = Animator.StringToHash("onGround");

        private readonly Player _player;
        private readonly Transform _visual;
        private readonly Animator _animator;
        /// <summary>
        /// Rest rotation and position are captured once here, and every visual write is made
        /// relative to them.
        /// </summary>
        private readonly Quaternion _restRotation;
        private readonly Vector3 _restPosition;
        // Humanoid bones steered by the procedural layer; only found on human rigs.
        private readonly Transform _spine, _chest;
        private readonly Transform _leftUpperArm, _rightUpperArm, _leftLowerArm, _rightLowerArm, _leftHand, _rightHand;
        private readonly Transform _leftUpperLeg, _rightUpperLeg, _leftLowerLeg, _rightLowerLeg, _leftFoot, _rightFoot;
        private readonly Transform _head;
        private readonly PoseBone[] _poseBones;
        /// <summary>
        /// Cached once in the constructor, so PrepareAnimator never sets a parameter the controller
        /// lacks.
        /// </summary>
        private readonly bool _hasFalling, _hasFlying, _hasOnGround;
        /// <summary>
        /// Without an animation state, _blend is ramped between 0 and 1. Pitch and bank are in
        /// degrees, and all four smoothed values carry over between ticks.
        /// </summary>
        private float _blend, _pitch, _bank, _speedFactor, _travel;

        /// <summary>
        /// Stays true during the fade-out as well, until the blend reaches zero.
        /// </summary>
        public bool IsBlending { get { return _blend > 0f; } }

        public SkyWingsFlightPose(Player player, Transform visual)
        {
            _player = player;
            _visual = visual;
            _restRotation = visual.localRotation;
            _restPosition = visual.localPosition;
            _animator = visual.GetComponentInChildren<Animator>();
            // Without an animator, the flags and bones stay unset and _poseBones stays null. Tick
            // then returns at once, so the pose does nothing.
            if (_animator == null) return;
            _hasFalling = HasParameter(_animator, FallingHash, AnimatorControllerParameterType.Bool);
            _hasFlying = HasParameter(_animator, FlyingHash, AnimatorControllerParameterType.Bool);
            _hasOnGround = HasParameter(_animator, OnGroundHash, AnimatorControllerParameterType.Bool);
            // On a non-human rig every bone field stays null, so ApplyOffset and AlignLimb do
            // nothing and only the visual tilt and offset are applied.
            if (!_animator.isHuman) return;
            _spine = _animator.GetBoneTransform(HumanBodyBones.Spine);
            _chest = _animator.GetBoneTransform(HumanBodyBones.Chest);
            _leftUpperArm = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _rightUpperArm = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _leftLowerArm = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _rightLowerArm = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            _leftUpperLeg = _animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            _rightUpperLeg = _animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            _leftLowerLeg = _animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            _rightLowerLeg = _animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            _leftFoot = _animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _rightFoot = _animator.GetBoneTransform(HumanBodyBones.RightFoot);
            _head = _animator.GetBoneTransform(HumanBodyBones.Head);
            // Only these bones are restored, smoothed and recorded. Hands and feet serve purely as
            // child targets in AlignLimb. Combat marks the head and arms, which are left to combat
            // animation.
            _poseBones = new[]
            {
                new PoseBone { Transform = _spine },
                new PoseBone { Transform = _chest },
                new PoseBone { Transform = _head, Combat = true },
                new PoseBone { Transform = _leftUpperArm, Combat = true },
                new PoseBone { Transform = _rightUpperArm, Combat = true },
                new PoseBone { Transform = _leftLowerArm, Combat = true },
                new PoseBone { Transform = _rightLowerArm, Combat = true },
                new PoseBone { Transform = _leftUpperLeg }, new PoseBone { Transform = _rightUpperLeg },
                new PoseBone { Transform = _leftLowerLeg }, new PoseBone { Transform = _rightLowerLeg }
            };
        }

        /// <summary>
        /// Native is the pose captured before this tick's offsets, Applied is the rotation last
        /// written, and Smoothed is the time-smoothed pose. The two flags say whether Applied and
        /// Smoothed hold valid values.
        /// </summary>
        private sealed class PoseBone
        {
            public Transform Transform;
            public Quaternion Native;
            public Quaternion Applied;
            public Quaternion Smoothed;
            public bool HasApplied;
            public bool HasSmoothed;
            public bool Combat;
        }

        // Puts back the native rotation of every bone that still holds the
        // rotation written on the previous tick.
        public void RestoreBones()
        {
            if (_poseBones == null) return;
            for (int i = 0; i < _poseBones.Length; i++)
            {
                PoseBone bone = _poseBones[i];
                if (bone.Transform == null || !bone.HasApplied) continue;

                // A bone that moved away from our previous write has been
                // re-posed since; only an untouched one is restored.
                if (Quaternion.Angle(bone.Transform.localRotation, bone.Applied) < 0.01f)
                    bone.Transform.localRotation = bone.Native;
                // This is cleared in either case, so each write is restored at most once.
                bone.HasApplied = false;
            }
        }

        // Sets the animator's flight flags while the pose is active.
        public void PrepareAnimator(bool active)
        {
            // Nothing is reset when inactive, so the flags keep their last values until something
            // else changes them.
            if (!active || _animator == null) return;
            if (_hasFalling) _animator.SetBool(FallingHash, false);
            if (_hasFlying) _animator.SetBool(FlyingHash, true);
            if (_hasOnGround) _animator.SetBool(OnGroundHash, false);
        }

        /// <summary>
        /// The velocity is in world space and dt is in seconds. An animation state, when given,
        /// overrides the blend and the pitch, bank, travel and breathing targets.
        /// </summary>
        public void Tick(bool active, Vector3 velocity, float dt, SkyWingAnimationState animation = null)
        {
            if (_visual == null || _animator == null) return;

            // Restoring first means the Native capture further down sees the animated pose rather
            // than last tick's output, so the offsets do not pile up from frame to frame.
            RestoreBones();

            // Record whether the pose was blending before this tick's update.
            bool wasActive = _blend > 0f;
            // At 4.5 per second the fade-in takes about 0.22 s, and at 3.2 per second the fade-out
            // takes about 0.31 s. With an animation state, Unfold is used as it is.
            _blend = animation == null
                ? Mathf.MoveTowards(_blend, active ? 1f : 0f, dt * (active ? 4.5f : 3.2f))
                : animation.Unfold;

            if (_blend <= 0f)
            {
                // The visual is reset only on the tick when the blend reaches zero, so idle ticks
                // after that leave it alone.
                if (wasActive)
                {
                    _visual.localRotation = _restRotation;
                    _visual.localPosition = _restPosition;
                }
                // Drop the smoothing state so a re-entry starts from the live pose.
                if (_poseBones != null)
                    for (int i = 0; i < _poseBones.Length; i++) _poseBones[i].HasSmoothed = false;
                return;
            }

            // The velocity is taken into the visual's parent space, so x and z are sideways and
            // forward there and y is vertical.
            Vector3 localVelocity = _visual.parent == null ? velocity : _visual.parent.InverseTransformDirection(velocity);
            float horizontal = new Vector2(localVelocity.x, localVelocity.z).magnitude;
            // Full speed factor is reached at 10 units per second horizontally, so a horizontal
            // speed of 5 gives 0.5.
            float targetSpeed = Mathf.Clamp01(horizontal / 10f);
            // Example: a speed factor of 0.5 gives 36°, and a vertical speed of -20 gives -5,
            // clamped to -3, for 33°.
            float targetPitch = Mathf.Lerp(29f, 43f, targetSpeed)
                + Mathf.Clamp(localVelocity.y * 0.25f, -3f, 3f);
            // A sideways speed of 5 gives -7.25°. The clamp is hit at about 8.97 units per second.
            float targetBank = Mathf.Clamp(-localVelocity.x * 1.45f, -13f, 13f);
            float breath = Mathf.Sin(Time.time * 4.2f) * 0.012f * _blend;
            float targetAnimationTravel = 1f;

            if (animation != null)
            {
                // The animation state supplies pitch, bank, limb travel and
                // breathing from its flight mode weights.
                float[] w = animation.Weights;
                // The pitch is a weighted sum of fixed angles. For example, w[1] = 1 with the
                // other weights at 0 gives 33°.
                targetPitch = w[0] * 9f + w[1] * 33f + w[2] * 20f + w[3] * 44f + w[4] * 24f;
                if (animation.Mode == SkyWingFlightMode.Takeoff)
                    targetPitch = Mathf.Lerp(8f, targetPitch, SkyWingAnimationState.Smooth(animation.Age / SkyWingAnimationState.TakeoffDuration));
                targetBank = animation.Bank;
                // Travel sets how far the arms sweep back. w[1] or w[3] at 1 gives full travel.
                targetAnimationTravel = w[1] + w[2] * 0.45f + w[3] + w[4] * 0.6f;
                breath = Mathf.Sin(animation.Phase * Mathf.PI * 2f)
                    * (0.008f + w[0] * 0.01f) * (1f - w[3]) * _blend;
            }

            // This is frame-rate independent exponential smoothing. At dt 0.016 each value moves
            // about 11% of the way, and the dt clamp caps one hitch at about 53%.
            float rate = 1f - Mathf.Exp(-Mathf.Clamp(dt, 0f, 0.1f) * 7.5f);
            _pitch = Mathf.Lerp(_pitch, targetPitch, rate);
            _bank = Mathf.Lerp(_bank, targetBank, rate);
            _speedFactor = Mathf.Lerp(_speedFactor, targetSpeed, rate);
            _travel = Mathf.Lerp(_travel, targetAnimationTravel, rate);

            // Pitch and bank are scaled by the blend, so at a blend of 0.5 the visual tilts half
            // as far. Both are applied after the rest rotation, about the visual's own axes.
            _visual.localRotation = _restRotation * Quaternion.Euler(_pitch * _blend, 0f, _bank * _blend);
            // A small offset of the visual only, never of the player controller.
            _visual.localPosition = _restPosition + new Vector3(0f,
                breath, Mathf.Lerp(0.015f, 0.075f, _speedFactor) * _blend);

            // While attacking, blocking or dodging, the head and arms get neither offsets nor
            // alignment and are left to combat animation.
            bool defenseOwnsArms = _player != null
                && (_player.InAttack() || _player.IsBlocking() || _player.InDodge());

            // Capture each bone's current rotation as its native reference.
            if (_poseBones != null)
            {
                // This is the reference pose that the final blend fades from.
                for (int i = 0; i < _poseBones.Length; i++)
                    if (_poseBones[i].Transform != null) _poseBones[i].Native = _poseBones[i].Transform.localRotation;
            }

            // ApplyOffset multiplies on the right, so each offset is in the bone's local axes and
            // stacks on its current rotation.
            ApplyOffset(_spine, new Vector3(-5f, 0f, _bank * 0.18f), _blend);
            ApplyOffset(_chest, new Vector3(-4f, 0f, _bank * 0.14f), _blend);
            if (!defenseOwnsArms) ApplyOffset(_head, new Vector3(-_pitch * 0.32f, 0f, -_bank * 0.2f), _blend);
            if (!defenseOwnsArms)
            {
                ApplyOffset(_leftUpperArm, new Vector3(12f, -12f, -27f), _blend);
                ApplyOffset(_rightUpperArm, new Vector3(12f, 12f, 27f), _blend);
                ApplyOffset(_leftLowerArm, new Vector3(-8f, -5f, -14f), _blend);
                ApplyOffset(_rightLowerArm, new Vector3(-8f, 5f, 14f), _blend);
            }
            ApplyOffset(_leftUpperLeg, new Vector3(-8f, 0f, 3f), _blend);
            ApplyOffset(_rightUpperLeg, new Vector3(-8f, 0f, -3f), _blend);
            ApplyOffset(_leftLowerLeg, new Vector3(9f, 0f, 0f), _blend);
            ApplyOffset(_rightLowerLeg, new Vector3(9f, 0f, 0f), _blend);

            // Sweep the limbs back: each bone is turned so the direction to its
            // child points along the desired world-space direction.
            if (_player == null) return;

            // The limb directions come from the player root in world space, so the sweep follows
            // the player's facing and not the visual's tilt.
            Vector3 forward = _player.transform.forward;
            Vector3 right = _player.transform.right;
            Vector3 up = _player.transform.up;
            if (!defenseOwnsArms)
            {
                // The backward component grows from 0.10 at zero travel to 0.70 at full travel, so
                // the upper arms hang down when slow and trail back when travelling.
                AlignLimb(_leftUpperArm, _leftLowerArm,
                    (-forward * Mathf.Lerp(0.10f, 0.70f, _travel) - up * 0.62f - right * 0.34f).normalized,
                    _blend * 0.94f);
                AlignLimb(_rightUpperArm, _rightLowerArm,
                    (-forward * Mathf.Lerp(0.10f, 0.70f, _travel) - up * 0.62f + right * 0.34f).normalized,
                    _blend * 0.94f);
                // The downward share falls from 0.9 to 0.34 as travel rises, laying the forearms
                // flatter behind.
                AlignLimb(_leftLowerArm, _leftHand,
                    (-forward * Mathf.Lerp(0.10f, 0.88f, _travel) - up * Mathf.Lerp(0.9f, 0.34f, _travel) - right * 0.12f).normalized,
                    _blend * 0.9f);
                AlignLimb(_rightLowerArm, _rightHand,
                    (-forward * Mathf.Lerp(0.10f, 0.88f, _travel) - up * Mathf.Lerp(0.9f, 0.34f, _travel) + right * 0.12f).normalized,
                    _blend * 0.9f);
            }
            // The legs trail down and back whatever the combat state, since they are not marked
            // Combat.
            AlignLimb(_leftUpperLeg, _leftLowerLeg, (-up * 0.82f - forward * 0.38f - right * 0.05f).normalized, _blend * 0.88f);
            AlignLimb(_rightUpperLeg, _rightLowerLeg, (-up * 0.82f - forward * 0.38f + right * 0.05f).normalized, _blend * 0.88f);
            AlignLimb(_leftLowerLeg, _leftFoot, (-up * 0.58f - forward * 0.68f).normalized, _blend * 0.84f);
            AlignLimb(_rightLowerLeg, _rightFoot, (-up * 0.58f - forward * 0.68f).normalized, _blend * 0.84f);

            // Smooth every posed bone over time and blend it from its native
            // rotation. While attacking, blocking or dodging, the combat bones
            // keep their live rotation unsmoothed.
            if (_poseBones != null)
            {
                // This is faster than the angle smoothing: about 25% per tick at dt 0.016.
                float ease = 1f - Mathf.Exp(-Mathf.Clamp(dt, 0f, 0.1f) * 18f);
                for (int i = 0; i < _poseBones.Length; i++)
                {
                    PoseBone bone = _poseBones[i];
                    if (bone.Transform == null) continue;
                    Quaternion live = bone.Transform.localRotation;
                    if (bone.Combat && defenseOwnsArms)
                    {
                        // Resetting this means that, when combat ends, smoothing restarts from the
                        // live pose instead of sliding from a stale one.
                        bone.HasSmoothed = false;
                    }
                    else
                    {
                        bone.Smoothed = bone.HasSmoothed
                            ? Quaternion.Slerp(bone.Smoothed, live, ease)
                            : live;
                        // Because the blend is multiplied by 5, the full smoothed pose applies
                        // from a blend of 0.2 upward. At 0.1 it lies halfway from Native.
                        live = Quaternion.Slerp(bone.Native, bone.Smoothed, Mathf.Clamp01(_blend * 5f));
                        bone.HasSmoothed = true;
                    }
                    bone.Transform.localRotation = live;
                    // The next RestoreBones compares against this to detect whether anything else
                    // re-posed the bone.
                    bone.Applied = live;
                    bone.HasApplied = true;
                }
            }
        }

        /// <summary>
        /// Unlike the end of a fade in Tick, this resets the visual unconditionally.
        /// </summary>
        public void Dispose()
        {
            RestoreBones();
            if (_visual == null) return;
            _visual.localRotation = _restRotation;
            _visual.localPosition = _restPosition;
        }

        private static void ApplyOffset(Transform bone, Vector3 euler, float blend)
        {
            // Slerping from identity scales the offset by the blend, so a blend of 0.5 turns the
            // bone roughly half the euler rotation.
            if (bone != null) bone.localRotation *= Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(euler), blend);
        }

        private static void AlignLimb(Transform bone, Transform child, Vector3 desiredDirection, float blend)
        {
            // Returns early for a missing bone or child, or when the desired direction is near
            // zero, as normalized yields for a zero vector.
            if (bone == null || child == null || desiredDirection.sqrMagnitude < 0.001f) return;
            Vector3 current = child.position - bone.position;
            if (current.sqrMagnitude < 0.0001f) return;
            // The world-space rotation that swings the current bone-to-child direction onto the
            // desired one is applied before the bone's rotation. The result is then slerped in
            // only partly, by the blend.
            Quaternion aligned = Quaternion.FromToRotation(current.normalized, desiredDirection) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, aligned, Mathf.Clamp01(blend));
        }

        private static bool HasParameter(Animator animator, int hash, AnimatorControllerParameterType type)
        {
            // This linear scan over the controller parameters runs only from the constructor.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                if (parameter.nameHash == hash && parameter.type == type) return true;
            return false;
        }
    }
}

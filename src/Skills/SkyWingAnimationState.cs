/*
 * Turns raw flight motion into smoothed values for the wing visuals: unfold amount, active motion
 * loop, per-loop blend weights, a cycling phase and a bank angle. Tick runs once per frame. It
 * eases the inputs, unfolds or folds the wings, and picks a loop with SelectLoop. A new loop is
 * committed only after it has been chosen steadily for 0.2 seconds, and the weights then fade
 * toward it.
 */
using System;

namespace CharacterProgressionMod.Skills
{
    internal sealed class SkyWingAnimationState
    {
        /// <summary>
        /// Unfolding itself ends earlier, at 0.7 s, which is 0.56 of this duration.
        /// </summary>
        public const float TakeoffDuration = 1.25f;
        public const float FoldDuration = 0.85f;

        /// <summary>
        /// These indices are also positions in Weights and LoopNames and offsets from
        /// SkyWingFlightMode.Hover, so all three must keep this order.
        /// </summary>
        private const int HoverLoop = 0;
        private const int FlightLoop = 1;
        private const int ClimbLoop = 2;
        private const int GlideLoop = 3;
        private const int DescentLoop = 4;

        public static readonly string[] LoopNames =
            { "hover", "flight", "climb", "glide", "descent" };

        /// <summary>
        /// Weights start at one and each moves toward a one-hot target by the same factor, so their
        /// sum stays one.
        /// </summary>
        public readonly float[] Weights = { 1f, 0f, 0f, 0f, 0f };
        private float _glideEnter = 9.5f;
        private float _glideExit = 8.5f;
        private int _loop;
        private int _pendingLoop;
        private float _pendingAge;

        public SkyWingFlightMode Mode { get; private set; }
        public float Unfold { get; private set; }
        public float Phase { get; private set; }
        public float Age { get; private set; }
        public float Speed { get; private set; }
        public float VerticalSpeed { get; private set; }
        public float Bank { get; private set; }
        public bool Started { get; private set; }
        public bool Stopped { get; private set; }
        public bool Active { get; private set; }
        public float TransitionStartUnfold { get; private set; }
        public bool Visible => Active || Unfold > 0f;

        public void SetSpeedRange(float cruiseSpeed, float sprintSpeed)
        {
            // Glide is entered at half the cruise-to-sprint gap and left at 30%. For 7 and 12 that
            // gives 9.5 and 8.5; a sprint speed at or below cruise uses a gap of 1.
            var range = Math.Max(1f, sprintSpeed - cruiseSpeed);
            _glideEnter = cruiseSpeed + range * 0.5f;
            _glideExit = cruiseSpeed + range * 0.3f;
        }

        public void Tick(bool active, float horizontalSpeed, float verticalSpeed,
            float yawRate, float dt)
        {
            // These flags are true only in the tick where the active flag flips.
            Started = active && !Active;
            Stopped = !active && Active;
            dt = Math.Max(0f, Math.Min(0.1f, dt));
            if (Started || Stopped)
            {
                Age = 0f;
                // Each transition starts from the current unfold, so reversing mid-fold carries on
                // from the partly open pose.
                TransitionStartUnfold = Unfold;
            }

            Active = active;
            Age += dt;

            // Easing at rate 5 per second is independent of frame rate; at dt 0.1 each value moves
            // about 39% toward its target.
            var response = 1f - (float)Math.Exp(-dt * 5f);
            Speed += (Math.Max(0f, horizontalSpeed) - Speed) * response;
            VerticalSpeed += (verticalSpeed - VerticalSpeed) * response;
            Bank += (Math.Max(-11f, Math.Min(11f, -yawRate * 0.09f)) - Bank) *
                    response;

            if (!active)
            {
                Unfold = TransitionStartUnfold * (1f - Smooth(Age / FoldDuration));
                Mode = Unfold > 0f ? SkyWingFlightMode.Folding : SkyWingFlightMode.Hidden;
                return;
            }

            // Unfold holds its start value until Age reaches 0.025 s, then eases to 1 by 0.7 s.
            Unfold = TransitionStartUnfold +
                     (1f - TransitionStartUnfold) *
                     Smooth((Age / TakeoffDuration - 0.02f) / 0.54f);
            var loop = SelectLoop();
            if (loop != _pendingLoop)
            {
                _pendingLoop = loop;
                _pendingAge = 0f;
            }
            else
            {
                _pendingAge += dt;
            }

            if (_pendingAge >= 0.2f)
            {
                _loop = _pendingLoop;
            }

            var blend = 1f - (float)Math.Exp(-dt * 6f);
            for (var index = 0; index < Weights.Length; index++)
            {
                Weights[index] += ((index == _loop ? 1f : 0f) - Weights[index]) * blend;
            }

            // Phase advances by the weighted per-loop rates and wraps into [0,1); pure flight at
            // 0.95 completes a cycle in about 1.05 s.
            var loopDuration = Weights[0] * TakeoffDuration + Weights[1] * 0.95f +
                               Weights[2] * 1.14f + Weights[3] * 0.35f + Weights[4] * 0.5f;
            Phase = (Phase + dt * loopDuration) % 1f;
            Mode = Age < TakeoffDuration
                ? SkyWingFlightMode.Takeoff
                : SkyWingFlightMode.Hover + _loop;
        }

        /// <summary>
        /// Checks descent, climb, hover, then glide or flight, in that order. The loop already
        /// committed gets a looser threshold; for example, descent is entered below -0.85 but left
        /// only above -0.4.
        /// </summary>
        private int SelectLoop()
        {
            if (VerticalSpeed < (_loop == DescentLoop ? -0.4f : -0.85f))
            {
                return DescentLoop;
            }

            if (VerticalSpeed > (_loop == ClimbLoop ? 0.3f : 0.7f))
            {
                return ClimbLoop;
            }

            if (Speed < (_loop == HoverLoop ? 1.8f : 1.2f))
            {
                return HoverLoop;
            }

            return Speed > (_loop == GlideLoop ? _glideExit : _glideEnter)
                ? GlideLoop
                : FlightLoop;
        }

        public static float Smooth(float value)
        {
            var clamped = Math.Max(0f, Math.Min(1f, value));
            // Smoothstep: 0.25 gives 0.15625 and 0.5 gives 0.5, with zero slope at both ends.
            return clamped * clamped * (3f - 2f * clamped);
        }
    }
}

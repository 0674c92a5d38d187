/*
 * Tuning values for an onager, read from the entity type's attributes: use and aim reach, the
 * flight (gravity in blocks/s², fixed launch angle, speed bounds in blocks/s), where the shot leaves
 * the arm, turning, winding, the throw timeline, scatter, and the towing values it shares with a
 * cart. SpeedForFlat and FlatRange convert between launch speed and range on flat ground.
 */
using System;

namespace BraveRia
{
    public class OnagerProps : CartProps
    {
        public float UseRange = 4f, AimRange = 160f;
        public float Gravity = 20f, LaunchAngleDeg = 45f;
        /// <summary>At 45° and gravity 20, 28.3 and 49 are the speeds for 40 and 120 blocks.</summary>
        public float MinSpeed = 28.3f, MaxSpeed = 49f;
        /// <summary>Only used to pick the first dialled speed, for the middle of this range.</summary>
        public float MinRange = 40f, MaxRange = 120f;
        public float YawOffsetDeg = 180f;
        public float LaunchForward = 2f, LaunchUp = 2.5f;
        public float TurnDegPerSec = 30f, WindSeconds = 6f, FireYawToleranceDeg = 2f;
        public int ReleaseMs = 350, LaunchMs = 1600;
        /// <summary>Scatter at a full skein: a fraction of the speed and degrees of yaw, each ±.</summary>
        public float SpreadSpeed = 0.03f, SpreadYawDeg = 1.5f;

        /// <summary>sin 2θ, floored so that 0° or 90° gives no division by zero.</summary>
        double Sin2 => Math.Max(1e-3, Math.Sin(LaunchAngleDeg * Math.PI / 90));

        /// <summary>Speed for a flat range: v = √(R·g / sin 2θ); for example 80 blocks at 45° and g 20 gives 40.</summary>
        public float SpeedForFlat(float range) => (float)Math.Sqrt(Math.Max(0, range) * Gravity / Sin2);
        /// <summary>Flat range for a speed: R = v²·sin 2θ / g.</summary>
        public float FlatRange(float speed) => (float)(speed * speed * Sin2 / Math.Max(0.01f, Gravity));
        /// <summary>Top speed for a shot; no shot changes it, so every shot (and null) gets MaxSpeed.</summary>
        public float MaxSpeedFor(OnagerShotStats shot) => MaxSpeed;
    }
}

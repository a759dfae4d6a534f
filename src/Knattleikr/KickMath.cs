using System;

namespace PeldeBex.Knattleikr
{
    // The kick's arithmetic, with no Unity reference. Power scales each
    // push's forward and lift, and no push is ever faster than 16 metres a
    // second.
    internal struct Push
    {
        public float X, Y, Z;
        public Push(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public float Flat { get { return (float)Math.Sqrt(X * X + Z * Z); } }
    }

    internal static class KickMath
    {
        public const float MaxSpeed = 16f;    // m/s
        public const float Gravity = 20f;     // m/s2

        public const float MaxKickDistance = 6f;

        public const float DefaultPower = 1f;
        public const float MinPower = 0.5f;
        public const float MaxPower = 1.5f;

        public static float ClampPower(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return DefaultPower;
            return value < MinPower ? MinPower : (value > MaxPower ? MaxPower : value);
        }

        // At power 1 a kick goes 9.5 forward and 8 up.
        public static float Forward(KickKind kind, float weaponWeight = 0f)
        {
            switch (kind)
            {
                case KickKind.Kick: return 9.5f;
                // From 3.5 for a light weapon up to 7 for a heavy one.
                case KickKind.Weapon: return 3.5f + 3.5f * Heft(weaponWeight);
                case KickKind.Punch: return 2.8f;
                default: return 2f;
            }
        }

        public static float Lift(KickKind kind, float weaponWeight = 0f)
        {
            switch (kind)
            {
                case KickKind.Kick: return 8f;
                // From 2 up to 3.5. MaxPower is used here as the lift a full heft adds.
                case KickKind.Weapon: return 2f + MaxPower * Heft(weaponWeight);
                case KickKind.Punch: return 1.4f;
                default: return 1.2f;
            }
        }

        /// <summary>
        /// Forward metres per second added for each unit of carry, before power is applied.
        /// </summary>
        public static float Carry(KickKind kind)
        {
            switch (kind)
            {
                case KickKind.Kick: return 0.8f;
                case KickKind.Weapon: return 0.5f;
                case KickKind.Punch: return 0.4f;
                default: return 0.25f;
            }
        }

        // How far a carried weapon's weight sits between the light (0.5) and
        // heavy (4) weapon weights. It is 0 for the light or lighter, 1 for
        // the heavy or heavier, and 0 when the weight is unknown.
        public static float Heft(float weight)
        {
            if (float.IsNaN(weight)) return 0f;
            // Example: weight 2.25 gives (2.25 - 0.5) / 3.5 = 0.5. Positive infinity clamps to 1
            // and negative infinity to 0.
            float heft = (weight - LightWeapon) / (HeavyWeapon - LightWeapon);
            return heft < 0f ? 0f : (heft > 1f ? 1f : heft);
        }

        public const float LightWeapon = 0.5f;
        public const float HeavyWeapon = 4f;
        public const float MaxCarry = 9f;

        public static Push For(KickKind kind, float dirX, float dirZ, float power = DefaultPower, float carry = 0, float weaponWeight = 0)
        {
            float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // A zero or NaN direction gives no push at all, whatever the power or carry.
            if (len < 1e-4f || float.IsNaN(len)) return new Push(0, 0, 0);
            power = ClampPower(power);
            if (float.IsNaN(carry) || carry < 0) carry = 0;
            // Example: a kick at carry 9 has forward 9.5 + 0.8 * 9 = 16.7 before power, so Cap
            // limits it.
            if (carry > MaxCarry) carry = MaxCarry;
            float forward = (Forward(kind, weaponWeight) + Carry(kind) * carry) * power;
            float up = Lift(kind, weaponWeight) * power;   // never multiplied by carry
            // Example: a kick at power 1 is (9.5, 8), length about 12.4, and passes uncapped. At
            // power 1.5 it is (14.25, 12), length about 18.6, and is scaled by about 0.86 to 16.
            return Cap(new Push(dirX / len * forward, up, dirZ / len * forward));
        }

        // The current speed keeps a quarter of itself, with any downward part
        // dropped, and the push is added on top. The result is capped at
        // MaxSpeed.
        public static Push Combine(Push current, Push push)
        {
            // Example: a current Y of -8 contributes 0, so the push's lift is never reduced.
            return Cap(new Push(
                current.X * 0.25f + push.X,
                Math.Max(current.Y * 0.25f, 0f) + push.Y,
                current.Z * 0.25f + push.Z));
        }

        public static Push Cap(Push v)
        {
            // Any NaN component turns the whole push into zero.
            if (float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z)) return new Push(0, 0, 0);
            float len = v.Length;
            if (len <= MaxSpeed) return v;
            float scale = MaxSpeed / len;
            return new Push(v.X * scale, v.Y * scale, v.Z * scale);
        }

        // A push is plausible when it is finite, no faster than MaxSpeed, and
        // never points downward.
        public static bool Plausible(Push push)
        {
            if (float.IsNaN(push.X) || float.IsNaN(push.Y) || float.IsNaN(push.Z)) return false;
            if (float.IsInfinity(push.X) || float.IsInfinity(push.Y) || float.IsInfinity(push.Z)) return false;
            // The 0.01 slack lets rounding in Cap's scaling still pass.
            return push.Length <= MaxSpeed + 0.01f && push.Y >= -0.01f;
        }

        // How far a shot reaches from where it starts, given its gravity. It
        // travels out by Flat for the Y/g seconds it is rising, and as far
        // again while it falls.
        public static float FlightDistance(Push push, float gravity = KickMath.Gravity)
        {
            // Example: a kick at power 1 has Flat 9.5 and Y 8, giving 9.5 * 2 * 8 / 20 = 7.6 m on
            // level ground.
            return gravity <= 0f || push.Y <= 0f ? 0f : push.Flat * 2f * push.Y / gravity;
        }
    }
}

namespace PeldeBex.Knattleikr
{
    // The goal rules, worked out from plain numbers only.
    internal static class Pitch
    {
        public const float DefaultRadius = 2.5f;
        public const float MinRadius = 1f;
        public const float MaxRadius = 5f;
        public const float DefaultRange = 60f;
        public const float MinRange = 10f;
        public const float MaxRange = 200f;
        public const float GoalCooldownSeconds = 3f;
        public const float ReArmRadii = 2f;

        // A ball scores when it starts outside the radius and its path comes
        // within it. It cannot score on a goal it is spent on.
        public static bool Scores(float distanceBefore, float closestOnPath, float radius, bool spent)
        {
            // A spent goal or a NaN distance never scores.
            if (spent || float.IsNaN(distanceBefore) || float.IsNaN(closestOnPath)) return false;
            // The ball must start strictly outside and come within or onto the radius. With radius
            // 2.5, a start at 3 and a closest point of 2.5 scores.
            return distanceBefore > radius && closestOnPath <= radius;
        }

        public static bool ReArms(float distanceNow, float radius)
        {
            return !float.IsNaN(distanceNow) && distanceNow > radius * ReArmRadii;
        }

        public static float ClampRadius(float value)
        {
            return Clamp(value, MinRadius, MaxRadius, DefaultRadius);
        }

        public static float ClampRange(float value)
        {
            return Clamp(value, MinRange, MaxRange, DefaultRange);
        }

        private static float Clamp(float value, float min, float max, float fallback)
        {
            // NaN and either infinity give the default, not the nearer bound.
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return value < min ? min : (value > max ? max : value);
        }

        public static bool IsPair(int otherGoalsInRange)
        {
            // Zero or two or more other goals in range leave the scored goal standing alone.
            return otherGoalsInRange == 1;
        }
    }
}

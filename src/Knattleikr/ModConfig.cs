/*
 * Holds the mod's settings. The two General entries are bound on the local ConfigFile, while the
 * ball and goal entries are bound through the SyncedConfig passed in. Each ranged entry is bound
 * with an AcceptableValueRange built from the same limits the clamp helpers use, and the
 * properties ending in Value clamp again on read. Callers such as Goals.CheckBall therefore read
 * GoalRadiusValue and PitchRangeValue rather than the raw entries.
 */
using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    internal sealed class ModConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;

        public SyncedEntry<bool> BallEnabled;
        public SyncedEntry<bool> KickAnyItem;
        public SyncedEntry<int> InPlaySeconds;
        public SyncedEntry<float> Power;
        public SyncedEntry<float> GoalRadius;
        public SyncedEntry<float> PitchRange;

        /// <summary>
        /// Ball/Enabled and General/Enabled share a key name, so only their sections tell them
        /// apart in the file.
        /// </summary>
        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. Needs a restart. A server with the mod on refuses clients that have it off.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            BallEnabled = synced.Bind("Ball", "Enabled", true,
                "Dropped trophies can be kicked, and goal signs keep score. Off means nothing can be kicked and auto-pickup is the game's own.");
            KickAnyItem = synced.Bind("Ball", "KickAnyItem", false,
                "Any dropped item can be kicked, not only trophies. Goals still count trophies only.");
            InPlaySeconds = synced.Bind("Ball", "InPlaySeconds", 60,
                "How long a kicked ball stays in play, in seconds, renewed by each touch. While in play, auto-pickup skips it for every player; picking it up with the Use key always works. Clamped to 10-600.",
                new AcceptableValueRange<int>(PlayClock.MinSeconds, PlayClock.MaxSeconds));
            Power = synced.Bind("Ball", "Power", KickMath.DefaultPower,
                "How hard every touch sends the ball, as a scale on the mod's own pushes: 1 is a standing kick of about 9 metres. Whatever the value, no ball leaves faster than 16 metres a second. Clamped to 0.5-1.5.",
                new AcceptableValueRange<float>(KickMath.MinPower, KickMath.MaxPower));
            // Clamped at bind and again on read, so values from a hand-edited
            // file or a synced config stay in range.
            GoalRadius = synced.Bind("Goal", "Radius", Pitch.DefaultRadius,
                "How close, in metres, a ball in play must come to a [goal] sign to count as a goal. Clamped to 1-5.",
                new AcceptableValueRange<float>(Pitch.MinRadius, Pitch.MaxRadius));
            PitchRange = synced.Bind("Goal", "PitchRange", Pitch.DefaultRange,
                "Two goal signs this close to each other, in metres, make a pitch: a ball into one scores for the other side. Also how near a player must be to hear the horn and see who scored. Clamped to 10-200.",
                new AcceptableValueRange<float>(Pitch.MinRange, Pitch.MaxRange));
        }

        public int InPlaySecondsValue { get { return PlayClock.ClampSeconds(InPlaySeconds.Value); } }
        /// <summary>
        /// NaN or infinity falls back to 1, 0.2 reads as 0.5, and 3 reads as 1.5.
        /// </summary>
        public float PowerValue { get { return KickMath.ClampPower(Power.Value); } }
        /// <summary>
        /// Goals.CheckBall uses this for the hit distance and for re-arming, which needs the ball
        /// beyond twice this radius. A stored 7 reads as 5, and NaN reads as the default 2.5.
        /// </summary>
        public float GoalRadiusValue { get { return Pitch.ClampRadius(GoalRadius.Value); } }
        /// <summary>
        /// Goals.Announce also uses this as the distance for hearing the horn. Values clamp to
        /// 10-200, and NaN or infinity fall back to 60.
        /// </summary>
        public float PitchRangeValue { get { return Pitch.ClampRange(PitchRange.Value); } }
    }
}

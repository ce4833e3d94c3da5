/*
 * Keeps a static list of built-in tuning presets and looks them up by game key. For returns every
 * preset whose key matches. DefaultFor returns the match flagged IsDefault, otherwise the first
 * match, otherwise null. Any property a row leaves out keeps its GameProfilePreset default; for
 * example, the rally row leaves vibration off.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Built-in presets for the games we know. Add rows here as new game profiles are tuned.
    /// </summary>
    public static class KnownPresets
    {
        /// <summary>
        /// Only the list reference is readonly. Entries added to or removed from All at runtime are
        /// seen by both For and DefaultFor.
        /// </summary>
        public static readonly List<GameProfilePreset> All = new List<GameProfilePreset>
        {
            new GameProfilePreset
            {
                // Zero lateral, pitch and roll gains make MotionMapper ignore sway and build the
                // forward vector from yaw alone. The yaw gain of -2.0 doubles the heading angle
                // and mirrors it.
                GameKey = "AssettoCorsaRally",
                PresetName = "Rally – gravel/dirt",
                IsDefault = true,
                OrientationInDegrees = true,
                TrajectoryGainLat = 0,
                TrajectoryGainVert = 1.0,
                TrajectoryGainLong = 1.0,
                HandlingYawGain = -2.0,
                HandlingPitchGain = 0,
                HandlingRollGain = 0,
                RpmEnabled = true,
                RpmGain = 1.0,
                RpmNormalize = true,
            },
            new GameProfilePreset
            {
                GameKey = "LFS",
                PresetName = "Live for Speed – baseline",
                IsDefault = true,
                OrientationInDegrees = true,
                TrajectoryGainLat = 1.0,
                TrajectoryGainVert = 1.0,
                TrajectoryGainLong = 1.0,
                HandlingYawGain = 1.0,
                HandlingPitchGain = 1.0,
                HandlingRollGain = 1.0,
                RpmEnabled = true,
                RpmGain = 1.0,
                RpmNormalize = true,
            },
            new GameProfilePreset
            {
                GameKey = "AssettoCorsaEvo",
                PresetName = "AC Evo – default",
                IsDefault = true,
                OrientationInDegrees = true,
                TrajectoryGainLat = 2.0,
                TrajectoryGainVert = 1.0,
                TrajectoryGainLong = 2.0,
                HandlingYawGain = -0.51,
                HandlingPitchGain = 0.33,
                HandlingRollGain = 0.60,
                RpmEnabled = true,
                RpmGain = 0.2,
                RpmNormalize = true,
                RpmVibrationAmplitude = 0.050,
                RpmSimulateVibration = true,
            },
        };

        /// <summary>
        /// Filtered lazily: the Where query runs again each time the result is enumerated, so
        /// changes to All show up.
        /// </summary>
        public static IEnumerable<GameProfilePreset> For(string gameKey)
            => All.Where(p => p.GameKey == gameKey);

        public static GameProfilePreset DefaultFor(string gameKey)
            => All.FirstOrDefault(p => p.GameKey == gameKey && p.IsDefault)
               ?? All.FirstOrDefault(p => p.GameKey == gameKey);
    }
}

/*
 * Stores a copy of a profile's tuning values. ApplyTo writes them onto a live GameProfile, and
 * FromProfile captures a profile's current values under a game key and preset name. Both copy the
 * same twelve settings; GameName, Enabled, LateralDecayRate, NormalizedMaxRpm and LoggingEnabled
 * are neither read nor written.
 */
namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Tuning preset bundled with each known game. Holds the per-axis gains
    /// and RPM settings that can be applied to a game profile.
    /// </summary>
    public class GameProfilePreset
    {
        /// <summary>
        /// Matched by exact, case-sensitive string comparison in KnownPresets.For and
        /// KnownPresets.DefaultFor.
        /// </summary>
        public string GameKey { get; set; } = "";
        public string PresetName { get; set; } = "Default";

        public bool OrientationInDegrees { get; set; } = false;

        public double TrajectoryGainLat   { get; set; } = 1.0;
        public double TrajectoryGainVert  { get; set; } = 1.0;
        public double TrajectoryGainLong  { get; set; } = 1.0;

        public double HandlingYawGain   { get; set; } = 1.0;
        public double HandlingPitchGain { get; set; } = 1.0;
        public double HandlingRollGain  { get; set; } = 1.0;

        public bool RpmEnabled { get; set; } = true;
        public double RpmGain { get; set; } = 1.0;
        public bool RpmNormalize { get; set; } = true;
        public double RpmVibrationAmplitude { get; set; } = 0.05;
        public bool RpmSimulateVibration { get; set; } = false;

        /// <summary>
        /// DefaultFor prefers a preset with this flag set over any other preset sharing the same
        /// game key.
        /// </summary>
        public bool IsDefault { get; set; } = false;

        /// <summary>
        /// Each assignment goes through a GameProfile setter, so PropertyChanged fires once for
        /// every setting whose value actually changes. GameKey, PresetName and IsDefault stay on
        /// the preset.
        /// </summary>
        public void ApplyTo(GameProfile p)
        {
            p.OrientationInDegrees = OrientationInDegrees;
            p.TrajectoryGainLat = TrajectoryGainLat;
            p.TrajectoryGainVert = TrajectoryGainVert;
            p.TrajectoryGainLong = TrajectoryGainLong;
            p.HandlingYawGain = HandlingYawGain;
            p.HandlingPitchGain = HandlingPitchGain;
            p.HandlingRollGain = HandlingRollGain;
            p.RpmEnabled = RpmEnabled;
            p.RpmGain = RpmGain;
            p.RpmNormalize = RpmNormalize;
            p.RpmSimulateVibration = RpmSimulateVibration;
            p.RpmVibrationAmplitude = RpmVibrationAmplitude;
        }

        /// <summary>
        /// IsDefault stays false on the result, so DefaultFor does not pick a captured preset ahead
        /// of others with the same key unless the flag is set afterwards.
        /// </summary>
        public static GameProfilePreset FromProfile(GameProfile p, string gameKey, string presetName) => new GameProfilePreset
        {
            GameKey = gameKey,
            PresetName = presetName,
            OrientationInDegrees = p.OrientationInDegrees,
            TrajectoryGainLat = p.TrajectoryGainLat,
            TrajectoryGainVert = p.TrajectoryGainVert,
            TrajectoryGainLong = p.TrajectoryGainLong,
            HandlingYawGain = p.HandlingYawGain,
            HandlingPitchGain = p.HandlingPitchGain,
            HandlingRollGain = p.HandlingRollGain,
            RpmEnabled = p.RpmEnabled,
            RpmGain = p.RpmGain,
            RpmNormalize = p.RpmNormalize,
            RpmSimulateVibration = p.RpmSimulateVibration,
            RpmVibrationAmplitude = p.RpmVibrationAmplitude,
        };
    }
}

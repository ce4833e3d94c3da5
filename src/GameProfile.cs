/*
 * Holds one game's tuning values as bindable properties. Each setter stores the new value and
 * raises PropertyChanged only when it differs from the old one, so writing the same value again
 * notifies nobody. MotionMapper reads the orientation, trajectory, handling, decay and RPM values
 * on every mapping call, and GameProfilePreset copies a subset of them in and out.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Per-game tuning knobs so the same sim rig pairs with any supported game.
    /// All gain multipliers default to 1.0 (no scaling). Add new presets (LMU,
    /// AMS2, R3E, RaceRoom, WRC, Dirt, etc.) by adding entries to KnownPresets.
    /// </summary>
    public class GameProfile : INotifyPropertyChanged
    {
        private string _gameName = "";
        private bool _enabled = true;
        /// <summary>
        /// When true, MotionMapper multiplies the game's yaw, pitch and roll by pi/180 before
        /// taking sine and cosine; when false the raw values go straight into the trig as radians.
        /// </summary>
        private bool _orientationInDegrees = false;

        private double _trajectoryGainLat = 1.0;
        private double _trajectoryGainVert = 1.0;
        private double _trajectoryGainLong = 1.0;
        /// <summary>
        /// Per-second exponential decay of the integrated lateral velocity: with 2.0 and a 1/60 s
        /// step, each tick keeps exp(-2/60), about 96.7%, of the value. Presets do not carry this
        /// setting.
        /// </summary>
        private double _lateralDecayRate = 2.0;

        /// <summary>
        /// Handling gains scale the orientation angles themselves, before sine and cosine are
        /// taken, so a negative gain reverses that rotation and 0 flattens the axis entirely.
        /// </summary>
        private double _handlingYawGain = 1.0;
        private double _handlingPitchGain = 1.0;
        private double _handlingRollGain = 1.0;

        private bool _rpmEnabled = true;
        private double _rpmGain = 1.0;
        private bool _rpmNormalize = true;
        /// <summary>
        /// Used only when RpmNormalize is on and the game reports a max RPM above 100; the game's
        /// RPM fraction is scaled to this value in MotionMapper.ComputeEngineRate.
        /// </summary>
        private double _normalizedMaxRpm = 10000.0;
        private bool _rpmSimulateVibration = false;
        /// <summary>
        /// Peak velocity added on each axis by the simulated vibration, further multiplied by
        /// RpmGain before use.
        /// </summary>
        private double _rpmVibrationAmplitude = 0.05;

        // Internal diagnostic logging. Default OFF.
        private bool _loggingEnabled = false;

        public string GameName { get => _gameName; set { if (_gameName != value) { _gameName = value; Notify(); } } }
        public bool Enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; Notify(); } } }
        public bool OrientationInDegrees { get => _orientationInDegrees; set { if (_orientationInDegrees != value) { _orientationInDegrees = value; Notify(); } } }
        public double TrajectoryGainLat { get => _trajectoryGainLat; set { if (_trajectoryGainLat != value) { _trajectoryGainLat = value; Notify(); } } }
        public double TrajectoryGainVert { get => _trajectoryGainVert; set { if (_trajectoryGainVert != value) { _trajectoryGainVert = value; Notify(); } } }
        public double TrajectoryGainLong { get => _trajectoryGainLong; set { if (_trajectoryGainLong != value) { _trajectoryGainLong = value; Notify(); } } }
        public double LateralDecayRate { get => _lateralDecayRate; set { if (_lateralDecayRate != value) { _lateralDecayRate = value; Notify(); } } }
        public double HandlingYawGain { get => _handlingYawGain; set { if (_handlingYawGain != value) { _handlingYawGain = value; Notify(); } } }
        public double HandlingPitchGain { get => _handlingPitchGain; set { if (_handlingPitchGain != value) { _handlingPitchGain = value; Notify(); } } }
        public double HandlingRollGain { get => _handlingRollGain; set { if (_handlingRollGain != value) { _handlingRollGain = value; Notify(); } } }
        public bool RpmEnabled { get => _rpmEnabled; set { if (_rpmEnabled != value) { _rpmEnabled = value; Notify(); } } }
        public double RpmGain { get => _rpmGain; set { if (_rpmGain != value) { _rpmGain = value; Notify(); } } }
        public bool RpmNormalize { get => _rpmNormalize; set { if (_rpmNormalize != value) { _rpmNormalize = value; Notify(); } } }
        public double NormalizedMaxRpm { get => _normalizedMaxRpm; set { if (_normalizedMaxRpm != value) { _normalizedMaxRpm = value; Notify(); } } }
        public bool RpmSimulateVibration { get => _rpmSimulateVibration; set { if (_rpmSimulateVibration != value) { _rpmSimulateVibration = value; Notify(); } } }
        public double RpmVibrationAmplitude { get => _rpmVibrationAmplitude; set { if (_rpmVibrationAmplitude != value) { _rpmVibrationAmplitude = value; Notify(); } } }
        public bool LoggingEnabled { get => _loggingEnabled; set { if (_loggingEnabled != value) { _loggingEnabled = value; Notify(); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter calls Notify()
        /// with no argument and listeners receive the property name.
        /// </summary>
        private void Notify([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

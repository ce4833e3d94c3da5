// Stand-in for SimHub's game data. SimHub, the host program, reads the telemetry from the games and
// can't run here; these hold only the members that the plug-in reads, typed as it uses them.
namespace GameReaderCommon
{
    /// <summary>One frame that the host hands the plug-ins.</summary>
    public class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    /// <summary>The car's telemetry in one frame.</summary>
    public class StatusDataBase
    {
        public double SpeedKmh { get; set; }
        public string Gear { get; set; }
        public double OrientationYawWorld { get; set; }
        public double OrientationPitch { get; set; }
        public double OrientationRoll { get; set; }
        public double? AccelerationSurge { get; set; }
        public double? AccelerationSway { get; set; }
        public double? AccelerationHeave { get; set; }
        public double Rpms { get; set; }
        public double CarSettings_MaxRPM { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
    }
}

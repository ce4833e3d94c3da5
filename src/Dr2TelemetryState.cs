namespace DrareNex.F123
{
    /// <summary>
    /// The values of one Dirt Rally 2.0 telemetry packet that the encoder fills. Every slot of the
    /// packet without a field here is sent as 0.
    /// </summary>
    public class Dr2TelemetryState
    {
        public float TotalTime;
        public float LapTime;
        public float LapDistance;
        public float TotalDistance;
        public float Speed;
        public float VelocityX;
        public float VelocityY;
        public float VelocityZ;
        public float LeftDirX;
        public float LeftDirY;
        public float LeftDirZ;
        public float ForwardDirX;
        public float ForwardDirY;
        public float ForwardDirZ;
        public float WheelSpeedRL;
        public float WheelSpeedRR;
        public float WheelSpeedFL;
        public float WheelSpeedFR;
        public float Throttle;
        public float Steering;
        public float Brake;
        public float Gear;

        /// <summary>Engine rate as DR2 sends it: rpm / 10.</summary>
        public float EngineRateScaled;
    }
}

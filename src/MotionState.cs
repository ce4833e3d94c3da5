namespace DrareNex.SimHubPlugin
{
    /// <summary>Game-agnostic per-tick motion state. Each game mapper fills these fields.</summary>
    public struct MotionState
    {
        public float SessionTimeSeconds;
        public float VelocityX;
        public float VelocityY;
        public float VelocityZ;
        public float ForwardX;
        public float ForwardY;
        public float ForwardZ;
        public float LeftX;
        public float LeftY;
        public float LeftZ;
        public float SpeedMs;
        public bool IsReverse;

        // Diagnostic
        public float CarVelLong;
        public float CarVelLat;
        public float CarVelVert;

        // Throttle/brake (optional, some games report it)
        public float Throttle;
        public float Brake;
        public float Gear;

        // Optional RPM-based engine vibration cue
        public float EngineRateScaled;

        /// <summary>
        /// Zero velocity facing +Z with left along -X, matching an unrotated orientation in the
        /// mapper.
        /// </summary>
        public static MotionState Neutral => new MotionState
        {
            ForwardZ = 1f,
            LeftX = -1f,
            SpeedMs = 0f,
        };
    }
}

/*
 * Converts the game-agnostic MotionState into a Dr2TelemetryState and hands it to
 * Dr2PacketBuilder, which produces the bytes of one outgoing packet.
 */
using DrareNex.F123;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// DR2 implementation of the protocol encoder.
    /// </summary>
    public class Dr2Encoder : IProtocolEncoder
    {
        public byte[] Encode(in MotionState s)
        {
            // Lap and total time both take the session clock, the two distances are fixed at 0 and
            // 0.5, and steering is sent as 0. All four wheel speeds reuse SpeedMs, which
            // MotionMapper computes as the length of the world velocity.
            var dr2 = new Dr2TelemetryState
            {
                TotalTime = s.SessionTimeSeconds,
                LapTime = s.SessionTimeSeconds,
                LapDistance = 0f,
                TotalDistance = 0.5f,
                Speed = s.SpeedMs,
                VelocityX = s.VelocityX,
                VelocityY = s.VelocityY,
                VelocityZ = s.VelocityZ,
                ForwardDirX = s.ForwardX,
                ForwardDirY = s.ForwardY,
                ForwardDirZ = s.ForwardZ,
                LeftDirX = s.LeftX,
                LeftDirY = s.LeftY,
                LeftDirZ = s.LeftZ,
                WheelSpeedRL = s.SpeedMs,
                WheelSpeedRR = s.SpeedMs,
                WheelSpeedFL = s.SpeedMs,
                WheelSpeedFR = s.SpeedMs,
                Throttle = s.Throttle,
                Steering = 0f,
                Brake = s.Brake,
                Gear = s.Gear,
                EngineRateScaled = s.EngineRateScaled,
            };
            return Dr2PacketBuilder.Build(dr2);
        }
    }
}

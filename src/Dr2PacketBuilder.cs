using System.IO;

namespace DrareNex.F123
{
    /// <summary>
    /// Builds Dirt Rally 2.0's UDP telemetry packet with extra data 3: 66 little-endian 32-bit
    /// floats, 264 bytes.
    /// </summary>
    public static class Dr2PacketBuilder
    {
        /// <summary>Number of float slots in the packet.</summary>
        private const int SlotCount = 66;

        /// <summary>
        /// Slots: 0-3 times and distances, 4-6 position, 7 speed, 8-10 velocity, 11-13 left
        /// direction, 14-16 forward direction, 17-24 suspension, 25-28 wheel speed RL/RR/FL/FR,
        /// 29 throttle, 30 steering, 31 brake, 32 clutch, 33 gear, 34-35 g forces, 36 lap,
        /// 37 engine rate, 38-62 race data, 63-65 max rpm, idle rpm and max gears.
        /// </summary>
        public static byte[] Build(Dr2TelemetryState s)
        {
            var slots = new float[SlotCount];
            slots[0] = s.TotalTime;
            slots[1] = s.LapTime;
            slots[2] = s.LapDistance;
            slots[3] = s.TotalDistance;
            slots[7] = s.Speed;
            slots[8] = s.VelocityX;
            slots[9] = s.VelocityY;
            slots[10] = s.VelocityZ;
            slots[11] = s.LeftDirX;
            slots[12] = s.LeftDirY;
            slots[13] = s.LeftDirZ;
            slots[14] = s.ForwardDirX;
            slots[15] = s.ForwardDirY;
            slots[16] = s.ForwardDirZ;
            slots[25] = s.WheelSpeedRL;
            slots[26] = s.WheelSpeedRR;
            slots[27] = s.WheelSpeedFL;
            slots[28] = s.WheelSpeedFR;
            slots[29] = s.Throttle;
            slots[30] = s.Steering;
            slots[31] = s.Brake;
            slots[33] = s.Gear;
            slots[37] = s.EngineRateScaled;

            // BinaryWriter writes little-endian whatever the machine's byte order.
            var ms = new MemoryStream(SlotCount * 4);
            using (var w = new BinaryWriter(ms))
            {
                foreach (var v in slots)
                    w.Write(v);
            }
            return ms.ToArray();
        }
    }
}

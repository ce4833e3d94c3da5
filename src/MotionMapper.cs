/*
 * Turns one SimHub telemetry sample into a MotionState. It builds forward, left and up axes from
 * the car's yaw, pitch and roll, and integrates body sway and heave accelerations into decaying
 * lateral and vertical speeds. It then combines these with the reported forward speed into a world
 * velocity. The integrated speeds, vibration phase and last sample time persist between calls, so
 * Map is meant to run once per tick on one instance, with Reset clearing them for a new session.
 * Every numeric game value passes through Safe first.
 */
using System;
using System.Globalization;
using GameReaderCommon;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Maps SimHub StatusData to MotionState using:
    ///  * Local-to-world rotation from the car orientation
    ///  * Velocity integration from body lateral/vertical accelerations
    /// </summary>
    public class MotionMapper
    {
        private const double DegToRad = Math.PI / 180.0;

        private double _carVelLat;
        private double _carVelVert;
        private double _vibrationPhase;
        private DateTime _lastTime;

        // Sanity guard: skip integration steps that are too large (game pause or frame stall).
        private const double MaxDtSeconds = 0.2;

        // Vertical decay: long enough for real bumps to register but settle after a brief reading.
        private const double VerticalDecayRate = 5.0;

        public void Reset()
        {
            _carVelLat = 0.0;
            _carVelVert = 0.0;
            _vibrationPhase = 0.0;
            _lastTime = DateTime.MinValue;
        }

        public MotionState Map(StatusDataBase d, GameProfile profile, DateTime now, DateTime startTime)
        {
            // 0. Compute time step
            double dt = _lastTime == DateTime.MinValue ? (1.0 / 60.0) : (now - _lastTime).TotalSeconds;
            // The first call, a clock step backwards, or a gap over 0.2 s all fall back to 1/60 s.
            // For example, resuming after a 0.5 s pause integrates one normal tick instead of a
            // large jump.
            if (dt <= 0 || dt > MaxDtSeconds) dt = 1.0 / 60.0;
            _lastTime = now;

            // Converts km/h to m/s, e.g. 90 km/h gives 25 m/s. Reverse is detected from the gear,
            // not from the sign of the speed.
            double speed = Safe(d.SpeedKmh) / 3.6;
            string gear = d.Gear ?? "";
            float gearF = ParseGear(gear);
            bool isReverse = gear == "R" || gearF < 0;
            double signedSpeed = isReverse ? -speed : speed;

            // 1. Local-to-world rotation
            double orientScale = profile.OrientationInDegrees ? DegToRad : 1.0;
            // Gains scale the angle before the trig is taken. With all three angles at 0, the axes
            // come out as forward (0,0,1) and left (-1,0,0), the same as MotionState.Neutral.
            double yaw   = Safe(d.OrientationYawWorld) * orientScale * profile.HandlingYawGain;
            double pitch = Safe(d.OrientationPitch)    * orientScale * profile.HandlingPitchGain;
            double roll  = Safe(d.OrientationRoll)     * orientScale * profile.HandlingRollGain;

            double cY = Math.Cos(yaw),   sY = Math.Sin(yaw);
            double cP = Math.Cos(pitch), sP = Math.Sin(pitch);
            double cR = Math.Cos(roll),  sR = Math.Sin(roll);

            // Forward/left world axes from the orientation; up is forward x right.
            double fwd_x = sY * cP;
            double fwd_y = sP;
            double fwd_z = cY * cP;

            double left_x = -cY * cR - sY * sP * sR;
            double left_y = cP * sR;
            double left_z = sY * cR - cY * sP * sR;

            double right_x = -left_x;
            double right_y = -left_y;
            double right_z = -left_z;

            // Cross product of forward and right: with forward (0,0,1) and right (1,0,0), this
            // gives up (0,1,0).
            double up_x = fwd_y * right_z - fwd_z * right_y;
            double up_y = fwd_z * right_x - fwd_x * right_z;
            double up_z = fwd_x * right_y - fwd_y * right_x;

            // 2. Body local accelerations
            double accSway = Safe(d.AccelerationSway.GetValueOrDefault());
            double accHeave = Safe(d.AccelerationHeave.GetValueOrDefault());

            // 3. Integrate lateral/vertical velocity with decay
            // Skip integration while stationary (prevents gravity-drop on startup).
            bool stationary = Math.Abs(speed) < 0.5;
            // Below 0.5 m/s (1.8 km/h), both integrated speeds are zeroed outright rather than
            // decayed, so nothing builds up while standing.
            if (stationary)
            {
                _carVelLat = 0.0;
                _carVelVert = 0.0;
            }
            else
            {
                _carVelLat  += accSway  * dt;
                // Decay is applied after the new acceleration, scaled by dt. A rate of 2 with dt
                // 1/60 keeps exp(-1/30), about 96.7%, each tick.
                _carVelLat  *= Math.Exp(-profile.LateralDecayRate * dt);

                _carVelVert += accHeave * dt;
                _carVelVert *= Math.Exp(-VerticalDecayRate * dt);
            }

            // 4. Project into world coordinates
            double scaledForwardVel = signedSpeed * profile.TrajectoryGainLong;
            double scaledLatVel     = _carVelLat  * profile.TrajectoryGainLat;
            double scaledVertVel    = _carVelVert * profile.TrajectoryGainVert;

            // Positive lateral speed is projected along right, which is the negation of the left
            // axis placed in the output.
            double velX = scaledForwardVel * fwd_x + scaledLatVel * right_x + scaledVertVel * up_x;
            double velY = scaledForwardVel * fwd_y + scaledLatVel * right_y + scaledVertVel * up_y;
            double velZ = scaledForwardVel * fwd_z + scaledLatVel * right_z + scaledVertVel * up_z;

            // 5. Engine rate / RPM with optional vibration
            double rpm = Safe(d.Rpms);
            if (profile.RpmSimulateVibration && rpm > 100)
            {
                // For example, 6000 RPM gives 30 Hz. The three axes use the same amplitude, 120
                // degrees apart in phase; AC Evo's 0.05 amplitude times its 0.2 gain adds 0.01 m/s
                // peaks.
                double engineFreqHz = rpm / 200.0;
                // Accumulated per step, so a change of RPM changes the rate, not the phase.
                _vibrationPhase += 2 * Math.PI * engineFreqHz * dt;
                double phase = _vibrationPhase;
                double amp = profile.RpmVibrationAmplitude * profile.RpmGain;
                velX += amp * Math.Sin(phase);
                velY += amp * Math.Sin(phase + 2 * Math.PI / 3);
                velZ += amp * Math.Sin(phase + 4 * Math.PI / 3);
            }

            // SpeedMs is the length of the final velocity with vibration included, so it is never
            // negative, even in reverse; IsReverse carries the direction.
            double speedMagnitude = Math.Sqrt(velX * velX + velY * velY + velZ * velZ);
            double scaledEngineRate = ComputeEngineRate(d, profile);

            return new MotionState
            {
                SessionTimeSeconds = (float)(now - startTime).TotalSeconds,
                VelocityX = (float)velX,
                VelocityY = (float)velY,
                VelocityZ = (float)velZ,
                ForwardX = (float)fwd_x,
                ForwardY = (float)fwd_y,
                ForwardZ = (float)fwd_z,
                LeftX = (float)left_x,
                LeftY = (float)left_y,
                LeftZ = (float)left_z,
                SpeedMs = (float)speedMagnitude,
                IsReverse = isReverse,
                CarVelLong = (float)scaledForwardVel,
                CarVelLat = (float)scaledLatVel,
                CarVelVert = (float)scaledVertVel,
                Throttle = (float)Safe(d.Throttle),
                Brake = (float)Safe(d.Brake),
                Gear = gearF,
                EngineRateScaled = (float)scaledEngineRate,
            };
        }

        /// <summary>
        /// For example, 6000 RPM with an 8000 max, NormalizedMaxRpm 10000 and gain 1 gives
        /// 6000/8000*10000/10 = 750. Without normalizing, or when the max is 100 or less, it gives
        /// 6000*1/10 = 600. With RPM disabled, the result is 0.
        /// </summary>
        private static double ComputeEngineRate(StatusDataBase d, GameProfile profile)
        {
            if (!profile.RpmEnabled) return 0.0;
            double raw = Safe(d.Rpms);
            double maxRpm = Safe(d.CarSettings_MaxRPM);
            if (profile.RpmNormalize && maxRpm > 100)
                return raw / maxRpm * profile.NormalizedMaxRpm * profile.RpmGain / 10.0;
            return raw * profile.RpmGain / 10.0;
        }

        public static double Safe(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v;

        /// <summary>
        /// "N" and an empty string give 0 and "R" gives -1. Numeric text such as "3" parses
        /// invariantly, and anything unparsable also gives 0.
        /// </summary>
        private static float ParseGear(string gear)
        {
            if (string.IsNullOrEmpty(gear)) return 0f;
            if (gear == "N") return 0f;
            if (gear == "R") return -1f;
            return float.TryParse(gear, NumberStyles.Any, CultureInfo.InvariantCulture, out var g) ? g : 0f;
        }
    }
}

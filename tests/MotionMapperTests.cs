/*
 * Tests MotionMapper on its own, with no plug-in or UDP receiver. Each test maps one
 * StatusDataBase, from PluginHost.Car or built in place, into a MotionState: reverse speed, the
 * dead band on side and vertical velocity, engine-rate scaling, the vibration phase and non-finite
 * readings.
 */
using System;
using GameReaderCommon;
using Xunit;

namespace DrareNex.SimHubPlugin.Tests
{
    public class MotionMapperTests
    {
        private static readonly DateTime Now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Uses a fixed Now and a start five seconds before it, so results never depend on the
        /// clock, and a new mapper for each call.
        /// </summary>
        private static MotionState Map(StatusDataBase car, GameProfile profile = null)
            => new MotionMapper().Map(car, profile ?? new GameProfile(), Now, Now.AddSeconds(-5));

        [Fact]
        public void Reverse_gear_negates_the_forward_speed()
        {
            // 72 km/h is 20 m/s; gear "R" and the string "-1" are both expected to count as
            // reverse and flip the sign.
            Assert.Equal(20f, Map(PluginHost.Car(speedKmh: 72, gear: "3")).CarVelLong, 4);
            Assert.Equal(-20f, Map(PluginHost.Car(speedKmh: 72, gear: "R")).CarVelLong, 4);
            var parsed = Map(PluginHost.Car(speedKmh: 72, gear: "-1"));
            Assert.True(parsed.IsReverse);
            Assert.Equal(-20f, parsed.CarVelLong, 4);
        }

        [Fact]
        public void Lateral_and_vertical_velocities_stay_zero_below_half_a_metre_a_second()
        {
            // 1.7 km/h is about 0.47 m/s, under half a metre a second; 1.9 km/h is about 0.53 m/s,
            // over it.
            var crawling = Map(PluginHost.Car(speedKmh: 1.7));
            Assert.Equal(0f, crawling.CarVelLat);
            Assert.Equal(0f, crawling.CarVelVert);

            var moving = Map(PluginHost.Car(speedKmh: 1.9));
            Assert.NotEqual(0f, moving.CarVelLat);
            Assert.NotEqual(0f, moving.CarVelVert);
        }

        [Fact]
        public void Engine_rate_is_normalised_raw_when_max_rpm_is_unknown_and_zero_when_off()
        {
            // With max rpm 8000, 6000 rpm is expected as 750. With max rpm 0 the raw value is
            // used: 6000 / 10 = 600, halved by RpmGain 0.5 to 300.
            Assert.Equal(750f, Map(PluginHost.Car(rpms: 6000, maxRpm: 8000)).EngineRateScaled, 3);
            var halfGain = new GameProfile { RpmGain = 0.5 };
            Assert.Equal(300f, Map(PluginHost.Car(rpms: 6000, maxRpm: 0), halfGain).EngineRateScaled, 3);
            Assert.Equal(0f, Map(PluginHost.Car(), new GameProfile { RpmEnabled = false }).EngineRateScaled);
        }

        [Fact]
        public void Vibration_phase_advances_by_the_engine_frequency_of_each_step()
        {
            // 3000 rpm is 15 Hz, a quarter turn in the first step's 1/60 s; 5000 rpm is 25 Hz, two and a
            // half turns in 0.1 s.
            var profile = new GameProfile { RpmSimulateVibration = true, RpmVibrationAmplitude = 0.1 };
            var mapper = new MotionMapper();
            var start = Now.AddMinutes(-5);
            Assert.Equal(0.1f, mapper.Map(new StatusDataBase { Rpms = 3000 }, profile, Now, start).VelocityX, 4);
            // The same mapper carries its phase between calls: 0.25 + 2.5 = 2.75 turns, where the
            // expected value is minus the amplitude, against plus the amplitude at a quarter turn.
            Assert.Equal(-0.1f, mapper.Map(new StatusDataBase { Rpms = 5000 }, profile, Now.AddSeconds(0.1), start).VelocityX, 4);
        }

        [Fact]
        public void NaN_readings_become_zero()
        {
            var s = Map(new StatusDataBase
            {
                SpeedKmh = double.NaN, OrientationYawWorld = double.NaN, OrientationPitch = double.PositiveInfinity,
                OrientationRoll = double.NaN, AccelerationSway = double.NaN, Rpms = double.NaN, CarSettings_MaxRPM = 8000,
                Throttle = double.NaN,
            });
            Assert.Equal(0f, s.SpeedMs);
            Assert.Equal(0f, s.EngineRateScaled);
            Assert.Equal(0f, s.Throttle);
            // Non-finite orientation is expected to give the neutral direction, forward Z 1 and
            // left X -1, the same values the watchdog's neutral packets carry.
            Assert.Equal(1f, s.ForwardZ);
            Assert.Equal(-1f, s.LeftX);
        }
    }
}

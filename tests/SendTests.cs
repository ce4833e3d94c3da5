/*
 * Checks that one frame of a running game, fed through the plugin host, is received as slots
 * matching what MotionMapper computes for the same car and the plugin's current profile. Speed,
 * velocities and the scaled engine rate are compared to three decimals, and the orientation
 * vectors to five.
 */
using System;
using Xunit;

namespace DrareNex.SimHubPlugin.Tests
{
    public class SendTests
    {
        [Fact]
        public void A_frame_of_a_running_game_goes_out_as_a_DR2_packet()
        {
            // Disposal runs when the test ends, even after a failed assertion.
            using (var host = new PluginHost())
            {
                var car = PluginHost.Car();
                host.Frame("LFS", car);
                var slots = host.Receive();

                // Expected values come from the mapper itself, with both time arguments set to the
                // current UTC time.
                var expected = new MotionMapper().Map(car, host.Plugin.CurrentProfile, DateTime.UtcNow, DateTime.UtcNow);
                Assert.Equal(expected.SpeedMs, slots[7], 3);
                Assert.Equal(expected.VelocityX, slots[8], 3);
                Assert.Equal(expected.VelocityY, slots[9], 3);
                Assert.Equal(expected.VelocityZ, slots[10], 3);
                Assert.Equal(expected.LeftX, slots[11], 5);
                Assert.Equal(expected.LeftY, slots[12], 5);
                Assert.Equal(expected.LeftZ, slots[13], 5);
                Assert.Equal(expected.ForwardX, slots[14], 5);
                Assert.Equal(expected.ForwardY, slots[15], 5);
                Assert.Equal(expected.ForwardZ, slots[16], 5);
                Assert.Equal(expected.EngineRateScaled, slots[37], 3);
            }
        }
    }
}

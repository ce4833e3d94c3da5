/*
 * Drives DrareNexPlugin through PluginHost, by frames and named actions as SimHub would. It checks
 * what comes out: UDP packets, properties, the settings file under PluginsData/Common and the CSV
 * log. The tests share the receiving port and the settings file, so each test starts a fresh host
 * that deletes the file unless told to keep it, and test parallelism is turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace DrareNex.SimHubPlugin.Tests
{
    /// <summary>The plug-in's jobs, driven as SimHub drives it.</summary>
    public class PluginJobTests
    {
        [Fact]
        public void Watchdog_sends_neutral_packets_once_frames_stop_and_none_before_the_first()
        {
            using (var host = new PluginHost())
            {
                // Before any frame, 800 ms pass with no packet and the watchdog counter stays 0,
                // so the watchdog waits for a first frame.
                Thread.Sleep(800);
                Assert.Null(host.Receive(100));
                Assert.Equal(0L, host.Property("WatchdogPackets"));

                host.Frame();
                // Slot 7 is speed. The first packet carries the frame's motion; the next is
                // neutral, with speed 0, forward Z (slot 16) 1 and left X (slot 11) -1.
                Assert.NotEqual(0f, host.Receive()[7]);
                var neutral = host.Receive();
                Assert.Equal(0f, neutral[7]);
                Assert.Equal(1f, neutral[16]);
                Assert.Equal(-1f, neutral[11]);
                Thread.Sleep(100);
                Assert.True((long)host.Property("WatchdogPackets") >= 1);
            }
        }

        [Fact]
        public void Each_game_gets_its_own_profile_from_its_preset_or_the_defaults()
        {
            using (var host = new PluginHost())
            {
                // The AssettoCorsaRally values come from its preset; an unknown game gets the
                // defaults, with gains of 1 and orientation not in degrees.
                host.Frame("AssettoCorsaRally");
                var rally = host.Plugin.CurrentProfile;
                Assert.Equal("AssettoCorsaRally", rally.GameName);
                Assert.True(rally.OrientationInDegrees);
                Assert.Equal(0.0, rally.TrajectoryGainLat);
                Assert.Equal(-2.0, rally.HandlingYawGain);
                Assert.Equal(0.0, rally.HandlingRollGain);

                host.Frame("SomeUnknownGame");
                var unknown = host.Plugin.CurrentProfile;
                Assert.Equal("SomeUnknownGame", host.Property("CurrentGame"));
                Assert.False(unknown.OrientationInDegrees);
                Assert.Equal(1.0, unknown.TrajectoryGainLat);
                Assert.Equal(1.0, unknown.HandlingYawGain);

                host.Frame("AssettoCorsaRally");
                // Returning to a game gives back the same profile object, so changes made to it
                // are kept per game.
                Assert.Same(rally, host.Plugin.CurrentProfile);

                host.Drain();
                // A frame with GameRunning false is expected to produce no motion packet.
                host.Frame("AssettoCorsaRally", running: false);
                Assert.Null(host.ReceiveMotion(300));
            }
        }

        [Fact]
        public void Gain_actions_step_by_a_tenth_and_stop_at_their_bounds()
        {
            using (var host = new PluginHost())
            {
                host.Fire("TLat.Inc");
                // Gains are doubles, so 1.0 + 0.1 is compared to ten decimals.
                Assert.Equal(1.1, (double)host.Property("Gain.TLat"), 10);
                // Each loop fires more steps than the distance to its bound; for example, 30 steps
                // from 1.1 would reach 4.1. The exact 3.0, 0.0 and -3.0 asserted therefore mean
                // the gains stop at their bounds.
                for (int i = 0; i < 30; i++) host.Fire("TLat.Inc");
                Assert.Equal(3.0, host.Property("Gain.TLat"));
                for (int i = 0; i < 40; i++) host.Fire("TLat.Dec");
                Assert.Equal(0.0, host.Property("Gain.TLat"));
                for (int i = 0; i < 50; i++) host.Fire("HYaw.Dec");
                Assert.Equal(-3.0, host.Property("Gain.HYaw"));
                for (int i = 0; i < 20; i++) host.Fire("ERpm.Dec");
                Assert.Equal(0.0, host.Property("Gain.RPM"));

                // AllGains.One and AllGains.Zero set all seven gains at once, the RPM gain
                // included.
                host.Fire("AllGains.One");
                Assert.All(new[] { "TLat", "TVert", "TLong", "HYaw", "HPitch", "HRoll", "RPM" },
                           g => Assert.Equal(1.0, host.Property("Gain." + g)));
                host.Fire("AllGains.Zero");
                Assert.All(new[] { "TLat", "TVert", "TLong", "HYaw", "HPitch", "HRoll", "RPM" },
                           g => Assert.Equal(0.0, host.Property("Gain." + g)));
            }
        }

        [Fact]
        public void Output_actions_stop_and_restart_the_packets_and_survive_ClearAllBindings()
        {
            using (var host = new PluginHost())
            {
                host.Frame();
                // Drain drops the packets sent before Output.Off, and ReceiveMotion ignores
                // neutral packets, so null here means motion packets have stopped.
                host.Fire("Output.Off");
                host.Drain();
                host.Frame();
                Assert.Null(host.ReceiveMotion(300));
                host.Fire("Output.On");
                host.Frame();
                Assert.NotNull(host.ReceiveMotion());

                // ClearAllBindings is expected to return 1 here, and the Output actions below must
                // still fire after it.
                Assert.Equal(1, host.Plugin.ClearAllBindings());
                host.Fire("Output.Off");
                host.Drain();
                host.Frame();
                Assert.Null(host.ReceiveMotion(300));
                host.Fire("Output.Toggle");
                host.Frame();
                Assert.NotNull(host.ReceiveMotion());
            }
        }

        /// <summary>Hands the plug-in frames until the autosave has written the settings, and reads them.</summary>
        private static DrareNexSettings SavedAfterFrames(PluginHost host)
        {
            // Up to 40 frames 50 ms apart, about 2 s, wait for the autosave. The further 200 ms
            // lets a write that has just created the file finish before it is read.
            for (int i = 0; i < 40 && !File.Exists(PluginHost.SettingsFile); i++)
            {
                host.Frame();
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
            return JsonConvert.DeserializeObject<DrareNexSettings>(File.ReadAllText(PluginHost.SettingsFile));
        }

        [Fact]
        public void A_changed_gain_is_saved_a_second_after_the_change_and_read_at_the_next_Init()
        {
            using (var host = new PluginHost())
            {
                host.Frame();
                host.Fire("TVert.Inc");
                host.Frame();
                Thread.Sleep(200);
                // 200 ms after the change no file exists yet, because the autosave waits about a
                // second.
                Assert.False(File.Exists(PluginHost.SettingsFile));

                Assert.Equal(1.1, SavedAfterFrames(host).Profiles["LFS"].TrajectoryGainVert, 10);

                // Fired just before Dispose, this change reaches the file only through the save at
                // End; the second host reads it back as 0.9.
                host.Fire("HPitch.Dec");
            }

            using (var host = new PluginHost(keepSettings: true))
            {
                host.Frame();
                Assert.Equal(1.1, host.Plugin.CurrentProfile.TrajectoryGainVert, 10);
                Assert.Equal(0.9, host.Plugin.CurrentProfile.HandlingPitchGain, 10);
            }
        }

        [Fact]
        public void A_failed_save_is_retried_by_the_autosave_and_a_failed_final_save_is_logged()
        {
            var host = new PluginHost();
            var log = new StringWriter();
            var stdout = Console.Out;
            try
            {
                // A folder in the settings file's place makes every save fail.
                Directory.CreateDirectory(PluginHost.SettingsFile);
                host.Frame();
                host.Fire("TVert.Inc");
                // This save fails without throwing into the test, and the frames keep the autosave
                // running while the folder blocks it.
                host.Plugin.SaveSettings();
                for (int i = 0; i < 30; i++)
                {
                    host.Frame();
                    Thread.Sleep(50);
                }
                // Once the folder is gone, the autosave's retry writes the file with the change
                // made while saving was failing.
                Directory.Delete(PluginHost.SettingsFile);
                Assert.Equal(1.1, SavedAfterFrames(host).Profiles["LFS"].TrajectoryGainVert, 10);

                File.Delete(PluginHost.SettingsFile);
                // The folder goes back so that the save at End fails, and Console.Out is captured
                // so that the failure logged during Dispose can be read afterwards.
                Directory.CreateDirectory(PluginHost.SettingsFile);
                Console.SetOut(log);
            }
            finally
            {
                // Dispose runs End while the console is still captured. Restoring it and removing
                // the folder in finally keeps later tests, which share the settings path, working
                // even when an assertion fails.
                host.Dispose();
                Console.SetOut(stdout);
                if (Directory.Exists(PluginHost.SettingsFile)) Directory.Delete(PluginHost.SettingsFile);
            }
            Assert.Contains("DrareNex: final settings save failed", log.ToString());
        }

        [Fact]
        public void Logging_toggle_writes_a_csv_row_a_frame_until_toggled_off()
        {
            using (var host = new PluginHost())
            {
                var logger = host.Plugin.Logger;
                host.Frame();
                // Logging starts after the first frame, so three more frames give a header line
                // and three rows.
                host.Fire("Logging.Toggle");
                for (int i = 0; i < 3; i++) host.Frame();
                Assert.True(logger.IsActive);
                Assert.Equal(logger.LogDirectory, Path.GetDirectoryName(logger.CurrentPath));

                host.Fire("Logging.Toggle");
                Assert.False(logger.IsActive);
                var lines = File.ReadAllLines(logger.CurrentPath);
                // The log file is deleted before the assertions, so a failing assertion leaves no
                // file behind.
                File.Delete(logger.CurrentPath);
                Assert.Equal(4, lines.Length);
                Assert.StartsWith("TMs,GameName,", lines[0]);
                var columns = lines[0].Split(',').Length;
                // Every row must have as many fields as the header, and the second field must be
                // the game name.
                Assert.All(lines.Skip(1), row => Assert.Equal(columns, row.Split(',').Length));
                Assert.Equal("LFS", lines[1].Split(',')[1]);
            }
        }

        [Fact]
        public void Diagnostic_properties_follow_the_frame()
        {
            using (var host = new PluginHost())
            {
                // 18 km/h is 5 m/s, negated to -5 by gear R. 6000 of 8000 rpm gives the ratio
                // 0.75, and YawUsedDeg 30 is Car's yaw passed on unchanged for LFS.
                host.Frame("LFS", PluginHost.Car(speedKmh: 18, gear: "R", rpms: 6000, maxRpm: 8000));
                Assert.Equal(18.0, host.Property("SpeedKmh"));
                Assert.Equal(0.75, host.Property("RpmRatio"));
                Assert.Equal("R", host.Property("GearRaw"));
                Assert.Equal(true, host.Property("ReverseDetected"));
                Assert.Equal(-5.0, (double)host.Property("CarVelLong"), 5);
                Assert.Equal(30.0, host.Property("YawUsedDeg"));

                // With max rpm 0 the ratio is 0, and the raw rpm is sent on Dr2TelemetryState's
                // rpm / 10 scale: 2000 / 10 = 200.
                host.Frame("LFS", PluginHost.Car(speedKmh: 36, gear: "2", rpms: 2000, maxRpm: 0));
                Assert.Equal(0.0, host.Property("RpmRatio"));
                Assert.Equal(false, host.Property("ReverseDetected"));
                Assert.Equal(2000.0, host.Property("RpmsRaw"));
                Assert.Equal(200.0, (double)host.Property("EngineRateSent"), 3);
            }
        }

        [Fact]
        public void An_exported_preset_read_back_gives_the_same_gains()
        {
            var tuned = new GameProfile
            {
                OrientationInDegrees = true, TrajectoryGainLat = 2.3, TrajectoryGainVert = 0.4,
                TrajectoryGainLong = 1.7, HandlingYawGain = -0.6, HandlingPitchGain = 0.2,
                HandlingRollGain = 1.9, RpmEnabled = false, RpmGain = 0.3, RpmNormalize = false,
                RpmSimulateVibration = true, RpmVibrationAmplitude = 0.08,
            };
            // The preset goes through JSON text and back, as an exported file would, before
            // ApplyPreset puts it on the profile of the game set by the frame before.
            var json = JsonConvert.SerializeObject(GameProfilePreset.FromProfile(tuned, "LFS", "mine"), Formatting.Indented);

            using (var host = new PluginHost())
            {
                host.Frame();
                host.Plugin.ApplyPreset(JsonConvert.DeserializeObject<GameProfilePreset>(json));
                var p = host.Plugin.CurrentProfile;
                // Comparing the twelve fields as arrays shows, in a single failure, every field
                // that did not survive.
                Assert.Equal(
                    new object[] { true, 2.3, 0.4, 1.7, -0.6, 0.2, 1.9, false, 0.3, false, true, 0.08 },
                    new object[] { p.OrientationInDegrees, p.TrajectoryGainLat, p.TrajectoryGainVert,
                                   p.TrajectoryGainLong, p.HandlingYawGain, p.HandlingPitchGain,
                                   p.HandlingRollGain, p.RpmEnabled, p.RpmGain, p.RpmNormalize,
                                   p.RpmSimulateVibration, p.RpmVibrationAmplitude });
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareNex.SimHubPlugin.Tests
{
    /// <summary>
    /// Does SimHub's part for a test: a PluginManager and the plug-in, set up and started as the
    /// host does, with a receiver on the port where the seat's software listens.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public static readonly string SettingsFile =
            Path.Combine(Environment.CurrentDirectory, "PluginsData", "Common", "DrareNexPlugin.Settings.json");

        /// <summary>The licence server's stand-in, where the licence check of every test goes.</summary>
        public static readonly LicenseServerStub LicenseServer;

        static PluginHost()
        {
            LicenseServer = new LicenseServerStub();
            Environment.SetEnvironmentVariable("DRARENEX_LICENSE_API", LicenseServer.BaseAddress);
        }

        public PluginManager Manager { get; } = new PluginManager();
        public DrareNexPlugin Plugin { get; } = new DrareNexPlugin();
        public UdpClient Receiver { get; }

        /// <summary>Starts the plug-in; settings left by another test are removed unless kept.</summary>
        public PluginHost(bool keepSettings = false)
        {
            if (!keepSettings && File.Exists(SettingsFile)) File.Delete(SettingsFile);
            Receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 10001));
            Receiver.Client.ReceiveTimeout = 2000;
            Plugin.PluginManager = Manager;
            Plugin.Init(Manager);
        }

        public static StatusDataBase Car(double speedKmh = 72, string gear = "3", double rpms = 6000, double maxRpm = 8000)
            => new StatusDataBase
            {
                SpeedKmh = speedKmh, Gear = gear, Rpms = rpms, CarSettings_MaxRPM = maxRpm,
                OrientationYawWorld = 30, OrientationPitch = 2, OrientationRoll = -3,
                AccelerationSurge = 1, AccelerationSway = 2, AccelerationHeave = 0.5,
                Throttle = 80, Brake = 0,
            };

        /// <summary>Hands the plug-in one frame of a running game.</summary>
        public void Frame(string game = "LFS", StatusDataBase car = null, bool running = true)
        {
            var data = new GameData { GameRunning = running, GameName = game, NewData = car ?? Car() };
            Plugin.DataUpdate(Manager, ref data);
        }

        public object Property(string name) => Manager.GetPropertyValue("DrareNex." + name);

        public void Fire(string action) => Assert.True(Manager.TriggerAction("DrareNex." + action), action);

        /// <summary>Receives one packet as 66 floats, or null when none comes in time.</summary>
        public float[] Receive(int timeoutMs = 2000)
        {
            Receiver.Client.ReceiveTimeout = timeoutMs;
            try
            {
                IPEndPoint from = null;
                var bytes = Receiver.Receive(ref from);
                Assert.Equal(264, bytes.Length);
                var slots = new float[66];
                Buffer.BlockCopy(bytes, 0, slots, 0, bytes.Length);
                return slots;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Receives one packet with motion, passing over the watchdog's neutral ones (speed 0),
        /// which start once frames stop; null when none comes in time.
        /// </summary>
        public float[] ReceiveMotion(int timeoutMs = 2000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            for (int left; (left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0; )
            {
                var slots = Receive(left);
                if (slots == null || slots[7] != 0f) return slots;
            }
            return null;
        }

        /// <summary>Throws away packets already received.</summary>
        public void Drain()
        {
            while (Receiver.Available > 0) Receive();
        }

        public void Dispose()
        {
            Plugin.End(Manager);
            Receiver.Close();
        }
    }
}

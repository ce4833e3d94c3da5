// Does SimHub's part, where SimHub (the host program) can't run: starts the plug-in, hands it the
// telemetry frames of a CSV file at about 60 a second, fires the actions that the file names, and
// prints the plug-in's properties at the end. It starts the licence server's stand-in unless
// DRARENEX_LICENSE_API names a server.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;

namespace DrareNex.SimHubPlugin
{
    /// <summary>
    /// Reads frames with the header
    /// <c>game,speedKmh,gear,yaw,pitch,roll,surge,sway,heave,rpms,maxRpm,throttle,brake</c>;
    /// a row whose first field starts with <c>!</c> fires the action named after it instead.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SimHubHost <frames.csv>");
                return 2;
            }

            // The licence server can't be reached from here: its stand-in refuses any key stored in
            // the settings, so the plug-in runs its demo.
            LicenseServerStub licenseServer = null;
            if (Environment.GetEnvironmentVariable("DRARENEX_LICENSE_API") == null)
            {
                licenseServer = new LicenseServerStub();
                Environment.SetEnvironmentVariable("DRARENEX_LICENSE_API", licenseServer.BaseAddress);
            }

            var manager = new PluginManager();
            var plugin = new DrareNexPlugin { PluginManager = manager };
            plugin.Init(manager);

            foreach (var line in File.ReadLines(args[0]).Skip(1).Where(l => l.Trim().Length > 0))
            {
                var f = line.Split(',');
                if (f[0].StartsWith("!"))
                {
                    // As SimHub does when a key bound to the action is pressed.
                    if (!manager.TriggerAction(f[0].Substring(1)))
                        Console.Error.WriteLine("no action " + f[0].Substring(1));
                    continue;
                }
                double D(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                var data = new GameData
                {
                    GameRunning = true,
                    GameName = f[0],
                    NewData = new StatusDataBase
                    {
                        SpeedKmh = D(1), Gear = f[2],
                        OrientationYawWorld = D(3), OrientationPitch = D(4), OrientationRoll = D(5),
                        AccelerationSurge = D(6), AccelerationSway = D(7), AccelerationHeave = D(8),
                        Rpms = D(9), CarSettings_MaxRPM = D(10), Throttle = D(11), Brake = D(12),
                    },
                };
                plugin.DataUpdate(manager, ref data);
                Thread.Sleep(1000 / 60);
            }

            // Frames have stopped: the watchdog sends its neutral packets meanwhile.
            Thread.Sleep(1000);
            foreach (var name in manager.PropertyNames)
                Console.WriteLine(name + " = " + Convert.ToString(manager.GetPropertyValue(name), CultureInfo.InvariantCulture));
            plugin.End(manager);
            licenseServer?.Dispose();
            return 0;
        }
    }
}

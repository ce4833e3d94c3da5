/*
 * Checks the licence gate against LicenseServerStub, which PluginHost's static constructor sets as
 * the licence API and which refuses every key and token. The demo is expected to run and then end,
 * activation and deactivation to be refused with the server's message, and a stored key to be
 * checked again at Init.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DrareNex.SimHubPlugin.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void The_demo_sends_for_ten_minutes_then_nothing()
        {
            using (var host = new PluginHost())
            {
                host.Frame();
                Assert.NotNull(host.Receive());
                Assert.Equal(true, host.Property("License.IsDemo"));

                // The demo clock is read from a private field, so setting it 10.1 minutes back
                // ends the ten-minute demo without waiting. Drain then drops the packets sent
                // before that.
                var start = typeof(LicenseFeatureGate).GetField("_sessionStart", BindingFlags.NonPublic | BindingFlags.Instance);
                start.SetValue(host.Plugin.Gate, DateTime.UtcNow.AddMinutes(-10.1));
                host.Drain();
                host.Frame();
                // ReceiveMotion skips the watchdog's neutral packets, so null means no packet with
                // speed came in within 300 ms.
                Assert.Null(host.ReceiveMotion(300));
                Assert.Equal(0, host.Property("License.DemoMinutesRemaining"));
            }
        }

        [Fact]
        public async Task Activating_a_key_is_refused()
        {
            using (var host = new PluginHost())
            {
                var gate = (LicenseFeatureGate)host.Plugin.Gate;
                // The refusal names 'KEY-1', so the spaces around the key are expected to be
                // trimmed before it is sent. A refused key is not stored in the settings.
                var (ok, message) = await gate.ActivateAsync(" KEY-1 ");
                Assert.False(ok);
                Assert.Equal(LicenseStatus.Invalid, gate.Status);
                Assert.Equal("License key 'KEY-1' refused by the licence server stand-in.", gate.StatusMessage);
                Assert.Equal(gate.StatusMessage, message);
                Assert.Equal("", host.Plugin.Settings.LicenseKey);

                (ok, message) = await gate.ActivateAsync("  ");
                Assert.False(ok);
                Assert.Equal("Empty license key", message);
            }
        }

        [Fact]
        public void A_stored_key_is_revalidated_at_Init_and_refused()
        {
            // Disposing this host calls End, which has to write the key to the settings file that
            // the next host keeps.
            using (var host = new PluginHost())
                host.Plugin.Settings.LicenseKey = "STORED-KEY";

            using (var host = new PluginHost(keepSettings: true))
            {
                var gate = host.Plugin.Gate;
                // The stored key's check ends after Init returns, so this polls every 50 ms, for
                // at most 5 s, until the status leaves NotChecked.
                for (int i = 0; i < 100 && gate.Status == LicenseStatus.NotChecked; i++) Thread.Sleep(50);
                Assert.Equal(LicenseStatus.Invalid, gate.Status);
                Assert.Equal("License key 'STORED-KEY' refused by the licence server stand-in.", host.Property("License.Message"));
                Assert.True(gate.IsDemo);
            }
        }

        [Fact]
        public async Task Deactivating_needs_a_token_and_force_clear_forgets_key_and_token()
        {
            using (var host = new PluginHost())
            {
                var gate = (LicenseFeatureGate)host.Plugin.Gate;
                var settings = host.Plugin.Settings;
                var (ok, message) = await gate.DeactivateAsync();
                Assert.False(ok);
                Assert.Equal("No active token. Nothing to deactivate.", message);

                settings.LicenseKey = "KEY-2";
                settings.LicenseToken = "TOKEN-2";
                (ok, message) = await gate.DeactivateAsync();
                Assert.False(ok);
                Assert.StartsWith("Activation token 'TOKEN-2' refused by the licence server stand-in.", message);
                // A refused deactivation leaves the token in place; ForceClearLocal then drops the
                // key and the token and resets the status.
                Assert.Equal("TOKEN-2", settings.LicenseToken);

                gate.ForceClearLocal();
                Assert.Equal("", settings.LicenseKey);
                Assert.Equal("", settings.LicenseToken);
                Assert.Equal(LicenseStatus.NotChecked, gate.Status);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Threading;
using ASCOM.Utilities;
using MountSimulator;
using Xunit;

// The tests share the Profile store and the driver's shared connections: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// A Telescope set up as a client would (its settings in the Profile) and connected to the
    /// mount stand-in on a free loopback port; disposing disconnects before the stand-in stops.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public const string driver_id = "ASCOM.sollavan.Telescope";

        public readonly SimulatedMount mount;
        public readonly int port;
        public readonly Telescope scope;

        /// <param name="settings">"name=value" pairs written to the profile's mount_settings</param>
        public Rig(string firmware = "2.16.0", string model = "GM1000HPS", params string[] settings)
        {
            mount = new SimulatedMount(firmware, model, 300);
            port = mount.Start(0);
            try
            {
                WriteProfile("127.0.0.1:" + port, settings);
                scope = new Telescope();
                scope.Connected = true;
            }
            catch
            {
                if (scope != null)
                {
                    scope.Connected = false;
                }
                mount.Stop();
                throw;
            }
        }

        /// <summary>
        /// replaces the driver's profile by the port and the given settings
        /// </summary>
        public static Profile WriteProfile(string port_name, params string[] settings)
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";
            profile.Unregister(driver_id);
            profile.WriteValue(driver_id, "port_name", port_name, "com_settings");
            foreach (string setting in settings)
            {
                string[] pair = setting.Split('=');
                profile.WriteValue(driver_id, pair[0], pair[1], "mount_settings");
            }
            return (profile);
        }

        /// <summary>
        /// polls the condition until it holds, failing after the timeout
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeout_ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeout_ms, "condition not met in time");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            try
            {
                scope.Connected = false;
            }
            finally
            {
                mount.Stop();
            }
        }
    }
}

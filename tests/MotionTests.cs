/*
 * Tests of slewing, syncing, parking and homing. Most use a Rig, but tests that must see the exact
 * commands use RecordedRig. It starts a SimulatedMount with a chosen slew time and puts a TCP
 * relay between the driver and it, recording every byte the driver sends. A test notes Length
 * before an action and reads SentSince afterwards, so only that action's commands are checked.
 * AssertAt and AssertAtAltAz compare positions with wrap-around, so values near 0h or 0/360
 * degrees compare correctly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ASCOM.DeviceInterface;
using MountSimulator;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// Slew, sync, and park, unpark, set park and find home.
    /// </summary>
    public class MotionTests
    {
        private const double ra_precision = 0.0001;  // hours, above the LX text's 0.01 s
        private const double dec_precision = 0.0001; // degrees, above the LX text's 0.1"

        /// <summary>
        /// A Telescope connected to the stand-in (with the given slew time) through a relay that
        /// records what the driver sends.
        /// </summary>
        private sealed class RecordedRig : IDisposable
        {
            private readonly SimulatedMount mount;
            public readonly Telescope scope;
            /// <summary>
            /// Port 0 picks a free port, which is written to the profile once the relay has
            /// started.
            /// </summary>
            private readonly TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
            private readonly StringBuilder sent = new StringBuilder();

            public RecordedRig(int slew_ms, params string[] settings)
            {
                mount = new SimulatedMount("2.16.0", "GM1000HPS", slew_ms);
                // Start(0) returns the port the mount actually bound.
                int mount_port = mount.Start(0);
                relay.Start();
                // The accept loop runs on a background thread, so it cannot keep the process alive
                // once the relay is stopped.
                new Thread(() => Accept(mount_port)) { IsBackground = true }.Start();
                // The profile points at the relay, not the mount, so every command passes through
                // the relay and is recorded.
                Rig.WriteProfile("127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port, settings);
                try
                {
                    scope = new Telescope();
                    scope.Connected = true;
                }
                catch
                {
                    // When connecting fails, both servers are stopped here, since Dispose is never
                    // called on an object whose constructor threw.
                    relay.Stop();
                    mount.Stop();
                    throw;
                }
            }

            /// <summary>
            /// what the driver sent since the given length of the record
            /// </summary>
            public string SentSince(int start)
            {
                lock (sent)
                {
                    // start is a value earlier taken from Length; the lock is needed because pump
                    // threads append at the same time.
                    return (sent.ToString(start, sent.Length - start));
                }
            }

            public int Length
            {
                get { lock (sent) { return (sent.Length); } }
            }

            private void Accept(int mount_port)
            {
                try
                {
                    while (true)
                    {
                        // Each driver connection opens a fresh connection to the mount with one
                        // pump per direction, and only the driver-to-mount direction is recorded.
                        TcpClient driver = relay.AcceptTcpClient();
                        TcpClient device = new TcpClient("127.0.0.1", mount_port);
                        Pump(driver, device, true);
                        Pump(device, driver, false);
                    }
                }
                catch (Exception)
                {
                    // the relay was stopped
                }
            }

            /// <summary>
            /// Each pump copies until Read returns 0 or fails, then closes both clients, so when
            /// either side ends the other is closed too.
            /// </summary>
            private void Pump(TcpClient from, TcpClient to, bool record)
            {
                new Thread(() =>
                {
                    byte[] buffer = new byte[4096];
                    int n;
                    try
                    {
                        while ((n = from.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (record)
                            {
                                lock (sent)
                                {
                                    sent.Append(Encoding.ASCII.GetString(buffer, 0, n));
                                }
                            }
                            to.GetStream().Write(buffer, 0, n);
                        }
                    }
                    catch (Exception)
                    {
                        // either side went away
                    }
                    from.Close();
                    to.Close();
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                try
                {
                    // The finally stops the relay and mount even if disconnecting throws.
                    scope.Connected = false;
                }
                finally
                {
                    relay.Stop();
                    mount.Stop();
                }
            }
        }

        private static double Hours(double h)
        {
            // C# % keeps the sign of the dividend, so adding 24 and taking % again maps −1 to 23
            // and 25 to 1.
            return (((h % 24.0) + 24.0) % 24.0);
        }

        private static void AssertAt(Telescope scope, double ra, double dec)
        {
            // For example 23.9999 against 0.0000 gives −0.0001, within the 0.0001 hour precision.
            Assert.InRange(Math.IEEERemainder(scope.RightAscension - ra, 24.0), -ra_precision, ra_precision);
            Assert.InRange(scope.Declination - dec, -dec_precision, dec_precision);
        }

        private static void AssertAtAltAz(Telescope scope, double alt, double az)
        {
            Assert.InRange(scope.Altitude - alt, -0.05, 0.05);
            // Alt/az positions are checked to 0.05 degrees, with azimuth wrapped at 360.
            Assert.InRange(Math.IEEERemainder(scope.Azimuth - az, 360.0), -0.05, 0.05);
        }

        // ---------------------------------------------------------------- slew

        [Fact]
        public void SlewToCoordinatesEndsAtTheTargetAndTheTargetReadsBackAsSet()
        {
            using (Rig rig = new Rig())
            {
                rig.scope.Tracking = true;
                // SlewToCoordinates returns only after the slew, so Slewing is already false.
                rig.scope.SlewToCoordinates(2.345678, 60.123456789);
                Assert.False(rig.scope.Slewing);
                AssertAt(rig.scope, 2.345678, 60.123456789);
                // The target reads back exactly as set, even though the position only matches to
                // the precision constants.
                Assert.Equal(2.345678, rig.scope.TargetRightAscension);
                Assert.Equal(60.123456789, rig.scope.TargetDeclination);
            }
        }

        [Fact]
        public void SlewsAreRefusedBelowTheHorizonAndWhileParked()
        {
            using (Rig rig = new Rig())
            {
                // At the 45 degree latitude seen in the connection tests, declination −60 never
                // rises, and altitude −10 is below the horizon.
                Assert.Throws<InvalidOperationException>(() => rig.scope.SlewToCoordinates(1.0, -60.0));
                Assert.Throws<InvalidOperationException>(() => rig.scope.SlewToAltAz(180.0, -10.0));
                rig.scope.Park();
                Assert.Throws<ParkedException>(() => rig.scope.SlewToCoordinates(1.0, 60.0));
                Assert.Throws<ParkedException>(() => rig.scope.SlewToAltAz(180.0, 45.0));
                Assert.True(rig.scope.AtPark);
                // Unparking leaves the Rig usable before it is disposed.
                rig.scope.Unpark();
            }
        }

        /// <summary>
        /// slew_in_wrong_tracking_state_behaviour: 0 refuses an equatorial slew while not tracking
        /// and an alt/az slew while tracking, 1 sends each as asked, 2 swaps them to the kind
        /// that fits the tracking state (null: refused)
        /// </summary>
        [Theory]
        [InlineData(0, null, null)]
        [InlineData(1, ":MS#", ":MA#")]
        [InlineData(2, ":MA#", ":MS#")]
        public void TrackingStateSettingDecidesHowSlewsAreSent(int setting, string equatorial_untracked, string altaz_tracked)
        {
            // A 300 ms slew time keeps each slew short.
            using (RecordedRig rig = new RecordedRig(300, "slew_in_wrong_tracking_state_behaviour=" + setting))
            {
                rig.scope.Tracking = false;
                int start = rig.Length;
                if (equatorial_untracked == null)
                {
                    Assert.Throws<InvalidOperationException>(() => rig.scope.SlewToCoordinates(1.0, 60.0));
                }
                else
                {
                    rig.scope.SlewToCoordinates(1.0, 60.0);
                    Assert.Contains(equatorial_untracked, rig.SentSince(start));
                    // Only declination is checked, since with tracking off the right ascension
                    // being pointed at keeps changing.
                    Assert.InRange(rig.scope.Declination - 60.0, -dec_precision, dec_precision);
                }
                rig.scope.Tracking = true;
                start = rig.Length;
                if (altaz_tracked == null)
                {
                    Assert.Throws<InvalidOperationException>(() => rig.scope.SlewToAltAz(180.0, 75.0));
                    // A refused alt/az slew must send no move command at all.
                    Assert.DoesNotContain(":M", rig.SentSince(start));
                }
                else
                {
                    rig.scope.SlewToAltAz(180.0, 75.0);
                    Assert.Contains(altaz_tracked, rig.SentSince(start));
                    AssertAtAltAz(rig.scope, 75.0, 180.0);
                }
            }
        }

        [Fact]
        public void AbortSlewStopsARunningSlewToTarget()
        {
            // A 10 second slew is still running when AbortSlew is called.
            using (RecordedRig rig = new RecordedRig(10000))
            {
                // The target right ascension equals the sidereal time, so the target lies on the
                // meridian.
                rig.scope.TargetRightAscension = Hours(rig.scope.SiderealTime);
                rig.scope.TargetDeclination = 60.0;
                rig.scope.SlewToTargetAsync();
                Rig.WaitUntil(() => rig.scope.Declination > 31.0);
                Assert.True(rig.scope.Slewing);
                rig.scope.AbortSlew();
                Assert.False(rig.scope.Slewing);
                // A declination between 31 and 50 degrees shows the mount stopped partway instead
                // of finishing at 60.
                Assert.InRange(rig.scope.Declination, 31.0, 50.0);
            }
        }

        [Fact]
        public void DestinationSideOfPierFollowsTheMeridianAndSettleTimeReachesTheMount()
        {
            using (Rig rig = new Rig())
            {
                double lst = rig.scope.SiderealTime;
                // Hour angle is sidereal time minus right ascension. Two hours past the sidereal
                // time gives −2 h, east of the meridian, and pierWest; two hours before gives
                // pierEast.
                Assert.Equal(PierSide.pierWest, rig.scope.DestinationSideOfPier(Hours(lst + 2.0), 60.0));
                Assert.Equal(PierSide.pierEast, rig.scope.DestinationSideOfPier(Hours(lst - 2.0), 60.0));
                rig.scope.SlewSettleTime = 7;
                Assert.Equal(7, rig.scope.SlewSettleTime);
            }
            // On 2.9.0 firmware, both DestinationSideOfPier and SlewSettleTime are reported as not
            // implemented.
            using (Rig rig = new Rig("2.9.0"))
            {
                Assert.Throws<MethodNotImplementedException>(() => rig.scope.DestinationSideOfPier(1.0, 60.0));
                Assert.Throws<PropertyNotImplementedException>(() => rig.scope.SlewSettleTime = 7);
            }
        }

        // ---------------------------------------------------------------- sync

        [Fact]
        public void SyncPutsThePositionAtTheTarget()
        {
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "enable_sync=True"))
            {
                rig.scope.SyncToCoordinates(5.5, 40.0);
                AssertAt(rig.scope, 5.5, 40.0);
                rig.scope.TargetRightAscension = 6.25;
                rig.scope.TargetDeclination = 50.0;
                rig.scope.SyncToTarget();
                AssertAt(rig.scope, 6.25, 50.0);
                rig.scope.Tracking = false;
                // With tracking off, the sync is refused.
                Assert.Throws<InvalidOperationException>(() => rig.scope.SyncToTarget());
            }
        }

        [Fact]
        public void SyncIsNotImplementedUnlessEnabled()
        {
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "enable_sync=False"))
            {
                Assert.Throws<MethodNotImplementedException>(() => rig.scope.SyncToCoordinates(5.5, 40.0));
                Assert.Throws<MethodNotImplementedException>(() => rig.scope.SyncToTarget());
            }
        }

        [Fact]
        public void SyncAsAlignmentAddsAnAlignmentStarWithCMS()
        {
            using (RecordedRig rig = new RecordedRig(300, "enable_sync=True", "use_sync_as_alignment=True"))
            {
                int start = rig.Length;
                rig.scope.SyncToCoordinates(5.5, 40.0);
                string sent = rig.SentSince(start);
                Assert.Contains(":CMS#", sent);
                // ":CMS#" contains ":CM" but not ":CM#", so this check really excludes the plain
                // sync command.
                Assert.DoesNotContain(":CM#", sent);
                AssertAt(rig.scope, 5.5, 40.0);
            }
        }

        // ---------------------------------------------------------------- park and home

        [Fact]
        public void ParkGoesToTheParkPositionAndSetParkMovesIt()
        {
            using (Rig rig = new Rig())
            {
                rig.scope.Park();
                Assert.True(rig.scope.AtPark);
                // The default park position is altitude 30 and azimuth 180.
                AssertAtAltAz(rig.scope, 30.0, 180.0);
                rig.scope.Unpark();
                Assert.False(rig.scope.AtPark);

                // A right ascension three hours past the sidereal time is east of the meridian;
                // SetPark then records that alt/az as the new park position.
                rig.scope.SlewToCoordinates(Hours(rig.scope.SiderealTime + 3.0), 60.0);
                double alt = rig.scope.Altitude, az = rig.scope.Azimuth;
                rig.scope.SetPark();
                rig.scope.Park();
                Assert.True(rig.scope.AtPark);
                AssertAtAltAz(rig.scope, alt, az);
                rig.scope.Unpark();
            }
        }

        [Fact]
        public void FindHomeReachesHomeWhereTheModelCanHome()
        {
            // The GM4000QCI does not start at home, so AtHome turning true shows FindHome moved
            // it.
            using (Rig rig = new Rig("2.16.0", "GM4000QCI"))
            {
                Assert.False(rig.scope.AtHome);
                rig.scope.FindHome();
                Assert.True(rig.scope.AtHome);
            }
            // On the default model, FindHome is reported as not implemented.
            using (Rig rig = new Rig())
            {
                Assert.Throws<MethodNotImplementedException>(() => rig.scope.FindHome());
            }
        }
    }
}

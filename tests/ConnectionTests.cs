/*
 * Tests of connecting the telescope driver. Each test builds a Rig from a firmware version, a
 * model name and profile settings, then checks what the driver's Telescope reports and what
 * reaches the Rig's mount. Serial tests start socat to bridge a pseudo-terminal named COM<n> in
 * the working directory to the mount's TCP port, and write that name to the profile before a new
 * Telescope connects. Stop must follow to disconnect and remove the link. Other tests cover two
 * instances sharing one port, a refused foreign product id served by a hand-written TCP responder,
 * and the shared connection's updater thread once the mount stops.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ASCOM.DeviceInterface;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// Connect and disconnect over TCP or a serial port, identify the model and firmware,
    /// apply the settings, and share one connection between driver instances.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void ConnectIdentifiesTheMountAppliesTheSlewRateAndDisconnects()
        {
            // user_set_slew_rate=True makes connecting send the profile's slew rate, so GMs reads
            // back 7# without the test ever setting it.
            using (Rig rig = new Rig("2.16.0", "GM2000HPS", "user_set_slew_rate=True", "user_slew_rate=7"))
            {
                Telescope scope = rig.scope;
                Assert.True(scope.Connected);
                Assert.Equal("GM2000HPS", scope.GetConnectedMountName());
                Assert.Equal("2.16.0", scope.GetConnectedVersion());
                Assert.Equal("7#", scope.CommandString("GMs", false));

                // After disconnecting, the mount name reads empty and mount queries throw
                // NotConnectedException instead of reaching the link.
                scope.Connected = false;
                Assert.False(scope.Connected);
                Assert.Equal("", scope.GetConnectedMountName());
                Assert.Throws<NotConnectedException>(() => scope.RightAscension);

                // The same instance must be able to connect again, and it then reads the 45 degree
                // latitude to six decimals.
                scope.Connected = true;
                Assert.Equal(45.0, scope.SiteLatitude, 6);
            }
        }

        /// <summary>
        /// starts socat linking the pty COM&lt;n&gt; in the current directory to the mount's port
        /// </summary>
        private static Process StartPty(int n, int port)
        {
            // Any leftover link from an earlier run is deleted first, so File.Exists below only
            // turns true once this socat has made its own link.
            string link = Path.Combine(Environment.CurrentDirectory, "COM" + n);
            File.Delete(link);
            // raw,echo=0 keeps the pty from echoing or translating bytes, so the driver sees the
            // mount's replies unchanged.
            ProcessStartInfo info = new ProcessStartInfo("socat", "pty,link=COM" + n + ",raw,echo=0 tcp:127.0.0.1:" + port);
            info.WorkingDirectory = Environment.CurrentDirectory;
            info.UseShellExecute = false;
            Process socat = Process.Start(info);
            try
            {
                // socat creates the link asynchronously; if waiting fails, the process is killed
                // before rethrowing so it is not left running.
                Rig.WaitUntil(() => File.Exists(link));
            }
            catch
            {
                socat.Kill();
                throw;
            }
            // COM<n> goes into the profile only once the link exists, so the next Telescope
            // connects over the serial path.
            Rig.WriteProfile("COM" + n);
            return (socat);
        }

        /// <summary>
        /// disconnects the driver, then ends socat and removes its link
        /// </summary>
        private static void Stop(Telescope scope, Process socat, int n)
        {
            // The finally kills socat and deletes the link even when disconnecting throws; the
            // driver is disconnected first so it releases the port before the pty goes away.
            try
            {
                if (scope.Connected)
                {
                    scope.Connected = false;
                }
            }
            finally
            {
                socat.Kill();
                // Waiting for exit before deleting ensures socat no longer holds the link file.
                socat.WaitForExit();
                socat.Dispose();
                File.Delete(Path.Combine(Environment.CurrentDirectory, "COM" + n));
            }
        }

        [Fact]
        public void SerialPortThroughAPtyConnectsAndKeepsAnUnknownModelsName()
        {
            // XQ9 is passed as the model, and the test checks it is reported back exactly as
            // given.
            using (Rig rig = new Rig("2.16.0", "XQ9"))
            {
                // The Rig's own scope stays connected over TCP to the same mount, so the two links
                // can be compared below.
                Process socat = StartPty(47, rig.port);
                Telescope serial = new Telescope();
                try
                {
                    serial.Connected = true;
                    Assert.Equal("XQ9", serial.GetConnectedMountName());
                    Assert.Equal(45.0, serial.SiteLatitude, 6);
                    // Both links read one mount, so their right ascensions may differ only by what
                    // passes between two reads, at most 0.001 hours.
                    Assert.InRange(Math.Abs(serial.RightAscension - rig.scope.RightAscension), 0.0, 0.001);
                    Assert.True(serial.Tracking);
                    Assert.False(serial.Slewing);
                }
                finally
                {
                    Stop(serial, socat, 47);
                }
            }
        }

        [Fact]
        public void TwoDriversOnOnePortShareTheConnectionUntilTheLastDisconnects()
        {
            // A second Telescope built after the Rig reads the same profile and therefore the same
            // port as rig.scope.
            using (Rig rig = new Rig())
            {
                Telescope second = new Telescope();
                try
                {
                    // Connecting the second instance joins the connection that rig.scope already
                    // holds.
                    second.Connected = true;
                    Assert.Equal(rig.scope.SiteLatitude, second.SiteLatitude);

                    // Disconnecting one instance must leave the link open while the other still
                    // uses it, and the reverse must hold afterwards.
                    rig.scope.Connected = false;
                    Assert.Equal(45.0, second.SiteLatitude, 6);
                    rig.scope.Connected = true;

                    second.Connected = false;
                    Assert.Equal(45.0, rig.scope.SiteLatitude, 6);
                }
                finally
                {
                    // The second instance is disconnected only if still connected, so cleanup does
                    // not mask an earlier assertion failure.
                    if (second.Connected)
                    {
                        second.Connected = false;
                    }
                }
            }
        }

        [Fact]
        public void AMountWithAnotherProductIdIsRefused()
        {
            // answers ":GVP#" with a foreign product id, ACK with 'P' and every other command with "0#"
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back from LocalEndpoint when the
            // profile is written.
            listener.Start();
            Thread server = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        string command = null;
                        int b;
                        // Byte-wise parser: ':' starts a command, '#' ends it and triggers a
                        // reply, and bytes in between accumulate; ReadByte returns −1 when the
                        // driver closes the socket, which ends the loop.
                        while ((b = stream.ReadByte()) >= 0)
                        {
                            string reply = null;
                            // Byte 6 is ASCII ACK, answered at once with 'P' even outside a
                            // command.
                            if (b == 6)
                            {
                                reply = "P";
                            }
                            else if (b == ':')
                            {
                                command = "";
                            }
                            else if ((b == '#') && (command != null))
                            {
                                // For example ":GVP#" collects "GVP" and gets the foreign product
                                // id, while ":GR#" collects "GR" and gets "0#".
                                reply = (command == "GVP") ? "OtherVendor X1#" : "0#";
                                command = null;
                            }
                            else if (command != null)
                            {
                                command += (char)b;
                            }
                            if (reply != null)
                            {
                                byte[] data = Encoding.ASCII.GetBytes(reply);
                                stream.Write(data, 0, data.Length);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped or the driver went away
                }
            });
            // A background thread cannot keep the test process alive if AcceptTcpClient never
            // returns.
            server.IsBackground = true;
            server.Start();
            try
            {
                Rig.WriteProfile("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                Telescope scope = new Telescope();
                try
                {
                    Assert.Throws<DriverException>(() => { scope.Connected = true; });
                    // refused, the driver lets go of the link at once
                    Assert.False(scope.Connected);
                    // The server loop ends only when the driver closes its socket, so Join
                    // returning within five seconds shows the socket was closed.
                    Assert.True(server.Join(5000));
                }
                finally
                {
                    // Setting Connected to false on an already disconnected instance must not
                    // throw.
                    scope.Connected = false;
                }
                Assert.False(scope.Connected);
            }
            finally
            {
                // Stopping the listener unblocks AcceptTcpClient if the driver never connected, so
                // the Join that follows can finish.
                listener.Stop();
                server.Join(5000);
            }
        }

        [Fact]
        public void TheCacheUpdaterNeitherKeepsTheProcessAliveNorEndsItWhenTheMountGoesAway()
        {
            using (Rig rig = new Rig("2.13.0"))
            {
                // Looks up the shared connection object for the address the Rig's scope was given.
                MountcylaViaConnectionInfo connection = SharedResources.GetConnectionInfo("127.0.0.1:" + rig.port);
                // Reads the private updaterThread field by reflection, so renaming that field
                // breaks this test.
                Thread updater = (Thread)typeof(MountcylaViaConnectionInfo).GetField("updaterThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
                Assert.True(updater.IsBackground);

                Exception escaped = null;
                // Captures any exception that escapes a thread, so the test can show the updater
                // did not end the process.
                UnhandledExceptionEventHandler handler = (sender, e) => escaped = (Exception)e.ExceptionObject;
                AppDomain.CurrentDomain.UnhandledException += handler;
                try
                {
                    // Stopping the mount cuts the link; the updater must then end on its own
                    // within five seconds.
                    rig.mount.Stop();
                    Assert.True(updater.Join(5000));
                }
                finally
                {
                    // The handler is removed before asserting so it does not outlive this test.
                    AppDomain.CurrentDomain.UnhandledException -= handler;
                }
                Assert.Null(escaped);
                // After a 600 ms pause the driver must report the lost link by throwing
                // DriverException when right ascension is read.
                Thread.Sleep(600);
                Assert.Throws<DriverException>(() => rig.scope.RightAscension);
            }
        }

        [Fact]
        public void TwoOldFirmwareMountsDoNotShareTheirMoveState()
        {
            // Two 2.9.0 mounts, one reached over TCP and one over a pty, show that moving an axis
            // on one connection does not make the other report Slewing.
            using (Rig tcp = new Rig("2.9.0"))
            using (Rig other = new Rig("2.9.0"))
            {
                Process socat = StartPty(48, other.port);
                Telescope serial = new Telescope();
                try
                {
                    serial.Connected = true;
                    tcp.scope.MoveAxis(TelescopeAxes.axisPrimary, 1.0);
                    Assert.True(tcp.scope.Slewing);
                    Assert.False(serial.Slewing);
                }
                finally
                {
                    // The axis is stopped in the finally so the TCP mount is not left moving when
                    // its Rig is disposed.
                    tcp.scope.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
                    Stop(serial, socat, 48);
                }
            }
        }
    }

    /// <summary>
    /// The driver's description, versions, capabilities, alignment mode and optics.
    /// </summary>
    public class DriverInfoTests
    {
        [Fact]
        public void DriverDescribesItselfItsCapabilitiesAndOptics()
        {
            // Optics are set in millimetres and read back in metres: 200 becomes 0.2 and 1600
            // becomes 1.6.
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "optics_diameter=200", "optics_focal=1600"))
            {
                Telescope scope = rig.scope;
                Version version = typeof(Telescope).Assembly.GetName().Version;
                Assert.Equal("cylaVia Mount ASCOM Driver", scope.Description);
                Assert.Contains("Version: " + version, scope.DriverInfo);
                Assert.Equal(version.Major + "." + version.Minor, scope.DriverVersion);
                Assert.Equal(3, scope.InterfaceVersion);
                Assert.False(string.IsNullOrEmpty(scope.Name));
                // Cast<string> is needed because SupportedActions is a non-generic list.
                Assert.Contains("IsVersionAtLeast", scope.SupportedActions.Cast<string>());
                Assert.True(scope.CanPark && scope.CanUnpark && scope.CanSlewAsync && scope.CanPulseGuide);
                Assert.False(scope.CanFindHome || scope.CanSync || scope.CanSyncAltAz);
                Assert.Equal(AlignmentModes.algGermanPolar, scope.AlignmentMode);
                Assert.Equal(0.2, scope.ApertureDiameter, 9);
                Assert.Equal(1.6, scope.FocalLength, 9);
                Assert.Equal(EquatorialCoordinateType.equLocalTopocentric, scope.EquatorialSystem);
            }
        }

        [Fact]
        public void Az2000IsAltAzimuthAndCanFindHome()
        {
            // The AZ2000 model switches the alignment mode to alt-azimuth and turns on
            // CanFindHome.
            using (Rig rig = new Rig("2.16.0", "AZ2000"))
            {
                Assert.Equal(AlignmentModes.algAltAz, rig.scope.AlignmentMode);
                Assert.True(rig.scope.CanFindHome);
            }
        }

        [Fact]
        public void ApertureAreaTakesTheObstructionAsAFractionOfTheDiameter()
        {
            // No Rig is used: ApertureArea is read from the profile by a new Telescope that never
            // connects.
            Rig.WriteProfile("127.0.0.1:3490", "optics_diameter=200", "optics_obstruction=0.3");
            // Worked value: diameter 0.2 m, obstruction 0.3 × 0.2 = 0.06 m, area π(0.04 −
            // 0.0036)/4 ≈ 0.028588 m².
            Assert.Equal(Math.PI * (0.2 * 0.2 - 0.06 * 0.06) / 4.0, new Telescope().ApertureArea, 9);
        }
    }
}

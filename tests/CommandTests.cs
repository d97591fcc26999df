/*
 * These xUnit tests drive a Telescope taken from a Rig and check its properties against answers
 * the mount gives to LX commands. MountAnswers.Read sends a command through CommandString and
 * decodes the reply. MountAnswers.Near compares two values within a tolerance, and can wrap by a
 * period so values either side of 0 h/24 h or 0°/360° still match. Each test builds its own Rig in
 * a using block, so it is disposed even when an assertion throws. The first Rig argument is the
 * string that GVN later returns.
 */
using System;
using System.Diagnostics;
using ASCOM.DeviceInterface;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// Helpers for comparing the driver's values with the mount's own answers.
    /// </summary>
    internal static class MountAnswers
    {
        /// <summary>
        /// asks the mount through CommandString and decodes its LX answer
        /// </summary>
        public static double Read(Telescope scope, string command)
        {
            return (Util.DecodeLXString(scope.CommandString(command, false).TrimEnd('#'), ":*ß"));
        }

        /// <summary>
        /// asserts that actual is within tolerance of expected, modulo period when it is not 0
        /// </summary>
        public static void Near(double expected, double actual, double tolerance, double period = 0.0)
        {
            double difference = actual - expected;
            if (period > 0.0)
            {
                // This subtracts whole periods. With expected 23.999, actual 0.0005 and period 24,
                // the difference -23.9985 divided by 24 rounds to -1, which leaves 0.0015.
                difference -= period * Math.Round(difference / period);
            }
            Assert.True(Math.Abs(difference) <= tolerance, "expected " + expected + ", got " + actual);
        }
    }

    /// <summary>
    /// Reading the position and state, through the cache updater, LX decoding and the J2000
    /// conversion.
    /// </summary>
    public class PositionTests
    {
        [Fact]
        public void PositionAndStateAgreeWithTheMountsOwnAnswers()
        {
            using (Rig rig = new Rig())
            {
                Telescope scope = rig.scope;
                // A tolerance of 0.001 h is 3.6 s of RA, and the 24 h period lets readings that
                // straddle 0 h match.
                MountAnswers.Near(MountAnswers.Read(scope, "GR"), scope.RightAscension, 0.001, 24.0);
                MountAnswers.Near(MountAnswers.Read(scope, "GD"), scope.Declination, 0.001);
                MountAnswers.Near(MountAnswers.Read(scope, "GA"), scope.Altitude, 0.01);
                MountAnswers.Near(MountAnswers.Read(scope, "GZ"), scope.Azimuth, 0.01, 360.0);
                MountAnswers.Near(MountAnswers.Read(scope, "GS"), scope.SiderealTime, 0.001, 24.0);
                Assert.True(scope.Tracking);
                Assert.False(scope.Slewing || scope.AtPark || scope.AtHome);
                // Adding 36 keeps the operand of % positive, because C# % keeps the dividend's
                // sign, so the hour angle falls in -12..12. For example, LST 1 h and RA 23 h give
                // (1-23+36)%24-12 = 2.
                double hour_angle = (scope.SiderealTime - scope.RightAscension + 36.0) % 24.0 - 12.0;
                Assert.Equal((hour_angle >= 0.0) ? PierSide.pierEast : PierSide.pierWest, scope.SideOfPier);
            }
        }

        [Fact]
        public void LegacyEthernetUpdaterSeesASlewAndOldFirmwareMirrorsThePierSideInTheSouth()
        {
            using (Rig rig = new Rig("2.9.0"))
            {
                Telescope scope = rig.scope;
                // The target is 2 h ahead of the current sidereal time, wrapped into 0..24.
                double target = (scope.SiderealTime + 2.0) % 24.0;
                Stopwatch watch = Stopwatch.StartNew();
                scope.SlewToCoordinatesAsync(target, 40.0);
                int seen = 0;
                // This counts the polls that see Slewing true. It stops once a slew has been seen
                // and has ended, or after 1.5 s if none was ever seen.
                Rig.WaitUntil(() =>
                {
                    bool slewing = scope.Slewing;
                    seen += slewing ? 1 : 0;
                    return (!slewing && ((seen > 0) || (watch.ElapsedMilliseconds > 1500)));
                });
                // Requiring three or more true readings means the updater has to refresh Slewing
                // several times during the short slew.
                Assert.True(seen >= 3, "Slewing was true in " + seen + " readings of a 300 ms slew");
                MountAnswers.Near(target, scope.RightAscension, 0.001, 24.0);

                // A southern latitude makes this firmware's expected pier side the mirror of the
                // mapping used for the default Rig.
                scope.SiteLatitude = -45.0;
                double hour_angle = (scope.SiderealTime - scope.RightAscension + 36.0) % 24.0 - 12.0;
                Assert.Equal((hour_angle >= 0.0) ? PierSide.pierWest : PierSide.pierEast, scope.SideOfPier);
            }
        }

        [Fact]
        public void J2000CoordinatesDifferFromTheApparentOnesByThePrecession()
        {
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "use_J2000_coords=True"))
            {
                Telescope scope = rig.scope;
                double ra = MountAnswers.Read(scope, "GR");
                double dec = MountAnswers.Read(scope, "GD");
                // rough annual precession: m + n sin(ra) tan(dec) in RA, n cos(ra) in Dec
                double years = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays / 365.25;
                double a = ra * Math.PI / 12.0, d = dec * Math.PI / 180.0;
                // The RA rates are in seconds of time per year, so dividing by 3600 gives hours.
                // For example, 27 years at RA 0 gives 27×3.075/3600 ≈ 0.023 h, while the tolerance
                // is 0.002 h.
                MountAnswers.Near(years * (3.075 + 1.336 * Math.Sin(a) * Math.Tan(d)) / 3600.0, ra - scope.RightAscension, 0.002, 24.0);
                // The Dec rate is in arcseconds per year, so dividing by 3600 gives degrees.
                MountAnswers.Near(years * 20.04 * Math.Cos(a) / 3600.0, dec - scope.Declination, 0.005);
                Assert.Equal(EquatorialCoordinateType.equJ2000, scope.EquatorialSystem);
            }
        }
    }

    /// <summary>
    /// The site and the mount's date and time.
    /// </summary>
    public class SiteAndTimeTests
    {
        [Fact]
        public void SiteAndTimeAreSetAndReadBackAndALatitudeOutOfRangeIsRefused()
        {
            using (Rig rig = new Rig())
            {
                Telescope scope = rig.scope;
                scope.SiteLatitude = -33.5;
                MountAnswers.Near(-33.5, scope.SiteLatitude, 1e-4);
                scope.SiteLongitude = 151.25;
                MountAnswers.Near(151.25, scope.SiteLongitude, 1e-4);
                // The mount reports longitude with the opposite sign, so 151.25 is read back as
                // -151.25.
                MountAnswers.Near(-151.25, MountAnswers.Read(scope, "Gg"), 1e-4);
                scope.SiteElevation = 1234.5;
                MountAnswers.Near(1234.5, scope.SiteElevation, 0.05);

                DateTime date = new DateTime(2027, 3, 20, 12, 0, 0, DateTimeKind.Utc);
                scope.UTCDate = date;
                MountAnswers.Near(0.0, (scope.UTCDate - date).TotalSeconds, 5.0);
                // An OLE Automation date counts days from 1899-12-30 00:00, which is Julian Date
                // 2415018.5. The tolerance is 5 s expressed in days.
                MountAnswers.Near(date.ToOADate() + 2415018.5, MountAnswers.Read(scope, "GJD"), 5.0 / 86400.0);

                scope.DoesRefraction = false;
                Assert.False(scope.DoesRefraction);
                scope.DoesRefraction = true;
                Assert.True(scope.DoesRefraction);

                // 91° lies outside ±90°, so the setter must throw.
                Assert.Throws<InvalidValueException>(() => { scope.SiteLatitude = 91.0; });
            }
        }

        [Fact]
        public void SimulatedMountKeepsTheDateAsAnOffsetWithoutSendingIt()
        {
            // The driver returns the far date it was given, while the mount's Julian Date stays
            // near the current time.
            using (Rig rig = new Rig("2.16.0 sim"))
            {
                DateTime far = new DateTime(2035, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                rig.scope.UTCDate = far;
                MountAnswers.Near(0.0, (rig.scope.UTCDate - far).TotalSeconds, 5.0);
                MountAnswers.Near(DateTime.UtcNow.ToOADate() + 2415018.5, MountAnswers.Read(rig.scope, "GJD"), 5.0 / 86400.0);
            }
        }
    }

    /// <summary>
    /// Raw commands checked against the command validation table.
    /// </summary>
    public class RawCommandTests
    {
        [Fact]
        public void CheckedRawCommandsReachTheMount()
        {
            // This setting disables unchecked raw commands, so every command has to pass the
            // validation table.
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "enable_unchecked_raw_commands=False"))
            {
                Telescope scope = rig.scope;
                Assert.Equal("2.16.0#", scope.CommandString("GVN", false));
                scope.DoesRefraction = false;
                // SREF1 reverses the false set just before it, which shows that the command
                // reached the mount.
                Assert.True(scope.CommandBool("SREF1", false));
                Assert.True(scope.DoesRefraction);
                scope.CommandBlind("AL", false);
                // WaitUntil polls because tracking does not stop at once after the blind command.
                Rig.WaitUntil(() => !scope.Tracking);
            }
        }

        [Fact]
        public void ValidationTakesTheRawFormAndRefusesWrongTypesAndUnknownCommands()
        {
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "enable_unchecked_raw_commands=False"))
            {
                Telescope scope = rig.scope;
                Assert.Equal("2.16.0#", scope.CommandString(":GVN#", true));
                // In raw form this control byte passes validation and returns "P", but the same
                // byte in bare form is refused.
                Assert.Equal("P", scope.CommandString("\x06", true));
                Assert.Throws<DriverException>(() => scope.CommandString("\x06", false));
                // GVN returns a string, so sending it through CommandBool is refused.
                Assert.Throws<DriverException>(() => scope.CommandBool("GVN", false));
                Assert.Throws<DriverException>(() => scope.CommandString("XYZ", false));
                // Sending GVN# raw through CommandBlind is refused.
                Assert.Throws<DriverException>(() => scope.CommandBlind("GVN#", true));
                // The refusals leave the driver usable, and a valid command still gets its normal
                // answer.
                Assert.Equal("2.16.0#", scope.CommandString("GVN", false));
            }
        }
    }
}

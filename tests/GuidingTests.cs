/*
 * Tests of tracking, rates, pulse guiding and axis moves, each on a Rig connected to a simulated
 * mount. rig.mount.RateOffsets returns the right ascension and declination rate offsets as the
 * mount received them, so conversions can be checked on both sides. Axis moves are always stopped
 * in a finally so a failed assertion does not leave the mount moving into the next step.
 */
using System;
using System.Diagnostics;
using ASCOM.DeviceInterface;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// Tracking and rates, pulse guiding, and move axis.
    /// </summary>
    public class GuidingTests
    {
        // ---------------------------------------------------------------- tracking and rates

        [Fact]
        public void TrackingSwitchesAndRateOffsetsReachTheMount()
        {
            using (Rig rig = new Rig())
            {
                rig.scope.Tracking = false;
                Assert.False(rig.scope.Tracking);
                rig.scope.Tracking = true;
                Assert.True(rig.scope.Tracking);

                // set in arcsec per sidereal second, sent in arcsec per SI second
                rig.scope.RightAscensionRate = 1.0;
                // Worked conversion: 1.0 × 1.00274 ≈ 1.003 and −2.0 × 1.00274 ≈ −2.005 as
                // received, while the getters still return the values as set.
                rig.scope.DeclinationRate = -2.0;
                Assert.Equal(1.0, rig.scope.RightAscensionRate, 9);
                Assert.Equal(-2.0, rig.scope.DeclinationRate, 9);
                Assert.Equal(new double[] { 1.003, -2.005 }, rig.mount.RateOffsets());
            }
        }

        [Fact]
        public void TrackingRatesListSiderealAndEachRateSendsItsPreset()
        {
            using (Rig rig = new Rig())
            {
                // The rates collection is indexed from 1, so the loop reads rates[i + 1].
                ITrackingRates rates = rig.scope.TrackingRates;
                DriveRates[] listed = new DriveRates[rates.Count];
                for (int i = 0; i < rates.Count; i++)
                {
                    listed[i] = rates[i + 1];
                }
                Assert.Contains(DriveRates.driveSidereal, listed);

                rig.scope.TrackingRate = DriveRates.driveKing;
                Assert.Equal(DriveRates.driveKing, rig.scope.TrackingRate);
                // The King preset reaches the mount as a 0.004 right ascension offset.
                Assert.Equal(0.004, rig.mount.RateOffsets()[0]);
                rig.scope.RightAscensionRate = 1.0;
                rig.scope.TrackingRate = DriveRates.driveLunar;
                // The lunar preset of 0.549 is added to the 1.003 from the rate offset set just
                // before, so both must combine.
                Assert.Equal(0.549 + 1.003, rig.mount.RateOffsets()[0], 9);
                rig.scope.TrackingRate = DriveRates.driveSidereal;
                // Back at sidereal, only the user offset of 1.003 remains.
                Assert.Equal(1.003, rig.mount.RateOffsets()[0]);
            }
        }

        // ---------------------------------------------------------------- pulse guiding

        [Fact]
        public void PulseGuideOver999msKeepsGuidingAndMovesForTheWholeDuration()
        {
            using (Rig rig = new Rig())
            {
                double dec = rig.scope.Declination;
                // Expected declination is the start plus the guide rate in degrees per second
                // times 1.5 seconds.
                double expected = dec + rig.scope.GuideRateDeclination * 1.5;
                Stopwatch watch = Stopwatch.StartNew();
                // A 1500 ms pulse is longer than 999 ms; an elapsed time of 1400 to 5000 ms shows
                // it ran its full length.
                rig.scope.PulseGuide(GuideDirections.guideNorth, 1500);
                Assert.True(rig.scope.IsPulseGuiding);
                Rig.WaitUntil(() => !rig.scope.IsPulseGuiding);
                Assert.InRange(watch.ElapsedMilliseconds, 1400, 5000);
                Rig.WaitUntil(() => Math.Abs(rig.scope.Declination - expected) < 0.0002);
            }
        }

        [Fact]
        public void ConnectingSendsTheUserGuideRate()
        {
            // With user_guide_rate=0 the rate read back is 15 arcseconds per second, 15/3600
            // degrees per second.
            using (Rig rig = new Rig("2.16.0", "GM1000HPS", "user_set_guide_rate=True", "user_guide_rate=0"))
            {
                Assert.Equal(15.0 / 3600.0, rig.scope.GuideRateRightAscension, 12);
            }
        }

        [Fact]
        public void GuideRateSetIsReadBackOnFirmwareWithoutGgui()
        {
            // On 2.9.0 firmware, a rate set on declination reads back on right ascension, so both
            // axes share one rate.
            using (Rig rig = new Rig("2.9.0"))
            {
                rig.scope.GuideRateDeclination = 5.0 / 3600.0;
                Assert.Equal(5.0 / 3600.0, rig.scope.GuideRateRightAscension, 12);
            }
        }

        // ---------------------------------------------------------------- move axis

        [Fact]
        public void MoveAxisMovesRightAscensionUntilStopped()
        {
            using (Rig rig = new Rig())
            {
                double ra = rig.scope.RightAscension;
                try
                {
                    rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 1.0);
                    Assert.True(rig.scope.Slewing);
                    // IEEERemainder wraps the difference into ±12 hours, so crossing 0h does not
                    // count as a large move; 0.02 h is the threshold.
                    Rig.WaitUntil(() => Math.Abs(Math.IEEERemainder(rig.scope.RightAscension - ra, 24.0)) > 0.02);
                }
                finally
                {
                    rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
                }
                Assert.False(rig.scope.Slewing);
            }
        }

        [Fact]
        public void MoveAxisLeavesTheSpeedCorrectionAsItWas()
        {
            using (Rig rig = new Rig())
            {
                try
                {
                    // Both starting states are tried, so MoveAxis must restore correction whether
                    // it was on or off; GSC reads it back while the axis is still moving.
                    foreach (bool correction in new bool[] { true, false })
                    {
                        rig.scope.CommandBool(correction ? "SSC1" : "SSC0", false);
                        rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 1.0);
                        Assert.Equal(correction, rig.scope.CommandBool("GSC", false));
                        rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
                    }
                }
                finally
                {
                    rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
                }
            }
        }

        [Fact]
        public void AxisRatesBoundWhatMoveAxisAccepts()
        {
            using (Rig rig = new Rig())
            {
                // Index 1 is the first and only range, since rates are indexed from 1; its maximum
                // is 15 on both axes.
                Assert.Equal(15.0, rig.scope.AxisRates(TelescopeAxes.axisPrimary)[1].Maximum);
                Assert.Equal(15.0, rig.scope.AxisRates(TelescopeAxes.axisSecondary)[1].Maximum);
                // 15.5 is just beyond the advertised maximum in either direction and is refused
                // before anything moves.
                Assert.Throws<InvalidValueException>(() => rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 15.5));
                Assert.Throws<InvalidValueException>(() => rig.scope.MoveAxis(TelescopeAxes.axisSecondary, -15.5));
                Assert.False(rig.scope.CanMoveAxis(TelescopeAxes.axisTertiary));
                Assert.Equal(0, rig.scope.AxisRates(TelescopeAxes.axisTertiary).Count);
                Assert.Throws<InvalidValueException>(() => rig.scope.MoveAxis(TelescopeAxes.axisTertiary, 1.0));
                Assert.False(rig.scope.Slewing);
            }
        }

        [Fact]
        public void MoveAxisAcceptsTheAdvertisedMaximumOfAGM4000()
        {
            using (Rig rig = new Rig("2.16.0", "GM4000QCI"))
            {
                try
                {
                    // The GM4000's own advertised maximum is used, so the test does not depend on
                    // its value.
                    rig.scope.MoveAxis(TelescopeAxes.axisPrimary, rig.scope.AxisRates(TelescopeAxes.axisPrimary)[1].Maximum);
                    Assert.True(rig.scope.Slewing);
                }
                finally
                {
                    rig.scope.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
                }
            }
        }
    }
}

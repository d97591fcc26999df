/*
 * Tests the LX text encoding of angles and times and the parsing and ordering of firmware
 * versions. Each encoded case is decoded again with the same separators to check the round trip to
 * four decimals.
 */
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// The LX text values and firmware versions that every job rests on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// 12.51 hours gives 30.6 minutes, which is 30 minutes and 36 seconds. 10.999999 rounds up
        /// to 60.0 seconds, which carries into 11 degrees, padded to three digits.
        /// </summary>
        [Theory]
        [InlineData(12.51, "::", false, 2, 2, "12:30:36.00")]
        [InlineData(-5.5, "*:", true, 2, 1, "-05*30:00.0")]
        [InlineData(-0.25, "*:", true, 2, 1, "-00*15:00.0")]
        [InlineData(10.999999, "*:", true, 3, 1, "+011*00:00.0")]
        public void LXEncodingPadsSignsAndCarriesRoundingAndDecodesBack(double value, string separators, bool sign, int digits, int decimals, string text)
        {
            Assert.Equal(text, Util.EncodeLXString(value, separators, sign, digits, decimals));
            Assert.Equal(value, Util.DecodeLXString(text, ":*ß"), 4);
        }

        [Fact]
        public void LXDecodingReadsMissingFieldsPlainNumbersAndRefusesGarbage()
        {
            // Missing seconds read as zero, so -20*30 is -20.5.
            Assert.Equal(-20.5, Util.DecodeLXString("-20*30", ":*ß"), 9);
            Assert.Equal(123.4, Util.DecodeLXString("+0123.4", ""), 9);
            Assert.Equal(2461023.5, Util.DecodeLXString("2461023.5", ""), 9);
            Assert.Throws<DriverException>(() => Util.DecodeLXString("ab:cd", ":*ß"));
        }

        [Fact]
        public void VersionsOrderAndParse()
        {
            bool simulated;
            ulong version = Version_management.ParseVersionString("2.16.0#", out simulated);
            Assert.False(simulated);
            Assert.Equal(Version_management.CreateVersion(2, 16, 0), version);
            Assert.True(version >= Version_management.CreateVersion(2, 15, 32));
            // Versions compare numerically, so 2.9.11 ranks above 2.9.9.
            Assert.True(Version_management.CreateVersion(2, 9, 11) > Version_management.CreateVersion(2, 9, 9));
            // The major field outranks the largest minor and patch values.
            Assert.True(Version_management.CreateVersion(3, 0, 0) > Version_management.CreateVersion(2, 255, 255));
            Assert.Equal(16, Version_management.VersionMinor(version));

            // A " sim" suffix is accepted and sets the simulated flag.
            Assert.Equal(Version_management.CreateVersion(2, 16, 0), Version_management.ParseVersionString("2.16.0 sim", out simulated));
            Assert.True(simulated);
            // A version with fewer than three fields, or a non-numeric one, parses to 0.
            Assert.Equal(0UL, Version_management.ParseVersionString("2.16", out simulated));
            Assert.Equal(0UL, Version_management.ParseVersionString("garbage#", out simulated));
        }
    }
}

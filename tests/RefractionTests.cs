using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// The refraction timer reads pressure and temperature from a file and sends them to the mount.
    /// </summary>
    public class RefractionTests
    {
        private static double Raw(Rig rig, string command)
        {
            return (double.Parse(rig.scope.CommandString(command, false).TrimEnd('#'), CultureInfo.InvariantCulture));
        }

        private static double Field(Telescope scope, string name)
        {
            return ((double)typeof(Telescope).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scope));
        }

        /// <remarks>
        /// The file holds local time, a few seconds ahead: newer than the driver's start in local
        /// time, but hours older than a start taken in UTC west of Greenwich (run with
        /// TZ=America/New_York to see that slip).
        /// </remarks>
        [Fact]
        public void RefractionFileValuesReachTheMountThroughTheTimer()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, DateTime.Now.AddSeconds(5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";987.6;-5.4\r\n");
                using (Rig rig = new Rig("2.16.0", "GM1000HPS", "enable_refraction_update=True", "refraction_update_time=0", "refraction_update_file=" + file))
                {
                    Rig.WaitUntil(() => (Raw(rig, "GRPRS") == 987.6) && (Raw(rig, "GRTMP") == -5.4), 15000);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RefractionTimerKeepsTheDataPendingWhenTheMountGoesAway()
        {
            string file = Path.GetTempFileName();
            try
            {
                using (Rig rig = new Rig("2.13.0", "GM1000HPS", "enable_refraction_update=True", "refraction_update_time=0", "refraction_update_file=" + file))
                {
                    rig.mount.Stop();
                    File.WriteAllText(file, DateTime.Now.AddSeconds(5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";987.6;-5.4\r\n");
                    typeof(Telescope).GetMethod("RefractionUpdateTimerCallback", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { rig.scope });
                    Assert.True((bool)typeof(Telescope).GetField("last_refraction_pending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.scope));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RefractionFileParserTakesBothDateFormsAndIgnoresBadOrOlderLines()
        {
            Rig.WriteProfile("127.0.0.1:1");
            Telescope scope = new Telescope();
            // the file's times are local, so the driver starts from a local time too
            Assert.Equal(DateTimeKind.Local, ((DateTime)typeof(Telescope).GetField("last_refraction_time", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scope)).Kind);
            MethodInfo parse = typeof(Telescope).GetMethod("updaterefraction_from_file", BindingFlags.NonPublic | BindingFlags.Static);
            string file = Path.GetTempFileName();
            Func<string, bool> read = line =>
            {
                File.WriteAllText(file, line + "\n");
                return ((bool)parse.Invoke(null, new object[] { scope, file }));
            };
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                Assert.True(read("2030-01-02 03:04:05;1000.5;12.5"));
                Assert.False(read("2030-01-02 03:04:05;1001;13"));        // not newer
                Assert.True(read("2030/01/02 03.04.06;1002;14"));         // last-ditch separators
                Assert.False(read("2030.01.02 03-04-06;1003;15"));        // the same second again
                Assert.False(read("2030/01-02 03:04:07;1003;15"));        // mixed date separators
                Assert.False(read("2030-01-03 00:00:00;0;10"));
                Assert.False(read("2030-01-03 00:00:00;1500;10"));
                Assert.False(read("2030-01-03 00:00:00;1000;100"));
                Assert.False(read("2030-01-02 03:04:00;1000;10"));        // older
                Assert.False(read("2030-01-03 00:00:00;1000"));           // too few fields
                Assert.False((bool)parse.Invoke(null, new object[] { scope, file + ".missing" }));
                Assert.Equal(1002.0, Field(scope, "last_refraction_pressure"));
                Assert.Equal(14.0, Field(scope, "last_refraction_temperature"));

                // numbers in the current culture first, so a decimal comma is read there
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(read("2030-01-04 00:00:00;1003,5;-2,5"));
                Assert.Equal(1003.5, Field(scope, "last_refraction_pressure"));
                Assert.Equal(-2.5, Field(scope, "last_refraction_temperature"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                File.Delete(file);
            }
        }
    }
}

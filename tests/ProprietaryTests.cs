/*
 * Tests run the driver's Action entry point and its proprietary calls against a simulated mount,
 * either directly on Telescope or through the AccessProprietarycylaViaThroughAction client, which
 * carries the same requests as Action strings. Most tests open a Rig, which writes the Profile,
 * connects the driver and disconnects again on dispose. The version check needs no connection, so
 * it only writes the Profile. Properties, buffers and binary properties are written and read back
 * through both paths and must match byte for byte. SetAddress is tested while connected, after
 * disconnecting, and with accepted and refused address forms.
 */
using System;
using System.IO;
using System.Linq;
using ASCOM.sollavan.auxiliary;
using ASCOM.Utilities;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// Actions and the Action client, and the proprietary API: properties, buffers, binary
    /// properties, SetAddress.
    /// </summary>
    public class ProprietaryTests
    {
        [Fact]
        public void IsVersionAtLeastComparesWithTheDriverVersionAndUnknownActionsThrow()
        {
            // The scope is never connected here, so IsVersionAtLeast is answered from the assembly
            // version alone.
            Rig.WriteProfile("127.0.0.1:1");
            Telescope scope = new Telescope();
            Version v = typeof(Telescope).Assembly.GetName().Version;
            Assert.Equal("true", scope.Action("IsVersionAtLeast", "1.0"));
            Assert.Equal("true", scope.Action("IsVersionAtLeast", v.ToString()));
            // Raising only the revision by one makes the asked version just newer than the driver,
            // so the answer flips to false.
            Assert.Equal("false", scope.Action("IsVersionAtLeast", v.Major + "." + v.Minor + "." + v.Build + "." + (v.Revision + 1)));
            Assert.Equal("false", scope.Action("IsVersionAtLeast", "999"));
            // Five fields or non-numeric fields are not a version, and the action throws instead
            // of answering false.
            Assert.Throws<ActionNotImplementedException>(() => scope.Action("IsVersionAtLeast", "1.2.3.4.5"));
            Assert.Throws<ActionNotImplementedException>(() => scope.Action("IsVersionAtLeast", "a.b"));
            Assert.Throws<ActionNotImplementedException>(() => scope.Action("Unknown", ""));
            Assert.Throws<ActionNotImplementedException>(() => scope.Action("i10m_Unknown", ""));
            // Two values are given, the second empty, and the action throws rather than returning
            // false.
            Assert.Throws<ActionNotImplementedException>(() => scope.Action("i10m_SetProperty", "only one|"));
        }

        [Fact]
        public void ActionClientCarriesListsAndBinaryDataToTheMountAndBack()
        {
            using (Rig rig = new Rig())
            {
                AccessProprietarycylaViaThroughAction client = new AccessProprietarycylaViaThroughAction(rig.scope);
                // The cast to byte wraps, so index 256 gives 0 again and the data repeats 0 to
                // 255.
                byte[] data = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray(); // every byte value, 3 writes
                byte[] back;
                Assert.True(client.SetBinaryProperty("Model", data));
                Assert.True(client.GetBinaryProperty("Model", out back));
                Assert.Equal(data, back);
                // An unknown binary property gives false and an empty array, not null.
                Assert.False(client.GetBinaryProperty("None", out back));
                Assert.Empty(back);

                // The value holds '|', which separates action arguments, and a backslash, so both
                // must survive the trip to the mount and back.
                Assert.True(client.SetProperty("Comment", "a|b\\c"));
                // GetProperty only shows what the last ReadProperties fetched from the mount, so
                // the new value is read first.
                rig.scope.ReadProperties();
                Assert.Equal(new[] { "a|b\\c" }, rig.scope.GetProperty("Comment"));
                Assert.Equal(new[] { "a|b\\c" }, client.GetProperty("Comment"));
            }
        }

        [Fact]
        public void HandedOutPropertiesStayReadableAndAreQueuedAgainOnlyWhenChanged()
        {
            using (Rig rig = new Rig())
            {
                Telescope scope = rig.scope;
                string key;
                scope.ReadProperties();
                Assert.Equal(new[] { "1" }, scope.GetNextProperty(out key));
                Assert.Equal("DualAxisTracking", key);

                // clears the driver's queue and has the mount list every property again
                scope.ResetProperties();
                // After the reset the queue is empty and the key comes back as "", yet the value
                // already handed out stays readable through GetProperty.
                Assert.Empty(scope.GetNextProperty(out key));
                Assert.Equal("", key);
                Assert.Equal(new[] { "1" }, scope.GetProperty("DualAxisTracking"));
                // Heater was never read before the reset, so nothing is stored for it yet.
                Assert.Empty(scope.GetProperty("Heater"));

                scope.ReadProperties();
                Assert.Equal(new[] { "0" }, scope.GetNextProperty(out key));
                Assert.Equal("Heater", key);
                Assert.Equal(new[] { "2.5", "2.5" }, scope.GetNextProperty(out key));
                Assert.Equal("MeridianLimits", key);
                // DualAxisTracking is listed again but is not queued, because its value did not
                // change.
                Assert.Empty(scope.GetNextProperty(out key));

                // Changing the value on the mount puts it back in the queue at the next read.
                Assert.True(scope.SetProperty("DualAxisTracking", "0"));
                scope.ReadProperties();
                Assert.Equal(new[] { "0" }, scope.GetNextProperty(out key));
                Assert.Equal("DualAxisTracking", key);
            }
        }

        [Fact]
        public void BuffersKeepWrittenDataForDriverAndActionClientAndRefuseBadRangesAndDeletedBuffers()
        {
            using (Rig rig = new Rig())
            {
                Telescope scope = rig.scope;
                byte[] data = { (byte)'$', (byte)'#', (byte)',', 0, 255, (byte)'|' };
                byte[] read;
                int id = scope.AllocateBuffer();
                Assert.True(id > 0);
                // Four bytes from source offset 1 ('#', ',', 0, 255) land at buffer offsets 2 to
                // 5, and offsets 0 and 1 stay zero.
                Assert.True(scope.WriteBuffer(id, 2, data, 1, 4));
                // Asking for 100 bytes returns only the 6 the buffer holds.
                Assert.True(scope.ReadBuffer(id, 0, 100, out read));
                Assert.Equal(new byte[] { 0, 0, (byte)'#', (byte)',', 0, 255 }, read);

                Assert.True(new AccessProprietarycylaViaThroughAction(scope).ReadBuffer(id, 3, 2, out read));
                Assert.Equal(new byte[] { (byte)',', 0 }, read);

                // Negative source offset, negative count, and source offset 4 plus count 3 past
                // the 6 data bytes are all refused.
                Assert.False(scope.WriteBuffer(id, 0, data, -1, 2));
                Assert.False(scope.WriteBuffer(id, 0, data, 0, -1));
                Assert.False(scope.WriteBuffer(id, 0, data, 4, 3));
                Assert.True(scope.DeleteBuffer(id));
                // A second delete of the same id fails, and reads and writes to it fail
                // afterwards.
                Assert.False(scope.DeleteBuffer(id));
                Assert.False(scope.ReadBuffer(id, 0, 10, out read));
                Assert.Empty(read);
                Assert.False(scope.WriteBuffer(id, 0, data, 0, 1));
            }
        }

        [Fact]
        public void SetAddressTakesIPv4OrAnExistingCOMPortOnlyWhileDisconnectedAndMountInfoFollowsTheConnection()
        {
            // The scope is kept outside the using block so it can be checked after the Rig
            // disconnects it.
            Telescope scope;
            using (Rig rig = new Rig())
            {
                scope = rig.scope;
                Assert.Equal("127.0.0.1:" + rig.port, scope.GetConnectedPortName());
                Assert.True(scope.HasLANConfig());
                Assert.False(scope.HasWLANConfig());
                // While connected, SetAddress refuses even a valid address.
                Assert.False(scope.SetAddress("127.0.0.1:1234"));
            }
            using (Rig old = new Rig("2.9.9"))
            {
                // With firmware 2.9.9 the mount reports no LAN configuration and no properties,
                // and setting one fails.
                Assert.False(old.scope.HasLANConfig());
                Assert.False(old.scope.HasProperties());
                Assert.False(old.scope.SetProperty("Heater", "1"));
            }
            // Once disconnected, the port name is empty and the LAN check reports false.
            Assert.Equal("", scope.GetConnectedPortName());
            Assert.False(scope.HasLANConfig());

            Profile profile = new Profile();
            profile.DeviceType = "Telescope";
            Assert.True(scope.SetAddress("127.0.0.1:1234"));
            Assert.Equal("127.0.0.1:1234", profile.GetValue(Rig.driver_id, "port_name", "com_settings", ""));
            // A bare IPv4 address is stored with port 3490 appended.
            Assert.True(scope.SetAddress("10.0.0.2"));
            Assert.Equal("10.0.0.2:3490", profile.GetValue(Rig.driver_id, "port_name", "com_settings", ""));
            // An IPv6 address, two colons, a non-numeric port, an octet above 255 and a COM port
            // with no matching file are refused.
            foreach (string refused in new[] { "::1", "host:1:2", "10.0.0.3:port", "300.1.2.3", "COM98765" })
            {
                Assert.False(scope.SetAddress(refused), refused);
            }
            // Refused addresses leave the stored port name unchanged.
            Assert.Equal("10.0.0.2:3490", profile.GetValue(Rig.driver_id, "port_name", "com_settings", ""));

            // A file with the port's name is created in the working directory for the call and
            // deleted afterwards; with it, the name is accepted.
            File.WriteAllText("COM97531", "");
            try
            {
                Assert.True(scope.SetAddress("COM97531"));
            }
            finally
            {
                File.Delete("COM97531");
            }
        }
    }
}

/*
 * Runs the local server's register and unregister switches, checks the Profile and registry
 * entries they write and remove, then has the class factory create a Telescope through COM and
 * refuse aggregation.
 */
using System;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using Microsoft.Win32;
using Xunit;

namespace ASCOM.sollavan.Tests
{
    /// <summary>
    /// The local server registers the driver and its class factory serves it.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void RegisterThenUnregisterWritesAndRemovesTheEntries()
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";
            string clsid = "CLSID\\" + typeof(Telescope).GUID.ToString("B").ToUpperInvariant();

            Assert.Equal(0, LocalServer.Main(new string[] { "/register" }));
            Assert.True(profile.IsRegistered("ASCOM.sollavan.Telescope"));
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid + "\\LocalServer32"))
            {
                Assert.EndsWith("ASCOM.sollavan.exe", (string)key.GetValue(""));
            }
            // Substring(6) drops the "CLSID\" prefix, leaving the braced GUID that the ProgID key
            // must point to.
            Assert.Equal(clsid.Substring(6), Registry.ClassesRoot.OpenSubKey("ASCOM.sollavan.Telescope\\CLSID").GetValue(""));

            Assert.Equal(0, LocalServer.Main(new string[] { "/unregister" }));
            Assert.False(profile.IsRegistered("ASCOM.sollavan.Telescope"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid));
        }

        [Fact]
        public void ClassFactoryHandsOutATelescopeAndRefusesAggregation()
        {
            IClassFactory factory = new ClassFactory(typeof(Telescope));
            Guid iid = typeof(ITelescopeV3).GUID;
            IntPtr pointer;
            factory.CreateInstance(IntPtr.Zero, ref iid, out pointer);
            ITelescopeV3 scope = (ITelescopeV3)Marshal.GetObjectForIUnknown(pointer);
            // GetObjectForIUnknown holds its own reference, so the one CreateInstance returned is
            // released here.
            Marshal.Release(pointer);
            Assert.False(scope.Connected);
            Assert.Equal("true", scope.Action("IsVersionAtLeast", "1.0"));

            // A non-zero outer pointer asks for aggregation, which is refused with this error
            // code.
            COMException refused = Assert.Throws<COMException>(() => factory.CreateInstance(new IntPtr(1), ref iid, out pointer));
            Assert.Equal(unchecked((int)0x80040110), refused.ErrorCode);
        }
    }
}

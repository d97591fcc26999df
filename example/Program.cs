/*
 * Acts as a COM client of the driver in process: it asks a ClassFactory for a Telescope through
 * the ITelescopeV3 interface ID. It then either shows the setup dialog, or sets the mount address,
 * connects, prints the mount's name, firmware and position, and optionally slews to given
 * coordinates. Every path through the try block, including a rejected address, sets Connected to
 * false in the finally block.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.sollavan;
using ASCOM.sollavan.auxiliary;

namespace Example
{
    /// <summary>
    /// Does the part of a client program: gets the driver from its class factory the way COM
    /// would, then uses it through ITelescopeV3.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Takes one argument (setup or an address) or three (address, RA hours, Dec degrees);
            // anything else is a usage error with exit code 2.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe setup | Example.exe <ip:port or COM<n>> [ra_hours dec_degrees]");
                return (2);
            }
            IClassFactory factory = new ClassFactory(typeof(Telescope));
            Guid iid = typeof(ITelescopeV3).GUID;
            IntPtr pointer;
            // A zero outer pointer avoids the aggregation error; the returned pointer carries one
            // reference from QueryInterface.
            factory.CreateInstance(IntPtr.Zero, ref iid, out pointer);
            ITelescopeV3 scope = (ITelescopeV3)Marshal.GetObjectForIUnknown(pointer);
            // The runtime wrapper holds its own reference, so this one is released at once.
            Marshal.Release(pointer);
            if (args[0] == "setup")
            {
                scope.SetupDialog();
                return (0);
            }
            AccessProprietarycylaViaThroughAction mount = new AccessProprietarycylaViaThroughAction(scope);
            try
            {
                if (!mount.SetAddress(args[0]))
                {
                    Console.Error.WriteLine("not an address: " + args[0]);
                    return (2);
                }
                scope.Connected = true;
                Console.WriteLine("mount " + mount.GetConnectedMountName() + ", firmware " + mount.GetConnectedVersion());
                PrintPosition(scope);
                if (args.Length == 3)
                {
                    scope.Tracking = true;
                    // Parsed with the invariant culture, so "5.5" means five and a half on any
                    // system; a FormatException is not caught below, though finally still
                    // disconnects.
                    scope.SlewToCoordinates(double.Parse(args[1], CultureInfo.InvariantCulture), double.Parse(args[2], CultureInfo.InvariantCulture));
                    PrintPosition(scope);
                }
                return (0);
            }
            catch (DriverException e)
            {
                Console.Error.WriteLine("driver error: " + e.Message);
                return (1);
            }
            finally
            {
                scope.Connected = false;
            }
        }

        private static void PrintPosition(ITelescopeV3 scope)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "RA {0:0.0000} h, Dec {1:0.0000} deg, Alt {2:0.00} deg, Az {3:0.00} deg, sidereal time {4:0.0000} h",
                scope.RightAscension, scope.Declination, scope.Altitude, scope.Azimuth, scope.SiderealTime));
        }
    }
}

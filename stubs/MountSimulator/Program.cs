// A plain stand-in for the mount (a device), used so the driver can run on machines without one.
// It is not the product: it only answers the driver's text protocol from a simulated state.

using System;
using System.Globalization;
using System.Threading;

namespace MountSimulator
{
    /// <summary>
    /// Command line: mono MountSimulator.exe [--port N] [--firmware X.Y.Z] [--model NAME] [--slew-ms N]
    /// </summary>
    public static class Program
    {
        private const string usage = "usage: mono MountSimulator.exe [--port N] [--firmware X.Y.Z] [--model NAME] [--slew-ms N]\n"
            + "defaults: --port 3490 --firmware 2.16.0 --model GM1000HPS --slew-ms 1000 (--port 0 picks a free port)";

        /// <summary>
        /// Parses the options, starts the simulated mount on 127.0.0.1 and runs until killed.
        /// </summary>
        /// <param name="args">command line options</param>
        /// <returns>0 for --help, 2 for bad options, 1 when the port cannot be bound</returns>
        public static int Main(string[] args)
        {
            int port = 3490, slew_ms = 1000;
            string firmware = "2.16.0", model = "GM1000HPS";
            for (int i = 0; i < args.Length; i += 2)
            {
                string option = args[i];
                string value = (i + 1 < args.Length) ? args[i + 1] : null;
                bool ok = (value != null);
                if ((option == "--help") || (option == "-h"))
                {
                    Console.WriteLine(usage);
                    return (0);
                }
                else if (ok && (option == "--port"))
                {
                    ok = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && (port >= 0) && (port <= 65535);
                }
                else if (ok && (option == "--slew-ms"))
                {
                    ok = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out slew_ms) && (slew_ms >= 0);
                }
                else if (ok && ((option == "--firmware") || (option == "--model")))
                {
                    firmware = (option == "--firmware") ? value : firmware;
                    model = (option == "--model") ? value : model;
                }
                else
                {
                    ok = false;
                }
                if (!ok)
                {
                    Console.Error.WriteLine("bad option: " + option + " " + (value ?? "(missing value)") + "\n" + usage);
                    return (2);
                }
            }
            SimulatedMount mount = new SimulatedMount(firmware, model, slew_ms);
            try
            {
                port = mount.Start(port);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + ": " + e.Message);
                return (1);
            }
            Console.WriteLine("listening on 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return (0);
        }
    }
}

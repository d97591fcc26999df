// A plain stand-in for the mount (a device), used so the driver can run on machines without one.
// It is not the product: it serves the driver's ":CMD#" text protocol over TCP on 127.0.0.1 and
// computes every reply from its own simple state (site, clock, position, target, slews, park...).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MountSimulator
{
    /// <summary>
    /// A simulated mount: a TCP server on the loopback address; every connection is served on its
    /// own background thread against one shared, locked state.
    /// </summary>
    public class SimulatedMount
    {
        private enum SlewKind { None, Goto, Park, Unpark, Home }

        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        private const double rad = Math.PI / 180.0;
        private const int max_slew_rate = 15;   // deg/s, answered by :GMsb#
        private const int min_homing_ms = 100;  // homing takes a while, so the driver's FindHome waits through '2'

        // Commands with an argument, longest first where one name starts another.
        private static readonly string[] arg_prefixes =
        {
            "SRPRS", "SRTMP", "SREF", "SSC", "Sstm", "SJD", "Sev", "Sr", "Sd", "Sz", "Sa", "St", "Sg", "Sw",
            "RR", "RD", "Rg", "RA", "RE", "Mg", "PRset0", "PRwbin", "PRrbin0", "CBUFd", "CBUFw", "CBUFr"
        };

        private readonly string firmware;
        private readonly string model;
        private readonly int slew_ms;
        private readonly object state_lock = new object();
        private readonly object clients_lock = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew(); // its seconds ("now") drive everything
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<Thread> client_threads = new List<Thread>();
        private TcpListener listener;
        private Thread accept_thread;
        private volatile bool stopping;
        private long mount_id = 1;

        // Site and clock. The longitude is kept in the mount's sign: the negative of east.
        private double site_lat = 45.0;
        private double site_lon = -10.0;
        private double site_elev = 100.0;
        private double jd_at_zero; // Julian date at now = 0; :SJD moves it (the clock offset)

        // Position: pos_x is the RA (hours) while tracking, the hour angle (hours) while not.
        private bool tracking = true;
        private double pos_x, pos_dec, pos_time;

        // The slew in progress, in the same frame as pos_x.
        private SlewKind slew_kind = SlewKind.None;
        private double slew_start, slew_end, slew_from_x, slew_from_dec, slew_to_x, slew_to_dec;

        // Target: RA/Dec, or alt/az when set last by :Sz/:Sa.
        private double target_ra, target_dec, target_alt, target_az;
        private bool target_is_altaz;

        // Park and home.
        private bool parked, at_home;
        private bool park_set = true;
        private double park_alt = 30.0, park_az = 180.0;

        // Axis motions (+1 east/north, -1 west/south), pulse guides and rates.
        private int move_ra_dir, move_dec_dir, pulse_ra_dir, pulse_dec_dir;
        private double move_ra_rate = 1.0, move_dec_rate = 1.0; // deg/s
        private double pulse_ra_end, pulse_dec_end;
        private double guide_rate = 7.5;                          // arcsec/s
        private double ra_offset_rate, dec_offset_rate;           // arcsec/s
        private int slew_rate = max_slew_rate;

        // Flags and settings.
        private bool speed_correction, refraction = true;
        private double pressure = 1013.25, temperature = 10.0;
        private int settle_time;

        // Properties, buffers and binary properties.
        private readonly List<string> property_names = new List<string>();
        private readonly Dictionary<string, string> property_values = new Dictionary<string, string>();
        private readonly HashSet<string> property_changed = new HashSet<string>();
        private readonly Dictionary<int, List<byte>> buffers = new Dictionary<int, List<byte>>();
        private readonly Dictionary<string, byte[]> binary_properties = new Dictionary<string, byte[]>();
        private int next_buffer_id = 1;

        /// <summary>
        /// Creates the simulated mount; nothing listens until Start is called.
        /// </summary>
        /// <param name="firmware">answered as is by :GVN#, e.g. "2.9.0" or "2.16.0 sim"</param>
        /// <param name="model">answered by :GVP# as "cylavia model"</param>
        /// <param name="slew_ms">duration of every slew, park and unpark in ms (homing at least 100)</param>
        public SimulatedMount(string firmware = "2.16.0", string model = "GM1000HPS", int slew_ms = 1000)
        {
            this.firmware = firmware ?? throw (new ArgumentNullException("firmware"));
            this.model = model ?? throw (new ArgumentNullException("model"));
            this.slew_ms = (slew_ms >= 0) ? slew_ms : throw (new ArgumentOutOfRangeException("slew_ms"));
            jd_at_zero = DateTime.UtcNow.ToOADate() + 2415018.5;
            // Start one hour east of the meridian at Dec +30: about 64 degrees up at 45 N.
            pos_x = target_ra = Norm24(Lst(0.0) + 1.0);
            pos_dec = target_dec = 30.0;
            SetPropertyValue("DualAxisTracking", "1");
            SetPropertyValue("MeridianLimits", "2.5,2.5");
            SetPropertyValue("Heater", "0");
        }

        /// <summary>
        /// The tracking rate offsets last set by :RR and :RD (arcsec/s), which the protocol has no
        /// query for: tests read them here.
        /// </summary>
        public double[] RateOffsets()
        {
            lock (state_lock)
            {
                return (new double[] { ra_offset_rate, dec_offset_rate });
            }
        }

        /// <summary>
        /// Starts listening on 127.0.0.1.
        /// </summary>
        /// <param name="port">TCP port, 0 picks a free one</param>
        /// <returns>the port actually bound</returns>
        public int Start(int port)
        {
            if (listener != null)
            {
                throw (new InvalidOperationException("already started"));
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            int bound_port = ((IPEndPoint)listener.LocalEndpoint).Port;
            lock (state_lock)
            {
                mount_id = 1000000 + bound_port; // :GETID#; differs between simulators in one process
            }
            accept_thread = new Thread(AcceptLoop) { IsBackground = true, Name = "MountSimulator accept" };
            accept_thread.Start();
            return (bound_port);
        }

        /// <summary>
        /// Closes the listener and every client connection and ends the threads (waiting at most
        /// three seconds). Does nothing before Start or when called again.
        /// </summary>
        public void Stop()
        {
            if ((listener == null) || stopping)
            {
                return;
            }
            stopping = true;
            listener.Stop();
            List<Thread> threads;
            lock (clients_lock)
            {
                clients.ForEach(CloseClient);
                threads = new List<Thread>(client_threads);
            }
            threads.Add(accept_thread);
            DateTime deadline = DateTime.UtcNow.AddSeconds(3);
            foreach (Thread thread in threads)
            {
                thread.Join((int)Math.Max(0.0, (deadline - DateTime.UtcNow).TotalMilliseconds));
            }
        }

        private static void CloseClient(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed or never connected
            }
            client.Close();
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                lock (clients_lock)
                {
                    if (stopping)
                    {
                        CloseClient(client);
                        return;
                    }
                    Thread thread = new Thread(() => ServeClient(client)) { IsBackground = true, Name = "MountSimulator client" };
                    clients.Add(client);
                    client_threads.Add(thread);
                    thread.Start();
                }
            }
        }

        // Frames the byte stream: ACK (0x06) alone is a command, ':' starts one and '#' ends it,
        // anything else outside a command (such as a stray '#') is ignored. Each reply is written
        // at once, in order. A disconnect ends the thread quietly.
        private void ServeClient(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                byte[] read_buffer = new byte[4096];
                StringBuilder command = new StringBuilder();
                bool in_command = false;
                int n;
                while (!stopping && ((n = stream.Read(read_buffer, 0, read_buffer.Length)) > 0))
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte b = read_buffer[i];
                        string reply = null;
                        if (in_command && (b == '#'))
                        {
                            in_command = false;
                            reply = HandleCommand(command.ToString());
                        }
                        else if (in_command)
                        {
                            command.Append((char)b);
                        }
                        else if (b == ':')
                        {
                            in_command = true;
                            command.Length = 0;
                        }
                        else if (b == 6)
                        {
                            reply = HandleCommand("\x06");
                        }
                        if (!string.IsNullOrEmpty(reply))
                        {
                            byte[] data = Array.ConvertAll(reply.ToCharArray(), c => (byte)c);
                            stream.Write(data, 0, data.Length);
                            stream.Flush();
                        }
                    }
                }
            }
            catch (Exception e) when ((e is IOException) || (e is SocketException) || (e is ObjectDisposedException) || (e is InvalidOperationException))
            {
                // the client went away, or Stop closed the connection
            }
            finally
            {
                CloseClient(client);
                lock (clients_lock)
                {
                    clients.Remove(client);
                    client_threads.Remove(Thread.CurrentThread);
                }
            }
        }

        private string HandleCommand(string command)
        {
            lock (state_lock)
            {
                double now = clock.Elapsed.TotalSeconds;
                Advance(now);
                return (Dispatch(command, now));
            }
        }

        // Computes the reply to one command (given without ':' and '#'); null means no reply.
        private string Dispatch(string cmd, double now)
        {
            double ra, dec, alt, az;
            CurrentRaDec(now, out ra, out dec);
            CurrentAltAz(now, out alt, out az);
            switch (cmd)
            {
                // identity
                case "\x06": return (tracking ? "P" : "L");
                case "GVP": return ("cylavia " + model + "#");
                case "GVN": return (firmware + "#");
                case "GETID": return (mount_id.ToString(inv) + "#");
                case "GMs": return (slew_rate.ToString(inv) + "#");
                case "GMsb": return (max_slew_rate.ToString(inv) + "#");
                case "U2": case "EMUAP": case "U": case "Suaf0": case "Suaf1": return (null);
                // state
                case "Gstat": return (Status().ToString(inv) + "#");
                case "D": return ((slew_kind != SlewKind.None) ? "\x7F#" : "#");
                case "Ginfo":
                    return (string.Format(inv, "{0:0.0000000},{1:0.0000000},{2},{3:0.0000000},{4:0.0000000},{5:0.00000000},{6},{7}#",
                        ra, dec, (HourAngle(ra, now) >= 0.0) ? "E" : "W", az, alt, Jd(now), Status(), (slew_kind != SlewKind.None) ? 1 : 0));
                case "GR": return (FormatHours(ra) + "#");
                case "GD": return (FormatAngle(dec, true, 2) + "#");
                case "GA": return (FormatAngle(alt, true, 2) + "#");
                case "GZ": return (FormatAngle(az, false, 3) + "#");
                case "GS": return (FormatHours(Lst(now)) + "#");
                case "pS": return ((HourAngle(ra, now) >= 0.0) ? "East#" : "West#");
                case "h?": return ((slew_kind == SlewKind.Home) ? "2" : (at_home ? "1" : "0"));
                case "Gpgc": return (((now < pulse_ra_end) || (now < pulse_dec_end)) ? "1#" : "0#");
                // slews
                case "MS": case "MSnf": return (SlewToTarget(now, false));
                case "MA": return (SlewToTarget(now, true));
                case "Q": case "STOP": StopAll(now); return (null);
                case "Qe": case "Qw": move_ra_dir = 0; return (null);
                case "Qn": case "Qs": move_dec_dir = 0; return (null);
                // sync
                case "CM": SyncToTarget(now); return ("Coordinates     matched        #");
                case "CMS": SyncToTarget(now); return ("V#");
                case "CMCFG0": return ("0#");
                // park and home
                case "hP": Park(now); return (null);
                case "PO": Unpark(now); return (null);
                case "PsX": return (park_set ? "3#" : "0#");
                case "PyX": park_alt = alt; park_az = az; park_set = true; return ("1");
                case "hF": FindHome(now); return (null);
                // tracking and guiding
                case "AP":
                    if (!parked && (slew_kind != SlewKind.Park))
                    {
                        SetTracking(true, now);
                        at_home = false;
                    }
                    return (null);
                case "AL": SetTracking(false, now); return (null);
                case "TQ": ra_offset_rate = dec_offset_rate = 0.0; return (null);
                case "Ggui": return (guide_rate.ToString("00.000", inv) + "#");
                case "Mn": return (StartMove(false, 1));
                case "Ms": return (StartMove(false, -1));
                case "Me": return (StartMove(true, 1));
                case "Mw": return (StartMove(true, -1));
                case "GSC": return (speed_correction ? "1" : "0");
                // site and time
                case "Gt": return (FormatAngle(site_lat, true, 2) + "#");
                case "Gg": return (FormatAngle(site_lon, true, 3) + "#");
                case "Gev": return (site_elev.ToString("+0000.0;-0000.0", inv) + "#");
                case "GJD": return (Jd(now).ToString("0.0000000", inv) + "#");
                case "GREF": return (refraction ? "1" : "0");
                case "GRPRS": return (pressure.ToString("0000.0", inv) + "#");
                case "GRTMP": return (temperature.ToString("+000.0;-000.0", inv) + "#");
                case "Gstm": return (settle_time.ToString(inv) + "#");
                case "GWAV": return ("0#");
                // properties and buffers
                case "PRlist": return (ListProperties());
                case "PRclr": property_changed.UnionWith(property_names); return ("1");
                case "CBUFa": return (NewBuffer(new List<byte>()));
            }
            // the target, in either coordinate system
            TargetRaDec(now, out ra, out dec);
            TargetAltAz(now, out alt, out az);
            switch (cmd)
            {
                case "Gr": return (FormatHours(ra) + "#");
                case "Gd": return (FormatAngle(dec, true, 2) + "#");
                case "Ga": return (FormatAngle(alt, true, 2) + "#");
                case "Gz": return (FormatAngle(az, false, 3) + "#");
                case "GTsid": return ((HourAngle(ra, now) >= 0.0) ? "3" : "2");
            }
            return (DispatchWithArgument(cmd, now));
        }

        // Commands that carry an argument after their name; setters answer '1', or '0' when the
        // value is out of range or unparsable.
        private string DispatchWithArgument(string cmd, double now)
        {
            string prefix = Array.Find(arg_prefixes, p => cmd.StartsWith(p, StringComparison.Ordinal));
            if (prefix == null)
            {
                return (null); // unknown commands get no reply
            }
            string arg = cmd.Substring(prefix.Length);
            double v;
            bool num = TryParseNumber(arg, out v);
            int comma = arg.IndexOf(',');
            switch (prefix)
            {
                case "SRPRS": return (SetIf(num, () => pressure = v));
                case "SRTMP": return (SetIf(num, () => temperature = v));
                case "SREF": return (SetIf((arg == "0") || (arg == "1"), () => refraction = (arg == "1")));
                case "SSC": return (SetIf((arg == "0") || (arg == "1"), () => speed_correction = (arg == "1")));
                case "Sstm": return (SetIf(num && (v >= 0.0) && (v <= 86400.0), () => settle_time = (int)Math.Round(v)));
                case "SJD": return (SetIf(num && (v > 2000000.0) && (v < 3000000.0), () => jd_at_zero = v - now / 86400.0));
                case "Sev": return (SetIf(num && (v >= -1000.0) && (v <= 10000.0), () => site_elev = v));
                case "Sr": return (SetIf(num && (v >= 0.0) && (v < 24.0), () => SetTarget(now, false, v, double.NaN)));
                case "Sd": return (SetIf(num && (v >= -90.0) && (v <= 90.0), () => SetTarget(now, false, double.NaN, v)));
                case "Sz": return (SetIf(num && (v >= 0.0) && (v < 360.0), () => SetTarget(now, true, double.NaN, v)));
                case "Sa": return (SetIf(num && (v >= -90.0) && (v <= 90.0), () => SetTarget(now, true, v, double.NaN)));
                case "St": return (SetIf(num && (v >= -90.0) && (v <= 90.0), () => SetSite(now, v, site_lon)));
                case "Sg": return (SetIf(num && (v >= -180.0) && (v <= 180.0), () => SetSite(now, site_lat, v)));
                case "Sw": return (SetIf(num && (v >= 1.0) && (v <= 90.0), () => slew_rate = (int)Math.Round(v)));
                case "RR": return (SetIf(num && (Math.Abs(v) < 1000.0), () => ra_offset_rate = v));
                case "RD": return (SetIf(num && (Math.Abs(v) < 1000.0), () => dec_offset_rate = v));
                case "Rg": SetIf(num && (v >= 0.0) && (v <= 100.0), () => guide_rate = v); return (null);
                case "RA": SetIf(num && (v > 0.0) && (v <= 90.0), () => move_ra_rate = v); return (null);
                case "RE": SetIf(num && (v > 0.0) && (v <= 90.0), () => move_dec_rate = v); return (null);
                case "Mg": PulseGuide(now, arg); return (null);
                case "PRset0": return (SetIf(comma > 0, () => SetPropertyValue(arg.Substring(0, comma), arg.Substring(comma + 1))));
                case "PRwbin": return (WriteBinaryProperty(arg));
                case "PRrbin0":
                    byte[] data;
                    return (binary_properties.TryGetValue(arg, out data) ? NewBuffer(new List<byte>(data)) : "0#");
                case "CBUFd":
                    int id;
                    return ((int.TryParse(arg, NumberStyles.Integer, inv, out id) && buffers.Remove(id)) ? "1#" : "0#");
                case "CBUFw": return (WriteBuffer(arg));
                default: return (ReadBuffer(arg));
            }
        }

        // Runs the setter when the argument was valid; answers the byte '1', else '0'.
        private static string SetIf(bool valid, Action setter)
        {
            if (!valid)
            {
                return ("0");
            }
            setter();
            return ("1");
        }

        // ---------------------------------------------------------------- time and astronomy

        private double Jd(double now)
        {
            return (jd_at_zero + now / 86400.0);
        }

        // Local sidereal time in hours, from the mount's clock and longitude (mount sign).
        private double Lst(double now)
        {
            return (Norm24(18.697374558 + 24.06570982441908 * (Jd(now) - 2451545.0) - site_lon / 15.0));
        }

        private double HourAngle(double ra, double now)
        {
            return (Norm12(Lst(now) - ra));
        }

        private static double Norm24(double h)
        {
            double r = h % 24.0;
            r = (r < 0.0) ? r + 24.0 : r;
            return ((r >= 24.0) ? 0.0 : r);
        }

        private static double Norm12(double h)
        {
            double r = Norm24(h);
            return ((r >= 12.0) ? r - 24.0 : r);
        }

        // Hour angle (hours) and declination to altitude and azimuth (from north through east).
        private void HaDecToAltAz(double ha, double dec, out double alt, out double az)
        {
            double h = ha * 15.0 * rad, d = dec * rad, p = site_lat * rad;
            double sin_alt = Math.Sin(d) * Math.Sin(p) + Math.Cos(d) * Math.Cos(p) * Math.Cos(h);
            alt = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sin_alt))) / rad;
            az = Norm24(Math.Atan2(-Math.Cos(d) * Math.Sin(h), Math.Sin(d) * Math.Cos(p) - Math.Cos(d) * Math.Sin(p) * Math.Cos(h)) / rad / 15.0) * 15.0;
        }

        // Altitude and azimuth to hour angle (hours) and declination; depends on latitude only.
        private void AltAzToHaDec(double alt, double az, out double ha, out double dec)
        {
            double a = alt * rad, z = az * rad, p = site_lat * rad;
            double sin_dec = Math.Sin(a) * Math.Sin(p) + Math.Cos(a) * Math.Cos(p) * Math.Cos(z);
            dec = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sin_dec))) / rad;
            ha = Norm12(Math.Atan2(-Math.Sin(z) * Math.Cos(a), Math.Sin(a) * Math.Cos(p) - Math.Cos(a) * Math.Sin(p) * Math.Cos(z)) / rad / 15.0);
        }

        // ---------------------------------------------------------------- position and motion

        // Brings the state to time now: ends a slew whose time is over, then applies axis moves,
        // pulse guides and (while tracking) rate offsets over the elapsed time.
        private void Advance(double now)
        {
            double previous = pos_time;
            pos_time = now;
            if (slew_kind != SlewKind.None)
            {
                if (now < slew_end)
                {
                    return;
                }
                FinishSlew(now);
                previous = Math.Max(previous, slew_end);
            }
            double dt = now - previous;
            if (parked || (dt <= 0.0))
            {
                return;
            }
            double ra_deg = move_ra_dir * move_ra_rate * dt + pulse_ra_dir * guide_rate / 3600.0 * Math.Max(0.0, Math.Min(now, pulse_ra_end) - previous);
            double dec_deg = move_dec_dir * move_dec_rate * dt + pulse_dec_dir * guide_rate / 3600.0 * Math.Max(0.0, Math.Min(now, pulse_dec_end) - previous);
            if (tracking)
            {
                ra_deg += ra_offset_rate / 3600.0 * dt;
                dec_deg += dec_offset_rate / 3600.0 * dt;
            }
            // Moving east raises the RA, so it lowers the hour angle when that is the frame.
            pos_x = Norm24(pos_x + (tracking ? ra_deg : -ra_deg) / 15.0);
            pos_dec = Math.Max(-90.0, Math.Min(90.0, pos_dec + dec_deg));
        }

        private void FinishSlew(double now)
        {
            SlewKind kind = slew_kind;
            pos_x = slew_to_x;
            pos_dec = slew_to_dec;
            slew_kind = SlewKind.None;
            parked = (kind == SlewKind.Park);
            at_home = (kind == SlewKind.Home);
            if (kind == SlewKind.Unpark)
            {
                SetTracking(true, now);
            }
        }

        // Position in the current frame (RA when tracking, hour angle when not), moving linearly
        // along a running slew.
        private void CurrentX(double now, out double x, out double dec)
        {
            double f = (slew_kind == SlewKind.None) ? -1.0 : ((slew_end > slew_start) ? (now - slew_start) / (slew_end - slew_start) : 1.0);
            if (f < 0.0)
            {
                x = pos_x;
                dec = pos_dec;
                return;
            }
            f = Math.Min(1.0, f);
            x = Norm24(slew_from_x + Norm12(slew_to_x - slew_from_x) * f);
            dec = slew_from_dec + (slew_to_dec - slew_from_dec) * f;
        }

        private void CurrentRaDec(double now, out double ra, out double dec)
        {
            double x;
            CurrentX(now, out x, out dec);
            ra = tracking ? x : Norm24(Lst(now) - x);
        }

        private void CurrentAltAz(double now, out double alt, out double az)
        {
            double ra, dec;
            CurrentRaDec(now, out ra, out dec);
            HaDecToAltAz(HourAngle(ra, now), dec, out alt, out az);
        }

        // Tracking on keeps RA/Dec fixed, off keeps the hour angle fixed: switching converts the
        // position (and a running slew) between the two frames, as ha = lst - ra.
        private void SetTracking(bool on, double now)
        {
            if (on != tracking)
            {
                double lst = Lst(now);
                pos_x = Norm24(lst - pos_x);
                slew_from_x = Norm24(lst - slew_from_x);
                slew_to_x = Norm24(lst - slew_to_x);
                tracking = on;
            }
        }

        private void StartSlew(SlewKind kind, double now, double to_x, double to_dec, int duration_ms)
        {
            CurrentX(now, out pos_x, out pos_dec);
            slew_from_x = pos_x;
            slew_from_dec = pos_dec;
            slew_to_x = Norm24(to_x);
            slew_to_dec = to_dec;
            slew_start = now;
            slew_end = now + duration_ms / 1000.0;
            slew_kind = kind;
            at_home = false;
            move_ra_dir = move_dec_dir = 0;
        }

        // :MS#/:MSnf# (RA/Dec target, tracking on) and :MA# (alt/az target, tracking state kept).
        // Answers '0', or a reason byte and text#.
        private string SlewToTarget(double now, bool altaz)
        {
            if (parked || (slew_kind == SlewKind.Park))
            {
                return ("4Mount is parked#");
            }
            double ra, dec, alt, az, ha;
            TargetAltAz(now, out alt, out az);
            if (alt < 0.0)
            {
                return ("1Below horizon#");
            }
            if (!altaz)
            {
                TargetRaDec(now, out ra, out dec);
                SetTracking(true, now);
                StartSlew(SlewKind.Goto, now, ra, dec, slew_ms);
                return ("0");
            }
            AltAzToHaDec(alt, az, out ha, out dec);
            StartSlew(SlewKind.Goto, now, tracking ? Lst(now + slew_ms / 1000.0) - ha : ha, dec, slew_ms);
            return ("0");
        }

        private void StopAll(double now)
        {
            CurrentX(now, out pos_x, out pos_dec);
            slew_kind = SlewKind.None;
            move_ra_dir = move_dec_dir = 0;
            pulse_ra_end = Math.Min(pulse_ra_end, now);
            pulse_dec_end = Math.Min(pulse_dec_end, now);
        }

        private void SyncToTarget(double now)
        {
            if (!parked)
            {
                double ra;
                TargetRaDec(now, out ra, out pos_dec);
                pos_x = tracking ? ra : Norm24(Lst(now) - ra);
                slew_kind = SlewKind.None;
            }
        }

        private void Park(double now)
        {
            if (!parked && (slew_kind != SlewKind.Park))
            {
                double ha, dec;
                SetTracking(false, now);
                AltAzToHaDec(park_alt, park_az, out ha, out dec);
                StartSlew(SlewKind.Park, now, ha, dec, slew_ms);
            }
        }

        private void Unpark(double now)
        {
            if (parked || (slew_kind == SlewKind.Park))
            {
                parked = false;
                CurrentX(now, out pos_x, out pos_dec);
                slew_kind = SlewKind.None;
                StartSlew(SlewKind.Unpark, now, pos_x, pos_dec, slew_ms);
            }
        }

        private void FindHome(double now)
        {
            if (!parked && (slew_kind != SlewKind.Park))
            {
                SetTracking(false, now);
                StartSlew(SlewKind.Home, now, 0.0, (site_lat >= 0.0) ? 90.0 : -90.0, Math.Max(slew_ms, min_homing_ms));
            }
        }

        private string StartMove(bool ra_axis, int direction)
        {
            if (!parked && (slew_kind == SlewKind.None))
            {
                at_home = false;
                move_ra_dir = ra_axis ? direction : move_ra_dir;
                move_dec_dir = ra_axis ? move_dec_dir : direction;
            }
            return (null);
        }

        // :Mgn/:Mgs/:Mge/:Mgw followed by the duration in ms; moves at the guide rate meanwhile.
        private void PulseGuide(double now, string arg)
        {
            double ms;
            if (parked || (slew_kind != SlewKind.None) || (arg.Length < 2) || !TryParseNumber(arg.Substring(1), out ms))
            {
                return;
            }
            at_home = false;
            switch (arg[0])
            {
                case 'n': pulse_dec_dir = 1; pulse_dec_end = now + ms / 1000.0; break;
                case 's': pulse_dec_dir = -1; pulse_dec_end = now + ms / 1000.0; break;
                case 'e': pulse_ra_dir = 1; pulse_ra_end = now + ms / 1000.0; break;
                case 'w': pulse_ra_dir = -1; pulse_ra_end = now + ms / 1000.0; break;
            }
        }

        private void SetSite(double now, double latitude, double longitude)
        {
            // Not tracking, the mount keeps pointing at the same alt/az.
            double alt, az;
            CurrentAltAz(now, out alt, out az);
            site_lat = latitude;
            site_lon = longitude;
            if (!tracking && (slew_kind == SlewKind.None))
            {
                AltAzToHaDec(alt, az, out pos_x, out pos_dec);
                pos_x = Norm24(pos_x);
            }
        }

        private int Status()
        {
            switch (slew_kind)
            {
                case SlewKind.Park: return (2);
                case SlewKind.Unpark: return (3);
                case SlewKind.None: return (parked ? 5 : (tracking ? 0 : 7));
                default: return (6);
            }
        }

        // ---------------------------------------------------------------- target

        private void TargetRaDec(double now, out double ra, out double dec)
        {
            double ha;
            AltAzToHaDec(target_alt, target_az, out ha, out dec);
            ra = target_is_altaz ? Norm24(Lst(now) - ha) : target_ra;
            dec = target_is_altaz ? dec : target_dec;
        }

        private void TargetAltAz(double now, out double alt, out double az)
        {
            HaDecToAltAz(HourAngle(target_ra, now), target_dec, out alt, out az);
            alt = target_is_altaz ? target_alt : alt;
            az = target_is_altaz ? target_az : az;
        }

        // Sets one part of the target, as alt/az or as RA/Dec (NaN leaves a part as it is); the
        // other part is first converted from the target's present coordinates.
        private void SetTarget(double now, bool altaz, double first, double second)
        {
            if (altaz && !target_is_altaz)
            {
                TargetAltAz(now, out target_alt, out target_az);
            }
            else if (!altaz && target_is_altaz)
            {
                TargetRaDec(now, out target_ra, out target_dec);
            }
            target_is_altaz = altaz;
            if (!double.IsNaN(first))
            {
                if (altaz) target_alt = first; else target_ra = first;
            }
            if (!double.IsNaN(second))
            {
                if (altaz) target_az = second; else target_dec = second;
            }
        }

        // ---------------------------------------------------------------- properties and buffers

        private void SetPropertyValue(string name, string value)
        {
            if (!property_values.ContainsKey(name))
            {
                property_names.Add(name);
            }
            property_values[name] = value;
            property_changed.Add(name);
        }

        // "name,value[,value];...;x": the properties changed since the last list.
        private string ListProperties()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string name in property_names.FindAll(property_changed.Contains))
            {
                sb.Append(name).Append(',').Append(property_values[name]).Append(';');
            }
            property_changed.Clear();
            return (sb.Append("x#").ToString());
        }

        private string NewBuffer(List<byte> data)
        {
            buffers[next_buffer_id] = data;
            return ((next_buffer_id++).ToString(inv) + "#");
        }

        // Parses "id,n1,n2,..." into a buffer and integers (fields at text_field are skipped).
        private bool ParseBufferArgs(string[] f, int count, int text_field, out List<byte> buffer, out int[] values)
        {
            values = new int[count];
            buffer = null;
            if (f.Length != count)
            {
                return (false);
            }
            for (int i = 0; i < count; i++)
            {
                if ((i != text_field) && (!int.TryParse(f[i], NumberStyles.Integer, inv, out values[i]) || (values[i] < 0)))
                {
                    return (false);
                }
            }
            return (buffers.TryGetValue(values[0], out buffer));
        }

        // :CBUFw&lt;id&gt;,&lt;start&gt;,&lt;escaped&gt;,&lt;xor&gt;# answers "1" when the data
        // decodes and its XOR matches.
        private string WriteBuffer(string arg)
        {
            List<byte> buffer;
            int[] v;
            bool valid = false;
            byte[] data = null;
            if (ParseBufferArgs(arg.Split(','), 4, 2, out buffer, out v) && (v[1] <= 16 * 1024 * 1024))
            {
                data = Unescape(arg.Split(',')[2], out valid);
            }
            if (!valid || (Xor(data) != v[3]))
            {
                return ("0#");
            }
            while (buffer.Count < v[1] + data.Length)
            {
                buffer.Add(0);
            }
            for (int i = 0; i < data.Length; i++)
            {
                buffer[v[1] + i] = data[i];
            }
            return ("1#");
        }

        // :CBUFr&lt;id&gt;,&lt;start&gt;,&lt;size&gt;# answers "&lt;escaped&gt;,&lt;xor&gt;" (fewer
        // bytes at the end).
        private string ReadBuffer(string arg)
        {
            List<byte> buffer;
            int[] v;
            if (!ParseBufferArgs(arg.Split(','), 3, -1, out buffer, out v))
            {
                return ("0#");
            }
            int start = Math.Min(v[1], buffer.Count);
            byte[] data = buffer.GetRange(start, Math.Min(v[2], buffer.Count - start)).ToArray();
            return (Escape(data) + "," + Xor(data).ToString(inv) + "#");
        }

        // :PRwbin&lt;id&gt;,&lt;name&gt;#: the buffer's data becomes the binary property name.
        private string WriteBinaryProperty(string arg)
        {
            int comma = arg.IndexOf(',');
            int id;
            List<byte> buffer;
            if ((comma <= 0) || (comma == arg.Length - 1) || !int.TryParse(arg.Substring(0, comma), NumberStyles.Integer, inv, out id)
                || !buffers.TryGetValue(id, out buffer))
            {
                return ("0#");
            }
            binary_properties[arg.Substring(comma + 1)] = buffer.ToArray();
            return ("1#");
        }

        private static int Xor(byte[] data)
        {
            int x = 0;
            Array.ForEach(data, b => x ^= b);
            return (x);
        }

        // As the driver's escape_comm_string: '$' as "$$"; '#', ',', bytes &lt;= 31 and &gt;= 127
        // as '$' and two lowercase hex digits.
        private static string Escape(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte c in data)
            {
                bool hex = (c == '#') || (c == ',') || (c <= 31) || (c >= 127);
                sb.Append((c == '$') ? "$$" : (hex ? "$" + c.ToString("x2", inv) : ((char)c).ToString()));
            }
            return (sb.ToString());
        }

        // The inverse of Escape; valid is false for a bad escape or a raw forbidden character.
        private static byte[] Unescape(string s, out bool valid)
        {
            const string hex = "0123456789abcdef";
            valid = true;
            List<byte> result = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c == '$') && (i + 1 < s.Length) && (s[i + 1] == '$'))
                {
                    result.Add((byte)'$');
                    i++;
                }
                else if (c == '$')
                {
                    int d1 = (i + 2 < s.Length) ? hex.IndexOf(char.ToLowerInvariant(s[i + 1])) : -1;
                    int d2 = (i + 2 < s.Length) ? hex.IndexOf(char.ToLowerInvariant(s[i + 2])) : -1;
                    valid = valid && (d1 >= 0) && (d2 >= 0);
                    result.Add((byte)(d1 * 16 + d2));
                    i += 2;
                }
                else
                {
                    valid = valid && (c > 31) && (c < 127) && (c != '#') && (c != ',');
                    result.Add((byte)c);
                }
            }
            return (result.ToArray());
        }

        // ---------------------------------------------------------------- number formats

        // Lenient parse: an optional sign, then one to three fields separated by ':' or '*' (degrees or
        // hours, minutes, seconds, each possibly with decimals).
        private static bool TryParseNumber(string s, out double value)
        {
            value = 0.0;
            s = s.Trim();
            double sign = s.StartsWith("-", StringComparison.Ordinal) ? -1.0 : 1.0;
            s = (s.StartsWith("-", StringComparison.Ordinal) || s.StartsWith("+", StringComparison.Ordinal)) ? s.Substring(1) : s;
            string[] fields = s.Split(':', '*');
            double scale = 1.0;
            foreach (string field in fields)
            {
                double f;
                if ((fields.Length > 3) || !double.TryParse(field, NumberStyles.AllowDecimalPoint, inv, out f))
                {
                    return (false);
                }
                value += f * scale;
                scale /= 60.0;
            }
            value *= sign;
            return (!double.IsInfinity(value));
        }

        // "HH:MM:SS.SS", wrapped into 0..24 h.
        private static string FormatHours(double hours)
        {
            long t = (long)Math.Round(Norm24(hours) * 360000.0) % (24L * 360000L); // hundredths of a second
            return (string.Format(inv, "{0:00}:{1:00}:{2:00}.{3:00}", t / 360000, (t / 6000) % 60, (t / 100) % 60, t % 100));
        }

        // "sDD*MM:SS.S" (signed) or "DDD*MM:SS.S" (unsigned, wrapped into 0..360).
        private static string FormatAngle(double degrees, bool signed, int digits)
        {
            degrees = signed ? degrees : Norm24(degrees / 15.0) * 15.0;
            long t = (long)Math.Round(Math.Abs(degrees) * 36000.0); // tenths of an arcsecond
            t = signed ? t : t % (360L * 36000L);
            string sign = signed ? (((degrees < 0.0) && (t > 0)) ? "-" : "+") : "";
            return (sign + (t / 36000).ToString(new string('0', digits), inv) + string.Format(inv, "*{0:00}:{1:00}.{2:0}", (t / 600) % 60, (t / 10) % 60, t % 10));
        }
    }
}

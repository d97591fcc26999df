using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Net.Sockets;

using ASCOM.Utilities;


namespace ASCOM.sollavan
{
    public class MountcylaViaConnectionInfo : IDisposable
    { // Class.
        //
        // Configuration class for communication with a mount.
        // Should be allocated once and used in all instances of the driver that connect to the same mount.
        //

        private PortCommStringSettings port; // As read from the profile store and passed to the constructor of this class. Should not be changed after constructor is called.
        private object    lock_object;       // All read/write transaction with the mount are queued and executed in order.
        private TcpClient      ip_port;         // Used when the communication is via ethernet. Set to null otherwise.
        private NetworkStream  ip_port_stream; // Used when the communication is via ethernet. Set to null otherwise.
        private Serial         serial_port;    // Used when the communication is through a com port. Set to null otherwise.
        private bool ethernet;            // true for ethernet communication, false for serial (COM port) communication.
        private bool comm_estabilished;   // true whether the communication with the mount has been estabilished.
        private const int cache_timeout = 500; // See Cached_Value class.
        private const int cache_update = 100;
        private volatile bool must_exit;                       // Used to "ask" the background updater thread to exit.
        private System.Threading.Thread updaterThread;         // Background thread set up by DoConnect() and removed by DoDisconnect().
        private int connected_count;                           // Reference count for nested connections.
        private bool disposedValue;

        // Cached values of request issued to the mount that do not change very quickly:

        public Cached_Value cache_RA           = new Cached_Value();
        public Cached_Value cache_Dec          = new Cached_Value();
        public Cached_Value cache_Az           = new Cached_Value();
        public Cached_Value cache_Alt          = new Cached_Value();
        public Cached_Value cache_JD           = new Cached_Value();
        public Cached_Value cache_sideofpier   = new Cached_Value();
        public Cached_Value cache_status       = new Cached_Value(); 
        public Cached_Value cache_slewstatus   = new Cached_Value();
        public Cached_Value cache_Tracking     = new Cached_Value();
        public Cached_Value cache_siderealtime = new Cached_Value();


        public void invalidate_cache()
        {
            cache_RA.invalidate();
            cache_Dec.invalidate();
            cache_Az.invalidate();
            cache_Alt.invalidate();
            cache_JD.invalidate();
            cache_sideofpier.invalidate();
            cache_status.invalidate();  
            cache_slewstatus.invalidate();
            cache_Tracking.invalidate();
            cache_siderealtime.invalidate();
        }


        private void UpdateFromGinfoResponse(string info_string, int time_update)
        {
            // Ginfo answers with comma-separated fields. Indexes 0, 1, 3, 4, 6 and 7 are read as
            // RA, Dec, Az, Alt, status and slew status; fields 2 and 5 are ignored.
            string[] f = info_string.Split(',');
            // A reply with fewer than 8 fields updates nothing, so the cache keeps the older
            // values and they expire on their own.
            if (f.Length >= 8)
            { // Parse the answer splitting it in the various fields.
                double temp;
                // A field that fails to parse leaves only that cache entry as it was; the other
                // fields are still stored.
                if (double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                {
                    cache_RA.store_value(temp, time_update);
                }

                if (double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                    cache_Dec.store_value(temp, time_update);
                if (double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                    cache_Az.store_value(temp, time_update);
                if (double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                    cache_Alt.store_value(temp, time_update);
                int t;
                if (int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out t))
                    cache_status.store_value(t, time_update);
                if (int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out t))
                    cache_slewstatus.store_value(t, time_update);                
            }
        }
        private void UpdateFromACKResponse(string response, int time_update)
        {
            // Only the reply "P" counts as tracking; any other byte, including an empty reply, is
            // stored as not tracking.
            if (response == "P")
                cache_Tracking.store_value(1, time_update);
            else
                cache_Tracking.store_value(0, time_update);
        }
        private void UpdateFromDResponse(string response, int time_update)
        {
            // Slewing is reported as the DEL character followed by '#'; anything else is stored as
            // not slewing.
            if (response == "\x7F" + "#")
                cache_slewstatus.store_value(1, time_update);
            else
                cache_slewstatus.store_value(0, time_update);
        }
        private void UpdateFromGSResponse(string response, int time_update)
        {
            double v = Util.DecodeLXString(response, ":*ß");
            cache_siderealtime.store_value(v, time_update);
        }
        private void UpdateFromGRResponse(string RA_string, int time_update)
        {
            double v = Util.DecodeLXString(RA_string, ":*ß");
            cache_RA.store_value(v, time_update);
        }
        private void UpdateFromGDResponse(string Dec_string, int time_update)
        {
            double v = Util.DecodeLXString(Dec_string, ":*ß");
            cache_Dec.store_value(v, time_update);
        }
        private void UpdateFromGZResponse(string Az_string, int time_update)
        {
            double v = Util.DecodeLXString(Az_string, ":*ß");
            cache_Az.store_value(v, time_update);
        }
        private void UpdateFromGAResponse(string Alt_string, int time_update)
        {
            double v = Util.DecodeLXString(Alt_string, ":*ß");
            cache_Alt.store_value(v, time_update);
        }


        /// <summary>
        /// Only this thread writes the cache entries; all of its mount traffic goes through the
        /// same lock as the driver calls.
        /// </summary>
        private void ConnectionCacheAutoUpdater()
        { // Runs as a thread. Automatically update the cache of coordinates to be returned to the main software.

            // Check on the mount about the version for optimization
            bool is_simulated;
            // Runs once when the thread starts; the version decides for the whole session whether
            // the single Ginfo command can replace several separate queries.
            UInt64 mount_numeric_version = Version_management.ParseVersionString(this.TransmitASCIIReceiveASCII(":GVN#", true), out is_simulated);
            bool info_possible = false;
            // Ginfo is used only when the mount reports version 2.12.4 or later.
            if (mount_numeric_version >= Version_management.CreateVersion(2, 12, 4))
                info_possible = true;

            while (!must_exit)
            {
                int now = System.Environment.TickCount;

                // The answers are stored under the same lock they are read with, so a driver
                // command and its invalidate_cache cannot fall in between and leave older values
                // cached as new.
                lock (lock_object)
                {
                    if (ethernet)
                    { // Ethernet. All the values are updated with a single transaction.
                        // When Ginfo is supported the legacy block below is skipped, because
                        // info_is_available equals info_possible and neither changes inside the loop.
                        bool info_is_available = info_possible;
                        if (info_possible)
                        {
                            // Any single stale value triggers the whole combined query, so every value
                            // is refreshed together.
                            if (cache_RA.is_to_be_updated(now) || cache_Dec.is_to_be_updated(now) || cache_Az.is_to_be_updated(now) || cache_Alt.is_to_be_updated(now) || cache_slewstatus.is_to_be_updated(now) || cache_Tracking.is_to_be_updated(now) || cache_status.is_to_be_updated(now) || cache_siderealtime.is_to_be_updated(now))
                            {
                                // One write carries both queries and the ACK byte (6); the answers are
                                // read back in the same order: Ginfo and GS terminated by '#', then
                                // one raw tracking byte.
                                String query_string = ":Ginfo#:GS#" + (Char)6;
                                // The entries of the type array must match, one per answer, the
                                // commands in query_string, or later answers are read as the wrong
                                // fields and the stream falls out of step.
                                string[] answers_array = this.TransmitASCIIReceiveASCIIMultiple(query_string, new int[] { 2, 2, 4 }, true);
                                // The time is taken after the answers arrive, so the cached age counts
                                // from when the values were received, not from when they were
                                // requested.
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGinfoResponse(answers_array[0], now_1);
                                UpdateFromGSResponse(answers_array[1], now_1); // Sidereal time
                                UpdateFromACKResponse(answers_array[2], now_1); // Tracking status
                            
                            }
                        }
                        if (!info_is_available)
                        {// legacy. No Ginfo command:                        
                            if (cache_RA.is_to_be_updated(now) || cache_Dec.is_to_be_updated(now) || cache_Az.is_to_be_updated(now) || cache_Alt.is_to_be_updated(now) || cache_slewstatus.is_to_be_updated(now) || cache_Tracking.is_to_be_updated(now) || cache_status.is_to_be_updated(now) || cache_siderealtime.is_to_be_updated(now))
                            {
                                String query_string = ":GR#:GD#:GZ#:GA#:D#:GS#" + (Char)6;
                                // Seven answers: six '#'-terminated strings (GR, GD, GZ, GA, D, GS)
                                // and one raw byte for the ACK.
                                string[] answers_array = this.TransmitASCIIReceiveASCIIMultiple(query_string, new int[] { 2, 2, 2, 2, 2, 2, 4 }, true);          
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGRResponse(answers_array[0], now_1);  // RA
                                UpdateFromGDResponse(answers_array[1], now_1);  // DEC
                                UpdateFromGZResponse(answers_array[2], now_1);  // AZ
                                UpdateFromGAResponse(answers_array[3], now_1);  // ALT
                                UpdateFromDResponse(answers_array[4] + "#", now_1); // slewing status, compared with its terminator
                                UpdateFromGSResponse(answers_array[5], now_1); // Sidereal time
                                UpdateFromACKResponse(answers_array[6], now_1); // Tracking status
                            }
                        }                
                    }
                    else
                    { // serial. Optimize!

                        if (info_possible)
                        {
                            // Ginfo also carries status and slew status, but only the four coordinates
                            // trigger it; slew status is still polled separately through :D# below.
                            if (cache_RA.is_to_be_updated(now) || cache_Dec.is_to_be_updated(now) || cache_Az.is_to_be_updated(now) || cache_Alt.is_to_be_updated(now))
                            {
                                string answers_array = this.TransmitASCIIReceiveASCII(":Ginfo#", true);
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGinfoResponse(answers_array, now_1);
                            }
                        }
                        else
                        {
                            if (cache_RA.is_to_be_updated(now))
                            {
                                string answer = this.TransmitASCIIReceiveASCII(":GR#", true);
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGRResponse(answer, now_1);  // RA
                            }
                            if (cache_Dec.is_to_be_updated(now))
                            {
                                string answer = this.TransmitASCIIReceiveASCII(":GD#", true);
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGDResponse(answer, now_1);  // DEC
                            }
                            if (cache_Az.is_to_be_updated(now))
                            {
                                string answer = this.TransmitASCIIReceiveASCII(":GZ#", true);
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGZResponse(answer, now_1);  // AZ
                            }
                            if (cache_Alt.is_to_be_updated(now))
                            {
                                string answer = this.TransmitASCIIReceiveASCII(":GA#", true);
                                int now_1 = System.Environment.TickCount;
                                UpdateFromGAResponse(answer, now_1);  // ALT
                            }
                        }
                        if (cache_slewstatus.is_to_be_updated(now))
                        {
                            // The terminator is kept here because UpdateFromDResponse compares against
                            // the full text including '#'.
                            string answer = this.TransmitASCIIReceiveASCII(":D#", false);
                            int now_1 = System.Environment.TickCount;
                            UpdateFromDResponse(answer, now_1); // slewing status
                        }
                        if (cache_Tracking.is_to_be_updated(now))
                        {
                            // The ACK command answers with a single byte and no terminator, so it must
                            // be read with ReceiveByte and not with ReceiveASCII.
                            byte answer = this.TransmitASCIIReceiveByte(((Char)6).ToString());
                            int now_1 = System.Environment.TickCount;
                            UpdateFromACKResponse(Encoding.ASCII.GetString(new byte[] { answer }), now_1); // Tracking status
                        }
                        if (cache_siderealtime.is_to_be_updated(now))
                        {
                            string answer = this.TransmitASCIIReceiveASCII(":GS#", true);
                            int now_1 = System.Environment.TickCount;
                            UpdateFromGSResponse(answer, now_1); // Sidereal time
                        }
                    }
                }

                // Short sleep so the loop does not spin; the real pacing comes from cache_update,
                // because each value is queried only once it is 100 ms old.
                System.Threading.Thread.Sleep(10);
            }
        }

        public MountcylaViaConnectionInfo(string ID_)
        {
            port = new PortCommStringSettings();
            port.port_name = ID_; // This might be a COM port or an IP:Port.
            connected_count = 0;
            comm_estabilished = false;
            this.lock_object = new object();
        }

        /// <summary>
        /// On failure it returns false without starting the updater thread, and comm_estabilished
        /// may still be false. A socket already created is closed.
        /// </summary>
        private bool DoConnect()
        {    // Warning: mount might be already connected and might be already either COMport or IP.
            try
            {
                if (port.is_serial())
                {    //
                    ethernet = false;
                    serial_port = new Serial();
                    serial_port.Port = port.get_com_port_number();
                    serial_port.Connected = true;
                    comm_estabilished = true;
                }
                else
                {
                    ethernet = true;
                    String server_name = port.get_ip_address();
                    int tcp_port = port.get_tcp_port();
                    ip_port = new TcpClient();
                    // The timeouts are set after Connect, so they apply only to later reads and
                    // writes and not to the connect attempt.
                    ip_port.Connect(server_name, tcp_port);
                    ip_port.ReceiveTimeout = 10000;  // 10 s
                    ip_port.SendTimeout = 10000;
                    ip_port_stream = ip_port.GetStream();
                    comm_estabilished = true;
                }
                // must_exit has to be cleared before the thread starts, otherwise a thread started
                // again after a disconnect would exit at once.
                must_exit = false;
                updaterThread = new System.Threading.Thread(() =>
                {
                    // A link that fails or closes ends the updater, not the whole process; the
                    // driver's calls then query the mount themselves once the cached values expire.
                    try
                    {
                        ConnectionCacheAutoUpdater();
                    }
                    catch (Exception)
                    {
                    }
                }); // Auto-update of the cache.
                // A background thread, so a client that exits without disconnecting is not kept alive.
                updaterThread.IsBackground = true;
                updaterThread.Start();
                return true;
            }
            catch (Exception)
            {
                if (ethernet && (ip_port != null))
                    ip_port.Close();
                return false;
            }
        }
        private void DoDisconnect()
        { // Warning: mount could be connected from other instances of the driver.
            if (comm_estabilished)
            {
                // The updater thread is stopped and joined before the port is closed, so it is not
                // in the middle of a transaction on a closed port.
                must_exit = true;
                updaterThread.Join();
                if (ethernet)
                {
                    ip_port.Close();
                    comm_estabilished = false;
                }
                else
                {
                    serial_port.Connected = false;
                    comm_estabilished = false;
                }
            }
        }

        /// <summary>
        /// Only the first successful Connect opens the port; later calls just increase the count.
        /// The count increases only when DoConnect succeeds.
        /// </summary>
        public bool Connect()
        {
            if (connected_count > 0)
            {
                connected_count++;
                return true; // Already connected.
            }
            else
                if (DoConnect() == true)
            {
                connected_count++;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Calls without a matching Connect are ignored once the count is 0; the port closes only
        /// when the last user disconnects.
        /// </summary>
        public void Disconnect()
        {
            if (connected_count > 0)
            {
                connected_count--;
                if (connected_count == 0)
                    DoDisconnect();
            }
        }

        // Warning: mount (especially the ethernet one) might be already [dis]connected.
        private void SendByte(byte value)
        {
            if (!comm_estabilished)
                throw new NotConnectedException();

            if (ethernet)
            {
                ip_port_stream.WriteByte(value);
            }
            else
            {
                byte[] data = { value };
                serial_port.TransmitBinary(data);
            }
        }
        private byte ReceiveByte()
        {
            if (!comm_estabilished)
                throw new NotConnectedException();

            if (ethernet)
            {
                int b = ip_port_stream.ReadByte();
                // ReadByte returns -1 at end of stream, which means the mount closed the socket.
                if (b < 0)
                    throw new DriverException("Can't read bytes from socket");
                else
                    return (byte)b;
            }
            else
            {
                return serial_port.ReceiveByte();
            }
        }
        private void Transmit(byte[] s)
        {
            if (!comm_estabilished)
                throw new NotConnectedException();

            if (ethernet)
            {
                ip_port_stream.Write(s, 0, s.Length);
            }
            else
            {
                serial_port.TransmitBinary(s);
            }
        }
        private byte[] ReceiveTerminated(byte terminator)
        {
            if (!comm_estabilished)
                throw new NotConnectedException();

            if (ethernet)
            {
                List<byte> bl = new List<byte>();
                try
                {
                    byte b;
                    do
                    {
                        // Reads one byte at a time until the terminator arrives; the terminator
                        // stays in the returned array.
                        int i = ip_port_stream.ReadByte();
                        if (i < 0)
                            throw new DriverException("Can't read bytes from socket");
                        else
                            b = (byte)i;
                        bl.Add(b);
                    } while (b != terminator);
                }
                catch (System.IO.IOException e)
                {
                    throw new DriverException("Can't read bytes from socket: System.IO.IOException " + e.Message);
                }
                return bl.ToArray();
            }
            else
            {
                byte[] terminators = { terminator };
                return serial_port.ReceiveTerminatedBinary(terminators);
            }
        }

        private string ReceiveASCII(char terminator)
        {
            byte[] term_array = Encoding.ASCII.GetBytes(terminator.ToString());
            // The terminator must map to exactly one ASCII byte.
            if (term_array.Length != 1)
            { throw new InvalidOperationException("Invalid terminator"); }
            byte[] answer = ReceiveTerminated(term_array[0]);
            return Encoding.ASCII.GetString(answer);
        }
        /// <summary>
        /// The terminating 'L' or 'S' is consumed but not included in the returned string, so the
        /// caller cannot tell which one ended the reply.
        /// </summary>
        private string ReceiveASCII_LP()
        { // receive terminated by either L or S.
            string ret = "";
            while (true)
            {
                byte c = ReceiveByte();
                if (c == 'L') break;
                if (c == 'S') break;
                ret += (char)c;
            }
            return ret;
        }
        private bool RemoveTerminator(ref string s, char terminator)
        { //Return true if there was a terminator and it is removed in s, false otherwise.
            if (s.Length < 1) return false;
            if (s[s.Length - 1] == terminator)
            {
                s = s.Substring(0, s.Length - 1);
                return true;
            }
            return false;
        }
        private string ReceiveASCIIRemoveTerminator(char terminator)
        {
            string s = ReceiveASCII(terminator);
            bool check = RemoveTerminator(ref s, terminator);
            // A reply without the expected terminator at the end becomes "" instead of partial
            // text.
            if (check) return s;
            return "";
        }

        ///<summary>
        ///Send a string (ascii) to the mount; no answer expected.
        ///A mutual exclusion system ensures that only one transaction is possible at a given time. Other threads of the same software will wait for that transaction to finish.
        ///</summary>
        public void TransmitASCIINoAnswer(string s)
        {
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
            }
        }

        ///<summary>
        ///Send a string (ascii, one character) to the mount and receive one char.
        ///A mutual exclusion system ensures that only one transaction is possible at a given time. Other threads of the same software will wait for that transaction to finish.
        ///</summary>
        public byte TransmitASCIIReceiveByte(string s)
        {
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
                return this.ReceiveByte();
            }
        }

        ///<summary>
        ///Send a string (ascii) to the mount.
        ///Receive a one char answer.
        ///If the answer char is not '0', receive an extra ascii answer until a terminator char is found (this is used with the Meade/LX200/etc protocol for commands that have optional answers).
        ///A mutual exclusion system ensures that only one transaction is possible at a given time. Other threads of the same software will wait for that transaction to finish.
        ///</summary>
        public string TransmitASCIIReceiveConditionalASCII(string s, out byte answer, bool remove_terminator)
        {
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
                answer = this.ReceiveByte();
                // If the first byte is '0' nothing more is read; any other byte is followed by a
                // '#'-terminated string. The first byte is not part of the returned string.
                if (answer != '0') return remove_terminator ? this.ReceiveASCIIRemoveTerminator('#') : this.ReceiveASCII('#');
                else
                    return "";
            }
        }

        /// <summary>
        ///Send a string (ascii) to the mount.
        ///Receive an ascii terminated answer. Remove the terminating '#' char if remove_terminator is true.
        ///A mutual exclusion system ensures that only one transaction is possible at a given time. Other threads of the same software will wait for that transaction to finish.
        /// </summary>
        public string TransmitASCIIReceiveASCII(string s, bool remove_terminator)
        {
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
                return remove_terminator ? this.ReceiveASCIIRemoveTerminator('#') : this.ReceiveASCII('#');
            }
        }
        private string[] TransmitASCIIReceiveASCIIMultiple(string s, int[] answers_type, bool remove_terminator)
        {
            int num_answers = answers_type.Length;
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            string[] answersString = new string[num_answers];
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
                for (int i = 0; i < num_answers; i++)
                {
                    switch (answers_type[i])
                    {
                        // Types 1 and 4 are both read as a single raw byte with no terminator.
                        case 1: // CHAR type
                        case 4: // BOOL type
                            byte answerCh = ReceiveByte();
                            answersString[i] = Encoding.ASCII.GetString(new byte[] { answerCh });
                            break;
                        case 2: // ASCII without value-number leading
                            answersString[i] = remove_terminator ? this.ReceiveASCIIRemoveTerminator('#') : this.ReceiveASCII('#');
                            break;
                        case 3: // ASCII with value-number leading
                            byte answerByte = ReceiveByte();
                            // With type 3 the leading byte is kept at the front of the answer
                            // text, unlike TransmitASCIIReceiveConditionalASCII.
                            if (answerByte != '0') answersString[i] = Encoding.ASCII.GetString(new byte[] { answerByte }) + (remove_terminator ? this.ReceiveASCIIRemoveTerminator('#') : this.ReceiveASCII('#'));
                            else
                                answersString[i] = Encoding.ASCII.GetString(new byte[] { answerByte });
                            break;
                        // An unknown type reads nothing and leaves that answer null.
                        default:
                            break;
                    } // switch                         
                } //for
            }
            return answersString;
        }
        public string TransmitASCIIReceiveASCII_LP(string s)
        {
            byte[] asciiBytes = Encoding.ASCII.GetBytes(s);
            lock (lock_object) // Get the lock. Other thread using this driver will block here if they try to use this function and a previous transaction with the telescope is underway.
            {
                this.Transmit(asciiBytes);
                return ReceiveASCII_LP();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Disconnects whatever the reference count is, ignoring any other instances that
                // still share this connection.
                if (disposing && connected_count > 0)
                    DoDisconnect();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Holds one value from the mount with the tick count at which it was stored. Before the
        /// first store_value the time is 0 and valid is false, so is_to_be_updated returns true at
        /// once.
        /// </summary>
        public class Cached_Value
        {
            private bool valid;
            private int time_ms;
            private double value;
            public bool is_valid(int time)
            {
                // TickCount wraps around; the unsigned cast of the difference keeps the age
                // correct across the wrap, e.g. time_ms = int.MaxValue - 50 and time =
                // int.MinValue + 49 give an age of 100 ms.
                if ((uint)(time - time_ms) >= cache_timeout)
                {
                    // Once expired, the value stays invalid until the next store_value, even if it
                    // is queried with an older time.
                    valid = false;
                }
                return valid;
            } // Get info on whether the cached value is still recent enough.
            public bool is_to_be_updated(int time)
            { // Unsigned arithmetic.
                // Refresh after 100 ms (cache_update) while readers accept values up to 500 ms old
                // (cache_timeout), so the updater normally renews a value well before readers see
                // it as stale.
                return (((uint)(time - time_ms) >= cache_update) || !valid);
            } // Get info on whether it's the right time to update the cached value.
            public void store_value(double v, int time)
            {
                valid = true;
                time_ms = time;
                value = v;
            }
            public void invalidate()
            {
                valid = false;
            }
            public Double get_value()
            {
                return value;
            }
            public Double get_value_and_time(out int time)
            {
                time = time_ms;
                return value;
            }
        }

    } // Class MountcylaVia_Connection_Info.

    //
    // Settings for a port (either ethernet or serial) with methods to read and update them.
    //
    public class PortCommStringSettings
    {
        public string port_name = ""; // either comX or ip:port
        public bool is_serial()
        {
            // Port names shorter than 3 characters make Substring throw. The check is
            // case-sensitive, so "com3" is treated as a network address.
            return (port_name.Substring(0, 3) == "COM");
        }
        public string get_com_port()
        {
            if (is_serial()) return port_name;
            else return "";
        }
        public int get_com_port_number()
        {
            Int32 val;
            // A COM name without a valid number gives port number 0.
            if (is_serial() && Int32.TryParse(port_name.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                return val;
            else
                return 0;
        }
        public string get_ip_address()
        {
            if (is_serial()) return "";
            else
            { // strip the ":" and the port number.
                int pos = port_name.IndexOf(':');
                if (pos >= 0) return port_name.Substring(0, pos);
                else
                    return port_name;
            }
        }
        public int get_tcp_port()
        {
            if (is_serial()) return 0; // not valid. We return 0
            else
            {
                if (port_name.IndexOf(':') >= 0)
                {
                    Int32 val;
                    if (Int32.TryParse(port_name.Substring(port_name.IndexOf(":") + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                        return val;
                    else
                        return 3490;
                }
                return 3490;
            }
        }
        public bool set_com_port(string port_name_)
        {
            if (port_name_.Substring(0, 3) != "COM") return false;
            port_name = port_name_;
            return true;
        }
        public bool set_com_port_number(int com_port_number)
        {
            port_name = "COM" + com_port_number.ToString(CultureInfo.InvariantCulture);
            return true;
        } // set the com port number and return true if sucessful. Update the string representation of the settings.
        public bool set_ip_address(string ip_address, int tcp_port)
        {
            port_name = ip_address + ":" + tcp_port.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    } // Class PortCommStringSettings.

    public static class SharedResources
    { // Static class that hold a single copy of the connection info for each mount in use.
        /// <summary>
        /// There is one shared connection per ID string, so driver instances with the same port
        /// name share the reference count and lock. The dictionary itself is not locked.
        /// </summary>
        private static Dictionary<string, MountcylaViaConnectionInfo> map = (new Dictionary<string, MountcylaViaConnectionInfo>());

        public static MountcylaViaConnectionInfo GetConnectionInfo(string ID)
        {
            if (!map.ContainsKey(ID))
                map.Add(ID, new MountcylaViaConnectionInfo(ID));
            return map[ID];
        }
        /// <summary>
        /// Only checks that the ID is known; the entry is never removed, so the connection info
        /// lasts as long as the process.
        /// </summary>
        public static void ReleaseConnectionInfo(String ID)
        {
            if (!map.ContainsKey(ID))
                throw new DriverException("cylaVia ASCOM driver internal error 0001");
        }

        // Lock (synchronization) objects. There is a lock for each mount.
        // We put them here because they need to persist across instances of the driver.
        private static Dictionary<ulong, object> lock_map_operation = new Dictionary<ulong, object>();

        /// <summary>
        /// A lock object is created on first request and kept for the process lifetime, so every
        /// caller with the same mount_id gets the same object.
        /// </summary>
        public static object GetLockOperation(ulong mount_id)
        {
            object operation_lock;
            if (!lock_map_operation.TryGetValue(mount_id, out operation_lock))
            {
                operation_lock = new object();
                lock_map_operation.Add(mount_id, operation_lock);
            }
            return operation_lock;
        }
        private static Dictionary<ulong, mount_shared_flags> mount_shared_settings_dictionary = new Dictionary<ulong, mount_shared_flags>();
        public class mount_shared_flags
        {
            public bool moving_axis_ew = false;
            public bool moving_axis_ns = false;
        }

        /// <summary>
        /// Flags are created on first request and shared by every driver instance using the same
        /// mount_id.
        /// </summary>
        public static mount_shared_flags GetMountSharedFlags(ulong mount_id)
        {
            mount_shared_flags flags;
            if (!mount_shared_settings_dictionary.TryGetValue(mount_id, out flags))
            {
                flags = new mount_shared_flags();
                mount_shared_settings_dictionary.Add(mount_id, flags);
            }
            return flags;
        }


    }

}

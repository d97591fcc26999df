// Stands in for the ASCOM Platform (outside code that can't be had on these machines):
// a serial port where COM<n> is the file named "COM<n>" in the current directory,
// for example a link to a pty made by socat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ASCOM.Utilities
{
    /// <summary>
    /// Byte stream to the file "COM&lt;Port&gt;" in the current directory; reads block until a byte
    /// arrives and throw at the end of the stream. The file is opened twice, read-only and
    /// write-only, because Mono's FileStream shares one buffer between reads and writes and
    /// replays stale bytes when they interleave on a non-seekable file such as a pty. A pty must be
    /// in raw mode without echo (socat pty,link=COM3,raw,echo=0 ...); no baud rate or timeout applies.
    /// </summary>
    public class Serial : IDisposable
    {
        /// <summary>
        /// Read side of the open port, or null when not connected.
        /// </summary>
        private FileStream reader;

        /// <summary>
        /// Write side of the open port, or null when not connected.
        /// </summary>
        private FileStream writer;

        /// <summary>
        /// Number n of the port COMn.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Connection state; setting true opens the port, false closes it.
        /// </summary>
        public bool Connected
        {
            get
            {
                return (reader != null);
            }
            set
            {
                if (value && (reader == null))
                {
                    string path = Path.Combine(Directory.GetCurrentDirectory(), "COM" + Port);
                    if (!File.Exists(path))
                    {
                        throw (new DriverException("Serial port COM" + Port + " not found (" + path + ")"));
                    }
                    writer = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                    try
                    {
                        reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    }
                    catch
                    {
                        writer.Dispose();
                        writer = null;
                        throw;
                    }
                }
                else if (!value && (reader != null))
                {
                    reader.Dispose();
                    writer.Dispose();
                    reader = null;
                    writer = null;
                }
            }
        }

        /// <summary>
        /// Names "COM&lt;n&gt;" of the ports present in the current directory, by number.
        /// </summary>
        public string[] AvailableCOMPorts
        {
            get
            {
                Regex pattern = new Regex(@"^COM[0-9]+$");
                IEnumerable<string> names = Directory.GetFileSystemEntries(Directory.GetCurrentDirectory())
                    .Where(p => !Directory.Exists(p))
                    .Select(p => Path.GetFileName(p))
                    .Where(n => pattern.IsMatch(n));
                return (names.OrderBy(n => long.Parse(n.Substring(3))).ToArray());
            }
        }

        /// <summary>
        /// Writes the bytes and flushes them to the port.
        /// </summary>
        public void TransmitBinary(byte[] data)
        {
            CheckConnected();
            writer.Write(data, 0, data.Length);
            writer.Flush();
        }

        /// <summary>
        /// Reads one byte, waiting until one arrives.
        /// </summary>
        public byte ReceiveByte()
        {
            int b;
            try
            {
                CheckConnected();
                b = reader.ReadByte();
            }
            catch (IOException e)
            {
                throw (new DriverException("Serial port COM" + Port + " read failed: " + e.Message));
            }
            if (b < 0)
            {
                throw (new DriverException("Serial port COM" + Port + " reached the end of the stream"));
            }
            return ((byte)b);
        }

        /// <summary>
        /// Reads until the terminator sequence has arrived; returns all bytes read, terminator included.
        /// </summary>
        public byte[] ReceiveTerminatedBinary(byte[] terminator)
        {
            List<byte> received = new List<byte>();
            int n = terminator.Length;
            do
            {
                received.Add(ReceiveByte());
            }
            while ((n > 0) && !((received.Count >= n) && received.Skip(received.Count - n).SequenceEqual(terminator)));
            return (received.ToArray());
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        public void Dispose()
        {
            Connected = false;
        }

        /// <summary>
        /// Throws NotConnectedException when the port is closed.
        /// </summary>
        private void CheckConnected()
        {
            if (reader == null)
            {
                throw (new NotConnectedException());
            }
        }
    }
}

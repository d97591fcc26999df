using System;
using System.Globalization;

namespace ASCOM.sollavan
{
    /// <summary>
    /// Firmware versions packed into one 64 bit value: major in bits 32-47, minor in bits 16-31
    /// and sub in bits 0-15, so comparing two packed values compares the versions.
    /// </summary>
    public static class Version_management
    {
        /// <summary>
        /// packs major.minor.sub into one comparable value
        /// </summary>
        public static UInt64 CreateVersion(int major, int minor, int sub)
        {
            return (((UInt64)(ushort)major << 32) | ((UInt64)(ushort)minor << 16) | (ushort)sub);
        }

        /// <summary>
        /// major part of a packed version
        /// </summary>
        public static int VersionMajor(UInt64 version)
        {
            return ((int)((version >> 32) & 0xFFFF));
        }

        /// <summary>
        /// minor part of a packed version
        /// </summary>
        public static int VersionMinor(UInt64 version)
        {
            return ((int)((version >> 16) & 0xFFFF));
        }

        /// <summary>
        /// sub part of a packed version
        /// </summary>
        public static int VersionSub(UInt64 version)
        {
            return ((int)(version & 0xFFFF));
        }

        /// <summary>
        /// reads "major.minor.sub" from the reply of :GVN#, a trailing '#' allowed; returns 0 when
        /// it does not parse. A simulated mount reports itself by text after the version numbers
        /// (for example "2.16.0 sim"), so is_simulated is true exactly when such text follows.
        /// </summary>
        public static UInt64 ParseVersionString(string reply, out bool is_simulated)
        {
            is_simulated = false;
            string s = reply.Trim().TrimEnd('#').Trim();
            int end = 0;
            while ((end < s.Length) && (char.IsDigit(s[end]) || (s[end] == '.')))
            {
                end++;
            }
            string[] parts = s.Substring(0, end).Split('.');
            int major, minor, sub;
            if ((parts.Length != 3) ||
                !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major) ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor) ||
                !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out sub))
            {
                return (0);
            }
            is_simulated = (s.Substring(end).Trim().Length > 0);
            return (CreateVersion(major, minor, sub));
        }
    }
}

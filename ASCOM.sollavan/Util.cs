using System;
using System.Globalization;

namespace ASCOM.sollavan
{
    /// <summary>
    /// Conversions between numbers and the LX text values of the mount protocol, such as
    /// "12:30:36.00" for hours or "-05*30:00.0" for degrees.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// turns an LX text value into a number: with separators (e.g. ":*ß") a sign, then hours
        /// or degrees, minutes and seconds, each field possibly with decimals and a missing field
        /// taken as 0; with "" a plain number such as "+0123.4"
        /// </summary>
        /// <exception cref="DriverException">the text is no such value</exception>
        public static double DecodeLXString(string s, string separators)
        {
            string text = s.Trim();
            double sign = 1.0;
            if (separators.Length > 0 && text.Length > 0 && (text[0] == '+' || text[0] == '-'))
            {
                sign = (text[0] == '-') ? -1.0 : 1.0;
                text = text.Substring(1);
            }
            string[] fields = (separators.Length > 0) ? text.Split(separators.ToCharArray()) : new string[] { text };
            double value = 0.0;
            double unit = 1.0;
            if (fields.Length > 3)
            {
                throw (new DriverException("Invalid LX value \"" + s + "\""));
            }
            foreach (string field in fields)
            {
                double f;
                if (!double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    throw (new DriverException("Invalid LX value \"" + s + "\""));
                }
                value += f * unit;
                unit /= 60.0;
            }
            return (sign * value);
        }

        /// <summary>
        /// writes a number as an LX text value: first field zero-padded to digits, separators[0]
        /// and separators[1] after the first and second fields, seconds with the given decimals,
        /// a leading '+' or '-' when sign is true; rounding carries into minutes and degrees
        /// </summary>
        public static string EncodeLXString(double value, string separators, bool sign, int digits, int decimals)
        {
            long scale = 1;
            for (int i = 0; i < decimals; i++)
            {
                scale *= 10;
            }
            long total = (long)Math.Round(Math.Abs(value) * 3600.0 * scale, MidpointRounding.AwayFromZero);
            long first = total / (3600 * scale);
            long minutes = (total / (60 * scale)) % 60;
            long seconds = total % (60 * scale);
            string str = sign ? ((value < 0.0 && total != 0) ? "-" : "+") : "";
            str += first.ToString(new string('0', digits), CultureInfo.InvariantCulture) + separators[0];
            str += minutes.ToString("00", CultureInfo.InvariantCulture) + separators[1];
            str += (seconds / scale).ToString("00", CultureInfo.InvariantCulture);
            if (decimals > 0)
            {
                str += "." + (seconds % scale).ToString(new string('0', decimals), CultureInfo.InvariantCulture);
            }
            return (str);
        }
    }
}

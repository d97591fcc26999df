/*
 * Implements Iixbevan_proprietary by turning each call into an Action on an ITelescopeV3 driver,
 * naming the operation with an i10m_ string and packing the arguments into one parameter string.
 * Several arguments or results are joined with escape_strarray_to_string and split with
 * unescape_string_to_strarray, which end each element with '|' and escape with '\'. Byte data is
 * first turned into printable text by escape_comm_string and decoded back by unescape_comm_string.
 * Boolean results are true only when the driver returns exactly "True", and numeric results fall
 * back to a default when the reply does not parse.
 */
using ASCOM.DeviceInterface;
using System.Collections.Generic;

namespace ASCOM.sollavan.auxiliary
{
    using System;
    using System.Linq;

    // This class accesses the 10 micron functions through the actions of the telescope driver
    // That is, useful when this is used from a different assembly (or machine).
    public class AccessProprietarycylaViaThroughAction : Iixbevan_proprietary
    {
        /// <summary>
        /// Driver that receives every Action call; it is set once by the constructor and used
        /// unchanged afterwards.
        /// </summary>
        private ITelescopeV3 scope;

        bool is_hex_digit(char c)
        {
            if (c >= '0' && c <= '9')
                return true;
            if (c >= 'a' && c <= 'f')
                return true;
            if (c >= 'A' && c <= 'F')
                return true;
            return false;
        }

        /// <summary>
        /// Returns the value 0 to 15 of a hex digit in either case, so 'b' gives 11; any other
        /// character yields 0, which is why callers check is_hex_digit first.
        /// </summary>
        int get_hex_digit(char c)
        {
            if (c >= '0' && c <= '9')
                return (c - '0');
            if (c >= 'A' && c <= 'F')
                return (c - 'A')+10;
            if (c >= 'a' && c <= 'f')
                return (c - 'a')+10;
            return 0;
        }

        /// <summary>
        /// Escapes bytes from offset up to offset+count into printable text. '$' doubles to "$$",
        /// while '#', ',', control bytes 0 to 31 and bytes 127 and above become '$' plus two
        /// lowercase hex digits. So bytes 0x41 0x2C 0x24 give "A$2c$$".
        /// </summary>
        string escape_comm_string(byte[] s, int offset, int count)
        {
            string r = "";

            for (int i=offset; i<offset+count; ++i)
            {
                byte b = s[i];
                if (b == '$')
                    r += "$$";
                else if (b == '#' || b == ',' || b <= 31 || b >= 127)
                    r += "$" + b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture);
                else
                    r += (char)b;
            }

            return r;
        }

        string escape_comm_string(byte[] s)
        {
            return escape_comm_string(s, 0, s.Count());
        }

        /// <summary>
        /// Reverses escape_comm_string: "$$" gives '$', "$" plus two hex digits gives one byte, and
        /// printable characters other than '#' and ',' pass through. valid_unescape becomes false
        /// on a trailing '$', a non-hex digit after '$', or a disallowed raw character. A bad
        /// escape stops decoding and returns the bytes gathered so far.
        /// </summary>
        byte[] unescape_comm_string(string s, out bool valid_unescape)
        {
            valid_unescape = true;

            List<byte> r = new List<byte>();

            int len = s.Length;
            for (int i=0; i<len; ++i)
            {
                char c = s[i];
                if (c == '$')
                {
                    ++i;
                    if (i >= len)
                    {
                        valid_unescape = false;
                        return r.ToArray();
                    }
                    if (s[i] == '$')
                        r.Add((byte)'$');
                    else
                    {
                        if (is_hex_digit(s[i]) == false)
                        {
                            valid_unescape = false;
                            return r.ToArray();
                        }
                        int this_digit = get_hex_digit(s[i]);

                        ++i;
                        if (i >= len)
                        {
                            valid_unescape = false;
                            return r.ToArray();
                        }
                        if (is_hex_digit(s[i]) == false)
                        {
                            valid_unescape = false;
                            return r.ToArray();
                        }
                        int next_digit = get_hex_digit(s[i]);

                        // The high digit comes first, so "$4a" gives 4*16+10 = 74.
                        r.Add((byte)(next_digit+(this_digit*16)));
                    }
                }
                else if (s[i] > 31 && s[i]<127 && s[i] != '#' && s[i] != ',')
                    r.Add((byte)s[i]);
                else
                {
                    valid_unescape = false;

                    // It is invalid, but we do add it to avoid even more confusion
                    r.Add((byte)s[i]);
                }
            }

            return r.ToArray();
        }

        /// <summary>
        /// Appends '|' after each element and puts '\' before any '|' or '\' inside it. So {"a|b",
        /// "c"} becomes "a\|b|c|", and an empty array gives "".
        /// </summary>
        string escape_strarray_to_string(string[] sa)
        {
            string r = "";

            foreach (string s in sa)
            {
                foreach (char c in s)
                {
                    if (c == '|')
                        r += "\\|";
                    else if (c == '\\')
                        r += "\\\\";
                    else
                        r += c;
                }

                r += "|";
            }

            return r;
        }

        /// <summary>
        /// A '\' makes the next character literal, and each unescaped '|' ends an element.
        /// Characters after the last unescaped '|' are not returned, so "x|y" yields only {"x"}.
        /// </summary>
        string[] unescape_string_to_strarray(string r)
        {
            List<string> res = new List<string>();

            string s = "";
            bool escaped = false;

            foreach (char c in r)
            {
                if (escaped)
                {
                    s += c;
                    escaped = false;
                }
                else if (c == '|')
                {
                    res.Add(s);
                    s = "";
                }
                else if (c == '\\')
                    escaped = true;
                else
                    s += c;
            }

            return res.ToArray();
        }

        public AccessProprietarycylaViaThroughAction(ITelescopeV3 scope_)
        {
            scope = scope_;
        }

        public bool HasProperties()
        {
            return scope.Action("i10m_HasProperties","")=="True";
        }

        public string[] GetProperty(string property_name)
        {
            return unescape_string_to_strarray(scope.Action("i10m_GetProperty", property_name));
        }

        public string[] GetNextProperty(out string property_name)
        {
            // The first element of the reply is the property name and the rest are its values. So
            // "name|v1|v2|" yields name and {"v1","v2"}. The reply therefore needs at least one
            // element.
            string[] ret_values = unescape_string_to_strarray(scope.Action("i10m_GetNextProperty", ""));
            property_name = ret_values[0];
            string[] property_values = new string[ret_values.Count() - 1];
            Array.Copy(ret_values, 1, property_values, 0, ret_values.Count() - 1);
            return property_values;
        }

        public bool ReadProperties()
        {
            return scope.Action("i10m_ReadProperties","")=="True";
        }

        public void ResetProperties()
        {
            scope.Action("i10m_ResetProperties","");
        }

        public bool SetProperty(string property_name, string property_value)
        {
            // Name and value travel as one string, so "n" and "v" are sent as "n|v|".
            string v = escape_strarray_to_string(new string[] { property_name, property_value });
            return scope.Action("i10m_SetProperty", v) == "True";
        }

        public string GetConnectedMountName()
        {
            return scope.Action("i10m_GetConnectedMountName","");
        }

        public string GetConnectedPortName()
        {
            return scope.Action("i10m_GetConnectedPortName","");
        }

        public string GetConnectedVersion()
        {
            return scope.Action("i10m_GetConnectedVersion","");
        }

        public UInt64 GetConnectedVersion64()
        {
            UInt64 ret;
            // Any reply that is not an unsigned 64-bit integer, such as an empty string, gives 0.
            if ( UInt64.TryParse(scope.Action("i10m_GetConnectedVersion64",""), out ret ) == false )
                ret = 0;
            return ret;
        }

        public bool HasLANConfig()
        {
            return scope.Action("i10m_HasLANConfig", "") == "True";
        }

        public bool HasWLANConfig()
        {
            return scope.Action("i10m_HasWLANConfig", "") == "True";
        }

        public int AllocateBuffer()
        {
            int res;
            // -1 tells the caller that the reply was not an integer.
            if (Int32.TryParse(scope.Action("i10m_AllocateBuffer", ""), out res) == false)
                return -1;
            return res;
        }

        public bool DeleteBuffer(int buffer_id)
        {
            return scope.Action("i10m_DeleteBuffer",buffer_id.ToString())=="True";
        }

        public bool ReadBuffer(int buffer_id, int start, int size, out byte[] buffer)
        {
            // Id, start and size are sent as decimal text in one '|'-terminated string.
            string param = escape_strarray_to_string(new string[] { buffer_id.ToString(), start.ToString(), size.ToString() });
            string res = scope.Action("i10m_ReadBuffer",param);
            string[] res_array = unescape_string_to_strarray(res);
            // It is locally interpreted as an array of strings which needs to consist of two elements:
            //  - a bool value indicating success
            //  - the data escaped
            if (res_array.Count() != 2)
            {
                buffer = new byte[0];
                return false;
            }
            // The data is decoded even when the driver reports failure, so buffer holds whatever
            // bytes came back. A malformed escape makes the result false whatever the success flag
            // says.
            bool success = res_array[0] == "True";
            bool valid_unescape;
            buffer = unescape_comm_string(res_array[1], out valid_unescape);
            if (valid_unescape == false)
                return false;
            return success;
        }

        public bool WriteBuffer(int buffer_id, int start, byte[] data, int offset, int count)
        {
            // The whole data array is escaped, and offset and count are sent alongside it as
            // separate fields.
            string param = escape_strarray_to_string(new string[] { buffer_id.ToString(), start.ToString(), escape_comm_string(data), offset.ToString(), count.ToString() } );
            return scope.Action("i10m_WriteBuffer",param)=="True";
        }

        public bool SetBinaryProperty(string property_name, byte[] data)
        {
            // The binary data is escaped to printable text first and then packed together with the
            // name.
            string param = escape_strarray_to_string(new string[] { property_name, escape_comm_string(data) });
            return scope.Action("i10m_SetBinaryProperty", param) == "True";
        }

        public bool GetBinaryProperty(string property_name, out byte[] data)
        {
            string res = scope.Action("i10m_GetBinaryProperty", property_name);
            string[] res_array = unescape_string_to_strarray(res);
            // It is locally interpreted as an array of strings which needs to consist of two elements:
            //  - a bool value indicating success
            //  - the data escaped
            if (res_array.Count() != 2)
            {
                data = new byte[0];
                return false;
            }
            // Decoding follows ReadBuffer: the reply must split into exactly two elements, and an
            // invalid escape overrides a true flag.
            bool success = res_array[0] == "True";
            bool valid_unescape;
            data = unescape_comm_string(res_array[1], out valid_unescape);
            if (valid_unescape == false)
                return false;
            return success;
        }

        public bool SetAddress(string address)
        {
            // The address string is passed unchanged as the action parameter.
            return scope.Action("i10m_SetAddress", address) == "True";
        }
    }
}

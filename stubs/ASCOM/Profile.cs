// Stands in for the ASCOM Platform (outside code that can't be had on these machines):
// the driver profile store, kept in the current user's registry (on Mono: ~/.mono/registry).
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    /// <summary>
    /// Per-driver settings store under HKCU\Software\ASCOM\&lt;DeviceType&gt; Drivers\&lt;driverId&gt;\&lt;subkey&gt;.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Device type whose drivers are addressed, e.g. "Telescope"; must be set before any other call.
        /// </summary>
        public string DeviceType { set; get; }

        /// <summary>
        /// Tells whether the driver has a key in the store.
        /// </summary>
        public bool IsRegistered(string driverId)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DriverKeyPath(driverId)))
            {
                return (key != null);
            }
        }

        /// <summary>
        /// Creates the driver key and stores the description as its default value.
        /// </summary>
        public void Register(string driverId, string description)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DriverKeyPath(driverId)))
            {
                key.SetValue("", description);
            }
        }

        /// <summary>
        /// Deletes the driver key with all its values and subkeys.
        /// </summary>
        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKeyPath(driverId), false);
        }

        /// <summary>
        /// Reads a value, or returns the default when the key or the value is missing.
        /// </summary>
        public string GetValue(string driverId, string name, string subkey, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath(driverId, subkey)))
            {
                object value = (key == null) ? null : key.GetValue(name);
                return ((value == null) ? defaultValue : value.ToString());
            }
        }

        /// <summary>
        /// Writes a value, creating the driver key and the subkey when needed.
        /// </summary>
        public void WriteValue(string driverId, string name, string value, string subkey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(driverId, subkey)))
            {
                key.SetValue(name, value ?? "");
            }
        }

        /// <summary>
        /// Path of the driver key below HKCU.
        /// </summary>
        private string DriverKeyPath(string driverId)
        {
            if (string.IsNullOrEmpty(DeviceType))
            {
                throw (new ValueNotSetException("Profile.DeviceType"));
            }
            if (string.IsNullOrEmpty(driverId))
            {
                throw (new InvalidValueException("Profile: empty driver id"));
            }
            return (@"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId);
        }

        /// <summary>
        /// Path of the driver key or of one of its subkeys below HKCU.
        /// </summary>
        private string KeyPath(string driverId, string subkey)
        {
            string path = DriverKeyPath(driverId);
            return (string.IsNullOrEmpty(subkey) ? path : (path + @"\" + subkey));
        }
    }
}

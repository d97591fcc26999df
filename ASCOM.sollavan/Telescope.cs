using ASCOM;
using ASCOM.Astrometry;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Collections.Concurrent;

namespace ASCOM.sollavan
{
    //
    // Your driver's DeviceID is ASCOM.sollavan.Telescope
    //
    // The Guid attribute sets the CLSID for ASCOM.sollavan.Telescope
    // The ClassInterface/None attribute prevents an empty interface called
    // _sollavan from being created and used as the [default] interface
    //

    /// <summary>
    /// ASCOM Telescope Driver for sollavan.
    /// </summary>
    [Guid("E6CA4382-5634-4C6A-BBF9-282960597984")]
    [ProgId("ASCOM.sollavan.Telescope")]
    [ServedClassName("cylaVia Mount")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Telescope : ReferenceCountedObjectBase, ITelescopeV3, Iixbevan_proprietary, IDisposable
    {
        /// <summary>
        /// ASCOM DeviceID (COM ProgID) for this driver.
        /// The DeviceID is used by ASCOM applications to load the driver at runtime.
        /// </summary>
        private const string driverId = "ASCOM.sollavan.Telescope";
        /// <summary>
        /// Driver description that displays in the ASCOM Chooser.
        /// </summary>
        private const string driverDescription = "cylaVia Mount";
        private AxisRates[] _axisRates;

        /// <summary>
        /// contains connection
        /// </summary>
        private MountcylaViaConnectionInfo connection;

        /// <summary>
        /// reference to connection counting is valid
        /// </summary>
        private bool connection_reference_valid;

        /// <summary>
        /// communications are open
        /// </summary>
        private bool communication_is_open;

        /// <summary>
        /// type of mount - as per documentation
        /// </summary>
        private sollavan_type mount_type;

        /// <summary>
        /// name of unknown mount as reported in download
        /// </summary>
        private string mount_type_unknown_mount_name;

        /// <summary>
        /// driver settings, as managed by SetupDialog and profile
        /// </summary>
        private DriverSettings settings;

        /// <summary>
        /// current tracking rate
        /// </summary>
        private ASCOM.DeviceInterface.DriveRates current_tracking_rate;

        /// <summary>
        /// current east/west rate beyond tracking rate
        /// </summary>
        private double current_ra_offset_rate;

        /// <summary>
        /// current north/south rate beyond tracking rate
        /// </summary>
        private double current_dec_offset_rate;

        /// <summary>
        /// maximum slew rate in degrees, calculated at connection time when possible
        /// </summary>
        private int MaxSlewRateDegS;

        /// <summary>
        /// fine tune MaxSlewRateDegS
        /// </summary>
        private double SlewRateFactor;

        /// <summary>
        /// report timeticks when pulse guide starts
        /// </summary>
        private int pulse_guide_start_time;

        /// <summary>
        /// report timeticks when pulse guide stops
        /// </summary>
        private int pulse_guide_duration;

        /// <summary>
        /// residual pulse guide above 999ms for North
        /// </summary>
        private int residual_guide_N;

        /// <summary>
        /// residual pulse guide above 999ms for South
        /// </summary>
        private int residual_guide_S;

        /// <summary>
        /// residual pulse guide above 999ms for East
        /// </summary>
        private int residual_guide_E;

        /// <summary>
        /// residual pulse guide above 999ms for West
        /// </summary>
        private int residual_guide_W;

        /// <summary>
        /// firmware version as BCD encoded 64 bit value
        /// </summary>
        private ulong FirmwareVersion;

        /// <summary>
        /// is this a simulated mount?
        /// </summary>
        private bool is_simulated_mount;

        /// <summary>
        /// whether target coordinates have been set or not (if coordinate conversion is not used)
        /// </summary>
        private bool target_ra_has_been_set;

        /// <summary>
        /// whether target coordinates have been set or not (if coordinate conversion is not used)
        /// </summary>
        private bool target_dec_has_been_set;

        /// <summary>
        /// tells if various commands expect or not a high precision answer
        /// </summary>
        private bool ultra_precision;
        
        /// <summary>
        /// radiants to arcsec
        /// </summary>
        private const double RAD_TO_ARCSEC = (3600.0 * 180.0 / Math.PI);

        /// <summary>
        /// arcsec to radiants
        /// </summary>
        private const double ARCSEC_TO_RAD = (Math.PI / (180.0 * 3600.0));

        /// <summary>
        /// arcsec to hour
        /// </summary>
        private const double ARCSEC_TO_HOUR = (1.0 / (15.0 * 3600.0));

        /// <summary>
        /// arcsec to degrees
        /// </summary>
        private const double ARCSEC_TO_DEG = (1.0 / 3600.0);

        /// <summary>
        /// nominal rate of sidereal tracking arcsec / SI sec
        /// </summary>
        private const double SIDEREAL_TRACKING_RATE_ARCSEC_PER_SI_SEC = 15.0410686;

        /// <summary>
        /// nominal rate of sidereal tracking arcsec / sidereal sec, by definition
        /// </summary>
        private const double SIDEREAL_TRACKING_RATE_ARCSEC_PER_SIDEREAL_SEC = (15.0);

        /// <summary>
        /// conversion from multiples of sidereal rate to arcsec / SI sec
        /// </summary>
        private const double SIDEREAL_MULTIPLE_TO_ARCSEC_PER_SI_SEC = 15.0410686;

        /// <summary>
        /// conversion from arcsec / SI sec to multiples of sidreal rate
        /// </summary>
        private const double ARCSEC_PER_SI_SEC_TO_SIDEREAL_MULTIPLE = 0.06648463793323833;

        /// <summary>
        /// conversion from multiples of sidereal rate to arcsec / SI sec
        /// </summary>
        private const double SIDEREAL_MULTIPLE_TO_ARCSEC_PER_SIDEREAL_SEC = (15.0);

        /// <summary>
        /// conversion from arcsec / SI sec to multiples of sidreal rate
        /// </summary>
        private const double ARCSEC_PER_SIDEREAL_SEC_TO_SIDEREAL_MULTIPLE = 1.0 / 15.0;

        /// <summary>
        /// conversion from SI seconds to sidereal seconds, to fine tune angle and distance rates
        /// </summary>
        private const double ARCSEC_PER_SI_SEC_TO_ARCSEC_PER_SIDEREAL_SEC = 0.9972695689985751;

        /// <summary>
        /// conversion from sidereal seconds to SI seconds, to fine tune angle and distance rates
        /// </summary>
        private const double ARCSEC_PER_SIDEREAL_SEC_TO_ARCSEC_PER_SI_SEC = 1.0027379066666666;

        /// <summary>
        /// identifier of the mount, used to share locks and flags between driver instances
        /// </summary>
        private ulong mount_id;

        /// <summary>
        /// timers resuming pulse guides longer than 999ms
        /// </summary>
        private System.Threading.Timer PulseGuideTimerN;
        private System.Threading.Timer PulseGuideTimerS;
        private System.Threading.Timer PulseGuideTimerE;
        private System.Threading.Timer PulseGuideTimerW;

        /// <summary>
        /// timer polling refraction data
        /// </summary>
        private System.Threading.Timer RefractionUpdateTimer;

        /// <summary>
        /// refraction data read but not yet sent to the mount
        /// </summary>
        private bool last_refraction_pending;

        /// <summary>
        /// date offset used by simulated mounts
        /// </summary>
        private double OADate_offset_simulated;

        /// <summary>
        /// timestamp of the last refraction data read
        /// </summary>
        private DateTime last_refraction_time = DateTime.Now;

        /// <summary>
        /// last refraction pressure read in mbar
        /// </summary>
        private double last_refraction_pressure = -1.0;

        /// <summary>
        /// last refraction temperature read in °C
        /// </summary>
        private double last_refraction_temperature = -1000.0;

        /// <summary>
        /// Initializes a new instance of the <see cref="Telescope"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public Telescope()
        {
            _axisRates = new AxisRates[3];
            _axisRates[0] = new AxisRates(TelescopeAxes.axisPrimary);
            _axisRates[1] = new AxisRates(TelescopeAxes.axisSecondary);
            _axisRates[2] = new AxisRates(TelescopeAxes.axisTertiary);
            settings = new DriverSettings();
            ReadProfile(); // Read device configuration from the ASCOM Profile store
            connection_reference_valid = false;
            PulseGuideTimerN = null;
            PulseGuideTimerS = null;
            PulseGuideTimerE = null;
            PulseGuideTimerW = null;
            RefractionUpdateTimer = null;
            last_refraction_time = DateTime.Now;
        }

        /// <summary>
        /// Destructor to ensure that all timers are correctly disposed
        /// </summary>
        ~Telescope()
        {
            PulseGuideTimerN = null;
            PulseGuideTimerS = null;
            PulseGuideTimerE = null;
            PulseGuideTimerW = null;
            RefractionUpdateTimer = null;
        }

        #region ASCOM Telescope interface public properties

        /// <summary>
        /// Assembly title from the AssemblyTitleAttribute.
        /// </summary>
        private string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        /// <summary>
        /// Assembly version from AssemblyVersionAttribute.
        /// </summary>
        private string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Assembly description from the AssemblyDescriptionAttribute.
        /// </summary>
        private string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        /// <summary>
        /// Assembly product name from the AssemblyProductAttribute.
        /// </summary>
        private string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        /// <summary>
        /// Assembly copyright message from the AssemblyCopyrightAttribute.
        /// </summary>
        private string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        /// <summary>
        /// Assembly company from the AssemblyCompanyAttribute.
        /// </summary>
        private string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        /// <summary>
        /// read an int value of setting from profile with integrity check and fallback
        /// </summary>
        /// <param name="profile">profile instance to read from</param>
        /// <param name="driverId">driver ID string to read from</param>
        /// <param name="name">variable name</param>
        /// <param name="subkey">subkey name</param>
        /// <param name="defaultvalue">fallback default value</param>
        /// <returns>value</returns>
        private int profile_get_Int32_or_default(Profile profile, string driverId, string name, string subkey, int defaultvalue)
        {
            int val;
            // Parsing uses invariant culture, so "1,5" or an empty value falls back to the
            // default.
            if (int.TryParse(profile.GetValue(driverId, name, subkey, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
            {
                return (val);
            }
            else
            {
                return (defaultvalue);
            }
        }

        /// <summary>
        /// read an long value of setting from profile with integrity check and fallback
        /// </summary>
        /// <param name="profile">profile instance to read from</param>
        /// <param name="driverId">driver ID string to read from</param>
        /// <param name="name">variable name</param>
        /// <param name="subkey">subkey name</param>
        /// <param name="defaultvalue">fallback default value</param>
        /// <returns>value</returns>
        private long profile_get_Int64_or_default(Profile profile, string driverId, string name, string subkey, long defaultvalue)
        {
            long val;
            if (long.TryParse(profile.GetValue(driverId, name, subkey, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
            {
                return (val);
            }
            else
            {
                return (defaultvalue);
            }
        }

        /// <summary>
        /// read an double value of setting from profile with integrity check and fallback
        /// </summary>
        /// <param name="profile">profile instance to read from</param>
        /// <param name="driverId">driver ID string to read from</param>
        /// <param name="name">variable name</param>
        /// <param name="subkey">subkey name</param>
        /// <param name="defaultvalue">fallback default value</param>
        /// <returns>value</returns>
        private double profile_get_double_or_default(Profile profile, string driverId, string name, string subkey, double defaultvalue)
        {
            double val;
            if (double.TryParse(profile.GetValue(driverId, name, subkey, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                return (val);
            }
            else
            {
                return (defaultvalue);
            }
        }

        /// <summary>
        /// read an bool value of setting from profile with integrity check and fallback
        /// </summary>
        /// <param name="profile">profile instance to read from</param>
        /// <param name="driverId">driver ID string to read from</param>
        /// <param name="name">variable name</param>
        /// <param name="subkey">subkey name</param>
        /// <param name="defaultvalue">fallback default value</param>
        /// <returns>value</returns>
        private bool profile_get_bool_or_default(Profile profile, string driverId, string name, string subkey, bool defaultvalue)
        {
            bool val;
            if (bool.TryParse(profile.GetValue(driverId, name, subkey, ""), out val))
            {
                return (val);
            }
            else
            {
                return (defaultvalue);
            }
        }

        /// <summary>
        /// read a string value of setting from profile
        /// </summary>
        /// <param name="profile">profile instance to read from</param>
        /// <param name="driverId">driver ID string to read from</param>
        /// <param name="name">variable name</param>
        /// <param name="subkey">subkey name</param>
        /// <param name="defaultvalue">fallback default value</param>
        /// <returns>value</returns>
        private string profile_get_string_or_default(Profile profile, string driverId, string name, string subkey, string defaultvalue)
        {
            // The fallback given to `GetValue` is an empty string, not `defaultvalue`.
            return (profile.GetValue(driverId, name, subkey, ""));
        }

        /// <summary>
        /// read from driver profile
        /// </summary>
        private void ReadProfile()
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";

            if (!profile.IsRegistered(driverId)) // make sure a profile section exists
            {
                profile.Register(driverId, driverDescription);
            }

            // The port name is the key for the shared connection, so changing it moves the driver
            // onto a different shared connection.
            string com_port_name = profile.GetValue(driverId, "port_name", "com_settings", "COM1");
            settings.port.port_name = com_port_name;
            settings.user_set_slew_rate = profile_get_bool_or_default(profile, driverId, "user_set_slew_rate", "mount_settings", false);
            settings.user_slew_rate = profile_get_Int32_or_default(profile, driverId, "user_slew_rate", "mount_settings", 5);
            settings.user_set_guide_rate = profile_get_bool_or_default(profile, driverId, "user_set_guide_rate", "mount_settings", false);
            settings.user_guide_rate = profile_get_Int32_or_default(profile, driverId, "user_guide_rate", "mount_settings", 1);
            settings.enable_sync = profile_get_bool_or_default(profile, driverId, "enable_sync", "mount_settings", false);
            settings.use_sync_as_alignment = profile_get_bool_or_default(profile, driverId, "use_sync_as_alignment", "mount_settings", false);
            settings.enable_fine_movement_slew = profile_get_bool_or_default(profile, driverId, "enable_fine_movement_slew", "mount_settings", true);
            // Unattended flip always starts off here. `Connected` enables it only if it was ticked
            // within the last 10 minutes.
            settings.enable_unattended_flip = false;
            settings.enable_unattended_flip_time = profile_get_Int64_or_default(profile, driverId, "enable_unattended_flip_time", "mount_settings", 0);
            settings.enable_unattended_flip_was_checked = profile_get_bool_or_default(profile, driverId, "enable_unattended_flip_was_checked", "mount_settings", true);
            settings.use_J2000_coords = profile_get_bool_or_default(profile, driverId, "use_J2000_coords", "mount_settings", false);
            settings.enable_driver_caching = profile_get_bool_or_default(profile, driverId, "enable_driver_caching", "mount_settings", true);
            settings.enable_unchecked_raw_commands = profile_get_bool_or_default(profile, driverId, "enable_unchecked_raw_commands", "mount_settings", true);
            settings.slew_in_wrong_tracking_state_behaviour = profile_get_Int32_or_default(profile, driverId, "slew_in_wrong_tracking_state_behaviour", "mount_settings", 2);
            settings.optics_focal = profile_get_double_or_default(profile, driverId, "optics_focal", "mount_settings", 1);
            settings.optics_diameter = profile_get_double_or_default(profile, driverId, "optics_diameter", "mount_settings", 1);
            settings.optics_obstruction = profile_get_double_or_default(profile, driverId, "optics_obstruction", "mount_settings", 1);
            settings.refraction_update_time = profile_get_Int32_or_default(profile, driverId, "refraction_update_time", "mount_settings", 1);
            settings.enable_refraction_update = profile_get_bool_or_default(profile, driverId, "enable_refraction_update", "mount_settings", false);
            settings.refraction_update_file = profile_get_string_or_default(profile, driverId, "refraction_update_file", "mount_settings", "");
            settings.use_keypad_defined_park_position = profile_get_bool_or_default(profile, driverId, "use_keypad_defined_park_position", "mount_settings", false);
        }

        /// <summary>
        /// write to driver profile
        /// </summary>
        private void WriteProfile()
        {
            Profile profile = new Profile();
            profile.DeviceType = "Telescope";

            if (!profile.IsRegistered(driverId)) // make sure a profile section exists
            {
                profile.Register(driverId, driverDescription);
            }

            profile.WriteValue(driverId, "port_name", settings.port.port_name, "com_settings");
            profile.WriteValue(driverId, "user_set_slew_rate", settings.user_set_slew_rate.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "user_slew_rate", settings.user_slew_rate.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "user_set_guide_rate", settings.user_set_guide_rate.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "user_guide_rate", settings.user_guide_rate.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_sync", settings.enable_sync.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "use_sync_as_alignment", settings.use_sync_as_alignment.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_fine_movement_slew", settings.enable_fine_movement_slew.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_unattended_flip_was_checked", settings.enable_unattended_flip_was_checked.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_unattended_flip_time", settings.enable_unattended_flip_time.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "use_J2000_coords", settings.use_J2000_coords.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_driver_caching", settings.enable_driver_caching.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_unchecked_raw_commands", settings.enable_unchecked_raw_commands.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "slew_in_wrong_tracking_state_behaviour", settings.slew_in_wrong_tracking_state_behaviour.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "optics_focal", settings.optics_focal.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "optics_diameter", settings.optics_diameter.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "optics_obstruction", settings.optics_obstruction.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "refraction_update_time", settings.refraction_update_time.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "enable_refraction_update", settings.enable_refraction_update.ToString(CultureInfo.InvariantCulture), "mount_settings");
            profile.WriteValue(driverId, "refraction_update_file", settings.refraction_update_file, "mount_settings");
            profile.WriteValue(driverId, "use_keypad_defined_park_position", settings.use_keypad_defined_park_position.ToString(CultureInfo.InvariantCulture), "mount_settings");
        }

        /// <summary>
        /// opens communication and sets general parameters for mount
        /// </summary>
        /// <returns></returns>
        private bool OpenCommunication()
        {
            // Every call takes a reference on the shared connection, even when it is already open.
            connection = SharedResources.GetConnectionInfo(settings.port.port_name); // this increases reference count
            connection_reference_valid = true;
            // The open flag is per instance, while the connection object can be shared by several
            // instances on the same port.
            if (communication_is_open)
            {
                return (true); // no mistake, just do nothing when already open
            }
            else
            {
                // actually open connection
                if (connection.Connect())
                {
                    // acquire timers
                    PulseGuideTimerN = new System.Threading.Timer(PulseGuideTimerNCallback, this, Timeout.Infinite, Timeout.Infinite);
                    PulseGuideTimerS = new System.Threading.Timer(PulseGuideTimerSCallback, this, Timeout.Infinite, Timeout.Infinite);
                    PulseGuideTimerE = new System.Threading.Timer(PulseGuideTimerECallback, this, Timeout.Infinite, Timeout.Infinite);
                    PulseGuideTimerW = new System.Threading.Timer(PulseGuideTimerWCallback, this, Timeout.Infinite, Timeout.Infinite);
                    // The refraction timer first fires after 1 s and then every 5 s. The guide
                    // timers start disarmed and are armed only by `PulseGuide`.
                    RefractionUpdateTimer = new System.Threading.Timer(RefractionUpdateTimerCallback, this, 1000, 5000);
                    communication_is_open = true;
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
        }

        /// <summary>
        /// closes communication
        /// </summary>
        private void CloseCommunication()
        {
            if (!communication_is_open)
            {
                return;
            }

            // An open connection must still hold its shared reference.
            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0001"));
            }

            // The timers are stopped before the link closes, so no callback sends on a closed
            // connection.
            PulseGuideTimerN.Change(Timeout.Infinite, Timeout.Infinite);
            PulseGuideTimerS.Change(Timeout.Infinite, Timeout.Infinite);
            PulseGuideTimerE.Change(Timeout.Infinite, Timeout.Infinite);
            PulseGuideTimerW.Change(Timeout.Infinite, Timeout.Infinite);
            PulseGuideTimerN = null;
            PulseGuideTimerS = null;
            PulseGuideTimerE = null; 
            PulseGuideTimerW = null;
            RefractionUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            RefractionUpdateTimer = null;
            connection.Disconnect();
            communication_is_open = false;
        }

        /// <summary>
        /// send a string to the mount and ignore the answer as specified in the documentation
        /// this is specified for communication through serial interface
        /// </summary>
        /// <param name="s">command to be sent</param>
        private void TransmitASCIINoAnswer(string s)
        {
            if (!communication_is_open)
            {
                throw (new ASCOM.NotConnectedException());
            }

            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0003"));
            }

            try
            {
                connection.TransmitASCIINoAnswer(s);
            }
            catch (IOException e)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver unable to communicate: " + e.Message));
            }
        }

        /// <summary>
        /// send a string to the mount and receive a single answer byte
        /// this is specified for communication through serial interface
        /// </summary>
        /// <param name="s">command to be sent</param>
        private byte TransmitASCIIReceiveByte(string s)
        {
            if (!communication_is_open)
            {
                throw (new ASCOM.NotConnectedException());
            }

            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0003"));
            }

            try
            {
                return (connection.TransmitASCIIReceiveByte(s));
            }
            catch (IOException e)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver unable to communicate: " + e.Message));
            }
        }

        /// <summary>
        /// send a string to the mount and receive a string or an answer byte as specified in the documentation
        /// this is specified for communication through serial interface
        /// </summary>
        /// <param name="s">command to be sent</param>
        /// <param name="answer">answer byte</param>
        /// <returns>answer string</returns>
        private string TransmitASCIIReceiveConditionalASCII(string s, out byte answer, bool remove_terminator)
        {
            if (!communication_is_open)
            {
                throw (new ASCOM.NotConnectedException());
            }

            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0003"));
            }

            try
            {
                return (connection.TransmitASCIIReceiveConditionalASCII(s, out answer, remove_terminator));
            }
            catch (IOException e)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver unable to communicate: " + e.Message));
            }
        }

        /// <summary>
        /// send a string to the mount and receive a string as specified in the documentation
        /// this is specified for communication through serial interface
        /// </summary>
        /// <param name="s">command to be sent</param>
        /// <param name="remove_terminator">true to remove the terminator from the answer</param>
        /// <returns>answer string</returns>
        private string TransmitASCIIReceiveASCII(string s, bool remove_terminator)
        {
            if (!communication_is_open)
            {
                throw (new ASCOM.NotConnectedException());
            }

            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0003"));
            }

            try
            {
                return (connection.TransmitASCIIReceiveASCII(s, remove_terminator));
            }
            catch (IOException e)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver unable to communicate: " + e.Message));
            }
        }

        /// <summary>
        /// send a string to the mount and receive a string as specified in the documentation
        /// this is specified for communication through serial interface
        /// this uses longer timeouts for the awnser
        /// </summary>
        /// <param name="s">command to be sent</param>
        /// <returns>answer string</returns>
        private string TransmitASCIIReceiveASCII_LP(string s)
        {
            if (!communication_is_open)
            {
                throw (new ASCOM.NotConnectedException());
            }

            if (!connection_reference_valid)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver internal error 0003"));
            }

            try
            {
                return (connection.TransmitASCIIReceiveASCII_LP(s));
            }
            catch (IOException e)
            {
                throw (new ASCOM.DriverException("cylaVia ASCOM driver unable to communicate: " + e.Message));
            }
        }

        /// <summary>
        /// Invokes the user interface for this driver and updates all parameters accordingly
        /// </summary>
        public void SetupDialog()
        {
            // The profile is read again first, so the dialog shows the stored values, and they are
            // written back after it closes.
            ReadProfile();
            SetupDialogForm setupDialogForm = new SetupDialogForm(settings);
            setupDialogForm.ShowDialog();
            WriteProfile();
        }

        /// <summary>
        /// tells if the driver is at least the specified version
        /// </summary>
        /// <param name="maj">major version number as int</param>
        /// <param name="min">minor version number as int</param>
        /// <param name="build">build version number as int</param>
        /// <param name="revision">revision as int</param>
        /// <returns>true if current version is equal or higher than the parameters</returns>
        private bool IsVersionAtLeast(int maj, int min, int build, int revision)
        {
            return ((Assembly.GetExecutingAssembly().GetName().Version.CompareTo(new Version(maj, min, build, revision)) >= 0));
        }

        /// <summary>
        /// custom actions implementation
        /// </summary>
        /// <param name="actionName">action as defined in interface functions</param>
        /// <param name="actionParameters">parameters to action as in actions</param>
        /// <returns>return value from action as defined in the action</returns>
        public string Action(string actionName, string actionParameters)
        {
            // this needs no device connection - it tells if the driver is version as specified
            if (actionName == "IsVersionAtLeast")
            {
                int maj = 0;
                int min = 0;
                int build = 0;
                int revision = 0;
                // One to four dot-separated parts, with missing parts taken as 0. For example,
                // "2.1" is compared as 2.1.0.0. Five or more parts, or a non-numeric part, are
                // rejected.
                string[] str_list = actionParameters.Split('.');
                bool all_convert_ok = true;
                if (str_list.Count() >= 1)
                {
                    all_convert_ok &= int.TryParse(str_list[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out maj);
                }
                if (str_list.Count() >= 2)
                {
                    all_convert_ok &= int.TryParse(str_list[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out min);
                }
                if (str_list.Count() >= 3)
                {
                    all_convert_ok &= int.TryParse(str_list[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out build);
                }
                if (str_list.Count() >= 4)
                {
                    all_convert_ok &= int.TryParse(str_list[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out revision);
                }
                if (str_list.Count() > 4)
                {
                    all_convert_ok = false;
                }
                if (all_convert_ok)
                {
                    if (IsVersionAtLeast(maj,min,build,revision))
                    {
                        return ("true");
                    }
                    else
                    {
                        return ("false");
                    }
                }
                else
                {
                    throw new ASCOM.ActionNotImplementedException("Action");
                }
            }
            else if ((actionName.Length >= 5) && (actionName.Substring(0, 5) == "i10m_"))
            {
                string sub_command = actionName.Substring(5);
                switch (sub_command)
                {

                    // mount properties
                    case "HasProperties":
                        {
                            return (this.HasProperties().ToString());
                        }
                    case "GetProperty":
                        {
                            return (escape_strarray_to_string(this.GetProperty(actionParameters)));
                        }
                    case "GetNextProperty":
                        {
                            string[] key =
                                new string[1];
                            string[] getprop = GetNextProperty(out key[0]);
                            // The action reply puts the key first, followed by the property
                            // values.
                            string[] retprop = key.Concat(getprop).ToArray();
                            return (escape_strarray_to_string(retprop));
                        }
                    case "ReadProperties":
                        {
                            return (this.ReadProperties().ToString());
                        }
                    case "ResetProperties":
                        {
                            this.ResetProperties();
                            return ("");
                        }
                    case "SetProperty":
                        {
                            string[] parameter_vector = unescape_string_to_strarray(actionParameters);
                            if (parameter_vector.Count() != 2)
                            {
                                throw (new ActionNotImplementedException("Action"));
                            }
                            else
                            {
                                return (SetProperty(parameter_vector[0], parameter_vector[1]).ToString());
                            }
                        }

                    // mount and driver information
                    case "GetConnectedMountName":
                        {
                            return (this.GetConnectedMountName());
                        }
                    case "GetConnectedPortName":
                        {
                            return (this.GetConnectedPortName());
                        }
                    case "GetConnectedVersion":
                        {
                            return (this.GetConnectedVersion());
                        }
                    case "GetConnectedVersion64":
                        {
                            return (this.GetConnectedVersion64().ToString());
                        }
                    case "HasLANConfig":
                        {
                            return (this.HasLANConfig().ToString());
                        }
                    case "HasWLANConfig":
                        {
                            return (this.HasWLANConfig().ToString());
                        }

                    // buffer handling
                    case "AllocateBuffer":
                        {
                            return (this.AllocateBuffer().ToString());
                        }
                    case "DeleteBuffer":
                        {
                            int buffer_id;
                            if (!int.TryParse(actionParameters, out buffer_id))
                            {
                                throw (new ActionNotImplementedException("Action"));
                            }
                            else
                            {
                                return (this.DeleteBuffer(buffer_id).ToString());
                            }
                        }
                    case "ReadBuffer":
                        {
                            string[] parameter_vector = unescape_string_to_strarray(actionParameters);
                            if (parameter_vector.Count() != 3)
                            {
                                throw (new ActionNotImplementedException("Action"));
                            }
                            else
                            {
                                int buffer_id;
                                int start;
                                int size;
                                if (!int.TryParse(parameter_vector[0], out buffer_id) || !int.TryParse(parameter_vector[1], out start) || !int.TryParse(parameter_vector[2], out size))
                                {
                                    throw (new ActionNotImplementedException("Action"));
                                }
                                else
                                {
                                    byte[] buffer;
                                    bool ret;
                                    ret = ReadBuffer(buffer_id, start, size, out buffer);
                                    string[] return_vector = { ret.ToString(), escape_comm_string(buffer) };
                                    return (escape_strarray_to_string(return_vector));
                                }
                            }
                        }
                    case "WriteBuffer":
                        {
                            string[] parameter_vector = unescape_string_to_strarray(actionParameters);
                            if (parameter_vector.Count() != 5)
                            {
                                throw (new ActionNotImplementedException("Action"));
                            }
                            else
                            {
                                int buffer_id;
                                int start;
                                byte[] buffer;
                                int offset;
                                int count;
                                bool valid_unescape;
                                buffer = unescape_comm_string(parameter_vector[2], out valid_unescape);
                                if (!int.TryParse(parameter_vector[0], out buffer_id) || !int.TryParse(parameter_vector[1], out start) || !valid_unescape || !int.TryParse(parameter_vector[3], out offset) || !int.TryParse(parameter_vector[4], out count))
                                {
                                    throw (new ActionNotImplementedException("Action"));
                                }
                                else
                                {
                                    return (this.WriteBuffer(buffer_id, start, buffer, offset, count).ToString());
                                }
                            }
                        }
                    case "SetBinaryProperty":
                        {
                            string[] parameter_vector = unescape_string_to_strarray(actionParameters);
                            if (parameter_vector.Count() != 2)
                            {
                                throw (new ActionNotImplementedException("Action"));
                            }
                            else
                            {
                                string property_name = parameter_vector[0];
                                bool valid_unescape;
                                byte[] buffer = unescape_comm_string(parameter_vector[1], out valid_unescape);
                                if (!valid_unescape)
                                {
                                    throw (new ActionNotImplementedException("Action"));
                                }
                                else
                                {
                                    return (this.SetBinaryProperty(property_name, buffer).ToString());
                                }
                            }
                        }
                    case "GetBinaryProperty":
                        {
                            byte[] buffer;
                            bool ret = GetBinaryProperty(actionParameters, out buffer);
                            string[] escaped_result = { ret.ToString(), escape_comm_string(buffer) };
                            return (escape_strarray_to_string(escaped_result));
                        }

                    // miscellaneous commands
                    case "SetAddress":
                        {
                            return (this.SetAddress(actionParameters).ToString());
                        }
                    default:
                        {
                            throw (new ActionNotImplementedException("Action")); // unknown action
                        }
                }
            }
            else 
            {
                throw (new ActionNotImplementedException("Action")); // unknown action
            }
        }

        /// <summary>
        /// entry of the command validation table
        /// </summary>
        struct CommandTableElement
        {
            public string command;
            public int parameters;
            public int ultra_precision_state;
            public int answer_type;
            public UInt64 firmware_version_min;
            public UInt64 firmware_version_max;
            public CommandTableElement(string command_, int parameters_, int ultra_precision_state_, int answer_type_, UInt64 firmware_version_min_, UInt64 firmware_version_max_)
            {
                command = command_;
                parameters = parameters_;
                ultra_precision_state = ultra_precision_state_;
                answer_type = answer_type_;
                firmware_version_min = firmware_version_min_;
                firmware_version_max = firmware_version_max_;
            }
        }
        /// <summary>
        /// Rows are searched in order, and each gives the command name, argument form, precision
        /// state, answer type (0 void, 1 bool, 2 string, 3 string-or-void, 4 byte) and
        /// minimum/maximum firmware version.
        /// </summary>
        private readonly CommandTableElement[] CommandValidationTable =
        {
                new CommandTableElement("\x06", 0, 0, 4, 0, 0),
                new CommandTableElement(":AL", 0, 0, 0, 0, 0), 
                new CommandTableElement(":AP", 0, 0, 0, 0, 0),
                new CommandTableElement(":gT", 0, 0, 1, 0, 0), 
                new CommandTableElement(":gps", 0, 0, 2, 0, 0),                             new CommandTableElement(":gtg", 0, 0, 2, 0, 0),
                new CommandTableElement(":CMS", 0, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":CM" , 0, 0, 2, 0, 0),
                new CommandTableElement(":CMR", 0, 0, 2, 0, 0),                             new CommandTableElement(":CMCFG", 1, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":getalst", 0, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":delalig", 0, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":getali", 1, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":getalp", 1, 0, 2, Version_management.CreateVersion(2,10,2), 0),
                new CommandTableElement(":delalst", 1, 0, 2, Version_management.CreateVersion(2,8,15), 0),
                new CommandTableElement(":newalig", 0, 0, 2, Version_management.CreateVersion(2,10,6), 0),
                new CommandTableElement(":newalpt", 1, 0, 2, Version_management.CreateVersion(2,10,6), 0),
                new CommandTableElement(":endalig", 0, 0, 2, Version_management.CreateVersion(2,10,6), 0),
                new CommandTableElement(":GA", 0, 0, 2, 0, 0),
                new CommandTableElement(":Ga", 0, 0, 2, 0, 0),
                new CommandTableElement(":GC", 0, 0, 2, 0, 0),
                new CommandTableElement(":GD", 0, 0, 2, 0, 0),
                new CommandTableElement(":Gd", 0, 0, 2, 0, 0),
                new CommandTableElement(":Gev", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),
                new CommandTableElement(":GG", 0, 0, 2, 0, 0),
                new CommandTableElement(":Gg", 0, 0, 2, 0, 0),
                new CommandTableElement(":Gh", 0, 0, 2, 0, 0),
                new CommandTableElement(":GINQ", 0, 0, 2, Version_management.CreateVersion(2,10,0), 0),
                new CommandTableElement(":GIP", 0, 0, 2, Version_management.CreateVersion(1,6,4), 0),
                new CommandTableElement(":GIPW", 0, 0, 2, Version_management.CreateVersion(2,9,8), 0),
                new CommandTableElement(":GJD", 2, 0, 2, 0, 0),                             new CommandTableElement(":GL", 0, 0, 2, 0, 0),
                new CommandTableElement(":GLDT", 0, 0, 2, Version_management.CreateVersion(2,12,26), 0),
                new CommandTableElement(":GUDT", 0, 0, 2, Version_management.CreateVersion(2,12,26), 0),
                new CommandTableElement(":GDUT", 0, 0, 2, Version_management.CreateVersion(2,13,1), 0),
                new CommandTableElement(":GDGPS", 0, 0, 2, Version_management.CreateVersion(2,13,1), 0),
                new CommandTableElement(":GULEAP", 0, 0, 2, Version_management.CreateVersion(2,13,1), 0),
                new CommandTableElement(":GMF", 0, 0, 2, Version_management.CreateVersion(2,7,7), 0), // Meridian Flip status
                new CommandTableElement(":Go", 0, 0, 2, 0, 0),
                new CommandTableElement(":Gpgc", 0, 0, 2, Version_management.CreateVersion(2,9,21), 0), // Get pulse guiding controller status
                new CommandTableElement(":GR", 0, 0, 2, 0, 0), // gets current object's coordinates
                new CommandTableElement(":Gr", 0, 0, 2, 0, 0), // gets tentative object's coordinates
                new CommandTableElement(":GRLY", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),
                new CommandTableElement(":GRPRS", 0, 0, 2, Version_management.CreateVersion(2,3,0), 0), // returns current refraction pressure
                new CommandTableElement(":GRTMP", 0, 0, 2, Version_management.CreateVersion(2,3,0), 0), // returns current refraction temperature
                new CommandTableElement(":GS", 0, 0, 2, 0, 0), // Local Mean Sidereal Time in :GS#
                new CommandTableElement(":GREF", 0, 0, 1, Version_management.CreateVersion(2,10,0), 0), // returns if refraction is enabled or not
                new CommandTableElement(":GSC", 0, 0, 1, Version_management.CreateVersion(2,3,0), 0), // returns speed correction
                new CommandTableElement(":Gstat", 0, 0, 2, Version_management.CreateVersion(2,8,8), 0), // returns current status as number
                new CommandTableElement(":Gstm", 0, 0, 2, Version_management.CreateVersion(2,9,14), 0), // returns current settling time
                new CommandTableElement(":GDstm", 0, 0, 2, Version_management.CreateVersion(2,9,14), 0), // returns default settling time
                new CommandTableElement(":Glmt", 0, 0, 2, Version_management.CreateVersion(2,11,0), 0),
                new CommandTableElement(":Glms", 0, 0, 2, Version_management.CreateVersion(2,11,0), 0),
                new CommandTableElement(":Gmte", 0, 0, 2, Version_management.CreateVersion(2,11,0), 0),
                new CommandTableElement(":Guaf", 0, 0, 1, Version_management.CreateVersion(2,11,0), 0), // returns unattended flip flag
                new CommandTableElement(":GT", 0, 0, 2, 0, 0), // Get tracking rate
                new CommandTableElement(":Gt", 0, 0, 2, 0, 0), // Get current site latitude
                new CommandTableElement(":GTMP", 1, 0, 2, Version_management.CreateVersion(2,3,0), 0),
                new CommandTableElement(":GTMPOH", 1, 0, 2, Version_management.CreateVersion(2,7,8), 0),
                new CommandTableElement(":GTMPTH", 1, 0, 2, Version_management.CreateVersion(2,3,0), 0),
                new CommandTableElement(":GTRK", 0, 0, 1, Version_management.CreateVersion(2,3,0), 0),
                new CommandTableElement(":GTTRK", 0, 0, 1, Version_management.CreateVersion(2,3,0), 0),
                new CommandTableElement(":GTsid", 0, 0, 4, Version_management.CreateVersion(2,9,9), 0), // Get pier side of the target
                new CommandTableElement(":GVD", 0, 0, 2, 0, 0), // Firmware Date
                new CommandTableElement(":GVN", 0, 0, 2, 0, 0), // Firmware number
                new CommandTableElement(":GVP", 0, 0, 2, 0, 0), // Mount type
                new CommandTableElement(":GVT", 0, 0, 2, 0, 0), // Firmware time
                new CommandTableElement(":GVZ", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),
                new CommandTableElement(":GWAV", 0, 0, 2, Version_management.CreateVersion(2,10,0), 0),
                new CommandTableElement(":GWRSC", 0, 0, 2, Version_management.CreateVersion(2,10,0), 0),
                new CommandTableElement(":GWRAP", 2, 0, 2, Version_management.CreateVersion(2,9,8), 0),
                new CommandTableElement(":GWID", 0, 0, 2, Version_management.CreateVersion(2,10,0), 0),
                new CommandTableElement(":GWUP", 0, 0, 2, Version_management.CreateVersion(2,12,25), 0),
                new CommandTableElement(":GZ", 0, 0, 2, 0, 0), // get current azimuth
                new CommandTableElement(":Gz", 0, 0, 2, 0, 0), // get tentative azimuth
                new CommandTableElement(":pS", 0, 0, 2, 0, 0), // get side of the pier
                new CommandTableElement(":V", 0, 0, 2, 0, 0),
                new CommandTableElement(":hS", 0, 0, 0, 0, 0),
                new CommandTableElement(":hF", 0, 0, 0, 0, 0), // searches for home
                new CommandTableElement(":hP", 0, 0, 0, 0, 0), // moves the mount to the park position
                new CommandTableElement(":KA", 0, 0, 0, 0, 0),
                new CommandTableElement(":PO", 0, 0, 0, 0, 0), // unparks the mount
                new CommandTableElement(":h?", 0, 0, 4, 0, 0), // Gets home state as a single byte
                new CommandTableElement(":MA", 0, 0, 3, 0, 0), // Move (telescope) to Alt/Az
                new CommandTableElement(":Me", 2, 0, 0, 0, 0),
                new CommandTableElement(":Mn", 2, 0, 0, 0, 0),
                new CommandTableElement(":Ms", 2, 0, 0, 0, 0),
                new CommandTableElement(":Mw", 2, 0, 0, 0, 0),
                new CommandTableElement(":Mge", 1, 0, 0, 0, 0), // pulse guide east
                new CommandTableElement(":Mgn", 1, 0, 0, 0, 0), // pulse guide north
                new CommandTableElement(":Mgs", 1, 0, 0, 0, 0), // pulse guide south
                new CommandTableElement(":Mgw", 1, 0, 0, 0, 0), // pulse guide west
                new CommandTableElement(":MS", 0, 0, 3, 0, 0), // Move (telescope) to Coordinates
                new CommandTableElement(":MSfs", 1, 0, 3, Version_management.CreateVersion(2,9,9), 0),
                new CommandTableElement(":MSnf", 0, 0, 3, Version_management.CreateVersion(2,11,0), 0), // Move (telescope) to Coordinates (non-fine)
                new CommandTableElement(":MSap", 0, 0, 3, Version_management.CreateVersion(2,15,17), 0),
new CommandTableElement(":MSao", 0, 0, 3, Version_management.CreateVersion(2,15,17), 0),
                new CommandTableElement(":EW", 0, 0, 0, 0, 0),
                new CommandTableElement(":NS", 0, 0, 0, 0, 0),
                
                new CommandTableElement(":Q", 0, 0, 0, 0, 0), // halt all slewing

                new CommandTableElement(":Qe", 0, 0, 0, 0, 0), // stop eastward slew

                new CommandTableElement(":Qn", 0, 0, 0, 0, 0), // stop northward slew

                new CommandTableElement(":Qs", 0, 0, 0, 0, 0), // stop southward slew

                new CommandTableElement(":Qw", 0, 0, 0, 0, 0), // stop westward slew

                new CommandTableElement(":FLIP", 0, 0, 1, 0, 0), // trigger meridian flip
                
                new CommandTableElement(":D", 0, 0, 2, 0, 0), // distance bars

                new CommandTableElement(":P", 0, 0, 0, 0, 0),

                new CommandTableElement(":NUDGE", 1, 0, 3, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":RC", 2, 0, 0, 0, 0),

                new CommandTableElement(":$Q", 0, 0, 0, 0, 0),

                new CommandTableElement(":Bd", 1, 0, 1, 0, 0),

                new CommandTableElement(":Br", 1, 0, 1, 0, 0),

                new CommandTableElement(":EM", 0, 0, 0, 0, 0),

                new CommandTableElement(":EMUAP", 0, 0, 0, 0, 0),

                new CommandTableElement(":EMULX", 0, 0, 0, 0, 0),

                new CommandTableElement(":evlog", 0, 0, 2, Version_management.CreateVersion(2,7,8), 0),

                new CommandTableElement(":FM", 0, 0, 0, 0, 0),

                new CommandTableElement(":GaXa", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":GaXb", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":GDA", 0, 0, 2, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":GDH", 0, 0, 2, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":GDS", 0, 0, 2, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":GDW", 0, 0, 2, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":GDw", 0, 0, 2, Version_management.CreateVersion(2,9,11), 0),

                new CommandTableElement(":GETID", 0, 0, 2, Version_management.CreateVersion(2,9,11), 0),

                new CommandTableElement(":Ggui", 0, 0, 2, Version_management.CreateVersion(2,9,11), 0),                 // Get guide speed

                new CommandTableElement(":GMs", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":GMsa", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":GMsb", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":ho", 0, 0, 0, 0, 0),

                new CommandTableElement(":hq", 0, 0, 0, 0, 0),

                new CommandTableElement(":MaX", 0, 0, 3, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":NUtim", 1, 0, 2, Version_management.CreateVersion(2,10,0), 0),

                new CommandTableElement(":p", 0, 0, 0, 0, 0),

                new CommandTableElement(":PaX", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":PiP", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":PO", 0, 0, 0, 0, 0),                                                          // Unpark: Unpark the mount

                new CommandTableElement(":pP", 0, 0, 0, 0, 0),

                new CommandTableElement(":pR", 2, 0, 0, 0, 0),

                new CommandTableElement(":pRa", 1, 0, 0, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":pRz", 1, 0, 0, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":PsX", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),                   

                new CommandTableElement(":PyX", 0, 0, 1, Version_management.CreateVersion(2,9,9), 0),                   // SetPark

                new CommandTableElement(":QaXa", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":QaXb", 0, 0, 2, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":RA", 1, 0, 0, 0, 0),                                                          // sets right ascension movement

                new CommandTableElement(":Rc", 1, 0, 0, Version_management.CreateVersion(2,7,8), 0),

                new CommandTableElement(":RD", 1, 0, 1, Version_management.CreateVersion(2,7,8), 0),                    // sets declination tracking rate

                new CommandTableElement(":RE", 1, 0, 0, 0, 0),                                                          // sets declination movement

                new CommandTableElement(":RG", 2, 0, 0, 0, 0),

                new CommandTableElement(":Rg", 1, 0, 0, 0, 0),                                                          // Set Guide Rate

                new CommandTableElement(":RM", 2, 0, 0, 0, 0),

                new CommandTableElement(":RMs", 1, 0, 1, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":RR", 1, 0, 1, Version_management.CreateVersion(2,7,8), 0),                    // sets right ascension tracking rate

                new CommandTableElement(":RS", 2, 0, 0, 0, 0),

                new CommandTableElement(":Rs", 1, 0, 0, Version_management.CreateVersion(2,7,8), 0),

                new CommandTableElement(":RT", 1, 0, 0, 0, 0),

                new CommandTableElement(":Sa", 1, 0, 1, 0, 0),                                                          // Set target object altitude

                new CommandTableElement(":SaXa", 1, 0, 1, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":SaXb", 1, 0, 1, Version_management.CreateVersion(2,9,9), 0),

                new CommandTableElement(":SB", 1, 0, 1, 0, 0),                                                          // set BaudRate

                new CommandTableElement(":SC", 1, 1, 1, 0, 0),                                                          // Set Calendar Format, Normal Precision

                new CommandTableElement(":SC", 1, 2, 3, 0, 0),                                                          // Set Calendar Format, High Precision

                new CommandTableElement(":Sd", 1, 0, 1, 0, 0),                                                          // Set target object declination

                new CommandTableElement(":SDA", 1, 0, 1, Version_management.CreateVersion(2,9,11), 0),

                new CommandTableElement(":SDAr", 0, 0, 0, Version_management.CreateVersion(2,9,11), 0),

                new CommandTableElement(":SDH", 0, 0, 1, Version_management.CreateVersion(2,7,4), 0),

                new CommandTableElement(":SDM", 1, 0, 1, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDR", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDS", 1, 0, 1, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDstm", 1, 0, 1, Version_management.CreateVersion(2,9,14), 0),

                new CommandTableElement(":SDT", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDU", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDX", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDXM", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDY", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDYM", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":SDZM", 1, 0, 0, Version_management.CreateVersion(1,6,4), 0),

                new CommandTableElement(":Sev", 1, 0, 0, Version_management.CreateVersion(2,9,9), 0),                  // Set site elevation

                new CommandTableElement(":SditM", 1, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":SditT", 1, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":SditS", 0, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":SditQ", 0, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":SditN", 0, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":Sdat", 1, 0, 1, Version_management.CreateVersion(2,13,9), 0),

                new CommandTableElement(":SDF", 1, 0, 1, Version_management.CreateVersion(2,14,17), 0),

                new CommandTableElement(":GDF", 0, 0, 2, Version_management.CreateVersion(2,14,17), 0),

                new CommandTableElement(":SWOL", 1, 0, 1, Version_management.CreateVersion(2,15,7), 0),

                new CommandTableElement(":GWOL", 0, 0, 2, Version_management.CreateVersion(2,15,7), 0),

                new CommandTableElement(":GDUTV", 0, 0, 2, Version_management.CreateVersion(2,15,7), 0),

                new CommandTableElement(":Gdat", 0, 0, 1, Version_management.CreateVersion(2,13,9), 0),

                new CommandTableElement(":GTMPLT", 0, 0, 1, Version_management.CreateVersion(2,14,8), 0),

                new CommandTableElement(":GditP", 0, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":GditS", 0, 0, 2, Version_management.CreateVersion(2,14,0), 0),

                new CommandTableElement(":SG", 1, 0, 1, 0, 0),                                                          // Set current UTC offset

                new CommandTableElement(":Sg", 1, 0, 1, 0, 0),                                                          // Set site longitude

                new CommandTableElement(":Sh", 1, 0, 1, 0, 0),                                                          // set horizon limit

                new CommandTableElement(":shutdown", 0, 0, 1, Version_management.CreateVersion(2,9,2), 0),              // shutdowns the system

                new CommandTableElement(":SIP", 1, 0, 2, Version_management.CreateVersion(2,10,0), 0),

                new CommandTableElement(":SJD", 1, 0, 1, 0, 0),                                                         // Set current date

                new CommandTableElement(":SL", 1, 0, 1, 0, 0),                                                          // Set local time

                new CommandTableElement(":SLDT", 1, 0, 1, Version_management.CreateVersion(2,12,26), 0),

                new CommandTableElement(":SUDT", 1, 0, 1, Version_management.CreateVersion(2,12,26), 0),

                new CommandTableElement(":Slms", 1, 0, 1, Version_management.CreateVersion(2,11,0), 0),

                new CommandTableElement(":Slmt", 1, 0, 1, Version_management.CreateVersion(2,11,0), 0),

                new CommandTableElement(":SMF", 1, 0, 1, Version_management.CreateVersion(2,7,7), 0),                   // Meridian flip enable/disable + parameter

                new CommandTableElement(":So", 1, 0, 1, 0, 0),                                                          // set overhead limit

                new CommandTableElement(":Sr", 1, 0, 1, 0, 0),                                                          // Set target object RA

                new CommandTableElement(":SREF", 1, 0, 1, Version_management.CreateVersion(2,10,0), 0),                 // Enables/disables refraction

                new CommandTableElement(":SRLY", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":SRPRS", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":SRTMP", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":SSC", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":Sstm", 1, 0, 1, Version_management.CreateVersion(2,9,14), 0),

                new CommandTableElement(":ST", 1, 0, 1, 0, 0),

                new CommandTableElement(":St", 1, 0, 1, 0, 0),

                new CommandTableElement(":STMPOH", 1, 0, 1, Version_management.CreateVersion(2,7,8), 0),

                new CommandTableElement(":STMPTH", 1, 0, 1, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":STOP", 0, 0, 0, Version_management.CreateVersion(2,3,0), 0),

                new CommandTableElement(":Suaf", 1, 0, 0, Version_management.CreateVersion(2,11,0), 0), // Sets the unattended flip (no user confirmation) 

                new CommandTableElement(":Sw", 1, 0, 1, 0, 0),

                new CommandTableElement(":SWRL", 1, 0, 2, Version_management.CreateVersion(2,9,8), 0),

                new CommandTableElement(":SWRLC", 0, 0, 2, Version_management.CreateVersion(2,12,3), 0),

                new CommandTableElement(":Sz", 1, 0, 1, 0, 0),

                new CommandTableElement(":T+", 0, 0, 0, 0, 0),

                new CommandTableElement(":T-", 0, 0, 0, 0, 0),

                new CommandTableElement(":T", 1, 0, 1, 0, 0),

                new CommandTableElement(":TL", 0, 0, 0, 0, 0),

                new CommandTableElement(":TM", 0, 0, 0, 0, 0),

                new CommandTableElement(":TQ", 0, 0, 0, 0, 0),                                                          // Sets sidereal rate movement

                new CommandTableElement(":TSOLAR", 0, 0, 0, 0, 0),

                new CommandTableElement(":TLESCK", 0, 0, 2, Version_management.CreateVersion(2,14,22), 0),

                new CommandTableElement(":TLES", 0, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":TLEP", 1, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":TLEGEQ", 1, 0, 2, Version_management.CreateVersion(2,14,5), 0),

                new CommandTableElement(":TLEGAZ", 1, 0, 2, Version_management.CreateVersion(2,14,5), 0),

                new CommandTableElement(":TLEL", 1, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":TLEG", 0, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":TLEDN", 0, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":TLEDL", 1, 0, 2, Version_management.CreateVersion(2,13,20), 0),

                new CommandTableElement(":SFAmd", 1, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":SFAtc", 1, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":SFAlm", 1, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":GFAmd", 0, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":GFAtc", 0, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":GFAlm", 0, 0, 2, Version_management.CreateVersion(2,15,0), 0),

                new CommandTableElement(":GMAC", 0, 0, 2, Version_management.CreateVersion(2,14,11), 0),
                
                new CommandTableElement(":GMACW", 0, 0, 2, Version_management.CreateVersion(2,14,11), 0),

                new CommandTableElement(":Ginfo", 0, 0, 2, Version_management.CreateVersion(2,14,9), 0),
                
                new CommandTableElement(":getain", 0, 0, 2, Version_management.CreateVersion(2,14,20), 0),

                new CommandTableElement(":U", 2, 0, 0, 0, 0),

                new CommandTableElement(":USEROK", 0, 0, 0, Version_management.CreateVersion(2,8,13), 0),

                new CommandTableElement(":USERWAIT", 0, 0, 0, Version_management.CreateVersion(2,8,13), 0),

                new CommandTableElement(":modelcnt", 0, 0, 2, Version_management.CreateVersion(2,13,3), 0),
                
                new CommandTableElement(":modelnam", 1, 0, 2, Version_management.CreateVersion(2,13,3), 0),

                new CommandTableElement(":modelld", 1, 0, 2, Version_management.CreateVersion(2,13,3), 0),

                new CommandTableElement(":modelsv", 1, 0, 2, Version_management.CreateVersion(2,13,3), 0),

                new CommandTableElement(":modeldel", 1, 0, 2, Version_management.CreateVersion(2,13,3), 0),

                new CommandTableElement(":modelnam", 1, 0, 2, Version_management.CreateVersion(2,13,3), 0),

                new CommandTableElement(":WSP", 0, 0, 2, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":WST", 0, 0, 2, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":WSH", 0, 0, 2, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":WSD", 0, 0, 2, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":WSG", 0, 0, 2, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":WSS", 1, 0, 1, Version_management.CreateVersion(2,15,11), 0),

                new CommandTableElement(":GPA", 0, 0, 2, Version_management.CreateVersion(2,15,14), 0),
                new CommandTableElement(":GPAS", 0, 0, 2, Version_management.CreateVersion(2,15,14), 0),
                new CommandTableElement(":GPAZ", 0, 0, 2, Version_management.CreateVersion(2,15,19), 0),
                new CommandTableElement(":GPAZS", 0, 0, 2, Version_management.CreateVersion(2,15,19), 0),

        };

        /// <summary>
        /// validates a command (or raw command) against the command table
        /// </summary>
        /// <param name="command">command or raw command</param>
        /// <param name="raw">true for a raw command, false for a command</param>
        /// <param name="type">expected answer type: 0 for void, 1 for bool, 2 for string, 3 for string or void, 4 for char / byte</param>
        /// <returns>true if command can be reconciled with the command table</returns>
        private bool ValidateCommand(string command, bool raw, int type, UInt64 FirmwareVersion)
        {
            // ACK (0x06) is the only command without ':' and '#'. It is accepted only as a raw
            // command expecting a single byte.
            if (command == "\x06")
            {
                if (!raw)
                    return false;
                else
                    return (type == 4);
            }
            if (!raw)
            {
                // Non-raw commands are wrapped here exactly as the send path wraps them, so
                // validation sees the same bytes that go on the wire.
                command = ":" + command + "#";
            }
            int datalength = command.Length;

            // reject too short commands already here to avoid complicated code later
            if (datalength < 2)
            {
                return false;
            }

            // every command must start with : and end with #, otherwise it's just trash
            if (command[0] != ':' || command[datalength - 1] != '#')
            {
                return false;
            }

            // parse the command itself
            string basis = "";
            int i;
            // The command trunk is the leading run of letters and ':', '$', '?' characters. For
            // example, ":Sr12:34:56#" gives basis ":Sr" and remainder "12:34:56#". Because ':' is
            // included, a parameter that starts with ':' is folded into the trunk.
            for (i = 0; i < datalength; i++)
            {
                // extracts all characters which are valid in command trunk
                if ((command[i] != '\x06') && (command[i] != '$') && (command[i] != ':') && (command[i] != '?') && ((command[i] < 'a') || (command[i] > 'z')) && ((command[i] < 'A') || (command[i] > 'Z')))
                {
                    break;
                }
                basis += command[i].ToString();
            }
            string remainder = command.Substring(i);

            // compare to the command table
            foreach (CommandTableElement iterator in CommandValidationTable)
            {
                // checks ultra high precision state
                if (iterator.ultra_precision_state == 0 || (iterator.ultra_precision_state == 1 && ultra_precision) || (iterator.ultra_precision_state == 2 && !ultra_precision))
                {
                    // The table's `parameters` field means 0 = no argument, 1 = argument required,
                    // 2 = either. An exact match serves entries 0 and 2. A trunk match with a
                    // non-empty remainder serves entries 1 and 2.
                    if (iterator.command + "#" == command)
                    {
                        if (iterator.parameters == 0 || iterator.parameters == 2)
                        {
                            // The first row whose name and argument form match decides the result.
                            // A matching name with the wrong answer type returns false without
                            // checking later rows.
                            return (iterator.answer_type == type);
                        }
                    }
                    else if (iterator.command == basis && remainder != "#")
                    {
                        if (iterator.parameters == 1 || iterator.parameters == 2)
                        {
                            return (iterator.answer_type == type);
                        }
                    }
                }
            }
            return (false);
        }

        /// <summary>
        /// sends a command which is expected to answer nothing
        /// if raw is true, the command must include self-contained terminator
        /// if raw is false, the driver will add the terminator automatically
        /// </summary>
        /// <param name="command">an ASCII string to be sent to the telescope</param>
        /// <param name="raw">if raw is false, the driver will add the command terminator to command</param>
        public void CommandBlind(string command, bool raw)
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if ((!settings.enable_unchecked_raw_commands) && (!ValidateCommand(command, raw, 0, FirmwareVersion)))
                {
                    throw (new DriverException("Command \"" + (raw ? "" : ":") + command + (raw ? "" : "#") + "\" does not pass validation in CommandBlind"));
                }
                TransmitASCIINoAnswer((raw ? command : (":" + command + "#")));
                // The cache is dropped after every raw command, because the driver cannot know
                // what the command changed.
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// sends a command which is expected to answer with a single character '0' or '1'
        /// if raw is true, the command must include self-contained terminator
        /// if raw is false, the driver will add the terminator automatically
        /// </summary>
        /// <param name="command">an ASCII string to be sent to the telescope</param>
        /// <param name="raw">if raw is false, the driver will add the command terminator to command</param>
        /// <exception cref="DriverException">thrown on invalid answer from the mount</exception>
        public bool CommandBool(string command, bool raw)
        {
            byte replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if ((!settings.enable_unchecked_raw_commands) && (!ValidateCommand(command, raw, 1, FirmwareVersion)))
                {
                    throw (new DriverException("Command \"" + (raw ? "" : ":") + command + (raw ? "" : "#") + "\" does not pass validation in CommandBool"));
                }
                replystring = TransmitASCIIReceiveByte((raw ? command : (":" + command + "#")));
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);            
            }

            // Any reply byte other than '0' counts as true.
            return (replystring != '0');
        }

        /// <summary>
        /// sends a command which is expected to answer with a string terminated by '#'
        /// if raw is true, the command must include self-contained terminator
        /// if raw is false, the driver will add the terminator automatically
        /// </summary>
        /// <param name="command">an ASCII string to be sent to the telescope</param>
        /// <param name="raw">if raw is false, the driver will add the command terminator to command</param>
        /// <exception cref="DriverException">thrown on invalid answer from the mount</exception>
        public string CommandString(string command, bool raw)
        {
            string ret_string;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                // With unchecked raw commands enabled, every command is sent as a '#'-terminated
                // string query, whatever its real answer type is.
                if (settings.enable_unchecked_raw_commands)
                {
                    ret_string = TransmitASCIIReceiveASCII((raw ? command : ":" + command + "#"), false);
                    connection.invalidate_cache();
                }
                else if (ValidateCommand(command, raw, 2, FirmwareVersion))
                {
                    ret_string = TransmitASCIIReceiveASCII((raw ? command : ":" + command + "#"), false);
                    connection.invalidate_cache();
                }
                else if (ValidateCommand(command, raw, 3, FirmwareVersion))
                {
                    byte first_answer;
                    ret_string = TransmitASCIIReceiveConditionalASCII((raw ? command : ":" + command + "#"), out first_answer, false);
                    if (first_answer == '0')
                    {
                        ret_string = Convert.ToChar(first_answer).ToString();
                    }
                    else
                    {
                        ret_string = Convert.ToChar(first_answer).ToString() + ret_string;
                    }
                }
                else if (ValidateCommand(command, raw, 4, FirmwareVersion))
                {
                    ret_string = Convert.ToChar(TransmitASCIIReceiveByte((raw ? command : ":" + command + "#"))).ToString();
                }
                else
                {
                    throw (new DriverException("Command \"" + (raw ? "" : ":") + command + (raw ? "" : "#") + "\" does not pass validation in CommandString"));
                }
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            return (ret_string);
        }

        /// <summary>
        /// Release object: closes the connection and releases the shared connection reference
        /// </summary>
        public void Dispose()
        {
            if (connection_reference_valid)
            {
                if (communication_is_open)
                {
                    // Unlike `CloseCommunication`, this leaves the timers alone, and the shared
                    // reference is released here.
                    connection.Disconnect();
                    communication_is_open = false;
                }
                SharedResources.ReleaseConnectionInfo(settings.port.port_name);
            }
        }
        #endregion

        #region ITelescope Implementation

        /// <summary>
        /// tells if this mount supports enhanced properties or not
        /// </summary>
        /// <returns>true if the mount supports enhanced properties</returns>
        public bool HasProperties()
        {
            // Enhanced properties need firmware 2.9.20 or later. Below that, the property methods
            // send nothing.
            return (this.FirmwareVersion >= Version_management.CreateVersion(2, 9, 20));
        }

        /// <summary>
        /// storage for enhanced properties of class 'ixbevan_properties'
        /// </summary>
        private SortedDictionary<string, string[]> ixbevan_properties = new SortedDictionary<string, string[]>();

        /// <summary>
        /// storage for enhanced properties of class 'ixbevan' which were already read by user and therefore shouldn't be reread on driver startup
        /// </summary>
        private SortedDictionary<string, string[]> ixbevan_properties_already_read = new SortedDictionary<string, string[]>();

        /// <summary>
        /// returns an Enhanced property
        /// </summary>
        /// <param name="property_name">name of property to be read</param>
        /// <returns></returns>
        public string[] GetProperty(string property_name)
        {
            if (ixbevan_properties.ContainsKey(property_name))
            {
                return (ixbevan_properties[property_name]);
            }
            else if (ixbevan_properties_already_read.ContainsKey(property_name))
            {
                return (ixbevan_properties_already_read[property_name]);
            }
            else
            {
                return (new string[] { });
            }
        }

        /// <summary>
        /// returns next available unread Enhanced property, and erases it from memory
        /// </summary>
        /// <param name="key">name of property being read</param>
        /// <returns>property values</returns>
        public string[] GetNextProperty(out string key)
        {
            if (ixbevan_properties.Count > 0)
            {
                // `SortedDictionary` enumerates in key order, so properties come out
                // alphabetically, and each one is removed once returned.
                SortedDictionary<string, string[]>.Enumerator enumerator = ixbevan_properties.GetEnumerator();
                enumerator.MoveNext();
                key = enumerator.Current.Key;
                string[] ret = enumerator.Current.Value;
                ixbevan_properties.Remove(key);
                ixbevan_properties_already_read[key] = ret;
                return (ret);
            }
            else
            {
                key = "";
                return(new string[] {});
            }
        }

        /// <summary>
        /// tells if new enhanced properties are available
        /// </summary>
        /// <returns>true if there is at least one new enhanced property to be read</returns>
        public bool ReadProperties()
        {
            bool still_unread = true;
            if (this.FirmwareVersion >= Version_management.CreateVersion(2, 9, 20))
            {
                string replystring;
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    replystring = TransmitASCIIReceiveASCII(":PRlist#", true);
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }

                char[] split_chars = { ';', '#' };
                // The reply is ';'-separated entries of "name,value,...". A lone "x" entry marks
                // the end of the mount's list and clears `still_unread`. Entries with no value are
                // skipped.
                string[] results = replystring.Split(split_chars, StringSplitOptions.RemoveEmptyEntries);
                foreach (string entry in results)
                {
                    char[] split_char = { ',' };
                    string[] entries = entry.Split(split_char, StringSplitOptions.RemoveEmptyEntries);
                    if (entries.Length > 1)
                    {
                        string checkstring = entries[0];
                        string[] newvalues = new string[entries.Length - 1];
                        Array.Copy(entries, 1, newvalues, 0, entries.Length - 1);
                        // A property already handed out is queued again only if its values
                        // changed. Otherwise repeated polling would report it as new.
                        if (ixbevan_properties_already_read.ContainsKey(checkstring))
                        {
                            string[] oldvalues = ixbevan_properties_already_read[checkstring];
                            if (!newvalues.SequenceEqual(oldvalues))
                            {
                                // remove entry from memory and return it to the list as not already read
                                ixbevan_properties_already_read.Remove(checkstring);
                                ixbevan_properties[checkstring] = newvalues;
                            }
                        }
                        else
                        {
                            ixbevan_properties[checkstring] = newvalues;
                        }
                    }
                    else if ((entries.Length == 1) && (entries[0] == "x"))
                    {
                        still_unread = false;
                    }
                }
            }
            return (still_unread);
        }

        /// <summary>
        /// resets property list on driver side, and also resets the propries on mount side
        /// </summary>
        public void ResetProperties()
        {
            if (this.FirmwareVersion >= Version_management.CreateVersion(2, 9, 20))
            {
                byte retval;
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    retval = TransmitASCIIReceiveByte(":PRclr#");
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }

                if (retval != '1')
                {
                    throw (new DriverException("Unexpected return value from :PRclr"));
                }
            }
            // The driver-side queue is cleared even on firmware without properties. The
            // already-read set is kept.
            ixbevan_properties.Clear();
        }

        /// <summary>
        /// sets a property value on mount side
        /// </summary>
        /// <param name="property_name">name of property to be set</param>
        /// <param name="property_value">value of property to be set</param>
        /// <returns>true on success</returns>
        public bool SetProperty(string property_name, string property_value)
        {
            if (this.FirmwareVersion >= Version_management.CreateVersion(2, 9, 20))
            {
                byte retval;
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    retval = TransmitASCIIReceiveByte(":PRset0" + property_name + "," + property_value + "#");
                    connection.invalidate_cache();
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }

                if (retval == '1')
                {
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Name of mount
        /// </summary>
        /// <returns></returns>
        public string GetConnectedMountName()
        {
            if (this.Connected)
            {
                switch (mount_type)
                {
                    case sollavan_type.gm1000qci:
                        {
                            return ("GM1000QCI");
                        }
                    case sollavan_type.gm1000hps:
                        {
                            return ("GM1000HPS");
                        }
                    case sollavan_type.gm2000qci:
                        {
                            return ("GM2000QCI");
                        }
                    case sollavan_type.gm2000hps:
                        {
                            return ("GM2000HPS");
                        }
                    case sollavan_type.gm4000qci:
                    case sollavan_type.gm4000qci48:
                        {
                            return ("GM4000QCI");
                        }
                    case sollavan_type.gm4000hps:
                    case sollavan_type.gm4000hps48:
                        {
                            return ("GM4000HPS");
                        }
                    case sollavan_type.az2000:
                        {
                            return ("AZ2000");
                        }
                    case sollavan_type.gm3000qci:
                        {
                            return ("GM3000QCI");
                        }
                    case sollavan_type.gm3000hps:
                        {
                            return ("GM3000HPS");
                        }
                    case sollavan_type.az5000dds:
                        {
                            return ("AZ5000DDS");
                        }
                    case sollavan_type.az1000hps:
                        {
                            return ("AZ1000HPS");
                        }
                    case sollavan_type.az2000hps:
                        {
                            return ("AZ2000HPS");
                        }
                    case sollavan_type.az3000hps:
                        {
                            return ("AZ3000HPS");
                        }
                    case sollavan_type.az4000hps:
                        {
                            return ("AZ4000HPS");
                        }
                    case sollavan_type.unknown:
                        {
                            return (this.mount_type_unknown_mount_name);
                        }
                    default:
                        {
                            return ("Unknown mount");
                        }
                }
            }
            else
            {
                return ("");
            }
        }

        /// <summary>
        /// port of mount
        /// </summary>
        /// <returns></returns>
        public string GetConnectedPortName()
        {
            if (this.Connected)
            {
                return (settings.port.port_name);
            }
            else
            {
                return ("");
            }
        }

        /// <summary>
        /// version of mount
        /// </summary>
        /// <returns></returns>
        public string GetConnectedVersion()
        {
            if (this.Connected)
            {
                return (Version_management.VersionMajor(this.FirmwareVersion).ToString(CultureInfo.InvariantCulture) + "." + Version_management.VersionMinor(this.FirmwareVersion).ToString(CultureInfo.InvariantCulture) + "." + Version_management.VersionSub(this.FirmwareVersion).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                return ("");
            }
        }

        /// <summary>
        /// firmware version in 64 bit BCD encoded representation
        /// </summary>
        /// <returns>firmware version</returns>
        public ulong GetConnectedVersion64()
        {
            if (this.Connected)
                return (this.FirmwareVersion);
            else
                return (0);
        }

        /// <summary>
        /// if communication open and firmware version check passed (high enough)
        /// </summary>
        /// <returns>configuration possibly supported</returns>
        public bool HasLANConfig()
        {
            if (!this.Connected)
                return (false);
            if (this.FirmwareVersion < Version_management.CreateVersion(2, 10, 0))
                return (false);
            return (true);
        }

        /// <summary>
        /// tests if the WLAN (mount in client mode) or the SAP (WiFi Hotspot mode) is enabled or not
        /// </summary>
        /// <returns>true if enabled</returns>
        public bool HasWLANConfig()
        {
            if (!this.Connected)
                return (false);
            if (this.FirmwareVersion < Version_management.CreateVersion(2, 10, 0))
                return (false);
            return (this.TransmitASCIIReceiveASCII(":GWAV#", true) == "1");
        }

        /// <summary>
        /// escape an array of strings using | as separator into an escaped string
        /// for use in transmitting a custom reply from a character buffer
        /// </summary>
        /// <param name="sa">array of strings to be encoded</param>
        /// <returns>encoded escaped string</returns>
        private string escape_strarray_to_string(string[] sa)
        {
            // Every element, including the last, is followed by '|'. '|' and '\' inside elements
            // are backslash-escaped. For example, {"a|b","c"} becomes "a\|b|c|".
            string str = "";
            foreach(string element in sa)
            {
                for (int i = 0; i < element.Length; i++)
                {
                    char c = element[i];
                    if (c == '|')
                    {
                        str += "\\|";
                    }
                    else if (c == '\\')
                    {
                        str += "\\\\";
                    }
                    else
                    {
                        str += c;
                    }
                }
                str += "|";
            }
            return(str);
        }

        /// <summary>
        /// unescape a | separted, escaped string into an array of strings
        /// </summary>
        /// <param name="r">raw parameter string</param>
        /// <returns>array of strings as encoded by it</returns>
        private string[] unescape_string_to_strarray(string r)
        {
            // Only elements closed by '|' are returned. Trailing text with no final '|' is
            // dropped, so callers must end each parameter with '|'.
            List<string> retvar = new List<string>();
            string cs = "";
            bool escaped = false;
            foreach (char c in r)
            {
                if (escaped)
                {
                    cs += c;
                    escaped = false;
                    continue;                    
                }
                if (c == '|')
                {
                    retvar.Add(cs);
                    cs = "";
                    continue;
                }
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }
                cs += c;
            }
            return (retvar.ToArray());
        }

        /// <summary>
        /// is_hex_digit returns true if parameter is a hexadecimal digit
        /// </summary>
        /// <param name="c">character to be tested</param>
        /// <returns>true for a hexadecimal digit</returns>
        private bool is_hex_digit(char c)
        {
            return ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }

        /// <summary>
        /// get_hex_digit returns the numeric value of a hexadecimal digit given as parameter
        /// </summary>
        /// <param name="c">character to be tested</param>
        /// <returns></returns>
        private int get_hex_digit(char c)
        {
            if (c >= '0' && c <= '9')
                return (c - '0');
            if (c >= 'A' && c <= 'F')
                return (c - 'A' + 10);
            if (c >= 'a' && c <= 'f')
                return (c - 'a' + 10);
            return (0);
        }

        /// <summary>
        /// passes a potentially binary buffer to hexadecimal encoding for value transfer
        /// </summary>
        /// <param name="s">buffer to be encoded</param>
        /// <param name="offset">start offset in buffer</param>
        /// <param name="count">number of bytes to be transferred</param>
        /// <returns></returns>
        private string escape_comm_string(byte[] s, int offset, int count)
        {
            // '$' is doubled, and '#', ',' and control or non-ASCII bytes become "$" plus two
            // lowercase hex digits. For example, '#' (0x23) becomes "$23". This keeps the data
            // from breaking the comma-separated, '#'-terminated command.
            string str = "";
            for (int i = offset; i < offset + count; i++)
            {
                byte c = s[i];
                if (c == '$')
                {
                    str += "$$";
                }
                else if (c == '#' || c == ',' || (c <= 31) || (c >= 127))
                {
                    str += "$" + c.ToString("x2", CultureInfo.InvariantCulture);
                }
                else
                {
                    str += (char)(c);
                }
            }
            return (str);
        }

        /// <summary>
        /// passes a potentially binary buffer to hexadecimal encoding for value transfer
        /// </summary>
        /// <param name="s">buffer to be encoded</param>
        /// <returns></returns>
        private string escape_comm_string(byte[] s)
        {
            return (escape_comm_string(s, 0, s.Count()));
        }
        
        /// <summary>
        /// passes a hexadecimal encoded string to a buffer for data transfer
        /// </summary>
        /// <param name="s">hexadecimal encoded string</param>
        /// <param name="valid_unescape">reports true of decoding was valid</param>
        /// <returns>buffer decoded from string</returns>
        private byte[] unescape_comm_string(string s, out bool valid_unescape)
        {
            valid_unescape = true;
            List<byte> retval = new List<byte>();
            int n = s.Length;
            for (int i = 0; i < n; i++)
            {
                // "$$" decodes to '$', and "$" plus two hex digits (either case) decodes to one
                // byte. A truncated or non-hex escape stops decoding and returns the bytes
                // gathered so far, with `valid_unescape` set to false.
                if (s[i] == '$')
                {
                    i++;
                    if (i >= n)
                    {
                        valid_unescape = false;
                        return (retval.ToArray());
                    }
                    else if (s[i] == '$')
                    {
                        retval.Add((byte)'$');
                    }
                    else
                    {
                        if (!is_hex_digit(s[i]))
                        {
                            valid_unescape = false;
                            return (retval.ToArray());
                        }
                        else
                        {
                            int d1 = get_hex_digit(s[i]);
                            i++;
                            if (i >= n)
                            {
                                valid_unescape = false;
                                return (retval.ToArray());
                            }
                            if (!is_hex_digit(s[i]))
                            {
                                valid_unescape = false;
                                return (retval.ToArray());
                            }
                            else
                            {
                                int d2 = get_hex_digit(s[i]);
                                retval.Add((byte)(d2 + 16 * d1));
                            }
                        }
                    }
                }
                else
                {
                    // A raw delimiter or control character marks the input invalid, but it is
                    // still copied, so decoding continues.
                    if ((s[i] <= 31) || (s[i] >= 127) || (s[i] == '#') || (s[i] == ','))
                    {
                        valid_unescape = false;
                    }
                    retval.Add((byte)s[i]);
                }
            }
            return (retval.ToArray());
        }

        /// <summary>
        /// computes magic byte for checksum of transferred data through buffers
        /// </summary>
        /// <param name="data">array of bytes to be checked</param>
        /// <param name="offset">start offset within data</param>
        /// <param name="size">number of bytes to be checked</param>
        /// <returns>checksum magic byte</returns>
        private byte calc_checksum_xor(byte[] data, int offset, int size)
        {
            // Plain XOR over the range. For example, {0x01, 0x03} gives 0x02, and an empty range
            // gives 0.
            byte retval = 0;
            for (int i = offset; i < offset + size; i++)
            {
                retval = (byte)(retval ^ data[i]);
            }
            return (retval);
        }

        /// <summary>
        /// computes magic byte for checksum of transferred data through buffers
        /// </summary>
        /// <param name="data">array of bytes to be checked</param>
        /// <returns>checksum magic byte</returns>
        private byte calc_checksum_xor(byte[] data)
        {
            return (calc_checksum_xor(data, 0, data.Count()));
        }

        /// <summary>
        /// allocates a buffer
        /// </summary>
        /// <returns>buffer id or 0 in case of failure</returns>
        public int AllocateBuffer()
        {
            string replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                replystring = TransmitASCIIReceiveASCII(":CBUFa#", true);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            int buffer;
            if (!int.TryParse(replystring, NumberStyles.Integer, CultureInfo.InvariantCulture, out buffer))
            {
                return (0);
            }
            return (buffer);
        }

        /// <summary>
        /// deletes a buffer
        /// </summary>
        /// <param name="buffer_id">buffer to be deleted</param>
        /// <returns>true on success</returns>
        public bool DeleteBuffer(int buffer_id)
        {
            string replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                replystring = TransmitASCIIReceiveASCII(":CBUFd" + buffer_id.ToString("0", CultureInfo.InvariantCulture) + "#", true);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            if (replystring == "1")
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// reads a portion of a buffer
        /// </summary>
        /// <param name="buffer_id">buffer id to be read from</param>
        /// <param name="start">start offset in buffer to be read</param>
        /// <param name="size">number of bytes to be read</param>
        /// <param name="buffer">read buffer data</param>
        /// <returns>true on success</returns>
        public bool ReadBuffer(int buffer_id, int start, int size, out byte[] buffer)
        {
            string replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                replystring = TransmitASCIIReceiveASCII(":CBUFr" + buffer_id.ToString("0", CultureInfo.InvariantCulture) + "," + start.ToString("0", CultureInfo.InvariantCulture) + "," + size.ToString("0", CultureInfo.InvariantCulture) + "#", true);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            // The reply must be exactly "escaped data,checksum". Any other comma count fails,
            // which is why the encoder escapes ','.
            string[] split_replystring = replystring.Split(new char[] { ',' });
            if (split_replystring.Count() != 2)
            {
                buffer = new byte[0];
                return (false);
            }
            bool valid_unescape;
            buffer = unescape_comm_string(split_replystring[0], out valid_unescape);
            // The checksum is computed over the decoded bytes, not over the escaped text.
            if (calc_checksum_xor(buffer) != int.Parse(split_replystring[1], CultureInfo.InvariantCulture))
            {
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// writes data to a buffer
        /// </summary>
        /// <param name="buffer_id">id of buffer of the mount</param>
        /// <param name="start">start offset in mount's buffer</param>
        /// <param name="data">data to be written</param>
        /// <param name="offset">data start offset in array</param>
        /// <param name="count">data bytes to be written</param>
        /// <returns>true on success</returns>
        public bool WriteBuffer(int buffer_id, int start, byte[] data, int offset, int count)
        {
            // Bounds are checked before anything is sent, so a bad range returns false without
            // touching the mount.
            if ((offset < 0) || (count < 0) || (offset + count > data.Count()))
            {
                return (false);
            }
            string s = escape_comm_string(data, offset, count);
            string result;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                // The byte checksum is written as a decimal number, e.g. 0x2A is sent as "42",
                // matching the `int.Parse` check in `ReadBuffer`.
                result = TransmitASCIIReceiveASCII(":CBUFw" + buffer_id.ToString("0", CultureInfo.InvariantCulture) + "," + start.ToString("0", CultureInfo.InvariantCulture) + "," + s + "," + calc_checksum_xor(data, offset, count) + "#", true);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }

            return (result == "1");
        }

        /// <summary>
        /// Set a property using sending data through a binary buffer
        /// </summary>
        /// <param name="property_name">name of property</param>
        /// <param name="data">value of property</param>
        /// <returns>true on success</returns>
        public bool SetBinaryProperty(string property_name, byte[] data)
        {
            int data_length = data.Count();
            int buffer_id = AllocateBuffer();
            if (buffer_id <= 0)
            {
                return (false);
            }
            int i;
            // Data goes out in 512-byte writes at matching offsets. For example, 1300 bytes are
            // sent as 512, 512 and 276 at offsets 0, 512 and 1024. An empty array allocates a
            // buffer and writes nothing.
            for (i = 0; i < data_length; i += 512)
            {
                int p = 512;
                if (i + p > data_length)
                {
                    p = data_length - i;
                }
                // On a failed write the allocated buffer is deleted and this returns early.
                if (!WriteBuffer(buffer_id, i, data, i, p))
                {
                    DeleteBuffer(buffer_id);
                    return (false);
                }
            }
            string replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                replystring = TransmitASCIIReceiveASCII(":PRwbin" + buffer_id.ToString("0", CultureInfo.InvariantCulture) + "," + property_name + "#", true);
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            DeleteBuffer(buffer_id);
            return (replystring == "1");
        }

        /// <summary>
        /// read a binary buffer from a property
        /// </summary>
        /// <param name="property_name">name of property</param>
        /// <param name="data">binary data of the property</param>
        /// <returns>true on success</returns>
        public bool GetBinaryProperty(string property_name, out byte[] data)
        {
            string replystring;
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                replystring = TransmitASCIIReceiveASCII(":PRrbin0" + property_name + "#", true);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            int buffer_id;
            // A buffer ID of 0 or less, or a reply that does not parse, means the property has no
            // binary value.
            if (!(int.TryParse(replystring, NumberStyles.Integer, CultureInfo.InvariantCulture, out buffer_id)) || (buffer_id <= 0))
            {
                data = new byte[0];
                return (false);
            }
            int offset = 0;
            List<byte> tmp_data = new List<byte>();
            while (true)
            {
                byte[] local_data;
                if (!ReadBuffer(buffer_id, offset, 512, out local_data))
                {
                    data = new byte[0];
                    DeleteBuffer(buffer_id);
                    return (false);
                }
                tmp_data.AddRange(local_data);
                // A read shorter than 512 bytes ends the loop. Data that is an exact multiple of
                // 512 needs one more read that comes back empty.
                if (local_data.Count() < 512)
                {
                    break;
                }
                offset += 512;
            }
            DeleteBuffer(buffer_id);
            data = tmp_data.ToArray();
            return (true);
        }

        /// <summary>
        /// set IP address
        /// </summary>
        /// <param name="address_string">IP address of new port</param>
        /// <returns>true on success</returns>
        public bool SetAddress(string address_string)
        {
            // The address can only change while disconnected, because `mount_id` and the shared
            // connection are keyed on it.
            if(this.Connected)
            {
                return (false);
            }
            // Names starting with "COM" are taken as serial ports and must exist on this machine.
            // Anything else is parsed as "IPv4[:port]", with port 3490 when none is given. IPv6 is
            // rejected.
            if (address_string.StartsWith("COM", StringComparison.Ordinal))
            {
                Serial serial = new Serial();
                string[] COMPorts = serial.AvailableCOMPorts;
                serial.Dispose();
                if (!COMPorts.Contains(address_string))
                {
                    return(false);
                }
                return(settings.port.set_com_port(address_string));
            }
            else
            {
                int port = 3490;
                string ip_string;
                if (address_string.Contains(":"))
                {
                    string[] address_list = address_string.Split(new string[] { ":" }, StringSplitOptions.None);
                    if (address_list.Count() != 2)
                    {
                        return (false);
                    }
                    ip_string = address_list[0];
                    if (!int.TryParse(address_list[1], out port))
                    {
                        return (false);
                    }
                }
                else
                {
                    ip_string = address_string;
                }
                IPAddress result;
                if (!IPAddress.TryParse(ip_string, out result))
                {
                    return (false);
                }
                if (result.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return (false);
                }
                settings.port.set_ip_address(ip_string, port);
                // The network address is saved to the profile here, so it survives a restart.
                WriteProfile();
                return (true);
            }
        }

        /// <summary>
        /// throws if the given status tells that the mount is parked, parking or unparking
        /// </summary>
        private void ThrowParkedParkingExceptionsByStatus(int status)
        {
            switch (status)
            {
                case 2:
                    {
                        throw (new ASCOM.InvalidOperationException("Mount is currently slewing to the park position"));
                    }
                case 3:
                    {
                        throw (new ASCOM.InvalidOperationException("Mount is currently unparking"));
                    }
                case 5:
                    {
                        throw (new ASCOM.ParkedException());
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void ThrowParkedParkingExceptions()
        {
            switch (GetStatus())
            {
                case 2:
                    {
                        throw (new ASCOM.InvalidOperationException("Mount is currently slewing to the park position"));
                    }
                case 3:
                    {
                        throw (new ASCOM.InvalidOperationException("Mount is currently unparking"));
                    }
                case 5:
                    {
                        throw (new ASCOM.ParkedException());
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// abort slew, refers to :Q# and :STOP# and waits until mount is available
        /// </summary>
        public void AbortSlew()
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                int status;
                status = GetStatus();
                // Statuses 2 and 3 are park and unpark in progress, and `:STOP#` is sent before
                // the park/unpark exception is thrown, so the motion is halted even though the
                // call reports failure.
                if ((status == 2) || (status == 3))
                {
                    TransmitASCIINoAnswer(":STOP#");
                }
                ThrowParkedParkingExceptionsByStatus(status);
                // Status 0 needs no `:Q#`.
                if (status != 0)
                {                    
                    TransmitASCIINoAnswer(":Q#");
                }
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            int[] allowed_statuses =
            {
                0,
                1,
                5,
                7,
                8,
                9
            };
            // The wait happens outside the lock, so other callers can still poll while the mount
            // settles.
            WaitForStatuses(allowed_statuses, 5000); // and return
        }

        /// <summary>
        /// gets axis rates for specified axis (supported right ascension and declination)
        /// </summary>
        /// <param name="axis">DeviceInterface.TelescopeAxes.axisPrimary (right ascension) or DeviceInterface.TelescopeAxes.axisSecondary (declination)</param>
        /// <returns>axis rates</returns>
        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            switch (axis)
            {
                case TelescopeAxes.axisPrimary:
                    {
                        _axisRates[0][1].Minimum = 0.0;
                        // The primary-axis maximum is scaled by the RA ratio. For example, a
                        // GM4000 at 5 deg/s reports 3.75 deg/s.
                        _axisRates[0][1].Maximum = MaxSlewRateDegS * get_ra_ratio();
                        return (_axisRates[0]);
                    }
                case TelescopeAxes.axisSecondary:
                    {
                        _axisRates[1][1].Minimum = 0.0;
                        _axisRates[1][1].Maximum = MaxSlewRateDegS;
                        return (_axisRates[1]);
                    }
                case TelescopeAxes.axisTertiary:
                    {
                        return (_axisRates[2]);
                    }
                default:
                    {
                        return (_axisRates[2]);
                    }
            }
        }

        /// <summary>
        /// tells if the specified axis can be slewed or not, here right ascension and declination returns true
        /// </summary>
        /// <param name="axis">DeviceInterface.TelescopeAxes.axisPrimary (right ascension) or DeviceInterface.TelescopeAxes.axisSecondary (declination)</param>
        /// <returns>true if specified axis is either right ascension or declination</returns>
        public bool CanMoveAxis(TelescopeAxes axis)
        {
            switch (axis)
            {
                case TelescopeAxes.axisPrimary:
                    {
                        return (true);
                    }
                case TelescopeAxes.axisSecondary:
                    {
                        return (true);
                    }
                default:
                    {
                        return (false);
                    }
            }
        }

        /// <summary>
        /// tells if coordinates conversion is needed on right ascension and declination and it's not by mount
        /// </summary>
        /// <returns>true if J2000 coordinates are used</returns>
        private bool conversion_needed()
        {
            return (settings.use_J2000_coords);
        }

        /// <summary>
        /// converts right ascension and declination from the equinox of the day to J2000 accordingly to observer's position
        /// </summary>
        /// <param name="latitude">latitude of observer's position in degrees</param>
        /// <param name="longitude">longitude of observer's position in degrees</param>
        /// <param name="elevation">elevation of observer's position in meters</param>
        /// <param name="rightAscension">right ascension</param> 
        /// <param name="declination">declination</param>
        private void convert_from_local_to_current_system(double latitude, double longitude, double elevation, ref double rightAscension, ref double declination)
        {
            if (settings.use_J2000_coords)
            {
                ASCOM.Astrometry.Transform.Transform transform = new ASCOM.Astrometry.Transform.Transform();
                transform.Refraction = false;
                transform.SiteLatitude = latitude;
                transform.SiteLongitude = longitude;
                transform.SiteElevation = elevation;
                transform.SetApparent(rightAscension, declination);
                rightAscension = transform.RAJ2000;
                declination = transform.DecJ2000;
            }
        }

        /// <summary>
        /// converts right ascension and declination from J2000 to the equinox of the day accordingly to observer's position
        /// </summary>
        /// <param name="latitude">latitude of observer's position in degrees</param>
        /// <param name="longitude">longitude of observer's position in degrees</param>
        /// <param name="elevation">elevation of observer's position in meters</param>
        /// <param name="rightAscension">right ascension</param>
        /// <param name="declination">declination</param>
        private void convert_from_current_to_local_system(double latitude, double longitude, double elevation, ref double rightAscension, ref double declination)
        {
            if (settings.use_J2000_coords)
            {
                ASCOM.Astrometry.Transform.Transform transform = new ASCOM.Astrometry.Transform.Transform();
                transform.Refraction = false;
                transform.SiteLatitude = latitude;
                transform.SiteLongitude = longitude;
                transform.SiteElevation = elevation;
                transform.SetJ2000(rightAscension, declination);
                rightAscension = transform.RAApparent;
                declination = transform.DECApparent;
            }
        }

        /// <summary>
        /// tells what will be the pier side after the next slew
        /// </summary>
        /// <param name="rightAscension">coordinate of the target</param>
        /// <param name="declination">coordinate of the target</param>
        /// <returns>pier side</returns>
        public PierSide DestinationSideOfPier(double rightAscension, double declination)
        {
            if(FirmwareVersion < Version_management.CreateVersion(2,9,9))
            {
                throw new ASCOM.MethodNotImplementedException("DestinationSideOfPier");
            }
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                bool reverse_hemisphere = false;
                // Firmware before 2.15.32 reports pier sides swapped in the southern hemisphere,
                // so the mapping is inverted there.
                if ((FirmwareVersion < Version_management.CreateVersion(2, 15, 32)) && (this.SiteLatitude < 0))
                {
                    reverse_hemisphere = true;
                }

                if (conversion_needed())
                {
                    convert_from_current_to_local_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref rightAscension, ref declination);
                }

                // The target is written into the mount so that `:GTsid#` can report the side for
                // it. This overwrites any earlier target.
                SetRADecIntoScopeTarget(rightAscension, declination);

                byte answer = TransmitASCIIReceiveByte(":GTsid#");
                // '3' maps to east and '2' to west, both before any hemisphere inversion.
                if (answer == '3')
                    return (reverse_hemisphere ? PierSide.pierWest : PierSide.pierEast);
                if (answer == '2')
                    return (reverse_hemisphere ? PierSide.pierEast : PierSide.pierWest);
                if (answer == '0')
                    return (PierSide.pierUnknown);
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            throw (new DriverException("Unexpected return value from :GTsid"));
        }

        /// <summary>
        /// tells the current homing status as reported by :h?#
        /// </summary>
        /// <returns>0 if not at home, 1 if at home, 2 if homing is in progress</returns>
        private int GetHomingStatus()
        {
            byte retval;
            retval = TransmitASCIIReceiveByte(":h?#");
            if (retval == '0')
                return (0);
            else if (retval == '1')
                return (1);
            else if (retval == '2')
                return (2);
            throw (new DriverException("Unexpected communication in GetHomingStatus"));
        }

        /// <summary>
        /// commands the mount to search home using :hF#
        /// afterwards polls the homing status until the mount reports it is at home
        /// </summary>
        public void FindHome()
        {
            if (!CanFindHome)
            {
                throw (new ASCOM.MethodNotImplementedException("FindHome"));
            }

            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                ThrowParkedParkingExceptions();
                TransmitASCIINoAnswer(":hF#");
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            int homeing_status;
            do
            {
                // The loop runs while the mount reports homing in progress (2) and ends at home
                // (1). A reply of 0 after `:hF#` means homing did not start.
                homeing_status = GetHomingStatus();
                if (homeing_status == 0)
                {
                    throw (new DriverException("Unable to complete homing"));
                }
            }
            while (homeing_status != 1);
        }

        /// <summary>
        /// moves axis positioner with immediate effect, right ascension is primary, declination is secondary
        /// </summary>
        /// <param name="axis">DeviceInterface.TelescopeAxes.axisPrimary (right ascension) or DeviceInterface.TelescopeAxes.axisSecondary (declination)</param>
        /// <param name="rate">speed in degrees per second, must be 0 to disable movement</param>
        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                ThrowParkedParkingExceptions();
                
                char direction = ' ';
                if (axis == TelescopeAxes.axisPrimary)
                {
                    if (rate > 0.0)
                    {
                        direction = 'w';
                    }
                    else
                    {
                        rate = -rate;
                        direction = 'e';
                    }
                    // The RA limit includes `SlewRateFactor`, so GM4000 mounts accept at most 0.75
                    // of the ceiling, e.g. 3.75 deg/s at 5. Declination is checked against the
                    // unscaled value.
                    if (rate > (MaxSlewRateDegS * SlewRateFactor))
                    {
                        throw (new ASCOM.InvalidValueException("Invalid rate passed to MoveAxis"));
                    }
                    if (rate == 0)
                    {
                        TransmitASCIINoAnswer(":Qe#");
                        // The shared move flags let `Slewing` report `MoveAxis` motion that `:D#`
                        // does not show, and every driver instance on the same mount sees them.
                        SharedResources.GetMountSharedFlags(mount_id).moving_axis_ew = false;
                    }
                    else
                    {
                        TransmitASCIINoAnswer(":RA" + rate.ToString("00.000000", CultureInfo.InvariantCulture) + "#");
                        // Speed correction is turned off before the move starts and restored right
                        // after, with its earlier state carried through `sscstatus`.
                        bool sscstatus = GetAndDeactivateSpeedCorrection();
                        TransmitASCIINoAnswer(":M" + direction.ToString() + "#");
                        SharedResources.GetMountSharedFlags(mount_id).moving_axis_ew = true;
                        SetSpeedCorrection(sscstatus);
                    }
                }
                else if (axis == TelescopeAxes.axisSecondary)
                {
                    if (rate > 0.0)
                    {
                        direction = 'n';
                    }
                    else
                    {
                        rate = -rate;
                        direction = 's';
                    }
                    if (rate > MaxSlewRateDegS)
                    {
                        throw (new ASCOM.InvalidValueException("Invalid rate passed to MoveAxis"));
                    }
                    if (rate == 0)
                    {
                        TransmitASCIINoAnswer(":Qn#");
                        SharedResources.GetMountSharedFlags(mount_id).moving_axis_ns = false;
                    }
                    else
                    {
                        TransmitASCIINoAnswer(":RE" + rate.ToString("00.000000", CultureInfo.InvariantCulture) + "#");
                        TransmitASCIINoAnswer(":M" + direction.ToString() + "#");
                        SharedResources.GetMountSharedFlags(mount_id).moving_axis_ns = true;
                    }
                }
                else
                {
                    throw (new ASCOM.InvalidValueException()); // no more axes are valid
                }
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// commands the mount to move to the park position using :hP#
        /// </summary>
        public void Park()
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if (GetStatus() == 5) // if we are already in park, let's quit here
                    return;

                // Older firmware, or the keypad-position setting, parks at the mount's own park
                // position without checking for a custom one.
                if ((FirmwareVersion < Version_management.CreateVersion(2, 9, 9)) || (settings.use_keypad_defined_park_position))
                {
                    TransmitASCIINoAnswer(":hP#");
                }
                else
                {
                    string replystring = TransmitASCIIReceiveASCII(":PsX#", true); // tells if the there's a custom park position
                    // Reply "3" means a custom park position exists, and "0" means the park is
                    // skipped without error. Any other reply fails the park.
                    if (replystring == "3") // if there's a custom park position, use it
                    {
                        TransmitASCIINoAnswer(":hP#");
                    }
                    else if (replystring != "0")
                    {
                        throw (new ASCOM.InvalidOperationException("Unable to park"));
                    }
                }
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            // This is a busy loop with no sleep, and every pass sends `:D#` unless the cached
            // value is still valid.
            while (this.Slewing)
            {
                // wait until slewing is actually finished
            }
            // The status is checked again afterwards, so a park the mount refused shows up as an
            // error here, not as silence.
            if (GetStatus() != 5)
            {
                throw (new DriverException("Not parked after trying to park"));
            }
        }

        /// <summary>
        /// common callback for pulse guide at each direction
        /// </summary>
        /// <param name="state">state to be passed in the callback</param>
        /// <param name="guideDirection">direction</param>
        static void PulseGuideTimerCallback(Object state, GuideDirections guideDirection)
        {
            // The timer callback takes the same per-mount lock that `PulseGuide` takes again.
            // `Monitor` is re-entrant, so the nested call does not block. Holding the lock keeps
            // the residual from changing between the read and the resend.
            Telescope sstate = state as Telescope;
            if (sstate != null)
            {
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(sstate.mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    int residual_guide;
                    switch (guideDirection)
                    {
                        case GuideDirections.guideNorth:
                            {
                                residual_guide = sstate.residual_guide_N;
                                break;
                            }
                        case GuideDirections.guideSouth:
                            {
                                residual_guide = sstate.residual_guide_S;
                                break;
                            }
                        case GuideDirections.guideEast:
                            {
                                residual_guide = sstate.residual_guide_E;
                                break;
                            }
                        case GuideDirections.guideWest:
                            {
                                residual_guide = sstate.residual_guide_W;
                                break;
                            }
                        default:
                            {
                                residual_guide = 0;
                                break;
                            }
                    }
                    // A residual of 0 means the pulse finished or was superseded by a shorter one.
                    // Nothing is resent after the connection has closed.
                    if ((sstate.communication_is_open) && (residual_guide > 0))
                    {
                        sstate.PulseGuide(guideDirection, residual_guide);
                    }
                }
                catch (DriverException)
                {
                    // The mount refused the rest of the pulse or could not be reached: the rest is
                    // dropped, instead of ending the process from the timer.
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        /// <summary>
        /// wrapper for north direction callback
        /// </summary>
        /// <param name="state">state to be passed in the callback</param>
        static void PulseGuideTimerNCallback(Object state)
        {
            PulseGuideTimerCallback(state, GuideDirections.guideNorth);
        }

        /// <summary>
        /// wrapper for south direction callback
        /// </summary>
        /// <param name="state">state to be passed in the callback</param>
        static void PulseGuideTimerSCallback(Object state)
        {
            PulseGuideTimerCallback(state, GuideDirections.guideSouth);
        }

        /// <summary>
        /// wrapper for east direction callback
        /// </summary>
        /// <param name="state">state to be passed in the callback</param>
        static void PulseGuideTimerECallback(Object state)
        {
            PulseGuideTimerCallback(state, GuideDirections.guideEast);
        }

        /// <summary>
        /// wrapper for west direction callback
        /// </summary>
        /// <param name="state">state to be passed in the callback</param>
        static void PulseGuideTimerWCallback(Object state)
        {
            PulseGuideTimerCallback(state, GuideDirections.guideWest);
        }

        /// <summary>
        /// common code to update refraction pressure and temperature
        /// </summary>
        private void SendRefractionData()
        {
            // Pressure goes out as "0000.0", e.g. 1013.25 becomes "1013.3". Temperature goes out
            // with a sign, e.g. -5.2 becomes "-005.2".
            if (TransmitASCIIReceiveByte(":SRPRS" + last_refraction_pressure.ToString("0000.0", CultureInfo.InvariantCulture) + "#") != '1')
            {
                throw (new DriverException("Unexpected return value from :SRPRS"));
            }
            if (TransmitASCIIReceiveByte(":SRTMP" + last_refraction_temperature.ToString("+000.0;-000.0", CultureInfo.InvariantCulture) + "#") != '1')
            {
                throw (new DriverException("Unexpected return value from :SRTMP"));
            }
            // The pending flag is cleared only after both values are accepted, so a refused value
            // is sent again on the next chance.
            last_refraction_pending = false;
        }

        /// <summary>
        /// file parser to update refraction pressure and temperature
        /// file format is 'timestamp; pressure; temperature' where
        /// 'timestamp' is in yyyy-MM-dd HH:mm:ss culture invariant
        /// 'pressure' is in mbar
        /// 'temperature' is in °C
        /// </summary>
        /// <param name="s">driver instance</param>
        /// <param name="refraction_filename">file to be parsed</param>
        /// <returns>true on success</returns>
        static private bool updaterefraction_from_file(Telescope s, string refraction_filename)
        {
            try
            {
                StreamReader sr = new StreamReader(@refraction_filename);
                string str = sr.ReadLine();
                sr.Close();
                if (str == null)
                {
                    return (false);
                }
                // Only the first line is read, and it needs at least three ';'-separated fields.
                string[] str_list = str.Split(new Char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (str_list.Count() >= 3)
                {
                    DateTime refraction_time;
                    // invariant culture is expected to contain something along yyyy-MM-dd HH:mm:ss
                    bool ok = DateTime.TryParseExact(str_list[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out refraction_time);
                    if (!ok)
                    {
                        // current culture is expected to contain something along yyyy-MM-dd HH:mm:ss
                        ok = DateTime.TryParseExact(str_list[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out refraction_time);
                        if (!ok)
                        {
                            // character-by-character last ditch effort to parse the thing
                            string a = str_list[0];
                            // The last fallback accepts any single separators at positions 4/7 and
                            // 13/16 and rewrites them. For example, "2000/01/01 12.00.00" becomes
                            // "2000-01-01 12:00:00".
                            if ((a.Length == 19) &&
                                (char.IsDigit(a, 0)) &&
                                (char.IsDigit(a, 1)) &&
                                (char.IsDigit(a, 2)) &&
                                (char.IsDigit(a, 3)) &&
                                (!char.IsDigit(a, 4)) &&
                                (char.IsDigit(a, 5)) &&
                                (char.IsDigit(a, 6)) &&
                                (!char.IsDigit(a, 7)) &&
                                (char.IsDigit(a, 8)) &&
                                (char.IsDigit(a, 9)) &&
                                (a[10] == ' ') &&
                                (char.IsDigit(a, 11)) &&
                                (char.IsDigit(a, 12)) &&
                                (!char.IsDigit(a, 13)) &&
                                (char.IsDigit(a, 14)) &&
                                (char.IsDigit(a, 15)) &&
                                (!char.IsDigit(a, 16)) &&
                                (char.IsDigit(a, 17)) &&
                                (char.IsDigit(a, 18)) &&
                                (a[4] == a[7]) &&
                                (a[13] == a[16]))
                            {
                                a = a.Substring(0, 4) + "-" + a.Substring(5, 2) + "-" + a.Substring(8, 2) + " " + a.Substring(11, 2) + ":" + a.Substring(14, 2) + ":" + a.Substring(17, 2);
                                ok = DateTime.TryParseExact(a, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out refraction_time);
                            }
                        }
                    }

                    if (ok)
                    {
                        double refraction_pressure;
                        // Numbers are tried in the current culture first, so a decimal comma is
                        // accepted, and invariant culture is the fallback.
                        ok = double.TryParse(str_list[1], NumberStyles.Float, CultureInfo.CurrentCulture, out refraction_pressure);
                        if (!ok)
                        {
                            ok = double.TryParse(str_list[1], NumberStyles.Float, CultureInfo.InvariantCulture, out refraction_pressure);
                        }
                        if (ok)
                        {
                            double refraction_temperature;
                            ok = double.TryParse(str_list[2], NumberStyles.Float, CultureInfo.CurrentCulture, out refraction_temperature);
                            if (!ok)
                            {
                                ok = double.TryParse(str_list[2], NumberStyles.Float, CultureInfo.InvariantCulture, out refraction_temperature);
                            }
                            if (ok)
                            {
                                // Values outside 0 to 1500 mbar or -100 to 100 °C are ignored.
                                if ((refraction_pressure > 0.0) && (refraction_pressure < 1500.0) && (refraction_temperature > -100.0) && (refraction_temperature < 100.0))
                                {
                                    object operation_lock;

                                    operation_lock = SharedResources.GetLockOperation(s.mount_id);
                                    Monitor.Enter(operation_lock);
                                    try
                                    {
                                        // Only a timestamp newer than the last accepted one
                                        // replaces the stored data. An unchanged file is read
                                        // every period without sending anything again.
                                        if (refraction_time > s.last_refraction_time)
                                        {
                                            s.last_refraction_pressure = refraction_pressure;
                                            s.last_refraction_temperature = refraction_temperature;
                                            s.last_refraction_time = refraction_time;
                                            s.last_refraction_pending = true;
                                            return (true);
                                        }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(operation_lock);
                                    }
                                }
                            }
                        }
                    }
                }
                return (false);
            }
            catch (IOException)
            {
                return (false);
            }
            catch (UnauthorizedAccessException)
            {
                // a file this user may not read
                return (false);
            }
        }

        /// <summary>
        /// driver callback for timer monitoring refraction update
        /// </summary>
        /// <param name="state">driver instance</param>
        static private void RefractionUpdateTimerCallback(Object state)
        {
            Telescope s = state as Telescope;
            if ((s != null) && (s.communication_is_open) && (s.settings.enable_refraction_update))
            {
                // first, update known refraction parameters
                if (s.settings.refraction_update_file != "")
                {
                    updaterefraction_from_file(s, s.settings.refraction_update_file);
                }
                else
                {
                    // With no file configured, two default locations are read. The second
                    // overrides the first only if its timestamp is newer.
                    string refraction_filename = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\cylaviaRefraction.txt";
                    string refraction_filename_tmp = Path.GetTempPath() + "\\cylaviaRefraction.txt";

                    updaterefraction_from_file(s, refraction_filename);
                    updaterefraction_from_file(s, refraction_filename_tmp);
                }

                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(s.mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    if ((s.communication_is_open) && (s.last_refraction_pending))
                    {
                        // Setting 0 sends at once. Settings 1 and 2 send only while status is 6,
                        // and setting 2 also sends before guide pulses.
                        switch (s.settings.refraction_update_time)
                        {
                            case 0:
                                {
                                    s.SendRefractionData();
                                    break;
                                }
                            case 1:
                                {
                                    if (s.GetStatus() == 6)
                                    {
                                        s.SendRefractionData();
                                    }
                                    break;
                                }
                            case 2:
                                {
                                    if (s.GetStatus() == 6)
                                    {
                                        s.SendRefractionData();
                                    }
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }
                    }
                }
                catch (DriverException)
                {
                    // The mount refused the data or could not be reached: it stays pending and is
                    // sent again on a later tick, instead of ending the process from the timer.
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        /// <summary>
        /// initiates a guide corresponding to the direction and time specified
        /// guides longer than 999ms are split, the remainder is resumed by a timer
        /// </summary>
        /// <param name="direction">GuideDirections.guideNorth, GuideDirections.guideSouth, GuideDirections.guideEast, GuideDirections.guideWest</param>
        /// <param name="duration">duration in millisecond</param>
        public void PulseGuide(GuideDirections direction, int duration)
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                ThrowParkedParkingExceptions();

                char direction_code = ' ';
                switch (direction)
                {
                    case GuideDirections.guideEast:
                        {
                            direction_code = 'e';
                            // Pulses of 1000 ms or more are cut into 999 ms pieces, because the
                            // `:Mgx` duration is sent as three digits. For example, 2500 ms sends
                            // 999 now and arms the timer with a residual of 1501. The callback
                            // then sends 999 and leaves 502, and the last call sends 502 with a
                            // residual of 0.
                            if (duration >= 1000)
                            {
                                residual_guide_E = duration - 999;
                                duration = 999;
                                PulseGuideTimerE.Change(999, Timeout.Infinite);
                            }
                            else
                            {
                                residual_guide_E = 0;
                            }
                            // Negative durations are clamped to 0 so the three-digit "000" format
                            // never receives a minus sign.
                            if (duration < 0)
                            {
                                duration = 0;
                            }
                            break;
                        }
                    case GuideDirections.guideWest:
                        {
                            direction_code = 'w';
                            if (duration >= 1000)
                            {
                                residual_guide_W = duration - 999;
                                duration = 999;
                                PulseGuideTimerW.Change(999, Timeout.Infinite);
                            }
                            else
                            {
                                residual_guide_W = 0;
                            }
                            if (duration < 0)
                            {
                                duration = 0;
                            }
                            break;
                        }
                    case GuideDirections.guideNorth:
                        {
                            direction_code = 'n';
                            if (duration >= 1000)
                            {
                                residual_guide_N = duration - 999;
                                duration = 999;
                                PulseGuideTimerN.Change(999, Timeout.Infinite);
                            }
                            else
                            {
                                residual_guide_N = 0;
                            }
                            if (duration < 0)
                            {
                                duration = 0;
                            }
                            break;
                        }
                    case GuideDirections.guideSouth:
                        {
                            direction_code = 's';
                            if (duration >= 1000)
                            {
                                residual_guide_S = duration - 999;
                                duration = 999;
                                PulseGuideTimerS.Change(999, Timeout.Infinite);
                            }
                            else
                            {
                                residual_guide_S = 0;
                            }
                            if (duration < 0)
                            {
                                duration = 0;
                            }
                            break;
                        }
                }
                // `direction_code` stays blank only for a `GuideDirections` value outside the four
                // handled cases.
                if (direction_code == ' ')
                {
                    throw (new DriverException("Assertion failed"));
                }
                // Setting 2 flushes pending refraction data right before each guide pulse, as well
                // as on the timer.
                if (settings.enable_refraction_update && last_refraction_pending && (settings.refraction_update_time == 2))
                {
                    SendRefractionData();
                }
                TransmitASCIINoAnswer(":Mg" + direction_code.ToString() + duration.ToString("000", CultureInfo.InvariantCulture) + "#");
                // The end times are compared by int subtraction, not by `<`, so the test still
                // holds when `Environment.TickCount` wraps past `int.MaxValue`. The stored window
                // is only pushed later, never shortened. A short pulse sent inside a longer one
                // leaves the longer end in place.
                int old_end = pulse_guide_start_time + pulse_guide_duration;
                int new_end = System.Environment.TickCount + duration;
                if (new_end - old_end > 0)
                {
                    pulse_guide_start_time = System.Environment.TickCount;
                    pulse_guide_duration = duration;
                }
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// set a custom park position, refers to :PyX#
        /// </summary>
        public void SetPark()
        {
            if ((FirmwareVersion < Version_management.CreateVersion(2, 9, 9)) || (settings.use_keypad_defined_park_position))
            {
                throw (new ASCOM.MethodNotImplementedException("SetPark"));
            }
            if (TransmitASCIIReceiveByte(":PyX#") != '1')
            {
                throw (new DriverException("Unexpected return value from :PyX"));
            }
        }

        /// <summary>
        /// slews to the position given, synchronously
        /// </summary>
        /// <param name="azimuth">azimuth in degrees, 0 for north to N</param>
        /// <param name="altitude">altitude in degrees, -90 directly pointed to neadir, 0 at horizon, 90 directly pointed to zenith</param>
        public void SlewToAltAz(double azimuth, double altitude)
        {
            SlewToAltAzAsync(azimuth, altitude);
            while (this.Slewing)
            {
                // wait until slewing is actually finished
            }
        }

        /// <summary>
        /// slews to the position given, asynchronously
        /// depending on Slew in wrong tracking state setting, the target is converted to equatorial coordinates
        /// and :MS# or :MSnf# (non-fine, FW2.11.0+) are used, otherwise :MA# is used
        /// </summary>
        /// <param name="azimuth">azimuth in degrees, 0 for north to N</param>
        /// <param name="altitude">altitude in degrees, -90 directly pointed to neadir, 0 at horizon, 90 directly pointed to zenith</param>
        public void SlewToAltAzAsync(double azimuth, double altitude)
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if ((azimuth >= 0.0) && (azimuth < 360.0) && (altitude >= -90.0) && (altitude <= 90.0))
                {
                    // Setting 0 forbids Alt/Az slews while tracking. Setting 2 turns them into
                    // equatorial slews, and setting 1 always uses `:MA#`.
                    if ((settings.slew_in_wrong_tracking_state_behaviour == 0) && this.Tracking)
                    {
                        throw (new ASCOM.InvalidOperationException("SlewToAltAz not allowed when Tracking is true"));
                    }
                    // :Sz, Sa, MA
                    byte set_response;
                    set_response = TransmitASCIIReceiveByte(":Sz" + Util.EncodeLXString(azimuth, "::", false, 3, 2) + "#");
                    if (set_response == '0')
                    {
                        throw (new ASCOM.InvalidValueException());
                    }
                    else if (set_response != '1')
                    {
                        throw (new ASCOM.DriverException("Unexpected return value from :Sz"));
                    }
                    set_response = TransmitASCIIReceiveByte(":Sa" + Util.EncodeLXString(altitude, "*:", true, 2, 1) + "#");
                    if (set_response == '0')
                    {
                        throw (new ASCOM.InvalidValueException());
                    }
                    else if (set_response != '1')
                    {
                        throw (new ASCOM.DriverException("Unexpected return value from :Sa"));
                    }
                    string slew_command;
                    if ((settings.slew_in_wrong_tracking_state_behaviour == 2) && this.Tracking && (FirmwareVersion >= Version_management.CreateVersion(2, 0, 0)))
                    {
                        if ((!settings.enable_fine_movement_slew) && (FirmwareVersion >= Version_management.CreateVersion(2, 11, 0)))
                        {
                            slew_command = ":MSnf#";
                        }
                        else
                        {
                            slew_command = ":MS#";
                        }
                        // getting works, setting does not - workaround
                        double ra = GetRAFromScopeTargetUnconditioned();
                        double de = GetDecFromScopeTargetUnconditioned();
                        if (conversion_needed())
                        {
                            convert_from_local_to_current_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref ra, ref de);
                        }
                        this.TargetRightAscension = ra;
                        this.TargetDeclination = de;
                    }
                    else
                    {
                        slew_command = ":MA#";
                    }
                    if (last_refraction_pending)
                    {
                        SendRefractionData();
                    }
                    byte begin_response;
                    // For the slew commands, '0' means accepted. The other bytes are mapped to the
                    // reasons below.
                    TransmitASCIIReceiveConditionalASCII(slew_command, out begin_response, true);
                    if (begin_response == '0')
                    {
                        connection.invalidate_cache();
                    }
                    else
                    {
                        if (begin_response == '4')
                        {
                            throw (new ASCOM.ParkedException());
                        }
                        else if (begin_response == '1')
                        {
                            throw (new ASCOM.InvalidOperationException("Target below horizon"));
                        }
                        else if (begin_response == '2')
                        {
                            throw (new ASCOM.InvalidOperationException("Target above the high limit"));
                        }
                        else if (begin_response == '5')
                        {
                            throw (new ASCOM.InvalidOperationException("Target is in the not-allowed side of the sky"));
                        }
                        else
                        {
                            throw (new ASCOM.InvalidOperationException("Can't slew in this mount state"));
                        }
                    }
                }
                else
                {
                    throw new InvalidValueException();
                }
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// slews to the position given, synchronously
        /// right ascension and declination are converted to the local coordinate system when J2000 coordinates are used
        /// </summary>
        /// <param name="rightAscension">right ascension in hours from 0.0 to 23.999</param>
        /// <param name="declination">declination in degrees from -90.0 to +90.0</param>
        /// <exception cref="InvalidValueException">coordinates out of valid range</exception>
        /// <exception cref="InvalidOperationException">not tracking or not allowed</exception>
        public void SlewToCoordinates(double rightAscension, double declination)
        {
            SlewToCoordinatesAsync(rightAscension, declination);
            while (this.Slewing)
            {
                // wait until slewing is actually finished
            }
        }

        /// <summary>
        /// slews to the position given, asynchronously
        /// right ascension and declination are converted to the local coordinate system when J2000 coordinates are used
        /// SlewToTargetAsync does the work since this just sets the coordinates
        /// </summary>
        /// <param name="rightAscension">right ascension in hours from 0.0 to 23.999</param>
        /// <param name="declination">declination in degrees from -90.0 to +90.0</param>
        /// <exception cref="InvalidValueException">coordinates out of valid range</exception>
        /// <exception cref="InvalidOperationException">not tracking or not allowed</exception>
        public void SlewToCoordinatesAsync(double rightAscension, double declination)
        {
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if (conversion_needed())
                {
                    convert_from_current_to_local_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref rightAscension, ref declination);
                }
                SetRADecIntoScopeTarget(rightAscension, declination);
                SlewToTargetAsync();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// slews to the current target, synchronously
        /// </summary>
        /// <exception cref="InvalidValueException">coordinates out of valid range</exception>
        /// <exception cref="InvalidOperationException">not tracking or not allowed</exception>
        public void SlewToTarget()
        {
            SlewToTargetAsync();
            while (this.Slewing)
            {
                // wait until slewing is actually finished
            }
        }

        /// <summary>
        /// helper function to set right ascension into the mount
        /// </summary>
        /// <param name="rightAscension">right ascension to be set</param>
        private void SetRAIntoScopeTarget(double rightAscension)
        {
            if((rightAscension >= 0.0) && (rightAscension < 24.0))
            {
                byte retval;
                retval = TransmitASCIIReceiveByte(":Sr" + Util.EncodeLXString(rightAscension, "::", false, 2, 2) + "#");
                if (retval == '0')
                {
                    throw (new InvalidValueException());
                }
                else if (retval != '1')
                {
                    throw (new ASCOM.DriverException("Unexpected return value from :Sr"));
                }
                last_RA_target = rightAscension;
                target_ra_has_been_set = true;
            }
            else
            {
                throw (new InvalidValueException());
            }
        }

        /// <summary>
        /// gets the right ascension as in the mount
        /// </summary>
        /// <returns>right ascension as in the mount</returns>
        private double GetRAFromScopeTargetUnconditioned()
        {
            return(Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gr#", true), ":*ß"));
        }

        /// <summary>
        /// gets the right ascension as in the mount through a cache
        /// </summary>
        /// <returns>right ascension as in the mount</returns>
        private double GetRAFromScopeTarget()
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            if (!target_ra_has_been_set)
            {
                throw (new ASCOM.ValueNotSetException());                
            }
            double new_RA_target = GetRAFromScopeTargetUnconditioned();
            double difference = new_RA_target - last_RA_target;
            // RA differences are wrapped into the range -12 to +12 h. For example, a new 0.01 h
            // against a cached 23.99 h gives +0.02 h, not -23.98 h.
            if (difference < -12.0)
            {
                difference += 24.0;
            }
            if (difference > 12.0)
            {
                difference -= 24.0;
            }
            // Changes smaller than 2.4e-6 h return the cached value, so a round trip through the
            // mount's text format keeps the exact number that was set.
            if (Math.Abs(difference) < 0.0000001 * 24.0)
            {
                // don't update the cache
                return (last_RA_target);
            }
            else
            {
                last_RA_target = new_RA_target;
                return (new_RA_target);
            }
        }

        /// <summary>
        /// -100 cannot be a valid RA, so the first comparison always takes the value read from the
        /// mount.
        /// </summary>
        private double last_RA_target = -100.0;

        /// <summary>
        /// helper function to set declination into the mount
        /// </summary>
        /// <param name="declination">declination to be set</param>
        private void SetDecIntoScopeTarget(double declination)
        {
            if ((declination >= -90.0) && (declination <= 90.0))
            {
                byte retval;
                retval = TransmitASCIIReceiveByte(":Sd" + Util.EncodeLXString(declination, "*:", true, 2, 1) + "#");
                if (retval == '0')
                {
                    throw (new InvalidValueException());
                }
                else if (retval != '1')
                {
                    throw (new ASCOM.DriverException("Unexpected return value from :Sd"));
                }
                last_dec_target = declination;
                target_dec_has_been_set = true;
            }
            else
            {
                throw (new InvalidValueException());
            }
        }

        /// <summary>
        /// gets the declination as in the mount
        /// </summary>
        /// <returns>declination as in the mount</returns>
        private double GetDecFromScopeTargetUnconditioned()
        {
            return (Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gd#", true), ":*ß"));
        }

        /// <summary>
        /// gets the declination as in the mount through a cache
        /// </summary>
        /// <returns>declination as in the mount</returns>
        private double GetDecFromScopeTarget()
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            if (!target_dec_has_been_set)
            {
                throw (new ASCOM.ValueNotSetException());
            }
            double new_dec_target = GetDecFromScopeTargetUnconditioned();
            // The declination tolerance is 3.6e-4 degrees.
            if (Math.Abs(new_dec_target - last_dec_target) < (0.000001 * 360.0))
            {
                // don't update the cache
                return (last_dec_target);
            }
            else
            {
                last_dec_target = new_dec_target;
                return (new_dec_target);
            }
        }

        private double last_dec_target = -100.0;

        /// <summary>
        /// helper function to set right ascension and declination into the mount
        /// </summary>
        /// <param name="rightAscension">right ascension to be set</param>
        /// <param name="declination">declination to be set</param>
        private void SetRADecIntoScopeTarget(double rightAscension, double declination)
        {
            if ((rightAscension >= 0.0) && (rightAscension < 24.0) && (declination >= -90.0) && (declination <= 90.0))
            {
                SetRAIntoScopeTarget(rightAscension);
                SetDecIntoScopeTarget(declination);
                // The flags are set again only after both writes succeed. A failed `:Sd` leaves RA
                // marked as set.
                target_ra_has_been_set = true;
                target_dec_has_been_set = true;
            }
            else
            {
                throw (new InvalidValueException());
            }
        }

        /// <summary>
        /// gets altitude/azimuth of the target - mount does the work
        /// </summary>
        /// <param name="azimuth">azimuth in degrees, 0 for north to N</param>
        /// <param name="altitude">altitude in degrees, -90 directly pointed to neadir, 0 at horizon, 90 directly pointed to zenith</param>
        private void GetAltAzFromScopeTarget(out double azimuth, out double altitude)
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            if (!target_dec_has_been_set)
            {
                throw (new ASCOM.ValueNotSetException());
            }
            // :Ga, :Gz
            altitude = Util.DecodeLXString(TransmitASCIIReceiveASCII(":Ga#", true), ":*ß");
            azimuth = Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gz#", true), ":*ß");
        }

        /// <summary>
        /// slews to the target right ascension and declination, asynchronously
        /// depending on driver settings :MA#, :MS# or :MSnf# are used
        /// </summary>
        /// <exception cref="InvalidValueException">coordinates out of valid range</exception>
        /// <exception cref="InvalidOperationException">not tracking or not allowed</exception>
        /// <exception cref="DriverException">internal error</exception>
        public void SlewToTargetAsync()
        {
            // Setting 0 forbids equatorial slews while not tracking. Setting 2 slews with `:MA#`
            // at the alt/az of the current target.
            if ((settings.slew_in_wrong_tracking_state_behaviour == 0) && !this.Tracking)
            {
                throw (new InvalidOperationException("Slew to equatorial coordinates not allowed when Tracking is false"));
            }
            string slew_command;
            if ((settings.slew_in_wrong_tracking_state_behaviour == 2) && !this.Tracking && (FirmwareVersion >= Version_management.CreateVersion(2, 0, 0)))
            {
                // getting works, setting does not - workaround
                slew_command = ":MA#";
                double alt, az;
                GetAltAzFromScopeTarget(out az, out alt);
                double ra = GetRAFromScopeTarget();
                double de = GetDecFromScopeTarget();
                if (conversion_needed())
                {
                    convert_from_local_to_current_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref ra, ref de);
                }
                this.TargetRightAscension = ra;
                this.TargetDeclination = de;
            }
            else if ((!settings.enable_fine_movement_slew) && (FirmwareVersion >= Version_management.CreateVersion(2, 11, 0)))
            {
                // Non-fine slews need firmware 2.11.0 or later. Older firmware always gets `:MS#`.
                slew_command = ":MSnf#"; // avoid unnecessary wait and structural movement
            }
            else
            {
                slew_command = ":MS#"; // fine is default
            }
            object operation_lock;
            byte response;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                if (last_refraction_pending)
                {
                    SendRefractionData();
                }
                TransmitASCIIReceiveConditionalASCII(slew_command, out response, true);
                if (response == '0')
                {
                    connection.invalidate_cache();
                    return;
                }
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }

            if (response == '4')
            {
                throw (new ASCOM.ParkedException());
            }
            else if (response == '1')
            {
                throw (new ASCOM.InvalidOperationException("Target below horizon"));
            }
            else if (response == '2')
            {
                throw (new ASCOM.InvalidOperationException("Target above the high limit"));
            }
            else if (response == '5')
            {
                throw (new ASCOM.InvalidOperationException("Target is in the not-allowed side of the sky"));
            }
            else
            {
                throw (new ASCOM.InvalidOperationException("Can't slew in this mount state"));
            }
        }

        /// <summary>
        /// sync to local coordinates is not implemented
        /// </summary>
        /// <param name="azimuth">azimuth in degrees, 0 for north to N</param>
        /// <param name="altitude">altitude in degrees, -90 directly pointed to neadir, 0 at horizon, 90 directly pointed to zenith</param>
        /// <exception cref="MethodNotImplementedException">error: unimplemented functionality</exception>
        public void SyncToAltAz(double azimuth, double altitude)
        {
            throw (new ASCOM.MethodNotImplementedException("SyncToAltAz"));
        }

        /// <summary>
        /// helper function to perform sync/calibrate on the coordinates as set into the telescope
        /// this is not guarded by the sync setting - this is done by callers
        /// </summary>
        private void DoSyncToTarget()
        {
            ThrowParkedParkingExceptions();
            if (!this.Tracking)
            {
                throw (new ASCOM.InvalidOperationException()); // sync is only valid while tracking
            }

            if (settings.use_sync_as_alignment && (FirmwareVersion >= Version_management.CreateVersion(2, 8, 15)))
            {
                // With sync-as-alignment, `:CMS#` adds an alignment star, and the reply "V" means
                // success.
                if (TransmitASCIIReceiveASCII(":CMS#", true) != "V") // V = alignment star added
                {
                    throw (new ASCOM.InvalidValueException("SyncToTarget failed"));
                }
            }
            else
            {
                if (FirmwareVersion >= Version_management.CreateVersion(2, 8, 15))
                {
                    // `:CMCFG0#` sets `:CM#` to a plain sync before it is used.
                    if (TransmitASCIIReceiveASCII(":CMCFG0#", true) != "0")
                    {
                        throw (new ASCOM.DriverException("Unexpected answer from :CMCFG0"));
                    }
                }

                // The reply must match exactly, including the embedded and trailing blanks.
                if (TransmitASCIIReceiveASCII(":CM#", true) != "Coordinates     matched        ") // trailing blanks are part of the answer
                {
                    throw (new ASCOM.InvalidValueException("SyncToTarget failed"));
                }
            }
        }

        private double buffered_RA_target_for_conversion = double.NaN;
        private double buffered_dec_target_for_conversion = double.NaN;

        /// <summary>
        /// sync is not supported by default, enable it in SetupDialogForm
        /// </summary>
        /// <param name="rightAscension">right ascension in hours from 0.0 to 23.999</param>
        /// <param name="declination">declination in degrees from -90.0 to +90.0</param>
        /// <exception cref="MethodNotImplementedException">error: unimplemented functionality</exception>
        public void SyncToCoordinates(double rightAscension, double declination)
        {
            if (!settings.enable_sync)
            {
                throw (new ASCOM.MethodNotImplementedException("SyncToCoordinates"));
            }
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                // The buffers are cleared first, so the sync uses only this call's pair and not a
                // coordinate left from an earlier target.
                buffered_RA_target_for_conversion = double.NaN;
                buffered_dec_target_for_conversion = double.NaN;
                TargetRightAscension = rightAscension;
                TargetDeclination = declination;
                DoSyncToTarget();
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// sync to the right ascension and declination set as target
        /// </summary>
        /// <exception cref="MethodNotImplementedException">error: unimplemented functionality</exception>
        public void SyncToTarget()
        {
            if (!settings.enable_sync)
            {
                throw (new ASCOM.MethodNotImplementedException("SyncToTarget"));
            }
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                DoSyncToTarget();
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
        }

        /// <summary>
        /// commands the mount to unpark and waits until slewing is finished
        /// </summary>
        public void Unpark()
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            // Status 5 means parked, and this is checked before taking the lock.
            if (GetStatus() != 5)
            {
                return; // don't unpark if not parked
            }
            object operation_lock;

            operation_lock = SharedResources.GetLockOperation(mount_id);
            Monitor.Enter(operation_lock);
            try
            {
                TransmitASCIINoAnswer(":PO#");
                connection.invalidate_cache();
            }
            finally
            {
                Monitor.Exit(operation_lock);
            }
            while (this.Slewing)
            {
                // wait until slewing is actually finished
            }
            if (GetStatus() == 5)
            {
                throw (new ASCOM.DriverException("Unpark failed"));
            }
        }

        /// <summary>
        /// activates high precision replies if available
        /// </summary>
        private void SetHighPrecision()
        {
            // select high precision reports
            if (FirmwareVersion >= Version_management.CreateVersion(2, 10, 0))
            {
                // The leading '#' flushes any partial command. High-precision mode also changes
                // which ":SC" row in the validation table applies.
                TransmitASCIINoAnswer("#:U2#"); // high precision
                ultra_precision = true;
            }
            else
            {
                TransmitASCIINoAnswer("#:EMUAP#:U#");
            }
        }

        /// <summary>
        /// gets the current state of the speed correction flag and disables speed if it's enabled
        /// </summary>
        /// <returns>true if it was enabled, otherwise false</returns>
        private bool GetAndDeactivateSpeedCorrection()
        {
            if (FirmwareVersion < Version_management.CreateVersion(2, 3, 0))
            {
                return (false);
            }
            byte response = TransmitASCIIReceiveByte(":GSC#");
            if (response == '0')
            {
                return (false); // off
            }
            else if (response == '1')
            {
                if (TransmitASCIIReceiveByte(":SSC0#") != '1')
                {
                    throw (new DriverException("Unexpected return value from :SSC0#"));
                }
                return (true);
            }
            else
            {
                throw (new DriverException("Unexpected return value from :GSC#"));
            }
        }

        /// <summary>
        /// resets the speed correction flag to the state passed as parameter, applies only to versions 2.3.0 or higher
        /// </summary>
        /// <param name="correction">true for speed correction on - if FirmwareVersion less than 2.3.0 correction must be false</param>
        private void SetSpeedCorrection(bool correction)
        {
            if (FirmwareVersion < Version_management.CreateVersion(2, 3, 0))
            {
                if (correction) // can't restore on on earlier firmware
                {
                    throw (new DriverException("Unexpected parameter in SetSpeedCorrection, cannot be true if Firmware<2.3"));
                }
                return;
            }
            // This sends ":SSC1" when `correction` is true and ":SSC0" when it is false. The
            // disable call above sends ":SSC0".
            if (TransmitASCIIReceiveByte(":SSC" + (correction ? '1' : '0') + "#") != '1')
            {
                throw (new DriverException("unexpected return value from :sscn#"));
            }
        }

        /// <summary>
        /// gets current mount status by calling :Gstat#
        /// </summary>
        /// <returns>status answered by the mount</returns>
        private int GetStatus()
        {
            string status_string;
            if (FirmwareVersion >= Version_management.CreateVersion(2, 8, 8))
            {
                status_string = TransmitASCIIReceiveASCII(":Gstat#", true);
            }
            else
            {
                // Firmware before 2.8.8 uses the long-timeout read for status.
                status_string = TransmitASCIIReceiveASCII_LP(":GSTAT#\x06");
            }
            int retval;
            if (int.TryParse(status_string, NumberStyles.Integer, CultureInfo.InvariantCulture, out retval) == true)
            {
                return (retval);
            }
            else
            {
                throw (new DriverException("Unexpected communication in GetStatus"));
            }
        }

        /// <summary>
        /// tests if GetStatus is one of the specified values in the parameter
        /// </summary>
        /// <param name="allowed_statuses">array of authorized statuses</param>
        /// <param name="status">current status</param>
        /// <returns>true if the status is in the allowed set</returns>
        private bool IsStatusOneOf(int[] allowed_statuses, out int status)
        {
            status = GetStatus();
            foreach (int i in allowed_statuses)
            {
                if (i == status)
                {
                    return(true);
                }
            }
            return (false);
        }

        /// <summary>
        /// waits until GetStatus is one of the values in the array
        /// </summary>
        /// <param name="timeout_ms">timeout where to wait for status in milliseconds</param>
        /// <param name="allowed_statuses">array of valid statii</param>
        /// <returns>false if timeout else true</returns>
        private bool WaitForStatuses(int[] allowed_statuses, int timeout_ms)
        {
            int start_ticks = System.Environment.TickCount;
            do
            {
                int current_status = GetStatus();
                foreach (int i in allowed_statuses)
                {
                    if (i == current_status)
                    {
                        return (true);
                    }
                }
            }
            while ((System.Environment.TickCount - start_ticks) <= timeout_ms);
            return (false);
        }

        /// <summary>
        /// waits until GetStatus is none of the values in the array
        /// </summary>
        /// <param name="timeout_ms">timeout where to wait for status in milliseconds</param>
        /// <param name="disallowed_statuses">array of invalid statii</param>
        /// <returns>false if timeout else true</returns>
        private bool WaitForNotStatuses(int[] disallowed_statuses, int timeout_ms)
        {
            int start_ticks = System.Environment.TickCount;
            do
            {
                int current_status = GetStatus();
                bool disallowed_status_detected = false;
                foreach (int i in disallowed_statuses)
                {
                    if (i == current_status)
                    {
                        disallowed_status_detected = true;
                    }
                }
                if (!disallowed_status_detected)
                {
                    return (true);
                }
            }
            while ((System.Environment.TickCount - start_ticks) <= timeout_ms);
            return (false);
        }

        /// <summary>
        /// returns true if the mount is GM4000 (QCI or HPS)
        /// </summary>
        /// <returns>true if mount is GM4000</returns>
        private bool is_gm4000()
        {
            return (mount_type == sollavan_type.gm4000qci || 
                    mount_type == sollavan_type.gm4000hps ||
                    mount_type == sollavan_type.gm4000qci48 ||
                    mount_type == sollavan_type.gm4000hps48);
        }

        /// <summary>
        /// returns the ratio applied to right ascension movements, 3/4 on GM4000 mounts
        /// </summary>
        /// <returns>ratio</returns>
        private double get_ra_ratio()
        {
            if (is_gm4000())
            {
                return (0.75);
            }
            else
            {
                return (1.0);
            }
        }
        
        /// <summary>
        /// connect or disconnect to telescope
        /// </summary>
        public bool Connected
        {
            get { return communication_is_open; }
            set
            {
                if (value)
                {
                    if (communication_is_open)
                    {
                        return; // no mistake, just don't repeat the connection as in other cases
                    }
                    else
                    {
                        if (!OpenCommunication())
                        {
                            throw (new ASCOM.ValueNotSetException("Connected"));
                        }
                        // only perform setup if mount was not connected before
                        string mount_type_string = TransmitASCIIReceiveASCII("#:GVP#", false);

                        if (mount_type_string == "cylavia AZ2000#")
                        {
                            mount_type = sollavan_type.az2000;
                        }
                        else if (mount_type_string == "cylavia GM1000QCI#")
                        {
                            mount_type = sollavan_type.gm1000qci;
                        }
                        else if (mount_type_string == "cylavia GM1000HPS#")
                        {
                            mount_type = sollavan_type.gm1000hps;
                        }
                        else if (mount_type_string == "cylavia GM2000QCI#")
                        {
                            mount_type = sollavan_type.gm2000qci;
                        }
                        else if (mount_type_string == "cylavia GM2000HPS#")
                        {
                            mount_type = sollavan_type.gm2000hps;
                        }
                        else if (mount_type_string == "cylavia GM3000QCI#")
                        {
                            mount_type = sollavan_type.gm3000qci;
                        }
                        else if (mount_type_string == "cylavia GM3000HPS#")
                        {
                            mount_type = sollavan_type.gm3000hps;
                        }
                        else if (mount_type_string == "cylavia GM4000QCI#")
                        {
                            mount_type = sollavan_type.gm4000qci;
                        }
                        else if (mount_type_string == "cylavia GM4000HPS#")
                        {
                            mount_type = sollavan_type.gm4000hps;
                        }
                        else if (mount_type_string == "cylavia GM4000QCI 48V#")
                        {
                            mount_type = sollavan_type.gm4000qci48;
                        }
                        else if (mount_type_string == "cylavia GM4000HPS 48V#")
                        {
                            mount_type = sollavan_type.gm4000hps48;
                        }
                        else if (mount_type_string == "cylavia AZ5000DDS#")
                        {
                            mount_type = sollavan_type.az5000dds;
                        }
                        else if (mount_type_string == "cylavia AZ1000HPS#")
                        {
                            mount_type = sollavan_type.az1000hps;
                        }
                        else if (mount_type_string == "cylavia AZ2000HPS#")
                        {
                            mount_type = sollavan_type.az2000hps;
                        }
                        else if (mount_type_string == "cylavia AZ3000HPS#")
                        {
                            mount_type = sollavan_type.az3000hps;
                        }
                        else if (mount_type_string == "cylavia AZ4000HPS#")
                        {
                            mount_type = sollavan_type.az4000hps;
                        }
                        else if ((mount_type_string.StartsWith("cylavia ")) && (mount_type_string.EndsWith("#")))
                        {
                            mount_type = sollavan_type.unknown;
                            // An unrecognized model name is kept without the "cylavia " prefix
                            // and the trailing '#'. For example, "cylavia GM5000#" becomes
                            // "GM5000".
                            mount_type_unknown_mount_name = mount_type_string.Substring("cylavia ".Length, mount_type_string.Length - "cylavia ".Length - 1);
                        }
                        else
                        {
                            // Any reply without the "cylavia " prefix is rejected before further
                            // setup, and the connection is closed again.
                            CloseCommunication();
                            throw (new DriverException("Invalid product ID for this driver - check that your mount is supported."));
                        }
                        // valid device attached
                        string mount_firmware_version_string = TransmitASCIIReceiveASCII(":GVN#", true);
                        // The firmware version has to be known before `SetHighPrecision` and every
                        // version-gated step that follows.
                        FirmwareVersion = Version_management.ParseVersionString(mount_firmware_version_string, out is_simulated_mount);

                        // use high precision answers if available
                        SetHighPrecision();

                        // establish slew rate ceiling according for specified mount
                        SlewRateFactor = 1.0;
                        switch (mount_type)
                        {
                            case sollavan_type.az2000:
                                {
                                    MaxSlewRateDegS = 3;
                                    break;
                                }
                            case sollavan_type.gm1000qci:
                            case sollavan_type.gm1000hps:
                            case sollavan_type.az1000hps:
                                {
                                    MaxSlewRateDegS = 15;
                                    break;
                                }
                            case sollavan_type.gm2000qci:
                            case sollavan_type.gm2000hps:
                                {
                                    if (FirmwareVersion >= Version_management.CreateVersion(2, 0, 0))
                                    {
                                        MaxSlewRateDegS = 20;
                                    }
                                    else
                                    {
                                        MaxSlewRateDegS = 8;
                                    }
                                    break;
                                }
                            case sollavan_type.gm4000qci:
                            case sollavan_type.gm4000hps:
                            case sollavan_type.az4000hps:
                                {
                                    MaxSlewRateDegS = 5;
                                    SlewRateFactor = 0.75;
                                    break;
                                }
                            case sollavan_type.gm4000qci48:
                            case sollavan_type.gm4000hps48:
                                {
                                    MaxSlewRateDegS = 8;
                                    SlewRateFactor = 0.75;
                                    break;
                                }
                            case sollavan_type.gm3000qci:
                            case sollavan_type.gm3000hps:
                            case sollavan_type.az3000hps:
                                {
                                    MaxSlewRateDegS = 15;
                                    break;
                                }
                            case sollavan_type.az5000dds:
                                {
                                    MaxSlewRateDegS = 40;
                                    break;
                                }
                            case sollavan_type.az2000hps:
                                {
                                    MaxSlewRateDegS = 20;
                                    break;
                                }
                            case sollavan_type.unknown:
                                {
                                    if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 9))
                                    {
                                        // Unknown mounts ask for their ceiling with `:GMsb#` and
                                        // fall back to 5 deg/s if the reply does not parse.
                                        if (!int.TryParse(TransmitASCIIReceiveASCII(":GMsb#", true), NumberStyles.Integer, CultureInfo.InvariantCulture, out MaxSlewRateDegS))
                                        {
                                            MaxSlewRateDegS = 5;
                                        }
                                    }
                                    else
                                    {
                                        MaxSlewRateDegS = 5;
                                    }
                                    break;
                                }
                        }
                        // A user slew rate can only lower the ceiling, never raise it. The final
                        // value is pushed to the mount with `:Sw`.
                        if (settings.user_set_slew_rate)
                        {
                            if(settings.user_slew_rate < MaxSlewRateDegS)
                            {
                                MaxSlewRateDegS = settings.user_slew_rate;
                            }
                            if (TransmitASCIIReceiveByte(":Sw" + MaxSlewRateDegS.ToString("0", CultureInfo.InvariantCulture) + "#") != '1')
                            {
                                throw (new DriverException("Unexpected return value from :Sw"));
                            }
                        }
                        else if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 9))
                        {
                            // Without a user rate, newer firmware reports its own current slew
                            // rate. A failed parse leaves `MaxSlewRateDegS` at 0, because
                            // `TryParse` zeroes its out argument.
                            int.TryParse(TransmitASCIIReceiveASCII(":GMs#", true), NumberStyles.Integer, CultureInfo.InvariantCulture, out MaxSlewRateDegS);
                        }

                        // get mount id
                        mount_id = 0;
                        // `mount_id` keys the shared locks and flags. The mount's own ID is used
                        // when `:GETID#` exists and parses. Otherwise a local key is built that
                        // cannot collide between serial and network links.
                        if ((FirmwareVersion < Version_management.CreateVersion(2, 9, 11)) || !UInt64.TryParse(TransmitASCIIReceiveASCII(":GETID#", true), NumberStyles.Integer, CultureInfo.InvariantCulture, out mount_id))
                        {
                            if (settings.port.is_serial())
                            {
                                // For a serial link the key is 0x100000000 plus the COM port
                                // number, e.g. COM3 gives 0x100000003.
                                mount_id = (UInt64)0x100000000 + (UInt64)settings.port.get_com_port_number();
                            }
                            else
                            {
                                byte[] address_bytes = IPAddress.Parse(settings.port.get_ip_address()).GetAddressBytes();
                                mount_id = (UInt64)0x200000000;
                                int k = 0;
                                foreach (byte b in address_bytes)
                                {
                                    mount_id += ((UInt64)b) << k;
                                    k += 8;
                                }
                            }
                        }

                        // guiding rate
                        if (settings.user_set_guide_rate)
                        {
                            // Any `user_guide_rate` outside 0 and 2..6, including the stored
                            // default 1, lands in the default branch.
                            switch (settings.user_guide_rate)
                            {
                                case 0:
                                    {
                                        SetGuideRate(15.0);
                                        break;
                                    }
                                default:
                                    {
                                        SetGuideRate(7.5);
                                        break;
                                    }
                                case 2:
                                    {
                                        SetGuideRate(5.0);
                                        break;
                                    }
                                case 3:
                                    {
                                        SetGuideRate(3.75);
                                        break;
                                    }
                                case 4:
                                    {
                                        SetGuideRate(3.0);
                                        break;
                                    }
                                case 5:
                                    {
                                        SetGuideRate(2.25);
                                        break;
                                    }
                                case 6:
                                    {
                                        SetGuideRate(1.5);
                                        break;
                                    }
                            }
                        }

                        // check if unattended flip is enabled for up to 10 minutes
                        if(this.settings.enable_unattended_flip_was_checked)
                        {
                            // FileTime counts 100 ns units, so enable_unattended_flip_timeout
                            // (600*10000000 units) is 10 minutes. Unattended flip is enabled only
                            // if it was ticked within the last 10 minutes before connecting.
                            if((DateTime.UtcNow.ToFileTimeUtc() - this.settings.enable_unattended_flip_time) < DriverSettings.enable_unattended_flip_timeout)
                            {
                                this.settings.enable_unattended_flip = true;
                            }
                            else
                            {
                                this.settings.enable_unattended_flip = false;
                            }
                        }
                        else
                        {
                            this.settings.enable_unattended_flip = false;
                        }

                        // start unattended flip if enabled - otherwise disable it if mount firmware supports
                        if (settings.enable_unattended_flip && (FirmwareVersion >= Version_management.CreateVersion(2, 13, 9)))
                        {
                            TransmitASCIINoAnswer(":Suaf1#");
                        }
                        else if (FirmwareVersion >= Version_management.CreateVersion(2, 11, 0))
                        {
                            TransmitASCIINoAnswer(":Suaf0#");
                        }
                    }
                }
                else
                {
                    // disable unattended flip before disconnection if mount firmware supports
                    if (FirmwareVersion >= Version_management.CreateVersion(2, 13, 9))
                    {
                        TransmitASCIINoAnswer(":Suaf0#");
                    }
                    CloseCommunication();
                }
            }
        }
        
        /// <summary>
        /// driver description
        /// </summary>
        public string Description
        {
            get { return ("cylaVia Mount ASCOM Driver"); }
        }

        /// <summary>
        /// driver information
        /// </summary>
        public string DriverInfo
        {
            get
            {
                return (AssemblyTitle + "\nVersion: " + AssemblyVersion + "\nDescription: " + AssemblyDescription + "\nCopyright: " + AssemblyCopyright + "\nCompany: " + AssemblyCompany);
            }
        }

        /// <summary>
        /// driver version as two digit, dot separated number
        /// </summary>
        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            }
        }

        /// <summary>
        /// interface version supported
        /// </summary>
        public short InterfaceVersion
        {
            // set by the driver wizard
            get { return (3); }
        }

        /// <summary>
        /// driver name
        /// </summary>
        public string Name
        {
            get { return AssemblyTitle; }
        }

        /// <summary>
        /// returns list of supported custom actions
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                return new ArrayList()
                {
                    "IsVersionAtLeast"
                };
            }
        }

        /// <summary>
        /// returns the alignment mode of the mount
        /// </summary>
        public AlignmentModes AlignmentMode
        {
            get
            {
                if ((mount_type == sollavan_type.az2000) || (mount_type == sollavan_type.az5000dds) || (mount_type == sollavan_type.az1000hps) || (mount_type == sollavan_type.az2000hps) || (mount_type == sollavan_type.az3000hps) || (mount_type == sollavan_type.az4000hps))
                {
                    return (AlignmentModes.algAltAz);
                }
                else
                {
                    return (AlignmentModes.algGermanPolar);
                }
            }
        }

        /// <summary>
        /// reports current altitude
        /// </summary>
        public double Altitude
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (Get_Alt_With_Caching());
            }
        }

        /// <summary>
        /// returns telescope's aperture area according to optical settings of the driver
        /// </summary>
        public double ApertureArea
        {
            get
            {
                // The diameter is in mm and the obstruction a fraction of it; dividing by 4,000,000
                // gives m². For example, D=200 and 0.3 (60 mm) give π*(40000-3600)/4e6, about 0.02859 m².
                return (Math.PI * (settings.optics_diameter * settings.optics_diameter - (settings.optics_obstruction * settings.optics_diameter) * (settings.optics_obstruction * settings.optics_diameter)) / 4000000.0);
            }
        }

        /// <summary>
        /// returns telescope's diameter according to optical settings of the driver
        /// </summary>
        public double ApertureDiameter
        {
            get
            {
                // The value is converted from mm to metres.
                return (settings.optics_diameter / 1000.0);
            }
        }
                
        /// <summary>
        /// tests if the mount is at home by calling :h?#
        /// </summary>
        public bool AtHome
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (GetHomingStatus() == 1);
            }
        }
        /// <summary>
        /// test if the mount is at park status as known at :Gstat#
        /// </summary>
        public bool AtPark
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (GetStatus_With_Caching() == 5);
            }
        }
        /// <summary>
        /// reports current azimuth
        /// </summary>
        public double Azimuth
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (Get_Az_With_Caching());
            }
        }

        /// <summary>
        /// tells if the mount can find home, depending on the mount type
        /// </summary>
        public bool CanFindHome
        {
            get
            {
                return ((mount_type == sollavan_type.gm4000qci) || (mount_type == sollavan_type.gm4000qci48) || (mount_type == sollavan_type.az2000));
            }
        }

        /// <summary>
        /// tells if the mount can park, always true
        /// </summary>
        public bool CanPark
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount can pulse guide, always true
        /// </summary>
        public bool CanPulseGuide
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the declination tracking rate can be set, always true
        /// </summary>
        public bool CanSetDeclinationRate
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// can set guide rates - always true
        /// </summary>
        public bool CanSetGuideRates
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports setting its park position by the driver settings and the underlying mount firmware
        /// </summary>
        /// <exception cref="NotConnectedException">driver was tried while not connected</exception>
        public bool CanSetPark
        {
            get
            {
                if (!Connected)
                {
                    throw (new NotConnectedException());
                }
                if ((FirmwareVersion < Version_management.CreateVersion(2, 9, 9)) || (settings.use_keypad_defined_park_position))
                {
                    return (false);
                }
                else
                {
                    return (true);
                }
            }
        }

        /// <summary>
        /// tells if the driver supports setting the side of the mount - always false
        /// </summary>
        public bool CanSetPierSide
        {
            get
            {
                return (false);
            }
        }

        /// <summary>
        /// tells if the tracking rates can be adjusted, always true
        /// </summary>
        public bool CanSetRightAscensionRate
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the tracking state can be adjusted, always true
        /// </summary>
        public bool CanSetTracking
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports any slewing at all, always true
        /// </summary>
        public bool CanSlew
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports altazimuth slews, always true
        /// </summary>
        public bool CanSlewAltAz
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports asynchronous altazimuth slews, always true
        /// </summary>
        public bool CanSlewAltAzAsync
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports asynchronous slews, always true
        /// </summary>
        public bool CanSlewAsync
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// tells if the mount supports sync, depending on enable_sync
        /// </summary>
        public bool CanSync
        {
            get
            {
                return (settings.enable_sync);
            }
        }

        /// <summary>
        /// tells if the mount supports sync/align on AltAz directly, always false
        /// </summary>
        public bool CanSyncAltAz
        {
            get
            {
                return (false);
            }
        }

        /// <summary>
        /// tells if the telescope supports unpark, always true
        /// </summary>
        public bool CanUnpark
        {
            get
            {
                return (true);
            }
        }

        /// <summary>
        /// gets right ascension from mount, including caching
        /// </summary>
        private double Get_RA_With_Caching()
        {
            double ret;
            if (settings.enable_driver_caching && connection.cache_RA.is_valid(System.Environment.TickCount))
            {
                ret = connection.cache_RA.get_value();
            }
            else
            {
                string ra_string = TransmitASCIIReceiveASCII(":GR#", true);
                int ticks_passed = System.Environment.TickCount;
                ret = Util.DecodeLXString(ra_string, ":*ß");
                connection.cache_RA.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets declination from mount, including caching
        /// </summary>
        private double Get_Dec_With_Caching()
        {
            double ret;
            if (settings.enable_driver_caching && connection.cache_Dec.is_valid(System.Environment.TickCount))
            {
                ret = connection.cache_Dec.get_value();
            }
            else
            {
                string dec_string = TransmitASCIIReceiveASCII(":GD#", true);
                int ticks_passed = System.Environment.TickCount;
                ret = Util.DecodeLXString(dec_string, ":*ß");
                connection.cache_Dec.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets altitude from mount, no conversion occurs in calling functions
        /// </summary>
        private double Get_Alt_With_Caching()
        {
            double ret;
            if (settings.enable_driver_caching && connection.cache_Alt.is_valid(System.Environment.TickCount))
            {
                ret = connection.cache_Alt.get_value();
            }
            else
            {
                ret = Util.DecodeLXString(TransmitASCIIReceiveASCII(":GA#", true), ":*ß");
                int ticks_passed = System.Environment.TickCount;
                connection.cache_Alt.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets azimuth from mount, no conversion occurs in calling functions
        /// </summary>
        private double Get_Az_With_Caching()
        {
            double ret;
            if (settings.enable_driver_caching && connection.cache_Az.is_valid(System.Environment.TickCount))
            {
                ret = connection.cache_Az.get_value();
            }
            else
            {
                ret = Util.DecodeLXString(TransmitASCIIReceiveASCII(":GZ#", true), ":*ß");
                int ticks_passed = System.Environment.TickCount;
                connection.cache_Az.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets status from mount, no conversion occurs in calling functions
        /// </summary>
        private int GetStatus_With_Caching()
        {
            int ret;
            if (settings.enable_driver_caching && connection.cache_status.is_valid(System.Environment.TickCount))
            {
                ret = (int)(connection.cache_status.get_value());
            }
            else
            {
                ret = GetStatus();
                int ticks_passed = System.Environment.TickCount;
                connection.cache_status.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets slewing state (mechanical movent) from mount
        /// </summary>
        private bool Get_SlewingState_With_Caching()
        {
            bool ret;
            if (settings.enable_driver_caching && connection.cache_slewstatus.is_valid(System.Environment.TickCount))
            {
                ret = (connection.cache_slewstatus.get_value() != 0.0);
            }
            else
            {
                string reply = TransmitASCIIReceiveASCII(":D#", false);
                // The `:D#` reply is kept with its terminator. "\x7f#" (a distance bar) means
                // slewing, and a bare "#" means stopped.
                if (reply == "\x7f#")
                {
                    ret = true;
                }
                else if (reply == "#")
                {
                    ret = false;
                }
                else
                {
                    throw (new DriverException("Unexpected communication in Slewing (get)"));
                }
                int ticks_passed = System.Environment.TickCount;
                connection.cache_slewstatus.store_value(ret ? 1.0 : 0.0, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets siderial time as given by the mount, in hours, including caching
        /// </summary>
        private double Get_SiderealTime_With_Caching()
        {
            double ret;
            if (settings.enable_driver_caching && connection.cache_siderealtime.is_valid(System.Environment.TickCount))
            {
                int ticks;
                ret = connection.cache_siderealtime.get_value_and_time(out ticks);
                // Cached sidereal time is extrapolated instead of re-queried. It advances 24 hours
                // per 86164090.488 ms. For example, 1000 ms adds 24*1000/86164090.488, about
                // 0.000278535 h. Values reaching 24 wrap back to 0.
                ret += 24.0 * (System.Environment.TickCount - ticks) / 86164090.488;
                if (ret >= 24.0)
                {
                    ret -= 24.0;
                }
            }
            else
            {
                string sidereal_reply = TransmitASCIIReceiveASCII(":GS#", true); // :GS# is LMST
                int ticks_passed = System.Environment.TickCount;
                ret = Util.DecodeLXString(sidereal_reply, ":*ß");
                connection.cache_siderealtime.store_value(ret, ticks_passed);
            }
            return (ret);
        }

        /// <summary>
        /// gets tracking state from mount, with caching
        /// </summary>
        /// <returns></returns>
        private bool Get_Tracking_With_Caching()
        {
            bool ret;
            if (settings.enable_driver_caching && connection.cache_Tracking.is_valid(System.Environment.TickCount))
            {
                ret = (connection.cache_Tracking.get_value() != 0.0);
            }
            else
            {
                byte reply = TransmitASCIIReceiveByte("\x06");
                // The ACK reply 'P' means tracking, and 'L' means not tracking.
                if (reply == 'P')
                {
                    ret = true;
                }
                else if (reply == 'L')
                {
                    ret = false;
                }
                else
                {
                    throw (new DriverException("Unexpected return value from tracking query"));
                }
                int ticks_passed = System.Environment.TickCount;
                connection.cache_Tracking.store_value(ret ? 1.0 : 0.0, ticks_passed);
            }
            return (ret);
        }


        /// <summary>
        /// gets declination from mount, converts when use_J2000_coords is true
        /// </summary>
        /// <exception cref="NotConnectedException">driver was tried while not connected</exception>
        public double Declination
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                double dec = Get_Dec_With_Caching();
                if (conversion_needed())
                {
                    double ra = Get_RA_With_Caching();
                    convert_from_local_to_current_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref ra, ref dec);
                    return (dec);
                }
                return (dec);
            }
        }

        /// <summary>
        /// reads or sets tracking rate offset for declination axis
        /// </summary>
        public double DeclinationRate
        {
            get
            {
                // The offset is stored in arcsec per SI second and reported in arcsec per sidereal
                // second. The setter multiplies by the inverse factor, so a set followed by a get
                // returns the same value.
                return (current_dec_offset_rate * ARCSEC_PER_SI_SEC_TO_ARCSEC_PER_SIDEREAL_SEC);
            }
            set
            {
                // For example, 1.0 arcsec per sidereal second is stored as 1.0027379 arcsec per SI
                // second.
                current_dec_offset_rate = value * ARCSEC_PER_SIDEREAL_SEC_TO_ARCSEC_PER_SI_SEC;
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    SetCurrentTrackingRate();
                    connection.invalidate_cache();
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        /// <summary>
        /// tells if the refraction is applied by the mount
        /// </summary>
        public bool DoesRefraction
        {
            get
            {
                if (FirmwareVersion >= Version_management.CreateVersion(2,10,0))
                {
                    byte refraction = TransmitASCIIReceiveByte(":GREF#");
                    if (refraction == '0')
                    {
                        return (false);
                    }
                    else if (refraction == '1')
                    {
                        return (true);
                    }
                    throw (new DriverException("Unexpected communication in DoesRefraction (get)"));
                }
                else
                {
                    return (true);
                }
            }
            set
            {
                if (FirmwareVersion >= Version_management.CreateVersion(2,10,0))
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        if (TransmitASCIIReceiveByte(":SREF" + (value ? "1" : "0") + "#") != '1')
                        {
                            throw (new DriverException("Unexpected communication in DoesRefraction (set)"));
                        }
                        connection.invalidate_cache();
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
                else
                {
                    if (value)
                    {
                        return;
                    }
                    throw (new InvalidOperationException("Can't disable refraction"));
                }
            }
        }

        /// <summary>
        /// gets current right ascension and declination system depending on the driver setting use_J2000_coords
        /// </summary>
        public EquatorialCoordinateType EquatorialSystem
        {
            get
            {
                if (settings.use_J2000_coords)
                {
                    return (EquatorialCoordinateType.equJ2000);
                }
                else
                {
                    return (EquatorialCoordinateType.equLocalTopocentric);
                }
            }
        }

        /// <summary>
        /// gets current focal length according to optical settings of the driver
        /// </summary>
        public double FocalLength
        {
            get
            {
                return (settings.optics_focal / 1000.0);
            }
        }

        /// <summary>
        /// sets guide rate
        /// </summary>
        /// <param name="guide_rate_arcsec_per_s">speed in arcsec per second</param>
        private void SetGuideRate(double guide_rate_arcsec_per_s)
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            TransmitASCIINoAnswer(":Rg" + guide_rate_arcsec_per_s.ToString("00.000", CultureInfo.InvariantCulture) + "#");
            // Firmware before 2.9.11 cannot report the guide rate, so the last value set is
            // remembered and returned by `GetCurrentGuideRate`.
            if (FirmwareVersion < Version_management.CreateVersion(2, 9, 11))
            {
                current_guide_rate_arcsec_per_s = guide_rate_arcsec_per_s;
            }
        }

        /// <summary>
        /// gets guide rate
        /// </summary>
        private double GetCurrentGuideRate()
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 11))
            {
                double retval;
                if (!double.TryParse(TransmitASCIIReceiveASCII(":Ggui#", true), NumberStyles.Float, CultureInfo.InvariantCulture, out retval))
                {
                    throw (new DriverException("Error in GetCurrentGuideRate"));
                }
                return (retval);
            }
            else
            {
                return (current_guide_rate_arcsec_per_s);
            }

        }

        private double current_guide_rate_arcsec_per_s = 7.5;

        /// <summary>
        /// gets or sets guide rate for declination
        /// </summary>
        /// <returns>guide rate in degreess per second</returns>
        public double GuideRateDeclination
        {
            get
            {
                // Arcsec per second divided by 3600 gives degrees per second. For example, 7.5
                // arcsec/s gives about 0.00208 deg/s.
                return (GetCurrentGuideRate() / 3600.0);
            }
            set
            {
                SetGuideRate(value * 3600.0);
            }
        }

        /// <summary>
        /// gets or sets guide rate for right ascension
        /// </summary>
        /// <returns>guide rate in degreess per second</returns>
        public double GuideRateRightAscension
        {
            get
            {
                return (GetCurrentGuideRate() / 3600.0);
            }
            set
            {
                SetGuideRate(value * 3600.0);
            }
        }

        /// <summary>
        /// tells if the mount is pulse guiding, using :Gpgc# when available, otherwise a calculation made by the driver
        /// </summary>
        public bool IsPulseGuiding
        {
            get
            {
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    // A pending residual counts as guiding even between pieces, when the mount
                    // itself is idle.
                    if ((residual_guide_N > 0) || (residual_guide_S > 0) || (residual_guide_E > 0) || (residual_guide_W > 0))
                    {
                        return (true);
                    }
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
                if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 9))
                {
                    return (TransmitASCIIReceiveASCII(":Gpgc#", true) != "0");
                }
                else
                {
                    // Tick subtraction keeps this estimate correct across a `TickCount` wrap.
                    if ((System.Environment.TickCount - this.pulse_guide_start_time) > this.pulse_guide_duration)
                    {
                        this.pulse_guide_duration = 0;
                        return (false);
                    }
                    else
                    {
                        return (true);
                    }

                }
            }
        }

        /// <summary>
        /// right ascension as reported by mount, converted to J2000 if use_J2000_coords is true
        /// </summary>
        public double RightAscension
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                double ra = Get_RA_With_Caching();
                if (conversion_needed())
                {
                    double dec = Get_Dec_With_Caching();
                    convert_from_local_to_current_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref ra, ref dec);
                    return (ra);
                }
                return (ra);
            }
        }

        /// <summary>
        /// reads or sets tracking rate offset for right ascension axis
        /// </summary>
        public double RightAscensionRate
        {
            get
            {
                return (current_ra_offset_rate * ARCSEC_PER_SI_SEC_TO_ARCSEC_PER_SIDEREAL_SEC);
            }
            set
            {
                current_ra_offset_rate = value * ARCSEC_PER_SIDEREAL_SEC_TO_ARCSEC_PER_SI_SEC;
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    SetCurrentTrackingRate();
                    connection.invalidate_cache();
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        /// <summary>
        /// returns current side of pier, setting is not supported
        /// </summary>
        public PierSide SideOfPier
        {
            get
            {
                string reply = TransmitASCIIReceiveASCII(":pS#", true);
                bool reverse_hemisphere = false;
                if ((FirmwareVersion < Version_management.CreateVersion(2,15,32)) && (this.SiteLatitude < 0))
                {
                    reverse_hemisphere = true;
                }
                if (reply == "East")
                {
                    if (!reverse_hemisphere)
                        return (PierSide.pierEast);
                    else
                        return (PierSide.pierWest);
                }
                else if (reply == "West")
                {
                    if (!reverse_hemisphere)
                        return (PierSide.pierWest);
                    else
                        return (PierSide.pierEast);
                }
                throw (new DriverException("Unexpected communication in SideOfPier (get)"));
            }
            set
            {
                throw (new ASCOM.PropertyNotImplementedException("SideOfPier"));
            }
        }        

        /// <summary>
        /// returns siderial time in hours (not degrees)
        /// </summary>
        public double SiderealTime
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (Get_SiderealTime_With_Caching());
            }
        }

        /// <summary>
        /// gets and sets elevation in meters
        /// </summary>
        public double SiteElevation
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 9))
                {
                    return (Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gev#", true), ""));
                }
                else
                {
                    if (FirmwareVersion < Version_management.CreateVersion(2, 0, 0))
                    {
                        return (Util.DecodeLXString(TransmitASCIIReceiveASCII(":getcfg0elevation#", true), ""));
                    }
                    else
                    {
                        throw (new PropertyNotImplementedException("SiteElevation"));
                    }
                }
            }
            set
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                // The accepted range is -300 to 9000 m. Firmware from 2.0.0 up to 2.9.9 has no way
                // to set elevation.
                if ((value < -300.0) || (value > 9000.0))
                {
                    throw (new InvalidValueException());
                }
                else
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        byte retval;
                        if (FirmwareVersion >= Version_management.CreateVersion(2, 9, 9))
                        {
                            retval = TransmitASCIIReceiveByte(":Sev" + value.ToString("+0000.0;-0000.0", CultureInfo.InvariantCulture) + "#");
                        }
                        else
                        {
                            if (FirmwareVersion < Version_management.CreateVersion(2, 0, 0))
                            {
                                retval = TransmitASCIIReceiveByte(":setcfg0elevation=" + value.ToString("+0000.0;-0000.0", CultureInfo.InvariantCulture) + "#");
                            }
                            else
                            {
                                throw (new PropertyNotImplementedException("SiteElevation"));
                            }
                        }
                        if (retval == '0')
                        {
                            throw (new InvalidValueException());
                        }
                        else if (retval != '1')
                        {
                            throw (new DriverException("Unexpected return value from :Sev"));
                        }
                        connection.invalidate_cache();
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
            }
        }

        /// <summary>
        /// gets and sets latitude in degrees, south negative, north positive
        /// </summary>
        /// <exception cref="InvalidValueException">value out of allowed range</exception>
        public double SiteLatitude
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gt#", true), ":*ß"));
            }
            set
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                if ((value < -90.0) || (value > 90))
                {
                    throw (new InvalidValueException());
                }
                else
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        byte retval = TransmitASCIIReceiveByte(":St" + Util.EncodeLXString(value, "*:", true, 2, 1) + "#");
                        if (retval == '0')
                        {
                            throw (new InvalidValueException());
                        }
                        else if (retval != '1')
                        {
                            throw (new DriverException("Unexpected return value from :St"));
                        }
                        connection.invalidate_cache();
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
            }
        }

        /// <summary>
        /// gets and sets longitude in degrees, west negative, east positive, the mount uses the inverted sign
        /// </summary>
        /// <exception cref="InvalidValueException">value out of allowed range</exception>
        public double SiteLongitude
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                // The mount stores longitude with the opposite sign, so the reading is negated.
                // The setter negates too, e.g. east +10° is sent as -10.
                return (-Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gg#", true), ":*ß")); // see https://ascom-standards.org/Help/Developer/html/P_ASCOM_DeviceInterface_ITelescopeV2_SiteLongitude.htm
            }
            set
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                if ((value < -180.0) || (value > 180))
                {
                    throw (new InvalidValueException());
                }
                else
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        // The value is negated before `:Sg`, matching the getter.
                        byte retval = TransmitASCIIReceiveByte(":Sg" + Util.EncodeLXString(-value, "*:", true, 3, 1) + "#"); // see https://ascom-standards.org/Help/Developer/html/P_ASCOM_DeviceInterface_ITelescopeV2_SiteLongitude.htm
                        if (retval == '0')
                        {
                            throw (new InvalidValueException());
                        }
                        else if (retval != '1')
                        {
                            throw (new DriverException("Unexpected return value from :Sg"));
                        }
                        connection.invalidate_cache();
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
            }
        }

        /// <summary>
        /// tells if the mount is slewing, with shared flags detecting axis motion and :D# detecting normal slews
        /// </summary>
        public bool Slewing
        {
            get
            {
                // `:D#` catches normal slews, and the shared flags catch `MoveAxis` motion that
                // `:D#` does not report.
                if (Get_SlewingState_With_Caching())
                {
                    return (true);
                }
                else
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        SharedResources.mount_shared_flags msf = SharedResources.GetMountSharedFlags(this.mount_id);
                        if (msf.moving_axis_ew || msf.moving_axis_ns)
                        {
                            return (true);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
                return (false);
            }
        }

        /// <summary>
        /// get/set for settling time of the mount, only available on firmware 2.9.14 or higher
        /// </summary>
        /// <exception cref="PropertyNotImplementedException">exception tied to unimplemented functionality</exception>
        /// <exception cref="InvalidValueException">value out of allowed range</exception>
        /// <exception cref="DriverException">wrong answer from the mount</exception>
        public short SlewSettleTime
        {
            get
            {
                if (FirmwareVersion < Version_management.CreateVersion(2, 9, 14))
                {
                    throw(new PropertyNotImplementedException("SlewSettleTime"));
                }
                else
                {
                    double dsettle = Util.DecodeLXString(TransmitASCIIReceiveASCII(":Gstm#", true), "");
                    // The value is clamped so the cast to `short` cannot overflow.
                    if(dsettle < Int16.MaxValue)
                    {
                        return((Int16)dsettle);
                    }
                    else
                    {
                        return(Int16.MaxValue);
                    }
                }
            }
            set
            {
                if (FirmwareVersion < Version_management.CreateVersion(2, 9, 14))
                {
                    throw (new PropertyNotImplementedException("SlewSettleTime"));
                }
                else
                {
                    byte retval = TransmitASCIIReceiveByte(":Sstm" + value.ToString(CultureInfo.InvariantCulture) + "#");
                    if (retval == '0')
                    {
                        throw (new InvalidValueException());
                    }
                    else if (retval != '1')
                    {
                        throw (new DriverException("Unexpected return value from :Sstm"));
                    }
                }
            }
        }

        /// <summary>
        /// target declination, when J2000 coordinates are used the mount is set once both coordinates are known
        /// </summary>
        public double TargetDeclination
        {
            get
            {
                if (conversion_needed())
                {
                    if (!communication_is_open)
                    {
                        throw (new ASCOM.NotConnectedException());
                    }
                    // In J2000 mode the getter returns the buffered J2000 value, not the mount's
                    // apparent target.
                    if (double.IsNaN(buffered_dec_target_for_conversion))
                    {
                        throw (new ASCOM.ValueNotSetException());
                    }
                    else
                    {
                        return (buffered_dec_target_for_conversion);
                    }
                }
                else
                {
                    return (GetDecFromScopeTarget());
                }
            }
            set
            {
                if (conversion_needed())
                {
                    // In J2000 mode the mount target is written only once both coordinates are
                    // known. The pair is converted together, because each apparent coordinate
                    // depends on both.
                    buffered_dec_target_for_conversion = value;
                    if (!double.IsNaN(buffered_RA_target_for_conversion))
                    {
                        double raj2000 = buffered_RA_target_for_conversion;
                        double decj2000 = buffered_dec_target_for_conversion;
                        convert_from_current_to_local_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref raj2000, ref decj2000);
                        SetRAIntoScopeTarget(raj2000);
                        SetDecIntoScopeTarget(decj2000);
                    }
                }
                else
                {
                    SetDecIntoScopeTarget(value);
                }
            }
        }

        /// <summary>
        /// target right ascension, when J2000 coordinates are used the mount is set once both coordinates are known
        /// </summary>
        public double TargetRightAscension
        {
            get
            {
                if (conversion_needed())
                {
                    if (!communication_is_open)
                    {
                        throw (new ASCOM.NotConnectedException());
                    }
                    if (double.IsNaN(buffered_RA_target_for_conversion))
                    {
                        throw (new ASCOM.ValueNotSetException());
                    }
                    else
                    {
                        return (buffered_RA_target_for_conversion);
                    }
                }
                else
                {
                    return (GetRAFromScopeTarget());
                }
            }
            set
            {
                if (conversion_needed())
                {
                    buffered_RA_target_for_conversion = value;
                    if (!double.IsNaN(buffered_dec_target_for_conversion))
                    {
                        double raj2000 = buffered_RA_target_for_conversion;
                        double decj2000 = buffered_dec_target_for_conversion;
                        convert_from_current_to_local_system(this.SiteLatitude, this.SiteLongitude, this.SiteElevation, ref raj2000, ref decj2000);
                        SetRAIntoScopeTarget(raj2000);
                        SetDecIntoScopeTarget(decj2000);
                    }
                }
                else
                {
                    SetRAIntoScopeTarget(value);
                }
            }
        }

        /// <summary>
        /// gets or sets tracking state
        /// </summary>
        public bool Tracking
        {
            get
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                return (Get_Tracking_With_Caching());
            }
            set
            {
                if (!communication_is_open)
                {
                    throw (new ASCOM.NotConnectedException());
                }
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    if (value)
                    {
                        TransmitASCIINoAnswer(":AP#");
                    }
                    else
                    {
                        TransmitASCIINoAnswer(":AL#");
                    }
                    connection.invalidate_cache();
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        private void SetCurrentTrackingRate()
        {
            if (!communication_is_open)
            {
                throw (new NotConnectedException());
            }
            // `:TQ#` resets to sidereal first. `:RR` is then the preset for the chosen rate plus
            // the user RA offset, and `:RD` is the declination offset alone.
            TransmitASCIINoAnswer(":TQ#");
            double preset_rate = 0.0; // ra axis
            switch (current_tracking_rate)
            {
                case DriveRates.driveSidereal:
                    {
                        preset_rate = 0.0;
                        break;
                    }
                case DriveRates.driveLunar:
                    {
                        preset_rate = 0.549;
                        break;
                    }
                case DriveRates.driveSolar:
                    {
                        preset_rate = 0.041;
                        break;
                    }
                case DriveRates.driveKing:
                    {
                        preset_rate = 0.0041;
                        break;
                    }
            }
            double d_ra_rate = preset_rate + current_ra_offset_rate;
            double d_de_rate = current_dec_offset_rate;
            byte retval;
            // The rates are sent with a sign and three decimals, e.g. 0.549 becomes "+000.549".
            retval = this.TransmitASCIIReceiveByte(":RR" + d_ra_rate.ToString("+000.000;-000.000", CultureInfo.InvariantCulture) + "#");
            if (retval == '0')
            {
                throw (new InvalidValueException());
            }
            else if (retval != '1')
            {
                throw (new DriverException("Unexpected return value from :RR"));
            }
            retval = this.TransmitASCIIReceiveByte(":RD" + d_de_rate.ToString("+000.000;-000.000", CultureInfo.InvariantCulture) + "#");
            if (retval == '0')
            {
                throw (new InvalidValueException());
            }
            else if (retval != '1')
            {
                throw (new DriverException("Unexpected return value from :RD"));
            }
            return;
        }

        /// <summary>
        /// gets or sets the current tracking rate as driveSidereal, driveLunar, driveSolar or driveKing
        /// </summary>
        public DriveRates TrackingRate
        {
            get
            {
                return (current_tracking_rate);
            }
            set
            {
                object operation_lock;

                operation_lock = SharedResources.GetLockOperation(mount_id);
                Monitor.Enter(operation_lock);
                try
                {
                    current_tracking_rate = value;
                    SetCurrentTrackingRate();
                    connection.invalidate_cache();
                }
                finally
                {
                    Monitor.Exit(operation_lock);
                }
            }
        }

        /// <summary>
        /// returns available tracking rates
        /// </summary>
        public ITrackingRates TrackingRates
        {
            get
            {
                return (new TrackingRates(new DriveRates[] { DriveRates.driveSidereal, DriveRates.driveSolar, DriveRates.driveLunar, DriveRates.driveKing }));
            }
        }

        /// <summary>
        /// gets and sets UTC date/time at the mount
        /// </summary>
        /// <exception cref="InvalidValueException">value out of allowed range: returned from :SJD# command</exception>
        /// <exception cref="DriverException">unexpected value from :SJD# command</exception>
        public DateTime UTCDate
        {
            get
            {
                if (is_simulated_mount)
                {
                    // A simulated mount keeps time as an offset from the PC clock, applied to
                    // `UtcNow` on every read.
                    return DateTime.FromOADate(DateTime.UtcNow.ToOADate() + OADate_offset_simulated);
                }
                else
                {
                    double last_date = Util.DecodeLXString(TransmitASCIIReceiveASCII(":GJD#", true), "");
                    // OADate 0 is Julian date 2415018.5. For example, JD 2451545.0 maps to OADate
                    // 36526.5.
                    return (DateTime.FromOADate(last_date - 2415018.5));
                }
            }
            set
            {
                if (is_simulated_mount)
                {
                    OADate_offset_simulated = value.ToOADate() - DateTime.UtcNow.ToOADate();
                }
                else
                {
                    object operation_lock;

                    operation_lock = SharedResources.GetLockOperation(mount_id);
                    Monitor.Enter(operation_lock);
                    try
                    {
                        double julian_date = value.ToOADate() + 2415018.5;

                        byte retval = TransmitASCIIReceiveByte(":SJD" + julian_date.ToString("0000000.0000000", CultureInfo.InvariantCulture) + "#");
                        if (retval == '0')
                        {
                            throw (new InvalidValueException());
                        }
                        else if (retval != '1')
                        {
                            throw (new DriverException("Unexpected return value from :SJD"));
                        }
                        connection.invalidate_cache();
                    }
                    finally
                    {
                        Monitor.Exit(operation_lock);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// supported mount types
        /// </summary>
        private enum sollavan_type : int
        {
            gm1000qci = 0,
            gm1000hps = 1,
            gm2000qci = 2,
            gm2000hps = 3,
            gm4000qci = 4,
            gm4000hps = 5,
            gm4000qci48 = 6,
            gm4000hps48 = 7,
            az2000 = 8,
            gm3000qci = 9,
            gm3000hps = 10,
            az5000dds = 11,
            az1000hps = 12,
            az2000hps = 13,
            az3000hps = 14,
            az4000hps = 15,
            unknown = 16,
        }
    }
}

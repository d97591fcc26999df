namespace ASCOM.sollavan
{
    /// <summary>
    /// Defaults come only from field initializers, so every numeric field without one starts at
    /// zero when a new object is created.
    /// </summary>
    public class DriverSettings
    {
        public PortCommStringSettings port = new PortCommStringSettings ();

        public bool user_set_slew_rate = false; ///< If true, use user configured slew rate instead of always finding max allowed rate from mount.

        /// <summary>
        /// This stays zero until the user sets it and is only read when user_set_slew_rate is true,
        /// so zero is never used as a real rate.
        /// </summary>
        public int user_slew_rate; // in arcsec/second, only used if user_set_slew_rate==true

        public bool user_set_guide_rate = false; ///< If true, use user configured guide rate instead of always finding max allowed rate from mount.

        /// <summary>
        /// Like user_slew_rate, this is zero by default and only matters while user_set_guide_rate
        /// is true.
        /// </summary>
        public int user_guide_rate; // in arcsec/second, only used if user_set_guide_rate==true

        public bool enable_fine_movement_slew = true; /**< If true ensure that slews are "fine" by increasing time to slew. Some frames did not
                                                       * properly stop after slewing as fast as possible.
                                                       */

        public bool enable_sync = false; ///< Is AlignmentMode=SYNC enabled, regardless of mount tracking state.

        public bool use_sync_as_alignment = false; ///< Sync calls only count as alignments if mount is not tracking. False => both cases.

        public double optics_focal; ///< Optics setting for telescope focal length (in millimeters).

        public double optics_diameter; ///< Optics setting for telescope diameter (in millimeters).

        /// <summary>
        /// Stored as a fraction, not a percent number: 0.3 with a 200 mm diameter means a 60 mm
        /// obstruction.
        /// </summary>
        public double optics_obstruction; ///< Size of primary obstruction for camera rotator simulation (percentage of diameter as 0.0-1.0).

        public bool enable_driver_caching = true; ///< Intermediate caching for slow Telescope Driver commands.

        /// <summary>
        /// The timeout constant below is in 100 ns ticks, so 600 * 10,000,000 ticks equals 600
        /// seconds, which matches the ten minutes stated for enable_unattended_flip_time.
        /// </summary>
        public bool enable_unattended_flip = false; ///< Is UnattenedFlip enabled, i.e. ignore settle after a meridian flip.

        /// <summary>
        /// Stays true once set and is kept apart from enable_unattended_flip, which is cleared
        /// after a flip.
        /// </summary>
        public bool enable_unattended_flip_was_checked = false; /**< Has user ever actually checked UnattenedFlip before.
                                                                 * So no warning is needed (meridian flip clears it out by itself).
                                                                 */

        public bool use_J2000_coords = false; /**< True -> convert mount coordinates to J2000 instead of JNow.
                                               */

        public bool enable_unchecked_raw_commands = false; /**< Allow using driver command function to send dangerous commands to mount,
                                                            * or those for which we don't know the proper RawPosition adjustment.
                                                            */

        public long enable_unattended_flip_time; /**< Last time that UnattenedFlip was enabled, which lets it
                                                  * time out after 10 minutes (so people don't accidentally leave it permanently enabled).
                                                  */

        public const long enable_unattended_flip_timeout = 600*10000000L;

        /// <summary>
        /// The default of 2 makes a slew started outside tracking rate fail with
        /// InvalidValueException unless the user picks 0 or 1.
        /// </summary>
        public int slew_in_wrong_tracking_state_behaviour = 2; /**< How should driver handle slews if started in non-Tracking rate?
                                                                *   0 -> change tracking mode to Track_rate_non_sidereal before starting slew.
                                                                *   1 -> try slewing anyway, warn about it in log file in case it fails weirdly, fail if needed
                                                                *   2 -> throw an InvalidValueException
                                                                */

        public bool enable_refraction_update = false; /**< Update the mount model when the location
                                                       * or the pressure-temperature-humidity climate info changes.
                                                       */

        public int refraction_update_time; ///< Waiting time between model updates for varying refraction

        /// <summary>
        /// Starts as an empty string, so there is no file name until one is configured.
        /// </summary>
        public string refraction_update_file = "";

        public bool use_keypad_defined_park_position = false; /**< Whether AscomDriver UnPark should use mount's current keypad-defined
                                                               * park position, or PosAngPole and OffsetDecPole values. Latter is
                                                               * useful when you park the telescope to a known spot in your observatory,
                                                               * or in cone error mode which lets you reset your HA polar alignment value
                                                               * without losing calibration.
                                                               */
    }

}

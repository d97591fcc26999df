// Stands in for the ASCOM Platform (outside code that can't be had on these machines):
// the telescope enums and interfaces that the driver in this repo implements and uses.

using System.Runtime.InteropServices;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// Mount axes.
    /// </summary>
    public enum TelescopeAxes
    {
        axisPrimary = 0,
        axisSecondary = 1,
        axisTertiary = 2
    }

    /// <summary>
    /// Directions of a guide pulse.
    /// </summary>
    public enum GuideDirections
    {
        guideNorth = 0,
        guideSouth = 1,
        guideEast = 2,
        guideWest = 3
    }

    /// <summary>
    /// Side of the pier the telescope is on.
    /// </summary>
    public enum PierSide
    {
        pierUnknown = -1,
        pierEast = 0,
        pierWest = 1
    }

    /// <summary>
    /// Tracking rates.
    /// </summary>
    public enum DriveRates
    {
        driveSidereal = 0,
        driveLunar = 1,
        driveSolar = 2,
        driveKing = 3
    }

    /// <summary>
    /// Geometry of the mount.
    /// </summary>
    public enum AlignmentModes
    {
        algAltAz = 0,
        algPolar = 1,
        algGermanPolar = 2
    }

    /// <summary>
    /// Equatorial coordinate system the mount works in.
    /// </summary>
    public enum EquatorialCoordinateType
    {
        equOther = 0,
        equLocalTopocentric = 1,
        equJ2000 = 2,
        equJ2050 = 3,
        equB1950 = 4
    }

    /// <summary>
    /// A range of axis rates in degrees per second.
    /// </summary>
    public interface IRate
    {
        /// <summary>
        /// Lowest rate of the range.
        /// </summary>
        double Minimum { get; set; }

        /// <summary>
        /// Highest rate of the range.
        /// </summary>
        double Maximum { get; set; }
    }

    /// <summary>
    /// The rate ranges an axis can move at.
    /// </summary>
    public interface IAxisRates
    {
        /// <summary>
        /// Number of ranges.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Range by 1-based index.
        /// </summary>
        IRate this[int index] { get; }
    }

    /// <summary>
    /// The tracking rates a mount supports.
    /// </summary>
    public interface ITrackingRates
    {
        /// <summary>
        /// Number of rates.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Rate by 1-based index.
        /// </summary>
        DriveRates this[int index] { get; }
    }

    /// <summary>
    /// The part of the telescope interface that callers in this repo use through the interface.
    /// Its fixed Guid lets a COM QueryInterface find it.
    /// </summary>
    [Guid("7C9FA016-54D2-464B-8883-CCC4E94E2C56")]
    public interface ITelescopeV3
    {
        /// <summary>
        /// Runs a driver-specific action and returns its answer.
        /// </summary>
        string Action(string actionName, string actionParameters);

        /// <summary>
        /// Shows the driver's setup dialog.
        /// </summary>
        void SetupDialog();

        /// <summary>
        /// Connection state; setting it connects or disconnects.
        /// </summary>
        bool Connected { get; set; }

        /// <summary>
        /// Tracking state.
        /// </summary>
        bool Tracking { get; set; }

        /// <summary>
        /// Right ascension in hours.
        /// </summary>
        double RightAscension { get; }

        /// <summary>
        /// Declination in degrees.
        /// </summary>
        double Declination { get; }

        /// <summary>
        /// Altitude in degrees.
        /// </summary>
        double Altitude { get; }

        /// <summary>
        /// Azimuth in degrees.
        /// </summary>
        double Azimuth { get; }

        /// <summary>
        /// Local apparent sidereal time in hours.
        /// </summary>
        double SiderealTime { get; }

        /// <summary>
        /// Slews to the given coordinates and returns when the slew ends.
        /// </summary>
        void SlewToCoordinates(double rightAscension, double declination);
    }
}

using ASCOM.DeviceInterface;

namespace ASCOM.sollavan
{
    /// <summary>
    /// A range of axis rates in degrees per second; the driver sets its bounds when a client asks.
    /// </summary>
    public class Rate : IRate
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }
    }

    /// <summary>
    /// The rates an axis can be moved at with MoveAxis: one range for the primary and secondary
    /// axes, none for the tertiary axis. The indexer is 1-based.
    /// </summary>
    public class AxisRates : IAxisRates
    {
        private readonly IRate[] rates;

        public AxisRates(TelescopeAxes axis)
        {
            rates = (axis == TelescopeAxes.axisTertiary) ? new IRate[0] : new IRate[] { new Rate() };
        }

        public int Count
        {
            get { return (rates.Length); }
        }

        public IRate this[int index]
        {
            get { return (rates[index - 1]); }
        }
    }

    /// <summary>
    /// The tracking rates a client may choose. The indexer is 1-based.
    /// </summary>
    public class TrackingRates : ITrackingRates
    {
        private readonly DriveRates[] rates;

        public TrackingRates(DriveRates[] rates_)
        {
            rates = rates_;
        }

        public int Count
        {
            get { return (rates.Length); }
        }

        public DriveRates this[int index]
        {
            get { return (rates[index - 1]); }
        }
    }
}

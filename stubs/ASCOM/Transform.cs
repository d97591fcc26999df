// Stands in for the ASCOM Platform (outside code that can't be had on these machines):
// a coordinate transform reduced to precession between J2000 and the equinox of date.
using System;

namespace ASCOM.Astrometry.Transform
{
    /// <summary>
    /// Converts between J2000 and the equinox of the current date (DateTime.UtcNow) by IAU 1976
    /// precession only: no nutation, aberration or refraction. The site values and Refraction are
    /// stored but unused. RA is in hours [0,24), Dec in degrees.
    /// </summary>
    public class Transform
    {
        /// <summary>
        /// Arcseconds to radians.
        /// </summary>
        private const double ARCSEC_TO_RAD = Math.PI / (180.0 * 3600.0);

        /// <summary>
        /// J2000 coordinates of the last set position.
        /// </summary>
        private double raJ2000, decJ2000;

        /// <summary>
        /// Apparent (equinox of date) coordinates of the last set position.
        /// </summary>
        private double raApparent, decApparent;

        /// <summary>
        /// Whether refraction would be applied (stored, unused).
        /// </summary>
        public bool Refraction { set; private get; }

        /// <summary>
        /// Site latitude in degrees (stored, unused).
        /// </summary>
        public double SiteLatitude { set; private get; }

        /// <summary>
        /// Site longitude in degrees (stored, unused).
        /// </summary>
        public double SiteLongitude { set; private get; }

        /// <summary>
        /// Site elevation in metres (stored, unused).
        /// </summary>
        public double SiteElevation { set; private get; }

        /// <summary>
        /// J2000 right ascension in hours.
        /// </summary>
        public double RAJ2000
        {
            get
            {
                return (raJ2000);
            }
        }

        /// <summary>
        /// J2000 declination in degrees.
        /// </summary>
        public double DecJ2000
        {
            get
            {
                return (decJ2000);
            }
        }

        /// <summary>
        /// Right ascension of date in hours.
        /// </summary>
        public double RAApparent
        {
            get
            {
                return (raApparent);
            }
        }

        /// <summary>
        /// Declination of date in degrees.
        /// </summary>
        public double DECApparent
        {
            get
            {
                return (decApparent);
            }
        }

        /// <summary>
        /// Sets the position from coordinates of date and computes the J2000 ones.
        /// </summary>
        public void SetApparent(double ra_hours, double dec_deg)
        {
            raApparent = ra_hours;
            decApparent = dec_deg;
            Rotate(PrecessionMatrix(DateTime.UtcNow), true, ra_hours, dec_deg, out raJ2000, out decJ2000);
        }

        /// <summary>
        /// Sets the position from J2000 coordinates and computes the ones of date.
        /// </summary>
        public void SetJ2000(double ra_hours, double dec_deg)
        {
            raJ2000 = ra_hours;
            decJ2000 = dec_deg;
            Rotate(PrecessionMatrix(DateTime.UtcNow), false, ra_hours, dec_deg, out raApparent, out decApparent);
        }

        /// <summary>
        /// IAU 1976 precession matrix P = R3(-z) R2(theta) R3(-zeta), from J2000 to the equinox of date.
        /// </summary>
        private static double[,] PrecessionMatrix(DateTime utc)
        {
            double t = (utc.ToOADate() + 2415018.5 - 2451545.0) / 36525.0;
            double zeta = ((2306.2181 + (0.30188 + 0.017998 * t) * t) * t) * ARCSEC_TO_RAD;
            double z = ((2306.2181 + (1.09468 + 0.018203 * t) * t) * t) * ARCSEC_TO_RAD;
            double theta = ((2004.3109 - (0.42665 + 0.041833 * t) * t) * t) * ARCSEC_TO_RAD;
            double cz = Math.Cos(zeta), sz = Math.Sin(zeta);
            double cZ = Math.Cos(z), sZ = Math.Sin(z);
            double ct = Math.Cos(theta), st = Math.Sin(theta);
            return (new double[,]
            {
                { cZ * ct * cz - sZ * sz, -cZ * ct * sz - sZ * cz, -cZ * st },
                { sZ * ct * cz + cZ * sz, -sZ * ct * sz + cZ * cz, -sZ * st },
                { st * cz, -st * sz, ct }
            });
        }

        /// <summary>
        /// Applies the matrix (or its transpose, the inverse rotation) to a direction given as RA/Dec.
        /// </summary>
        private static void Rotate(double[,] m, bool transpose, double ra_hours, double dec_deg, out double ra_out, out double dec_out)
        {
            double a = ra_hours * Math.PI / 12.0;
            double d = dec_deg * Math.PI / 180.0;
            double[] v = { Math.Cos(d) * Math.Cos(a), Math.Cos(d) * Math.Sin(a), Math.Sin(d) };
            double[] r = new double[3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    r[i] += (transpose ? m[j, i] : m[i, j]) * v[j];
                }
            }
            ra_out = Math.Atan2(r[1], r[0]) * 12.0 / Math.PI;
            if (ra_out < 0.0)
            {
                ra_out += 24.0;
            }
            if (ra_out >= 24.0)
            {
                ra_out -= 24.0;
            }
            dec_out = Math.Atan2(r[2], Math.Sqrt(r[0] * r[0] + r[1] * r[1])) * 180.0 / Math.PI;
        }
    }
}

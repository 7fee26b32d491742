/*
 * Reads ExifTool's GPS Position text into signed decimal degrees and prints them back with six
 * decimals. TryParse matches the whole text against one pattern that holds degrees, minutes,
 * seconds and hemisphere for each axis. Degrees folds each group of four into one number.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PhotoTools
{
    /// <summary>
    /// A position read from ExifTool's "GPS Position" text, such as 47 deg 30' 15.00" N, 19 deg 2' 30.00" E.
    /// </summary>
    public class GpsPos
    {
        private static readonly Regex Format = new Regex(@"^\s*(\d+) deg (\d+)' ([\d.]+)"" ([NS]),\s*(\d+) deg (\d+)' ([\d.]+)"" ([EW])\s*$");

        private readonly double latitude;
        private readonly double longitude;

        private GpsPos(double latitude, double longitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
        }

        public static bool TryParse(string text, out GpsPos pos)
        {
            pos = null;
            Match m = Format.Match(text);
            if (!m.Success)
            {
                return false;
            }

            // Groups 1 to 4 are the latitude, and groups 5 to 8 are the longitude.
            pos = new GpsPos(Degrees(m, 1), Degrees(m, 5));
            return true;
        }

        private static double Degrees(Match m, int first)
        {
            // 47 deg 30' 15.00" N gives 47 + 30/60 + 15/3600 = 47.504167; S or W makes the value
            // negative.
            double value = double.Parse(m.Groups[first].Value, CultureInfo.InvariantCulture)
                + double.Parse(m.Groups[first + 1].Value, CultureInfo.InvariantCulture) / 60
                + double.Parse(m.Groups[first + 2].Value, CultureInfo.InvariantCulture) / 3600;
            string hemisphere = m.Groups[first + 3].Value;
            return hemisphere == "S" || hemisphere == "W" ? -value : value;
        }

        /// <summary>
        /// Latitude and longitude in signed decimal degrees, as the Files.Gps column keeps them.
        /// </summary>
        public override string ToString()
        {
            // Invariant culture keeps a dot as the decimal point, giving for example "47.504167,
            // 19.041667".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", latitude, longitude);
        }
    }
}

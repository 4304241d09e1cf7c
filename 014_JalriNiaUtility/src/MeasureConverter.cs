using System;

namespace JalriNia.Utility
{
    /// <summary>
    /// Unit conversions. A twip is 1/1440 inch (1/20 point); an EMU is 1/914400 inch. Pixels are
    /// taken at 96 per inch.
    /// </summary>
    public static class MeasureConverter
    {
        private const double TwipsPerInch = 1440;
        private const double EmusPerInch = 914400;
        private const double CentimetersPerInch = 2.54;
        private const double PointsPerInch = 72;
        private const double PixelsPerInch = 96;

        public static double CentimetersToTwips(double centimeters)
        {
            return centimeters * TwipsPerInch / CentimetersPerInch;
        }

        public static double InchesToTwips(double inches)
        {
            return inches * TwipsPerInch;
        }

        public static double PointsToTwips(double points)
        {
            return points * TwipsPerInch / PointsPerInch;
        }

        public static double TwipsToPoints(double twips)
        {
            return twips * PointsPerInch / TwipsPerInch;
        }

        public static double PointsToEMU(double points)
        {
            return points * EmusPerInch / PointsPerInch;
        }

        public static double PixelsToEMU(double pixels)
        {
            return pixels * EmusPerInch / PixelsPerInch;
        }

        public static double InchesToEMU(double inches)
        {
            return inches * EmusPerInch;
        }

        public static double CentimetersToEMU(double centimeters)
        {
            return centimeters * EmusPerInch / CentimetersPerInch;
        }

        public static long TwipsToEMU(double twips)
        {
            return (long)Math.Round(twips * EmusPerInch / TwipsPerInch);
        }

        public static double EMUToTwips(double emu)
        {
            return emu * TwipsPerInch / EmusPerInch;
        }

        public static double EMUToPoints(double emu)
        {
            return emu * PointsPerInch / EmusPerInch;
        }

        /// <summary>Pixels at the image's own resolution (dots per inch).</summary>
        public static long PixelsToEMU(double pixels, double dpi)
        {
            return (long)Math.Round(pixels * EmusPerInch / dpi);
        }

        public static double PixelsToTwips(double pixels)
        {
            return PixelsToTwips(pixels, PixelsPerInch);
        }

        public static double PixelsToTwips(double pixels, double dpi)
        {
            return pixels * TwipsPerInch / dpi;
        }

        /// <summary>Whole half-points, as WordprocessingML font sizes are written.</summary>
        public static int PointsToHalfPoints(double points)
        {
            return (int)Math.Round(points * 2);
        }

        public static double HalfPointsToPoints(double halfPoints)
        {
            return halfPoints / 2;
        }

        public static double PointsToEighthPoints(double points)
        {
            return points * 8;
        }

        public static double EighthPointsToPoints(double eighthPoints)
        {
            return eighthPoints / 8;
        }

        /// <summary>A percentage in fiftieths of a percent (WordprocessingML "pct" widths).</summary>
        public static double PercentToFiftieths(double percent)
        {
            return percent * 50;
        }

        public static double PixelsToPoints(double pixels, double dpi)
        {
            return pixels * PointsPerInch / dpi;
        }

        /// <summary>
        /// An Excel column width (characters of the default font's 7-pixel digit, padding included)
        /// for a width in points, e.g. 52.5 pt (70 px) gives 10.
        /// </summary>
        public static double PointsToXLColumnWidth(double points)
        {
            return Math.Truncate(points * PixelsPerInch / PointsPerInch / 7 * 256) / 256;
        }

        /// <summary>DrawingML angles are 60000ths of a degree.</summary>
        public static double DegreesToAngles(double degrees)
        {
            return degrees * 60000;
        }

        /// <summary>
        /// A text rotation brought into the -90..90 degrees that chart text takes: 270 gives -90,
        /// 135 gives 90.
        /// </summary>
        public static double CorrectRotation(double degrees)
        {
            degrees = degrees % 360;
            if (degrees > 180) degrees -= 360;
            if (degrees < -180) degrees += 360;
            return Math.Max(-90, Math.Min(90, degrees));
        }

        /// <summary>A measure rounded to a whole number for Int32 attributes.</summary>
        public static int ToInt32Value(this double value)
        {
            return (int)Math.Round(value);
        }
    }
}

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
    }
}

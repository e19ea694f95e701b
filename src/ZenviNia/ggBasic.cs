/*
 * Shared helpers: printing to the Rhino command line, writing colours as #RRGGBB hex and dates in
 * compact invariant forms, and reading those dates back. parseSSIDate accepts exactly what
 * ggDateToString produces.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace ZenviNia
{
    public static class ggBasic
    {
        public const double TWOPI = 2 * Math.PI;
        public static readonly NumberFormatInfo ni = NumberFormatInfo.InvariantInfo;

        public static void printMessage(string message)
        {
            Rhino.RhinoApp.WriteLine(message);
        }
        public static string colorString(Color color)
        {
            // Alpha is dropped, so pure red gives #FF0000 whatever its transparency.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }
        public static string ggDateToString(DateTime date, bool includeTime)
        {
            // The invariant culture keeps digits and calendar fixed whatever the user's locale.
            return date.ToString(includeTime ? "yyyyMMdd HHmm" : "yyyyMMdd", CultureInfo.InvariantCulture);
        }
        // Reads what ggDateToString writes: eight digits of date, optionally four of time, any
        // separators between them ignored. The result is taken as UTC.
        public static bool parseSSIDate(string str, ref DateTime date)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            // Keeping only digits drops the space that ggDateToString writes, along with any other
            // separator.
            string digits = new string(str.Where(char.IsDigit).ToArray());
            if (digits.Length != 8 && digits.Length != 12)
                return false;
            DateTime parsed;
            if (!DateTime.TryParseExact(digits, digits.Length == 8 ? "yyyyMMdd" : "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return false;
            // On any failure, date keeps the value the caller passed in.
            date = parsed;
            return true;
        }
    }
}

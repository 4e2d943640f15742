using System;
using System.Globalization;
using System.Windows.Media;

namespace DynamicsExpressionFields.Extensions
{
    public static class ExtraUtilities
    {
        /// <summary>
        /// An HTML colour, "#RRGGBB" or "#AARRGGBB", as a Color; "#RRGGBB" is opaque.
        /// </summary>
        public static Color ConvertFromHtml(this string html)
        {
            var hex = html.TrimStart('#');
            if (hex.Length == 6)
            {
                hex = "FF" + hex;
            }
            var argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}

/*
 * Turns a binding parameter into the start or end Point of the main gradient, parsed from text in
 * the skin's resource map.
 */
using Shared;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((string)parameter)
            {
                default:
                    {
                        // Any parameter other than "PointMainGradientEnd" gives the start point.
                        // Braces, letters and '=' are removed before splitting on commas. For
                        // example, "{X=0.5,Y=1}" becomes "0.5,1", which gives Point(0.5, 1).
                        string[] data = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "").Split(',');
                        return new Point(System.Convert.ToDouble(data[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(data[1], CultureInfo.InvariantCulture));
                    }

                case "PointMainGradientEnd":
                    {
                        string[] data = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[\\{\\}a-zA-Z=]", "").Split(',');
                        return new Point(System.Convert.ToDouble(data[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(data[1], CultureInfo.InvariantCulture));
                    }
            }
        }

        /// <summary>
        /// One-way only: converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

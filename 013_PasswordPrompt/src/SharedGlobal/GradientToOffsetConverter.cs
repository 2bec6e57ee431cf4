/*
 * Turns a binding parameter that names one of five main-gradient offsets into a double. The value
 * is read from the skin's resource map.
 */
using Shared;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToOffsetConverter : IValueConverter
    {
        /// <summary>
        /// An unknown or null parameter falls to the default branch, which reads offset 1. Values
        /// are parsed with the invariant culture, so "0.5" gives 0.5 in every locale.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double result = 0.0;
            switch ((string)parameter)
            {
                case "PointMainGradientOffset1":
                default:
                    result = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset2":
                    result = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset2"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset3":
                    result = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset3"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset4":
                    result = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset4"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset5":
                    result = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset5"], CultureInfo.InvariantCulture);
                    break;
            }

            return result;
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

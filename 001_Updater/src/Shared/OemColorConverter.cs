/*
 * Turns a named colour slot into a WPF brush for XAML bindings. The converter parameter picks a
 * key in SkinSettingsAccess.resourceMap, BrushConverter parses the colour string stored under that
 * key, and the resulting Brush is returned. The bound value plays no part. The map is read again
 * on every call, so it must already hold the colours when a bound element is rendered.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
    /// <summary>
    /// Works only in one direction: Convert returns a Brush, and ConvertBack throws.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class OemColorConverter : IValueConverter
    {
        /// <summary>
        /// Only parameter matters; value, targetType and culture are ignored. A parameter that is
        /// not a string makes the cast throw InvalidCastException. A null parameter matches no case
        /// and falls through to the ColorPrimary1 default below.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A new BrushConverter is created per call, and ConvertFromString turns the stored
            // colour text into a Brush.
            BrushConverter converter = new BrushConverter();
            string colorValue = string.Empty;
            // The five PrimaryN parameters map to keys with a "Color" prefix, so "Primary3" reads
            // resourceMap["ColorPrimary3"]. Every other case uses the parameter text itself as the
            // key.
            switch ((string)parameter)
            {
                case "Primary1":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
                case "Primary2":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary2"]);
                case "Primary3":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary3"]);
                case "Primary4":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary4"]);
                case "Primary5":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary5"]);
                // From here on the parameter and the key are the same string. A new colour
                // therefore needs both a map entry and a case with that exact name.
                case "ColorButtonForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);
                case "ColorButtonBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);
                case "ColorButtonBorder":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);
                case "ColorButtonOverBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);
                case "ColorButtonOverForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);
                case "ColorButtonAltBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);
                case "ColorButtonAltForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);
                case "ColorButtonAlt2Border":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);
                case "ColorPopupBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);
                case "ColorButtonRoundForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);
                case "ColorButtonRoundBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);
                case "ColorRestoreBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);
                case "ColorRestoreViewBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);
                case "ColorRestoreHighlight":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);
                case "ColorDataBrowserBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);
                case "ColorMainBorder":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorMainBorder"]);
                case "ColorLicenseLogoBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);
                case "ColorCompanyForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);
                case "ColorFormatterSourceCaption":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);
                case "ColorFormatterTargetCaption":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);
                case "ColorLauncherBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);
                case "ColorLogoBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);
                case "ColorMainBackground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorMainBackground"]);
                case "ColorTrialForeground":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);
                case "ColorMessageBorder":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);
                case "ColorTransferFlyover":
                    return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);
            }
            // Any unmatched parameter falls back to the ColorPrimary1 colour instead of failing,
            // including null and misspellings. A misspelt name in XAML therefore shows the primary
            // colour without any error.
            return (Brush)converter.ConvertFromString(colorValue = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
        }
        /// <summary>
        /// Throws whenever a binding tries to push a value back, so the converter suits only OneWay
        /// or OneTime bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Turns a binding parameter into a WPF Brush taken from the skin's color table, without using the
 * bound value. Convert switches on the parameter string, reads the color string stored under the
 * matching key in SkinSettingsAccess.resourceMap, and parses it with a new BrushConverter on each
 * call. A parameter without its own case falls back to the ColorPrimary1 entry. ConvertBack
 * throws, so bindings that use this converter have to be one-way.
 */
using System;
using System.Windows.Data;

namespace Shared
{
    /// <summary>
    /// ValueConversion only describes the conversion to tools; WPF does not enforce it when Convert
    /// runs.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class OemColorConverter : IValueConverter
    {
        /// <summary>
        /// The result depends only on parameter and on the contents of resourceMap at the time of
        /// the call; value, targetType and culture do not affect it. A skin change therefore shows
        /// only when the binding converts again.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string clrStr = String.Empty;
            // The cast expects a string. A null parameter matches no case and takes the default,
            // while a parameter of another type makes the cast throw InvalidCastException.
            switch ((string)parameter)
            {
                // The five Primary parameters are the only ones whose key differs from the
                // parameter: "PrimaryN" reads "ColorPrimaryN".
                case "Primary1":
                    // BrushConverter.ConvertFromString accepts color names and hex forms such as
                    // "#FF336699". A string in another format throws, and the exception reaches
                    // the binding uncaught.
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary1"]);

                case "Primary2":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary2"]);

                case "Primary3":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary3"]);

                case "Primary4":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary4"]);

                case "Primary5":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary5"]);

                // From here on each parameter is also the exact resourceMap key, e.g.
                // "ColorMainBorder" reads the "ColorMainBorder" entry.
                case "ColorButtonForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonForeground"]);

                case "ColorButtonBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonBackground"]);

                case "ColorButtonBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonBorder"]);

                // The Over colors are separate keys from the plain button colors; this converter
                // has no hover logic, so the binding decides which key to ask for.
                case "ColorButtonOverBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonOverBackground"]);

                case "ColorButtonOverForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonOverForeground"]);

                case "ColorButtonAltBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonAltBackground"]);

                case "ColorButtonAltForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonAltForeground"]);

                // Alt2 has only this border case; any other Alt2 name falls through to the
                // default.
                case "ColorButtonAlt2Border":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonAlt2Border"]);

                case "ColorPopupBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPopupBackground"]);

                case "ColorButtonRoundForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonRoundForeground"]);

                case "ColorButtonRoundBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorButtonRoundBackground"]);

                case "ColorRestoreBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorRestoreBackground"]);

                case "ColorRestoreViewBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorRestoreViewBackground"]);

                case "ColorRestoreHighlight":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorRestoreHighlight"]);

                case "ColorDataBrowserBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorDataBrowserBackground"]);

                case "ColorMainBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorMainBorder"]);

                case "ColorLicenseLogoBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorLicenseLogoBackground"]);

                case "ColorCompanyForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorCompanyForeground"]);

                case "ColorFormatterSourceCaption":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorFormatterSourceCaption"]);

                case "ColorFormatterTargetCaption":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorFormatterTargetCaption"]);

                case "ColorLauncherBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorLauncherBackground"]);

                case "ColorLogoBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorLogoBackground"]);

                case "ColorMainBackground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorMainBackground"]);

                case "ColorTrialForeground":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorTrialForeground"]);

                case "ColorMessageBorder":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorMessageBorder"]);

                case "ColorTransferFlyover":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorTransferFlyover"]);

                // Last explicit case. A new color needs a case like these and its key in
                // resourceMap; otherwise the parameter resolves to ColorPrimary1 without any
                // error.
                case "ColorCreateVolumeHeader":
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorCreateVolumeHeader"]);

                // The default also covers misspelled parameters, so a typo gives the primary color
                // rather than an exception.
                default:
                    return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
                            clrStr = SkinSettingsAccess.resourceMap["ColorPrimary1"]);
            }
    }

    /// <summary>
    /// Throws whenever a binding tries to write back, so only OneWay or OneTime bindings can use
    /// this converter.
    /// </summary>
    public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
}

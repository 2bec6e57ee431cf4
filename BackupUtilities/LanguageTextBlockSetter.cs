using System;
using System.Globalization;

namespace BackupUtilities
{
    /// <summary>
    /// The font the texts of a window take for the user's language, set as the window's
    /// DataContext: the original font, Meiryo for Japanese, Tahoma on Windows XP.
    /// </summary>
    public class LanguageTextBlockSetter
    {
        public enum FONT_TYPE
        {
            ORIGINAL,
            MEIRYO,
            TAHOMA
        }

        public FONT_TYPE FontType { get; set; }

        public LanguageTextBlockSetter()
        {
            if (CultureInfo.CurrentUICulture.LCID == 1041)
                FontType = FONT_TYPE.MEIRYO;
            else if (OSVersionInfo.IsWinXp32or64)
                FontType = FONT_TYPE.TAHOMA;
            else
                FontType = FONT_TYPE.ORIGINAL;
        }
    }
}

using System;

namespace BackupUtilities
{
    /// <summary>
    /// The font of the windows' text for the language Windows shows: the original font for
    /// English, a localized one (whose texts run longer, so windows shrink their sizes) otherwise.
    /// </summary>
    public class LanguageTextBlockSetter
    {
        public enum FONT_TYPE
        {
            ORIGINAL,
            LOCALIZED
        }

        public FONT_TYPE FontType { get; private set; }

        public LanguageTextBlockSetter()
        {
            FontType = BackupConfig.IsLangEnglish ? FONT_TYPE.ORIGINAL : FONT_TYPE.LOCALIZED;
        }
    }
}

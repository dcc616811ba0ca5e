using System;
using System.Globalization;

namespace BraroNix.WebSetup
{
    /// <summary>
    /// Two-language strings. Ukrainian when the user interface culture is Ukrainian,
    /// English otherwise.
    /// </summary>
    static class Localizer
    {
        /// <summary>
        /// Fixed once at type load, so a culture change later in the run does not switch the
        /// language.
        /// </summary>
        public static readonly bool IsUkrainian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "uk";

        public static string Choose(string uk, string en)
        {
            return IsUkrainian ? uk : en;
        }

        /// <summary>Bytes as the page shows them: ГБ / МБ (GB / MB in English).</summary>
        public static string Size(long bytes)
        {
            var c = IsUkrainian ? CultureInfo.GetCultureInfo("uk-UA") : CultureInfo.InvariantCulture;
            if (bytes >= 1024L * 1024 * 1024)
            {
                // Example: 1610612736 bytes gives 1.5 GB, with a comma as separator under the
                // Ukrainian culture.
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", c) + Choose(" ГБ", " GB");
            }
            // Below one GiB whole mebibytes are shown, truncated: 1572864 bytes gives 1 МБ, and
            // anything under a mebibyte gives 0.
            return Math.Max(0L, bytes / (1024L * 1024)).ToString(c) + Choose(" МБ", " MB");
        }
    }
}

using System.Drawing;

namespace TalvaFen.Helpers
{
    /// <summary>
    /// The font and colour palette shared by every dialog: a slate and blue scheme that matches the
    /// hex colour IpChangeForm spells out (#EFF4FB).
    /// </summary>
    public static class AppColors
    {
        /// <summary>
        /// Every form builds its fonts from this family name. If the font is not installed, GDI+
        /// substitutes a default family instead of throwing.
        /// </summary>
        public const string FontFamily = "맑은 고딕";

        /// <summary>
        /// FromHtml parses these strings when the class is first used. A malformed hex string would
        /// throw a TypeInitializationException on first access to any member.
        /// </summary>
        public static readonly Color Background = ColorTranslator.FromHtml("#F1F5F9");
        public static readonly Color Surface = ColorTranslator.FromHtml("#FFFFFF");
        public static readonly Color Primary = ColorTranslator.FromHtml("#1E3A8A");
        public static readonly Color Accent = ColorTranslator.FromHtml("#2563EB");
        public static readonly Color AccentLight = ColorTranslator.FromHtml("#93C5FD");
        public static readonly Color HeaderSub = ColorTranslator.FromHtml("#BFDBFE");
        public static readonly Color TextColor = ColorTranslator.FromHtml("#1E293B");
        public static readonly Color Muted = ColorTranslator.FromHtml("#64748B");
        public static readonly Color Border = ColorTranslator.FromHtml("#CBD5E1");
        public static readonly Color SectionBg = ColorTranslator.FromHtml("#F8FAFC");

        public static readonly Color Success = ColorTranslator.FromHtml("#16A34A");
        public static readonly Color Danger = ColorTranslator.FromHtml("#DC2626");
        public static readonly Color Amber = ColorTranslator.FromHtml("#D97706");
        /// <summary>
        /// The soft background and border pairs belong together, a pale fill with a slightly darker
        /// edge in the same hue.
        /// </summary>
        public static readonly Color DangerSoftBg = ColorTranslator.FromHtml("#FEF2F2");
        public static readonly Color DangerSoftBorder = ColorTranslator.FromHtml("#FECACA");
        public static readonly Color CompleteBg = ColorTranslator.FromHtml("#F0FDF4");
        public static readonly Color CompleteBorder = ColorTranslator.FromHtml("#BBF7D0");

        /// <summary>
        /// DarkLog has the same value as TextColor, and LogSuccess the same as LogTextGreen. They
        /// are separate fields, so changing one of a pair leaves the other as it is.
        /// </summary>
        public static readonly Color DarkLog = ColorTranslator.FromHtml("#1E293B");
        public static readonly Color LogTextGreen = ColorTranslator.FromHtml("#4ADE80");
        public static readonly Color LogRunning = ColorTranslator.FromHtml("#60A5FA");
        public static readonly Color LogSuccess = ColorTranslator.FromHtml("#4ADE80");
        public static readonly Color LogError = ColorTranslator.FromHtml("#F87171");
    }
}

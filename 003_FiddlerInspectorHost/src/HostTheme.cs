/*
 * Defines the host's two fixed color palettes, light and dark, as immutable instances and picks
 * between them. The constructor is private, so Light and Dark are the only instances. Callers
 * obtain one through Resolve, which returns Dark when isDark is true and Light otherwise, whatever
 * themeMode holds.
 */
using System.Drawing;

namespace Fiddler.InspectorHost
{
    /// <summary>
    /// Resolved color palette for the inspector host.
    /// </summary>
    internal sealed class HostTheme
    {
        /// <summary>
        /// Each color is built from three components, so every one is fully opaque (alpha 255).
        /// </summary>
        public static readonly HostTheme Light = new HostTheme(
            isDark: false,
            windowBackground: Color.FromArgb(255, 255, 255),
            stripBackground: Color.FromArgb(248, 248, 251),
            selectedTabBackground: Color.FromArgb(237, 241, 248),
            border: Color.FromArgb(205, 211, 223),
            text: Color.FromArgb(0, 0, 0),
            subtleText: Color.FromArgb(128, 135, 148),
            accent: Color.FromArgb(53, 116, 240));

        public static readonly HostTheme Dark = new HostTheme(
            isDark: true,
            windowBackground: Color.FromArgb(30, 31, 34),
            stripBackground: Color.FromArgb(37, 38, 42),
            selectedTabBackground: Color.FromArgb(44, 46, 52),
            border: Color.FromArgb(70, 73, 81),
            text: Color.FromArgb(204, 206, 210),
            subtleText: Color.FromArgb(137, 141, 148),
            accent: Color.FromArgb(70, 127, 238));

        public Color WindowBackground { get; }
        public Color StripBackground { get; }
        public Color SelectedTabBackground { get; }
        public Color Border { get; }
        public Color Text { get; }
        public Color SubtleText { get; }
        public Color Accent { get; }
        /// <summary>
        /// Lets consumers branch on the kind of palette without comparing individual colors.
        /// </summary>
        public bool IsDark { get; }

        private HostTheme(
            bool isDark,
            Color windowBackground,
            Color stripBackground,
            Color selectedTabBackground,
            Color border,
            Color text,
            Color subtleText,
            Color accent)
        {
            IsDark = isDark;
            WindowBackground = windowBackground;
            StripBackground = stripBackground;
            SelectedTabBackground = selectedTabBackground;
            Border = border;
            Text = text;
            SubtleText = subtleText;
            Accent = accent;
        }

        public static HostTheme Resolve(string? themeMode, bool isDark)
        {
            return isDark ? Dark : Light;
        }
    }
}

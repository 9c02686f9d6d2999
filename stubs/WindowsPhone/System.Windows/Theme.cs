// Stand-in of the phone's theme resources (dark theme, blue accent) that XAML may name.
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows
{
    internal static class Theme
    {
        internal static readonly ResourceDictionary Resources = Make();

        /// <summary>
        /// Only these keys are made, so keys the phone's theme also has, such as PhoneChromeBrush
        /// or PhoneContrastBackgroundBrush, read as null. All values are fixed, whereas on a phone
        /// they follow the user's light or dark theme and accent colour.
        /// </summary>
        private static ResourceDictionary Make()
        {
            var d = new ResourceDictionary();
            Color bg = Colors.Black, fg = Colors.White, accent = Color.FromArgb(255, 27, 161, 226), subtle = Color.FromArgb(153, 255, 255, 255);
            d["PhoneBackgroundColor"] = bg; d["PhoneBackgroundBrush"] = new SolidColorBrush(bg);
            d["PhoneForegroundColor"] = fg; d["PhoneForegroundBrush"] = new SolidColorBrush(fg);
            d["PhoneAccentColor"] = accent; d["PhoneAccentBrush"] = new SolidColorBrush(accent);
            d["PhoneSubtleColor"] = subtle; d["PhoneSubtleBrush"] = new SolidColorBrush(subtle);
            string[] fonts = { "Normal", "Light", "SemiLight", "SemiBold" };
            foreach (string f in fonts) d["PhoneFontFamily" + f] = new FontFamily("Segoe WP" + (f == "Normal" ? "" : " " + f));
            string[] sizes = { "Small", "Normal", "Medium", "MediumLarge", "Large", "ExtraLarge", "ExtraExtraLarge", "Huge" };
            double[] px = { 18.667, 20, 22.667, 25.333, 32, 42.667, 72, 186.667 };
            for (int i = 0; i < sizes.Length; i++) d["PhoneFontSize" + sizes[i]] = px[i];
            d["PhoneTextNormalStyle"] = Text("Normal", "Normal", fg);
            d["PhoneTextSmallStyle"] = Text("Normal", "Small", subtle);
            d["PhoneTextSubtleStyle"] = Text("Normal", "Normal", subtle);
            d["PhoneTextAccentStyle"] = Text("SemiBold", "Normal", accent);
            d["PhoneTextLargeStyle"] = Text("SemiLight", "Large", fg);
            d["PhoneTextExtraLargeStyle"] = Text("SemiLight", "ExtraLarge", fg);
            d["PhoneTextGroupHeaderStyle"] = Text("SemiLight", "Large", subtle);
            d["PhoneTextTitle1Style"] = Text("SemiLight", "ExtraExtraLarge", fg);
            d["PhoneTextTitle2Style"] = Text("SemiLight", "Large", fg);
            d["PhoneTextTitle3Style"] = Text("SemiLight", "Medium", fg);
            return d;

            Style Text(string font, string size, Color color)
            {
                var s = new Style(typeof(TextBlock));
                s.Setters.Add(new Setter { Property = "FontFamily", Value = d["PhoneFontFamily" + font] });
                s.Setters.Add(new Setter { Property = "FontSize", Value = d["PhoneFontSize" + size] });
                s.Setters.Add(new Setter { Property = "Foreground", Value = new SolidColorBrush(color) });
                s.Setters.Add(new Setter { Property = "Margin", Value = new Thickness(12, 0, 12, 0) });
                return s;
            }
        }
    }
}

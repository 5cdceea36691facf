/*
 * Static factories that build WPF text, icon glyphs, drawn play/pause/stop paths, buttons,
 * keycaps, lamps and alert bands, all styled from brushes, styles and fonts looked up by key in
 * the application's resources. B and S are the lookups the other factories rely on. Label and
 * SetGlyph use IsShape to choose, per glyph, between an icon-font character and a Path built by
 * Shape. Btn, Icon and Keys also set an automation name, so assistive tools read the text or title
 * instead of the glyph.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

// Small WPF factories shared by every surface. Anything that appears more than once or twice
// belongs here instead, so the widget that holds a shortcut is the same widget everywhere.
namespace SoundDeck
{
    public static class Ui
    {
        /// <summary>
        /// Casts whatever is stored under the key, so a resource of another type makes the cast
        /// throw.
        /// </summary>
        public static Brush B(string key) { return (Brush)Application.Current.Resources[key]; }
        public static Style S(string key) { return (Style)Application.Current.Resources[key]; }

        // Fonts come from the application's resources, looked up by key.
        public static FontFamily IconFont { get { return (FontFamily)Application.Current.Resources["IconFont"]; } }
        public static FontFamily KeyFont { get { return (FontFamily)Application.Current.Resources["KeyFont"]; } }

        /// <summary>
        /// Wraps by default; Line turns wrapping off for single-row use.
        /// </summary>
        public static TextBlock T(string text, double size, string brush, bool strong = false)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = B(brush),
                FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap };
        }

        // A single line that cannot outgrow the row it sits in.
        public static TextBlock Line(string text, double size, string brush, bool strong = false)
        {
            var t = T(text, size, brush, strong);
            t.TextWrapping = TextWrapping.NoWrap;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            return t;
        }

        public static TextBlock Glyph(string code, double size, string brush)
        {
            return new TextBlock { Text = code, FontFamily = IconFont,
                FontSize = size, Foreground = B(brush), VerticalAlignment = VerticalAlignment.Center };
        }

        // Play, pause and stop are drawn as paths rather than taken from the icon font.
        // Sizes are relative — every caller picks its own.
        public static bool IsShape(string g) { return g == "\uE768" || g == "\uE769" || g == "\uE71A"; }
        /// <summary>
        /// Any glyph other than play or pause falls through to the stop square, so callers check
        /// IsShape first. Stretch.Uniform fits the geometry's bounds inside a size-by-size box, so
        /// the path coordinates only set proportions.
        /// </summary>
        public static System.Windows.Shapes.Path Shape(string glyph, double size, Brush fill)
        {
            Geometry g;
            if (glyph == "\uE768") // play — isoceles, optically centred rather than box-centred
                g = Geometry.Parse("M1,0.6 C1,0.1 1.5,-0.2 2,0.1 L10.2,5 C10.7,5.3 10.7,5.9 10.2,6.2 L2,11.1 C1.5,11.4 1,11.1 1,10.6 Z");
            else if (glyph == "\uE769") // pause — two bars with rounded corners
                g = new GeometryGroup { Children = {
                    new RectangleGeometry(new Rect(0, 0, 3.6, 11), 1, 1),
                    new RectangleGeometry(new Rect(6.4, 0, 3.6, 11), 1, 1) } };
            else // stop — a plain rounded square; never a circle
                g = new RectangleGeometry(new Rect(0, 0, 10, 10), 1.6, 1.6);
            var p = new System.Windows.Shapes.Path { Data = g, Fill = fill, Width = size, Height = size,
                Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            // Pushed right: the path's bounding box leaves the visible triangle short of centre.
            if (glyph == "\uE768") p.Margin = new Thickness(size * 0.12, 0, 0, 0);
            return p;
        }

        // Text inside a Button's Content is one run with the button's own weight, so an icon
        // has to be its own run with its own family. Plain <Run>s inside TextBlock.Inlines
        // were tried first — they rendered nothing at all on Windows 10.
        public static object Label(string glyph, string text, double glyphSize = 14)
        {
            // With no glyph the plain string becomes the content, so the button renders it as
            // ordinary text.
            if (glyph == null) return text;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            if (IsShape(glyph))
            {
                // Drawn shapes are 3 smaller than the font size (11 for the default 14) and always
                // filled with the Ink brush.
                var shape = Shape(glyph, glyphSize - 3, B("Ink"));
                shape.Margin = new Thickness(0, 0, 8, 0);
                panel.Children.Add(shape);
            }
            else
            {
                // FontWeight is forced to Normal so a bold button style does not reach the icon.
                panel.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont,
                    FontSize = glyphSize, FontWeight = FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0) });
            }
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        public static Button Btn(string text, string style, Action click, string glyph = null)
        {
            var b = new Button { Content = Label(glyph, text) };
            // A null style leaves the button with its default look.
            if (style != null) b.Style = S(style);
            // The automation name is set to the text because the content may be a panel rather
            // than a string.
            AutomationProperties.SetName(b, text);
            // click is invoked with no arguments; the sender and event args are dropped.
            b.Click += delegate { click(); };
            return b;
        }

        // The square icon button: a title is its ToolTip and spoken name, the glyph carries
        // the meaning.
        public static Button Icon(string glyph, string name, Action click, string style = "BtnIcon")
        {
            // The style is applied before SetGlyph, so a Width set by the style is already there
            // when the shape is sized.
            var b = new Button { Style = S(style) };
            SetGlyph(b, glyph, name);
            b.Click += delegate { click(); };
            return b;
        }

        // Shape glyphs are not font characters, so they go through a path sized from the
        // button's width instead.
        public static void SetGlyph(Button b, string glyph, string name)
        {
            // A shape takes 34% of the button width, or of 36 when no width is set. Width 40 gives
            // round(13.6) = 14, and 36 gives round(12.24) = 12. The fill is the button's
            // Foreground at this moment, so a later Foreground change does not recolour it.
            b.Content = IsShape(glyph)
                ? (object)Shape(glyph, Math.Round((b.Width > 0 ? b.Width : 36) * 0.34), b.Foreground)
                : glyph;
            b.ToolTip = name;
            AutomationProperties.SetName(b, name);
        }

        // A single shortcut key, drawn as a raised keycap. Used where only one key is shown,
        // such as the dialog that asks for input.
        public static Border Keycap(string text, bool off, double size = 12)
        {
            // off selects muted ink and a lighter border. Padding and MinWidth scale with size: at
            // 12, MinWidth is 25.2 and the side padding 6.6. The 2.5 bottom border gives the
            // raised look.
            var t = new TextBlock { Text = text, FontFamily = KeyFont, FontSize = size,
                Foreground = B(off ? "Ink3" : "Ink"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return new Border { Child = t, Background = B("Card"), BorderBrush = B(off ? "Hair" : "Hair2"),
                BorderThickness = new Thickness(1, 1, 1, 2.5), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(size * 0.55, size * 0.12, size * 0.55, size * 0.18),
                MinWidth = size * 2.1, Margin = new Thickness(0, 0, 4, 0) };
        }

        // A combination of keys as a row of keycaps.
        // Returns a FrameworkElement so it can sit in any layout.
        // noneText is shown as muted text when there is no combination.
        public static FrameworkElement Keys(KeyCombo c, bool off, double size = 12, string noneText = "단축키 없음")
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (c.IsNone)
            {
                // The empty text is one size larger than the keycap text.
                stack.Children.Add(Line(noneText, size + 1, "Ink2"));
            }
            else
            {
                foreach (var part in c.Parts)
                    stack.Children.Add(Keycap(part, off, size));
            }
            // Assistive tools read one name, the combo's Label, rather than each keycap.
            AutomationProperties.SetName(stack, c.IsNone ? noneText : c.Label);
            return stack;
        }

        // Small status lamp sat beside the title.
        public static Border Lamp(string brush, double size = 8)
        {
            // A corner radius of half the size turns the square into a circle.
            return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                Background = B(brush), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0) };
        }

        // Soft alert strip: an icon, a line of text, and any buttons the caller adds to the
        // returned row. `kind` is "warn" or "info".
        public static Border Band(string glyph, string text, string kind, out DockPanel row)
        {
            // Any kind other than warn gets the info colours.
            string bg = kind == "warn" ? "WarnSoft" : "AccentSoft";
            string fg = kind == "warn" ? "Warn" : "AccentInk";
            string edge = kind == "warn" ? "WarnEdge" : "AccentSoft";
            row = new DockPanel { LastChildFill = true };
            var icon = Glyph(glyph, 15, fg);
            icon.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            var msg = T(text, 14, fg);
            msg.VerticalAlignment = VerticalAlignment.Center;
            msg.Tag = "text";
            var border = new Border { Background = B(bg), BorderBrush = B(edge), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 6, 6, 6), Child = row };
            // The message is kept in row.Tag, and tagged itself, so a caller holding only the row
            // can reach and change the text later.
            row.Tag = msg;
            return border;
        }

        public static string Time(TimeSpan t)
        {
            // Minutes are the total rather than the hour-bound part, so 1 h 5 min 7 s prints
            // 65:07. Seconds are always two digits.
            return ((int)t.TotalMinutes) + ":" + t.Seconds.ToString("00");
        }
    }
}

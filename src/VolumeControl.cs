/*
 * A volume slider with a box for the percent beside it, used for the master volume in the footer
 * and on every pad. The value is a fraction from 0 to 1, shown as a percent by both parts. Moving
 * the slider applies at once; a typed percent applies on Enter or when the box loses focus, and
 * anything that is not a number from 0 to 100 puts the kept value back. Each applied value goes to
 * the owner's callback; the starting value does not. Compact is the narrower form for a pad.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoundDeck
{
    public sealed class VolumeControl : Grid
    {
        readonly Slider slider;
        readonly TextBox box;
        readonly Action<double> changed;
        // Set while code moves the slider, so its ValueChanged does not apply the value again.
        bool syncing;

        public double Value { get; private set; }

        public VolumeControl(string name, double value, Action<double> changed, bool compact)
        {
            this.changed = changed;
            Value = value;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The slider counts in percent, so its steps match what the box shows.
            slider = new Slider { Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10,
                IsMoveToPointEnabled = true, MinWidth = compact ? 40 : 120,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = name };
            AutomationProperties.SetName(slider, name);
            slider.ValueChanged += delegate { if (!syncing) Apply(slider.Value / 100); };
            Children.Add(slider);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(compact ? 6 : 10, 0, 0, 0) };
            box = new TextBox { Width = compact ? 36 : 48, FontSize = compact ? 12 : 13,
                TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(box, name + " (퍼센트)");
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key != Key.Return) return;
                Commit();
                box.SelectAll();
                e.Handled = true;
            };
            // Leaving the box untouched commits nothing, so tabbing through does not save.
            box.LostKeyboardFocus += delegate { if (box.Text != Percent()) Commit(); };
            right.Children.Add(box);
            var unit = Ui.T("%", compact ? 12 : 13, "Ink2");
            unit.Margin = new Thickness(3, 0, 0, 0);
            unit.VerticalAlignment = VerticalAlignment.Center;
            right.Children.Add(unit);
            Grid.SetColumn(right, 1);
            Children.Add(right);
            Show();
        }

        // Puts text into the box as typing would; Commit then reads it.
        public void TestInput(string text) { box.Text = text; }

        /// <summary>
        /// Reads the box as a percent, decimals included ("12.5" is 0.125). Empty text, text that
        /// is not a number, NaN, Infinity and values outside 0–100 are refused: the box shows the
        /// kept value again and the result is false.
        /// </summary>
        public bool Commit()
        {
            double p;
            if (!double.TryParse((box.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                || double.IsNaN(p) || p < 0 || p > 100)
            {
                Show();
                return false;
            }
            Apply(p / 100);
            return true;
        }

        void Apply(double v)
        {
            Value = v;
            Show();
            changed(v);
        }

        void Show()
        {
            syncing = true;
            slider.Value = Value * 100;
            syncing = false;
            box.Text = Percent();
        }

        string Percent() { return (Value * 100).ToString("0.#", CultureInfo.InvariantCulture); }
    }
}

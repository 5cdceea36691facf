/*
 * A button that records a shortcut. Clicking it enters listening mode, and the next non-modifier
 * key press, together with the held modifiers, becomes a KeyCombo. The owner's Commit callback
 * then decides whether the button keeps it. Combos that HotkeyRules rejects go to Problem while
 * listening continues. Esc or loss of focus cancels, Backspace or Delete alone clears the
 * shortcut, and ListeningChanged reports each switch into and out of listening.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoundDeck
{
    public sealed class KeyRecorder : Button
    {
        public readonly string Action;
        public KeyCombo Value;
        public Func<KeyRecorder, KeyCombo, bool> Commit;
        public System.Action<KeyRecorder, string> Problem;
        public System.Action<bool> ListeningChanged;
        private readonly string label;

        public bool Listening { get; private set; }

        public KeyRecorder(string action, KeyCombo value, string name)
        {
            Action = action;
            Value = value;
            label = name;
            // Applies the app's implicit Button style explicitly, since a Button subclass does not
            // pick it up by itself.
            Style = (Style)Application.Current.Resources[typeof(Button)];
            Background = Ui.B("Card");
            BorderBrush = Ui.B("Ink3");
            BorderThickness = new Thickness(1);
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Padding = new Thickness(8, 0, 8, 0);
            MinHeight = 38;
            MinWidth = 210;
            FontWeight = FontWeights.Normal;
            // Turning off the input method keeps key presses from being taken by IME composition.
            InputMethod.SetIsInputMethodEnabled(this, false);
            Render();
        }

        public void Render()
        {
            if (Listening)
            {
                Background = Ui.B("AccentSoft");
                BorderBrush = Ui.B("Accent");
                BorderThickness = new Thickness(2);
                var prompt = Ui.Line("키를 누르세요 (취소 Esc)", 13, "AccentInk", true);
                prompt.VerticalAlignment = VerticalAlignment.Center;
                Content = prompt;
                AutomationProperties.SetName(this, label + " 단축키. 지금 키를 누르세요. 취소는 Esc");
            }
            else
            {
                Background = Ui.B("Card");
                BorderBrush = Ui.B("Ink3");
                BorderThickness = new Thickness(1);
                Content = Ui.Keys(Value, false, 12, "없음");
                AutomationProperties.SetName(this, label + " 단축키: " + Value.Label + ". 바꾸려면 누르세요");
            }
            ToolTip = Listening ? null : "누르고 쓰고 싶은 키를 함께 누르세요";
        }

        protected override void OnClick()
        {
            if (!Listening) Start();
        }

        public void Start()
        {
            Listening = true;
            Render();
            if (ListeningChanged != null) ListeningChanged(true);
            // Focus is needed so that key presses reach OnPreviewKeyDown; losing focus later ends
            // listening.
            Focus();
        }

        public void Stop()
        {
            // Returning early keeps ListeningChanged from firing twice, e.g. when a finished
            // recording is followed by a focus loss.
            if (!Listening) return;
            Listening = false;
            Render();
            if (ListeningChanged != null) ListeningChanged(false);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Stop();
        }

        /// <summary>
        /// Converts WPF modifier flags into KeyCombo bits, e.g. Ctrl+Shift gives 2|4 = 6.
        /// </summary>
        private static int Mods(ModifierKeys m)
        {
            return ((m & ModifierKeys.Alt) != 0 ? KeyCombo.Alt : 0)
                | ((m & ModifierKeys.Control) != 0 ? KeyCombo.Ctrl : 0)
                | ((m & ModifierKeys.Shift) != 0 ? KeyCombo.Shift : 0)
                | ((m & ModifierKeys.Windows) != 0 ? KeyCombo.Win : 0);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (!Listening)
            {
                base.OnPreviewKeyDown(e);
                return;
            }
            // With Alt held, WPF reports the key as System and puts the real key in SystemKey.
            // Keys handled by the IME likewise carry the real key in ImeProcessedKey.
            var key = e.Key == Key.System ? e.SystemKey
                : (e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key);
            int mods = Mods(Keyboard.Modifiers);
            // A plain Tab stops listening but is left unhandled, so focus still moves on as usual.
            if (mods == 0 && key == Key.Tab)
            {
                Stop();
                return;
            }
            // From here on every key is swallowed, so a modifier pressed alone just keeps the
            // recorder waiting.
            e.Handled = true;
            if (HotkeyRules.IsModifierKey(key)) return;
            if (mods == 0 && key == Key.Escape)
            {
                Stop();
                return;
            }
            if (mods == 0 && (key == Key.Back || key == Key.Delete))
            {
                Finish(KeyCombo.None);
                return;
            }
            var combo = new KeyCombo(KeyInterop.VirtualKeyFromKey(key), mods);
            // A rejected combo leaves listening on so the user can try another key.
            var problem = HotkeyRules.Check(combo);
            if (problem != null)
            {
                if (Problem != null) Problem(this, problem);
                return;
            }
            Finish(combo);
        }

        public void Finish(KeyCombo combo)
        {
            // Without a Commit callback every combo is accepted. A refusal keeps the old Value but
            // still ends listening.
            bool accepted = Commit == null || Commit(this, combo);
            if (accepted) Value = combo;
            Stop();
            Render();
        }
    }
}

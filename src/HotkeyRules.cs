/*
 * Decides which key presses the recorder ignores as bare modifiers and which combinations may
 * become shortcuts. Check returns a user-facing reason for rejecting a combo, or null when the
 * combo is allowed.
 */
using System.Windows.Input;

namespace SoundDeck
{
    public static class HotkeyRules
    {
        public static bool IsModifierKey(Key k)
        {
            // System, None and ImeProcessed count like modifiers, so the recorder keeps waiting
            // when a press still resolves to one of them.
            return k == Key.LeftCtrl || k == Key.RightCtrl
                || k == Key.LeftAlt || k == Key.RightAlt
                || k == Key.LeftShift || k == Key.RightShift
                || k == Key.LWin || k == Key.RWin
                || k == Key.System || k == Key.None || k == Key.ImeProcessed;
        }

        public static string Check(KeyCombo c)
        {
            if (c.IsNone) return null;
            int key = c.Key;
            int mods = c.Mods;
            if ((mods & KeyCombo.Win) != 0)
                return "Windows 키와 함께 쓰는 키는 고를 수 없어요.";
            if (key == 123)
                return "F12 는 Windows 가 쓰는 키라서 고를 수 없어요.";
            bool function = key >= 112 && key <= 135;
            bool held = (mods & (KeyCombo.Alt | KeyCombo.Ctrl)) != 0;
            // A combo needs Ctrl or Alt unless it is a function key. For example, Shift+A is
            // rejected and F5 alone passes, while F12 was already refused above.
            if (!function && !held)
                return "Ctrl 이나 Alt 를 함께 눌러 주세요. F1~F11 은 혼자 눌러도 돼요.";
            bool alt = (mods & KeyCombo.Alt) != 0;
            bool ctrl = (mods & KeyCombo.Ctrl) != 0;
            bool shift = (mods & KeyCombo.Shift) != 0;
            // 115 is F4, so Alt+Tab, Alt+Esc and Alt+F4 are refused; adding Ctrl lifts this rule.
            if (alt && !ctrl && (key == 9 || key == 27 || key == 115))
                return "Windows 가 쓰는 키예요(창 바꾸기·닫기). 다른 키를 골라 주세요.";
            if (ctrl && !alt && !shift && key == 27)
                return "Windows 가 쓰는 키예요(시작 메뉴). 다른 키를 골라 주세요.";
            if (ctrl && shift && key == 27)
                return "Windows 가 쓰는 키예요(작업 관리자). 다른 키를 골라 주세요.";
            if (ctrl && alt && key == 46)
                return "Windows 가 쓰는 키예요. 다른 키를 골라 주세요.";
            return null;
        }
    }
}

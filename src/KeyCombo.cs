/*
 * A value type for a shortcut: a virtual-key code plus modifier bit flags, with comparison, a
 * packed numeric code and a readable label. KeyCombo.None (key 0) means no shortcut. The
 * constructor drops the modifiers whenever the key is 0, so every empty combo compares equal.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace SoundDeck
{
    public struct KeyCombo
    {
        /// <summary>
        /// These flags are passed unchanged as the modifier argument when HotkeyHost registers a
        /// shortcut, so they follow the RegisterHotKey modifier bits.
        /// </summary>
        public const int Alt = 1;
        public const int Ctrl = 2;
        public const int Shift = 4;
        public const int Win = 8;

        public static readonly KeyCombo None = new KeyCombo(0, 0);

        public readonly int Key;
        public readonly int Mods;

        public KeyCombo(int key, int mods)
        {
            Key = key;
            Mods = key == 0 ? 0 : mods;
        }

        public bool IsNone
        {
            get { return Key == 0; }
        }

        public bool Same(KeyCombo o)
        {
            return Key == o.Key && Mods == o.Mods;
        }

        public long Code
        {
            // Packs the modifiers above bit 16 and the key below it; e.g. Ctrl+A (key 65, mods 2)
            // gives 0x20041. HotkeyHost uses this code to spot duplicate bindings.
            get { return (long)Mods << 16 | (uint)Key; }
        }

        public string[] Parts
        {
            get
            {
                var parts = new List<string>();
                if (IsNone) return parts.ToArray();
                // Modifier names always come in Ctrl, Alt, Shift, Win order, whatever their bit
                // values, with the key name last.
                if ((Mods & Ctrl) != 0) parts.Add("Ctrl");
                if ((Mods & Alt) != 0) parts.Add("Alt");
                if ((Mods & Shift) != 0) parts.Add("Shift");
                if ((Mods & Win) != 0) parts.Add("Win");
                parts.Add(KeyName(Key));
                return parts.ToArray();
            }
        }

        public string Label
        {
            // For example, Ctrl+Shift with key 116 reads "Ctrl + Shift + F5".
            get { return IsNone ? "없음" : string.Join(" + ", Parts); }
        }

        public override string ToString()
        {
            return Label;
        }

        public static string KeyName(int vk)
        {
            // Digit and letter keys print as their own character because their codes equal the
            // ASCII codes. Codes 112–135 map to F1–F24, e.g. 116 gives F5.
            if (vk >= 48 && vk <= 57) return ((char)vk).ToString();
            if (vk >= 65 && vk <= 90) return ((char)vk).ToString();
            if (vk >= 96 && vk <= 105) return "숫자패드 " + (vk - 96);
            if (vk >= 112 && vk <= 135) return "F" + (vk - 111);
            switch (vk)
            {
                case 8: return "Backspace";
                case 9: return "Tab";
                case 13: return "Enter";
                case 19: return "Pause";
                case 27: return "Esc";
                case 32: return "Space";
                case 33: return "Page Up";
                case 34: return "Page Down";
                case 35: return "End";
                case 36: return "Home";
                case 37: return "←";
                case 38: return "↑";
                case 39: return "→";
                case 40: return "↓";
                case 44: return "Print Screen";
                case 45: return "Insert";
                case 46: return "Delete";
                case 106: return "숫자패드 *";
                case 107: return "숫자패드 +";
                case 109: return "숫자패드 -";
                case 110: return "숫자패드 .";
                case 111: return "숫자패드 /";
                case 145: return "Scroll Lock";
                case 186: return ";";
                case 187: return "=";
                case 188: return ",";
                case 189: return "-";
                case 190: return ".";
                case 191: return "/";
                case 192: return "`";
                case 219: return "[";
                case 220: return "\\";
                case 221: return "]";
                case 222: return "'";
            }
            // Other codes fall back to WPF's Key name, or to a generic numbered label if the
            // conversion throws.
            try { return KeyInterop.KeyFromVirtualKey(vk).ToString(); }
            catch { return "키 " + vk; }
        }
    }
}

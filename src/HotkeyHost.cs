/*
 * Registers the app's shortcuts with the system against one window and maps each registration id
 * back to its action name. Apply always unregisters everything first, then registers each binding
 * in order. It records per-action messages in Problems for duplicate combos and for keys another
 * program already holds. IsFreeInSystem tests a combo by registering and then releasing a fixed
 * probe id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoundDeck
{
    public sealed class HotkeyHost
    {
        private const int FirstId = 100;
        private const int LastId = 0xBF00;
        private const int ProbeId = 0xBF10;
        /// <summary>
        /// Passed along with the modifiers so that holding the key fires once instead of repeating.
        /// </summary>
        private const int NoRepeat = 0x4000;

        private readonly IntPtr hwnd;
        private readonly Dictionary<int, string> map = new Dictionary<int, string>();
        private int nextId = FirstId;
        public readonly Dictionary<string, string> Problems = new Dictionary<string, string>();

        public HotkeyHost(IntPtr window)
        {
            hwnd = window;
        }

        public int Count
        {
            get { return map.Count; }
        }

        public bool Has(string action)
        {
            return map.Values.Contains(action);
        }

        public string ActionFor(int id)
        {
            string action;
            return map.TryGetValue(id, out action) ? action : null;
        }

        public int IdFor(string action)
        {
            foreach (var pair in map)
                if (pair.Value == action) return pair.Key;
            return -1;
        }

        public void Apply(IList<KeyValuePair<string, KeyCombo>> bindings, bool on, string keepWhenOff,
            Func<string, string> nameOf)
        {
            Clear();
            Problems.Clear();
            // seen maps each packed combo code to the first action that used it, so the later
            // duplicate is the one reported and skipped.
            var seen = new Dictionary<long, string>();
            foreach (var binding in bindings)
            {
                if (binding.Value.IsNone) continue;
                string other;
                if (seen.TryGetValue(binding.Value.Code, out other))
                {
                    Problems[binding.Key] = "‘" + nameOf(other) + "’ 단축키와 겹쳐요. 하나를 바꿔 주세요.";
                    continue;
                }
                seen[binding.Value.Code] = binding.Key;
                // Duplicates are detected even when shortcuts are off; in that case only the
                // keepWhenOff action is registered.
                if (!on && binding.Key != keepWhenOff) continue;

                // Ids count up from 100 and wrap back to 100 after 0xBF00, so they stay below
                // ProbeId.
                int id = nextId++;
                if (nextId > LastId) nextId = FirstId;
                // On failure the action is left out of the map, so Has and IdFor do not find it.
                if (Native.RegisterHotKey(hwnd, id, (uint)(binding.Value.Mods | NoRepeat), (uint)binding.Value.Key))
                    map[id] = binding.Key;
                else
                    Problems[binding.Key] = "다른 프로그램이 이 키(" + binding.Value.Label + ")를 쓰고 있어요. 다른 키로 바꿔 주세요.";
            }
        }

        public void Clear()
        {
            foreach (var id in map.Keys)
                Native.UnregisterHotKey(hwnd, id);
            map.Clear();
        }

        public static bool IsFreeInSystem(IntPtr window, KeyCombo c)
        {
            if (c.IsNone) return true;
            if (Native.RegisterHotKey(window, ProbeId, (uint)(c.Mods | NoRepeat), (uint)c.Key))
            {
                // The probe registration is released at once, so the check holds nothing
                // afterwards.
                Native.UnregisterHotKey(window, ProbeId);
                return true;
            }
            return false;
        }
    }
}

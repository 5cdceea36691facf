/*
 * Holds the user settings: master volume, switches, the music target, hotkey bindings and clips,
 * all public fields written and read by XmlSerializer. Get and Set look bindings up by action id,
 * and Get falls back to Actions.Default when none is stored. Actions supplies the fixed action
 * ids, their labels and default combos. A clip's action id is "clip:" followed by its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SoundDeck
{
    public class Clip
    {
        /// <summary>
        /// Set to a new 32-hex-digit GUID when the object is constructed, so a clip loaded without
        /// a stored Id keeps this fresh one.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "새 소리";
        public int Key;                // 가상 키 코드. 0이면 단축키 없이 버튼으로만 친다
        public bool SpaceChord;        // Space + 숫자 형태인지
        public int Modifiers = 3;
        public string File = "";       // 복사된 음원의 이름.
        public double Volume = 0.8;
        public bool Loop;
        public bool StopOnOtherStart;  // 다른 소리가 시작되면 멈춘다

        /// <summary>
        /// The serializer writes SpaceChord only when it is true.
        /// </summary>
        public bool ShouldSerializeSpaceChord() => SpaceChord;

        [XmlIgnore]
        public KeyCombo Combo
        {
            // A Key of 0 means no hotkey, whatever Modifiers holds.
            get => Key == 0 ? KeyCombo.None : new KeyCombo(Key, Modifiers);
            set { Key = value.Key; Modifiers = value.Mods; }
        }
    }

    public class Binding
    {
        /// <summary>
        /// Written as attributes, so each binding is a single element.
        /// </summary>
        [XmlAttribute] public int Key;
        [XmlAttribute] public int Mods;
        [XmlAttribute] public string Action = "";
    }

    public class Settings
    {
        public int Version;
        public double Master = 0.8;
        public bool HotkeysOn = true;
        public bool NoticeHidden;      // 2027 고지를 영구히 닫았는지
        public bool? SpotifyEnabled;
        /// <summary>
        /// Always false, so SpotifyEnabled is never written out, though a value already in a file
        /// is still read.
        /// </summary>
        public bool ShouldSerializeSpotifyEnabled() => false;
        public string MusicTarget = "auto";   // "auto" = 아무 앱이나, 그 외는 앱 id
        public string MusicTargetName = "";
        public List<Binding> Bindings = new List<Binding>();
        public List<Clip> Clips = new List<Clip>();

        /// <summary>
        /// The first binding with a matching action wins, and later duplicates are ignored. For
        /// example, with no binding for MusicToggle this returns Space with mods 1.
        /// </summary>
        public KeyCombo Get(string action)
        {
            var b = Bindings.FirstOrDefault(x => x.Action == action);
            return b != null ? new KeyCombo(b.Key, b.Mods) : Actions.Default(action);
        }

        /// <summary>
        /// Updates the first match or appends a new binding, so Set itself never creates
        /// duplicates.
        /// </summary>
        public void Set(string action, KeyCombo combo)
        {
            var b = Bindings.FirstOrDefault(x => x.Action == action);
            if (b == null) { b = new Binding { Action = action }; Bindings.Add(b); }
            b.Key = combo.Key; b.Mods = combo.Mods;
        }

        /// <summary>
        /// Returns null when no clip has this id.
        /// </summary>
        public Clip ClipById(string id) => Clips.FirstOrDefault(c => c.Id == id);
    }

    public static class Actions
    {
        public const string MusicToggle = "music.toggle";
        public const string MusicNext = "music.next";
        public const string MusicPrev = "music.prev";
        public const string PauseAll = "sounds.pauseAll";
        public const string StopAll = "sounds.stopAll";
        public const string HotkeysToggle = "app.hotkeys";
        public const string ShowWindow = "app.show";
        public const string ClipPrefix = "clip:";   // clip:<id>

        /// <summary>
        /// Lists only the fixed actions; clip actions are built per clip with ClipAction.
        /// </summary>
        public static readonly string[] All =
        {
            MusicToggle, MusicNext, MusicPrev, PauseAll, StopAll, HotkeysToggle, ShowWindow
        };

        public static string Label(string action)
        {
            switch (action)
            {
                case MusicToggle: return "음악 재생 / 정지";
                case MusicNext: return "다음 곡";
                case MusicPrev: return "이전 곡";
                case PauseAll: return "모든 소리 일시정지 / 이어 재생";
                case StopAll: return "모든 소리 정지";
                case HotkeysToggle: return "단축키 켜기 / 끄기";
                case ShowWindow: return "SoundDeck 창 열기";
                // Unknown ids, clip actions included, are shown as the raw id.
                default: return action;
            }
        }

        // 처음 켜면 누르자마자 되는 단축키 하나.
        public static KeyCombo Default(string action)
        {
            // MusicToggle is the only fixed action with a default combo.
            if (action == MusicToggle)
                return new KeyCombo((int)System.Windows.Forms.Keys.Space, KeyCombo.Alt);
            return KeyCombo.None;
        }

        // 처음 10칸에만 숫자 단축키를 매긴다.
        public static KeyCombo ClipDefault(int index)
        {
            const int mods = KeyCombo.Alt;
            // Index 0 gives D1 and index 8 gives D9, index 9 gives D0, and a negative index or 10
            // and above gives None. All of these use mods 1.
            if (index >= 0 && index < 9) return new KeyCombo((int)System.Windows.Forms.Keys.D1 + index, mods);
            if (index == 9) return new KeyCombo((int)System.Windows.Forms.Keys.D0, mods);
            return KeyCombo.None;   // 11번째부터는 단축키 없이 버튼으로만 친다
        }

        /// <summary>
        /// A null action is not a clip rather than an error.
        /// </summary>
        public static bool IsClip(string action) => action != null && action.StartsWith(ClipPrefix);
        public static string ClipAction(Clip c) => ClipPrefix + c.Id;
    }
}

/*
 * Keeps the soundboard settings in an XML file through XmlSerializer, and renders demo screens of
 * the main window to PNG files. Read and Write guard the file: Read falls back to fresh settings
 * and keeps a copy of a file it cannot read, and Write swaps in a finished temporary file. Upgrade
 * migrates old versions and then always runs Normalize, which repairs values and fills a binding
 * for every action in Actions.All. The shortcut helpers treat an action named "clip:<id>" as
 * stored on that clip and every other action as stored in the bindings list. UsedBy underlies both
 * conflict finding and the choice of a free key for a new sound. Snapshot builds demo settings and
 * fake media, sets up one DeckWindow per scene, renders each one, and lists the files it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace SoundDeck
{
    /// <summary>settings.xml 을 읽고 쓰는 곳.</summary>
    public static class SettingsStore
    {
        /// <summary>
        /// problem stays null on success, and a missing file is not an error. A deserialized file
        /// is returned as it is, so Upgrade or Normalize is not applied here. Any failure while
        /// opening or parsing sets problem to the exception message and returns Fresh.
        /// </summary>
        public static Settings Read(string path, out string problem)
        {
            problem = null;
            if (!File.Exists(path)) return Fresh();
            try
            {
                using (FileStream fs = File.OpenRead(path))
                    return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(fs);
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                // 못 읽은 파일은 버리지 않고 옆에 둔다.
                try { File.Copy(path, path + ".unreadable", true); } catch { }
                return Fresh();
            }
        }

        /// <summary>
        /// Unlike Read, this does not catch exceptions, so malformed XML throws to the caller, and
        /// the result is not normalized.
        /// </summary>
        public static Settings Parse(string xml)
        {
            using (StringReader sr = new StringReader(xml))
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(sr);
        }

        /// <summary>
        /// Version is set to 2 before Normalize so that a later Upgrade skips the migration.
        /// Normalize then adds the default binding for every action.
        /// </summary>
        public static Settings Fresh()
        {
            Settings s = new Settings();
            s.Version = 2;
            Normalize(s);
            return s;
        }

        /// <summary>
        /// The temporary file sits next to the target. If serialization throws, the old settings
        /// file is left untouched. File.Replace keeps the previous file as ".bak".
        /// </summary>
        public static void Write(string path, Settings s)
        {
            // 임시 파일에 다 쓰고 바꿔치기 한다 — 쓰는 도중 꺼져도 파일이 깨지지 않게.
            string tmp = path + ".tmp";
            using (FileStream fs = File.Create(tmp))
                new XmlSerializer(typeof(Settings)).Serialize(fs, s);
            if (File.Exists(path))
                File.Replace(tmp, path, path + ".bak");
            else
                File.Move(tmp, path);
        }

        /// <summary>옛 설정을 새 모양으로 옮긴다. 고친 게 있으면 그 말을 돌려준다.</summary>
        public static List<string> Upgrade(Settings s)
        {
            // notes is empty when nothing was migrated. Normalize runs at the end in every case.
            List<string> notes = new List<string>();
            if (s.Clips == null) s.Clips = new List<Clip>();
            if (s.Bindings == null) s.Bindings = new List<Binding>();

            // v1 → v2. Space+숫자 단축키를 없애고, 단축키 묶음을 새로 채운다.
            if (s.Version < 2)
            {
                // A v1 file without the flag (null) is treated as if the flag were true.
                bool spotify = s.SpotifyEnabled ?? true;
                s.MusicTarget = spotify ? MusicTargets.ForApp("spotify") : "auto";
                s.MusicTargetName = spotify ? "Spotify" : "";

                // A clip that used the chord loses its whole shortcut, with Key 0 meaning none,
                // and gets one note each.
                foreach (Clip c in s.Clips)
                {
                    if (!c.SpaceChord) continue;
                    notes.Add(c.Name + ": Space+숫자 방식이 없어져 단축키를 비웠어요");
                    c.SpaceChord = false;
                    c.Key = 0; c.Modifiers = 0;
                }

                // This combo goes to music.toggle only when the app flag was on and no clip that
                // has a key already uses the same combo. For example, a clip with Key 0x20 and
                // Modifiers 1 makes altTaken true, so toggle gets None.
                KeyCombo alt = new KeyCombo(0x20, KeyCombo.Alt);
                bool altTaken = s.Clips.Any(c => c.Key != 0 && c.Combo.Same(alt));
                // Existing bindings are dropped and every action is set to None first, so after
                // migration only music.toggle can hold a combo.
                s.Bindings.Clear();
                foreach (string a in Actions.All) s.Set(a, KeyCombo.None);
                s.Set("music.toggle", spotify && !altTaken ? alt : KeyCombo.None);
                s.HotkeysOn = true;
                s.Version = 2;
                // The old flag is cleared once it has been turned into MusicTarget and
                // MusicTargetName.
                s.SpotifyEnabled = null;
                notes.Add("옛 설정을 2.0 으로 옮겼어요");
            }

            Normalize(s);
            return notes;
        }

        /// <summary>값을 믿을 수 있는 범위로 모은다.</summary>
        public static void Normalize(Settings s)
        {
            // Running this again on the same object changes nothing further, so it can follow
            // Upgrade or Fresh.
            if (s.Clips == null) s.Clips = new List<Clip>();
            if (s.Bindings == null) s.Bindings = new List<Binding>();

            // NaN becomes 0.8, then the value is clamped to [0,1]. For example, 1.4 becomes 1 and
            // -0.2 becomes 0.
            if (double.IsNaN(s.Master)) s.Master = 0.8;
            s.Master = Math.Max(0, Math.Min(1, s.Master));

            if (string.IsNullOrEmpty(s.MusicTarget)) s.MusicTarget = "auto";
            if (s.MusicTargetName == null) s.MusicTargetName = "";

            HashSet<string> ids = new HashSet<string>();
            foreach (Clip c in s.Clips)
            {
                // The first clip with a given Id keeps it. Empty or repeated Ids get a fresh GUID
                // with no hyphens. Because a clip's action name is built from its Id, a replaced
                // Id also changes its action key.
                if (string.IsNullOrEmpty(c.Id) || !ids.Add(c.Id)) { c.Id = Guid.NewGuid().ToString("N"); ids.Add(c.Id); }
                if (double.IsNaN(c.Volume)) c.Volume = 0.8;
                c.Volume = Math.Max(0, Math.Min(1, c.Volume));
                if (c.Name == null) c.Name = "";
                // The same clean-up as in the v1 migration, so that chord flags in a newer file
                // are also cleared.
                if (c.SpaceChord) { c.SpaceChord = false; c.Key = 0; c.Modifiers = 0; }
                // Key 0 means no shortcut, so leftover modifiers are dropped to keep that meaning
                // unambiguous.
                if (c.Key == 0) c.Modifiers = 0;
            }

            // 모르는 동작의 묶음과 겹친 묶음은 버린다.
            s.Bindings.RemoveAll(b => b == null || !Actions.All.Contains(b.Action));
            // seen.Add fails on the second binding for an action, so only the first one survives.
            // Afterwards seen holds every known action that has a binding, and only actions with
            // none get Actions.Default.
            HashSet<string> seen = new HashSet<string>();
            s.Bindings.RemoveAll(b => !seen.Add(b.Action));
            foreach (string a in Actions.All)
                if (!seen.Contains(a)) s.Set(a, Actions.Default(a));

            foreach (Binding b in s.Bindings) if (b.Key == 0) b.Mods = 0;
        }

        /// <summary>새로 넣는 소리에 줄 단축키. 이미 쓰이지 않은 칸을 고르고, 없으면 비워 둔다.</summary>
        public static KeyCombo DefaultForNew(Settings s, int index)
        {
            // except is null, so every action and clip counts. A None combo never matches in
            // UsedBy, which is why None has to be excluded separately below.
            bool free(KeyCombo k) { return !UsedBy(s, k, null).Any(); }
            // The default slot for index is tried first, then slots 0 to 9 in order. For example,
            // if slot 3 is taken and slot 0 is free, a fourth clip gets slot 0. If all ten are
            // taken, the result is None.
            KeyCombo d = Actions.ClipDefault(index);
            if (!d.IsNone && free(d)) return d;
            for (int i = 0; i < 10; i++)
            {
                KeyCombo c = Actions.ClipDefault(i);
                if (free(c)) return c;
            }
            return KeyCombo.None;
        }

        // 한 줄에 있는 단축키를 다루는 길들. 소리(clip:<id>)는 목록에 따로 저장돼 있다.
        public static KeyCombo ComboOf(Settings s, string action)
        {
            // Substring(5) removes the "clip:" prefix to get the Id. An unknown Id gives None.
            if (Actions.IsClip(action))
            { Clip c = s.ClipById(action.Substring(5)); return c != null ? c.Combo : KeyCombo.None; }
            return s.Get(action);
        }

        /// <summary>
        /// An unknown clip Id makes this do nothing, without an error.
        /// </summary>
        public static void SetCombo(Settings s, string action, KeyCombo k)
        {
            if (Actions.IsClip(action))
            { Clip c = s.ClipById(action.Substring(5)); if (c != null) c.Combo = k; return; }
            s.Set(action, k);
        }

        public static KeyCombo DefaultOf(Settings s, string action)
        {
            // A clip's default depends on its current position in the list. When no clip matches,
            // FindIndex gives -1, and that value goes straight to ClipDefault.
            if (Actions.IsClip(action)) return Actions.ClipDefault(s.Clips.FindIndex(c => Actions.ClipAction(c) == action));
            return Actions.Default(action);
        }

        public static string NameOf(Settings s, string action)
        {
            // Falls back to "소리" when the clip no longer exists.
            if (Actions.IsClip(action)) { Clip c = s.ClipById(action.Substring(5)); return c != null ? c.Name : "소리"; }
            return Actions.Label(action);
        }

        /// <summary>모든 줄의 단축키 (없는 것까지) — 충돌을 찾을 때 쓴다.</summary>
        public static List<KeyValuePair<string, KeyCombo>> AllBindings(Settings s)
        {
            // Named actions come first, then clips in list order, and entries without a key are
            // included.
            List<KeyValuePair<string, KeyCombo>> list = new List<KeyValuePair<string, KeyCombo>>();
            foreach (string a in Actions.All) list.Add(new KeyValuePair<string, KeyCombo>(a, s.Get(a)));
            foreach (Clip c in s.Clips) list.Add(new KeyValuePair<string, KeyCombo>(Actions.ClipAction(c), c.Combo));
            return list;
        }

        public static void ResetAll(Settings s)
        {
            foreach (string a in Actions.All) s.Set(a, Actions.Default(a));
            // Clips get defaults by position, so reordering the clips changes their keys. No
            // conflict check is made against the named actions.
            for (int i = 0; i < s.Clips.Count; i++) s.Clips[i].Combo = Actions.ClipDefault(i);
        }

        /// <summary>이 단축키를 쓰는 줄들 (지금 하는 것을 뺀다).</summary>
        public static IEnumerable<string> UsedBy(Settings s, KeyCombo k, string except)
        {
            // This is a lazy iterator. Named actions match through Same alone, while clips must
            // also have Key != 0. except lets a row that is being edited skip itself.
            if (k.IsNone) yield break;
            foreach (string a in Actions.All)
                if (a != except && s.Get(a).Same(k)) yield return a;
            foreach (Clip c in s.Clips)
            { string a = Actions.ClipAction(c); if (a != except && c.Key != 0 && c.Combo.Same(k)) yield return a; }
        }
    }

    /// <summary>화면을 그림 파일로 남긴다.</summary>
    public static class Snapshot
    {
        /// <summary>
        /// Starts from Fresh so the named actions have their default bindings. Six clips get fixed
        /// Ids demo0 to demo5 and default keys by slot. Clips 2 and 5 loop, clips 1 and 3 stop
        /// others, and clip 4 gets the File value "(missing)".
        /// </summary>
        static Settings Demo(bool withClips)
        {
            Settings s = SettingsStore.Fresh();
            s.Master = 0.7;
            s.MusicTarget = "auto";
            if (!withClips) return s;
            string[] names = { "박수", "웃음", "등장 음악", "두둥", "환호", "마무리 음악" };
            for (int i = 0; i < names.Length; i++)
            {
                Clip c = new Clip { Id = "demo" + i, Name = names[i], File = "Audio\\demo" + i + ".mp3", Combo = Actions.ClipDefault(i), Volume = new[] { 0.8, 0.65, 0.5, 0.9, 0.8, 0.45 }[i] };
                c.Loop = i == 2 || i == 5; c.StopOnOtherStart = i == 1 || i == 3;
                if (i == 4) c.File = "(missing)";
                s.Clips.Add(c);
            }
            return s;
        }

        static FakeMedia DemoMusic(bool rich)
        {
            // One session is playing. The rich variant adds two paused sessions, and Current is
            // always the first process name.
            FakeMedia m = new FakeMedia();
            m.Sessions.Add(new FakeSession("Spotify.exe", "Playing") { Title = "밤하늘 라디오", Artist = "먼치 밴드" });
            if (rich)
            {
                m.Sessions.Add(new FakeSession("whale.exe", "Paused") { Title = "오늘의 플레이리스트 모음", Artist = "" });
                m.Sessions.Add(new FakeSession("Chrome._crx_demoapp", "Paused") { Title = "새벽 산책", Artist = "먼치와 친구들" });
            }
            m.Current = "Spotify.exe";
            return m;
        }

        static DeckWindow Make(Settings s, FakeMedia m)
        {
            DeckWindow w = new DeckWindow("snap", s, m.Controller());
            // A fixed clock makes every rendered time display the same on each run.
            w.Now = () => new DateTime(2026, 11, 28, 21, 00, 00);
            w.RefreshMusic(); w.RefreshAll(force: true); return w;
        }

        static void Playing(DeckWindow w, int index, double pos, double len, bool paused)
        {
            // Gives the clip at index a fake position and length in seconds, keyed by clip Id, and
            // puts it in either the paused set or the playing set.
            Clip c = w.settings.Clips[index];
            w.engine.FakeTimes[c.Id] = new[] { TimeSpan.FromSeconds(pos), TimeSpan.FromSeconds(len) };
            if (paused) w.engine.Paused.Add(c.Id); else w.engine.Playing.Add(c.Id);
        }

        public static void Run(string dir)
        {
            Directory.CreateDirectory(dir);
            // Any id containing "_crx_" is shown under a fixed display name, and all other ids get
            // null.
            AppNames.ShellName = id => id.Contains("_crx_") ? "YouTube Music" : null;
            List<string> made = new List<string>();
            // Every call builds a new window, so changes made for one scene never carry into
            // another. Clip 2 plays at 42 of 130 s, clip 0 is paused at 1.2 of 3.4 s, and clip 3
            // carries a fake problem.
            Func<DeckWindow> make = () =>
            {
                DeckWindow w = Make(Demo(true), DemoMusic(true));
                Playing(w, 2, 42, 130, false); Playing(w, 0, 1.2, 3.4, true);
                // 틀린 줄이 있을 때의 모양
                w.fakeProblems[Actions.ClipAction(w.settings.Clips[3])] = "다른 프로그램이 이 키(Alt + 4)를 쓰고 있어요. 다른 키로 바꿔 주세요.";
                w.RefreshAll(force: true); w.UpdateSoundButtons(); w.SetStatus("‘등장 음악’ 반복 재생", null);
                return w;
            };
            made.Add(Save(make(), 1000, 740, 1, dir, "후-메인.png"));
            made.Add(Save(make(), 1000, 740, 1.5, dir, "후-메인-150퍼센트.png"));
            made.Add(Save(make(), 720, 560, 1, dir, "후-좁은창.png"));
            // Empty settings and empty media give the empty-state screen.
            DeckWindow empty = Make(Demo(false), new FakeMedia());
            made.Add(Save(empty, 1000, 740, 1, dir, "후-빈상태.png"));

            DeckWindow shortcuts = make(); shortcuts.ShowShortcuts();
            made.Add(Save(shortcuts, 1000, 740, 1, dir, "후-단축키설정.png"));

            DeckWindow conflicts = make(); conflicts.ShowShortcuts();
            conflicts.rowProblems["music.next"] = new DeckWindow.RowProblem { Text = "‘박수’ 단축키와 겹쳐요.", MoveFrom = Actions.ClipAction(conflicts.settings.Clips[0]), Combo = new KeyCombo(0x31, KeyCombo.Alt) };
            conflicts.rowProblems["music.prev"] = new DeckWindow.RowProblem { Text = "다른 프로그램이 이 키(Alt + Z)를 쓰고 있어요. 다른 키를 골라 주세요." };
            // The problems are set before BuildShortcutsPage so the rebuilt page shows them.
            // Starting a recorder shows the key-capture state.
            conflicts.BuildShortcutsPage(null); conflicts.recorders["sounds.pauseAll"].Start();
            made.Add(Save(conflicts, 1000, 740, 1, dir, "후-충돌오류.png"));

            DeckWindow picker = make(); picker.OpenMusicPicker();
            made.Add(Save(picker, 1000, 740, 1, dir, "후-음악앱고르기.png"));

            // The target app differs from the only fake session's process name, which Spotify.exe
            // is.
            Settings ms = Demo(true); ms.MusicTarget = "app:melon"; ms.MusicTargetName = "멜론";
            DeckWindow appOff = Make(ms, DemoMusic(false));
            appOff.SetStatus("‘멜론’ 앱이 꺼져 있어요. 앱을 켜고 곡을 한 번 틀어 주세요.", "warn");
            made.Add(Save(appOff, 1000, 740, 1, dir, "후-음악앱꺼짐.png"));

            DeckWindow edit = make(); edit.ShowEditSheet(edit.settings.Clips[2]);
            made.Add(Save(edit, 1000, 740, 1, dir, "후-편집.png"));

            DeckWindow drop = make(); drop.ShowDrop(true);
            made.Add(Save(drop, 1000, 740, 1, dir, "후-끌어놓기.png"));

            Settings off = Demo(true); off.HotkeysOn = false;
            DeckWindow keysOff = Make(off, DemoMusic(false)); keysOff.SetStatus("단축키를 껐어요. 키보드는 평소처럼 써져요.", null);
            made.Add(Save(keysOff, 1000, 740, 1, dir, "후-단축키꺼짐.png"));

            DeckWindow rm = make();
            { Clip doomed = rm.settings.Clips[5]; rm.settings.Clips.Remove(doomed); rm.RebuildPads(); rm.ShowToast("‘마무리 음악’ 소리를 목록에서 뺐어요.", "되돌리기", null); }
            made.Add(Save(rm, 1000, 740, 1, dir, "후-빼기되돌리기.png"));

            // RefreshAll has to run after forceLock for the locked look to be drawn.
            DeckWindow locked = make(); locked.forceLock = true; locked.RefreshAll(force: true);
            made.Add(Save(locked, 1000, 740, 1, dir, "후-잠김.png"));

            // 새 판 — 빈 상태·화면·상태줄 셋 다.
            DeckWindow anew = Make(Demo(false), new FakeMedia());
            made.Add(Save(anew, 1000, 740, 1, dir, "2.1-처음켠모습.png"));
            DeckWindow ready = make(); ready.SetStatus(DeckWindow.UpdateReadyText("2.1.1"), null);
            made.Add(Save(ready, 1000, 740, 1, dir, "2.1-새판받아둠.png"));
            DeckWindow readyNarrow = make(); readyNarrow.SetStatus(DeckWindow.UpdateReadyText("2.1.1"), null);
            made.Add(Save(readyNarrow, 720, 560, 1, dir, "2.1-새판받아둠-좁은창.png"));
            DeckWindow updated = make(); updated.SetStatus("새 판 " + Ko.Euro("2.1.0") + " 바뀌었어요.", null);
            made.Add(Save(updated, 1000, 740, 1, dir, "2.1-바뀐직후.png"));
            DeckWindow failedToStart = make(); failedToStart.SetStatus("새 판 " + Ko.Eul("2.1.1") + " 켜지 못해 지금 판으로 켰어요.", "warn");
            made.Add(Save(failedToStart, 1000, 740, 1, dir, "2.1-새판못켬.png"));

            // Written only after every render succeeds, one description per line.
            File.WriteAllLines(Path.Combine(dir, "사진목록.txt"), made);
        }

        /// <summary>창을 주어진 크기와 배율로 그려 PNG 파일로 저장한다.</summary>
        static string Save(DeckWindow w, double width, double height, double scale, string dir, string name)
        {
            // The cast throws if the window content is not a FrameworkElement.
            FrameworkElement root = (FrameworkElement)w.Content;
            w.snapWidth = width;
            // Relayout and RefreshPadsOnly can change the content for the new size, so layout is
            // repeated. The final pass below makes sure the bitmap shows the last change.
            for (int i = 0; i < 3; i++)
            {   // 배치가 자리 잡도록 몇 번 되풀이한다.
                root.Measure(new Size(width, height));
                root.Arrange(new Rect(0, 0, width, height));
                root.UpdateLayout();
                w.Relayout();
                w.RefreshPadsOnly();
            }
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            // The pixel size is ceil(size × scale) and the DPI is 96 × scale, so the layout units
            // stay the same. For example, 1000x740 at 1.5 gives 1500x1110 pixels at 144 DPI.
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(root);
            PngBitmapEncoder png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            string path = Path.Combine(dir, name);
            using (FileStream fs = File.Create(path)) png.Save(fs);
            // For example, this gives "후-메인-150퍼센트.png  1000x740 @150%". At scale 1 there is no
            // suffix.
            return name + "  " + width + "x" + height + (scale != 1 ? " @" + (scale * 100) + "%" : "");
        }
    }
}

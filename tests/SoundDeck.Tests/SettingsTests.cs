/*
 * Tests for the settings file (SettingsStore.Read, Upgrade, Write) as the window loads and saves
 * it, and for the shortcut rules the shortcuts page rests on: HotkeyRules.Check, DefaultForNew,
 * UsedBy and ResetAll. KeyCombo values are compared by Key and Mods, never printed, because its
 * Label needs WPF's key names, which do not load here.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace SoundDeck.Tests
{
    /// <summary>
    /// Uses a fresh temp folder per test instance to write, read and upgrade settings files, and
    /// checks the result field by field or as whole XML. Old version 1 files are upgraded to
    /// version 2, unreadable files fall back to SettingsStore.Fresh, and a second Write leaves a
    /// .bak. The rest run HotkeyRules.Check over allowed and system-reserved combos, and test
    /// DefaultForNew, UsedBy and ResetAll on settings built in memory. Read and Upgrade are
    /// separate calls, so a test that wants upgraded data calls Upgrade itself after Read or Parse.
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// Local copies of KeyCombo's modifier flags. They combine with | because they are bit
        /// flags.
        /// </summary>
        const int Alt = KeyCombo.Alt, Ctrl = KeyCombo.Ctrl, Shift = KeyCombo.Shift, Win = KeyCombo.Win;

        /// <summary>
        /// Each instance gets its own folder, since xUnit makes a new instance per test and per
        /// theory row. Dispose removes the folder with all its files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "SoundDeckSettings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Turns a combo into a (Key, Mods) tuple. Assert.Equal then compares plain numbers and
        /// never touches Label.
        /// </summary>
        static (int, int) Of(KeyCombo c)
        {
            return (c.Key, c.Mods);
        }

        /// <summary>
        /// Serializes a whole Settings with XmlSerializer. Two settings count as equal here when
        /// their XML text is identical, so every serialized field is compared.
        /// </summary>
        static string Xml(Settings s)
        {
            using (var w = new StringWriter())
            {
                new XmlSerializer(typeof(Settings)).Serialize(w, s);
                return w.ToString();
            }
        }

        // A version 1 file: no Version element, the old music flag, an old default binding, one
        // clip on Alt+1 and one on the retired Space+digit chord.
        [Theory]
        [InlineData("<SpotifyEnabled>true</SpotifyEnabled>", "app:spotify", "Spotify", 32)]
        [InlineData("<SpotifyEnabled>false</SpotifyEnabled>", "auto", "", 0)]
        [InlineData("", "app:spotify", "Spotify", 32)]
        public void OldFileIsReadAndUpgraded(string flag, string target, string targetName, int toggleKey)
        {
            string path = Path.Combine(dir, "settings.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><Settings><Master>0.2</Master>" + flag
                + "<Bindings><Binding Key=\"35\" Mods=\"0\" Action=\"music.next\" /></Bindings><Clips>"
                + "<Clip><Id>a</Id><Name>박수</Name><Key>49</Key><Modifiers>1</Modifiers><Volume>0.65</Volume></Clip>"
                + "<Clip><Id>b</Id><Name>웃음</Name><Key>50</Key><Modifiers>0</Modifiers><SpaceChord>true</SpaceChord></Clip>"
                + "</Clips></Settings>");

            // Read only loads the file; the version change and the notes come from the separate
            // Upgrade call.
            Settings s = SettingsStore.Read(path, out string problem);
            var notes = SettingsStore.Upgrade(s);

            Assert.Null(problem);
            Assert.Equal(2, s.Version);
            Assert.Equal(0.2, s.Master);
            // The third row has no flag at all and still gets the same result as true, so a
            // missing flag counts as enabled.
            Assert.Equal(target, s.MusicTarget);
            Assert.Equal(targetName, s.MusicTargetName);
            // Music left on the app gets key 32 with Alt for the toggle. Turning music off, as the
            // false row does, leaves the toggle with (0, 0).
            Assert.Equal((toggleKey, toggleKey == 0 ? 0 : Alt), Of(s.Get(Actions.MusicToggle)));
            // The old binding of music.next on key 35 is dropped, not carried over.
            Assert.True(s.Get(Actions.MusicNext).IsNone);
            Assert.Equal((49, Alt), Of(s.Clips[0].Combo));
            Assert.Equal(0.65, s.Clips[0].Volume);
            // The clip on the retired chord keeps its Id but loses its key (0) and its flag. A
            // note that starts with its name reports this.
            Assert.Equal(("b", 0, false), (s.Clips[1].Id, s.Clips[1].Key, s.Clips[1].SpaceChord));
            Assert.Contains(notes, n => n.StartsWith("웃음"));
            // After the upgrade, Bindings holds exactly one entry for each action in Actions.All.
            Assert.Equal(Actions.All.Length, s.Bindings.Count);
        }

        [Fact]
        public void OldAltSpaceClipKeepsItsKeyAndMusicGetsNone()
        {
            // Parse reads from a string with no file. The only clip already sits on key 32 with
            // Alt, the key the music toggle would get.
            Settings s = SettingsStore.Parse("<Settings><SpotifyEnabled>true</SpotifyEnabled><Clips>"
                + "<Clip><Name>가</Name><Key>32</Key><Modifiers>1</Modifiers></Clip></Clips></Settings>");
            SettingsStore.Upgrade(s);
            // The clash is settled in the clip's favour: the toggle is left unbound and the clip
            // keeps its key.
            Assert.True(s.Get(Actions.MusicToggle).IsNone);
            Assert.Equal((32, Alt), Of(s.Clips[0].Combo));
        }

        [Fact]
        public void UnreadableFileGivesFreshSettingsAndIsKept()
        {
            string path = Path.Combine(dir, "settings.xml");
            // The XML is cut off in the middle of an end tag, so it cannot be parsed.
            File.WriteAllText(path, "<Settings><Master>0.3</Mas");

            Settings s = SettingsStore.Read(path, out string problem);

            Assert.NotNull(problem);
            Assert.Equal(Xml(SettingsStore.Fresh()), Xml(s));
            // The broken file is kept beside the original under the suffix .unreadable, with its
            // text unchanged.
            Assert.Equal("<Settings><Master>0.3</Mas", File.ReadAllText(path + ".unreadable"));
        }

        [Fact]
        public void WriteThenReadGivesSameSettings()
        {
            string path = Path.Combine(dir, "settings.xml");
            Settings s = SettingsStore.Fresh();
            s.Master = 0.35;
            s.MusicTarget = MusicTargets.MediaKey;
            s.Clips.Add(new Clip { Id = "c1", Name = "두둥", File = "Audio\\d.mp3", Combo = new KeyCombo(0x32, Alt), Loop = true, Volume = 0.5 });
            s.Set(Actions.StopAll, new KeyCombo(0x58, Ctrl | Alt));
            SettingsStore.Write(path, s);
            // Captured before the second save changes Master, so it describes the file that should
            // end up as .bak.
            string first = Xml(s);
            // The second save replaces the first file and keeps it as .bak.
            s.Master = 0.6;
            SettingsStore.Write(path, s);

            Settings back = SettingsStore.Read(path, out string problem);

            Assert.Null(problem);
            Assert.Equal(Xml(s), Xml(back));
            // The backup holds the first save (Master 0.35), not the second.
            Assert.Equal(first, Xml(SettingsStore.Read(path + ".bak", out _)));
            // No file named path + ".tmp" is left once Write returns.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Theory]
        [InlineData(0, 0, true)]                 // no shortcut
        [InlineData(0x20, Alt, true)]            // Alt+Space
        [InlineData(0x74, 0, true)]              // F5 alone
        [InlineData(0x73, Ctrl | Alt, true)]     // Ctrl lifts the Alt+F4 rule
        [InlineData(0x41, Shift, false)]         // no Ctrl or Alt
        [InlineData(0x7B, Ctrl, false)]          // F12
        [InlineData(0x41, Win | Alt, false)]     // Win
        [InlineData(0x09, Alt, false)]           // Alt+Tab
        [InlineData(0x73, Alt, false)]           // Alt+F4
        [InlineData(0x1B, Ctrl, false)]          // Ctrl+Esc
        [InlineData(0x1B, Ctrl | Shift, false)]  // Ctrl+Shift+Esc
        [InlineData(0x2E, Ctrl | Alt, false)]    // Ctrl+Alt+Del
        public void CheckRefusesSystemKeysAndPassesTheRest(int key, int mods, bool allowed)
        {
            // Check returns null for an allowed combo and something non-null for a refused one.
            // Only that null test matters here, not the value.
            Assert.Equal(allowed, HotkeyRules.Check(new KeyCombo(key, mods)) == null);
        }

        [Fact]
        public void NewSoundGetsTheFirstFreeAltDigit()
        {
            Settings s = SettingsStore.Fresh();
            s.Clips.Add(new Clip { Combo = new KeyCombo(0x31, Alt) });
            s.Clips.Add(new Clip { Combo = new KeyCombo(0x33, Alt) });
            // Alt+2 is taken by an action, not by a clip, so DefaultForNew has to look at bindings
            // too.
            s.Set(Actions.MusicNext, new KeyCombo(0x32, Alt));

            // Its own slot (Alt+3) is a sound's, Alt+1 another's and Alt+2 an action's.
            Assert.Equal((0x34, Alt), Of(SettingsStore.DefaultForNew(s, 2)));

            // With all ten Alt+digits taken a new sound gets none.
            for (int i = 3; i < 10; i++) s.Clips.Add(new Clip { Combo = Actions.ClipDefault(i) });
            // The seven added clips take the remaining digits, so no Alt+digit is free.
            Assert.True(SettingsStore.DefaultForNew(s, 10).IsNone);
        }

        [Fact]
        public void UsedByFindsActionsAndSounds()
        {
            Settings s = SettingsStore.Fresh();
            var clip = new Clip { Combo = new KeyCombo(0x32, Alt) };
            s.Clips.Add(clip);
            s.Set(Actions.MusicNext, new KeyCombo(0x32, Alt));
            var key = new KeyCombo(0x32, Alt);

            // With no row excluded, both users are reported, actions before sounds. The third
            // argument leaves out the row being edited, so each row sees only the other.
            Assert.Equal(new[] { Actions.MusicNext, Actions.ClipAction(clip) }, SettingsStore.UsedBy(s, key, null));
            Assert.Equal(new[] { Actions.ClipAction(clip) }, SettingsStore.UsedBy(s, key, Actions.MusicNext));
            Assert.Equal(new[] { Actions.MusicNext }, SettingsStore.UsedBy(s, key, Actions.ClipAction(clip)));
            // KeyCombo.None is never a conflict, even when rows are unbound.
            Assert.Empty(SettingsStore.UsedBy(s, KeyCombo.None, null));
        }

        [Fact]
        public void ResetAllGivesEveryRowItsDefault()
        {
            Settings s = SettingsStore.Fresh();
            // Eleven clips, each on a Ctrl+Alt combo that is no default. One more clip than there
            // are digit keys.
            for (int i = 0; i < 11; i++) s.Clips.Add(new Clip { Combo = new KeyCombo(0x41 + i, Ctrl | Alt) });
            s.Set(Actions.MusicToggle, KeyCombo.None);
            s.Set(Actions.StopAll, new KeyCombo(0x58, Alt));

            SettingsStore.ResetAll(s);

            // Row 0 gets 0x31, rows run upward, and row 9 wraps to 0x30; the eleventh row has no
            // digit left and gets none.
            Assert.Equal((0x31, Alt), Of(s.Clips[0].Combo));
            Assert.Equal((0x30, Alt), Of(s.Clips[9].Combo));
            Assert.True(s.Clips[10].Combo.IsNone);
            Assert.Equal((0x20, Alt), Of(s.Get(Actions.MusicToggle)));
            // Every action except MusicToggle is cleared, including StopAll, which was set above.
            Assert.All(Actions.All.Where(a => a != Actions.MusicToggle), a => Assert.True(s.Get(a).IsNone));
        }
    }
}

/*
 * Self-tests for the soundboard window, run from within the window itself. They feed old and new
 * settings XML through SettingsStore, check hotkey rules and default keys without the engine, then
 * use the live window to register real global hotkeys, pad views, notices, undo and hiding on
 * minimise or close. Each test reports through the shared check callback, and INFO lines go to the
 * lines list. The hotkey, UI and tray tests change the window's own settings, hotkeys and views,
 * and they restore or clear them before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using Forms = System.Windows.Forms;

namespace SoundDeck
{
  public partial class DeckWindow : Window
  {
    /// <summary>옛 설정 옮기기와 새 설정 저장·다시 읽기.</summary>
    void RunMigrationTests(Action<bool, string> check, List<string> lines)
    {
      // Builds five old-format clips, id0 to id4, on keys 49+i ('1' to '5') with old modifier
      // value 1, which the upgrade is expected to turn into Alt. The seventh argument is true for
      // every clip except the first. The first clip's long volume value is checked to 1e-12, so
      // the volume must carry over without rounding.
      string five = "";
      for (int i = 0; i < 5; i++)
        five += OldClip("id" + i, "소리" + i, 49 + i, 1,
                        false, false, i > 0, i == 0 ? 0.6061224489795918 : 0.8);
      // The "true" fills the old music flag in OldXml. The check message calls it SpotifyEnabled,
      // and the checks below expect the app music target and Alt+Space from it.
      Settings legacy = SettingsStore.Parse(string.Format(OldXml, "true", five));
      SettingsStore.Upgrade(legacy);
      bool keepsIds = true;
      for (int i = 0; i < 5; i++)
        keepsIds = keepsIds && legacy.Clips[i].Combo.Same(new KeyCombo(49 + i, KeyCombo.Alt))
                            && legacy.Clips[i].Id == "id" + i;
      // Upgrade must raise Version to 2 and keep each Id and key. The first clip, which had false
      // in the seventh slot, must not stop others, and the second must.
      check(legacy.Version == 2
            && legacy.Clips.Count == 5 && keepsIds
            && Math.Abs(legacy.Master - 0.2) < 1e-9
            && Math.Abs(legacy.Clips[0].Volume - 0.6061224489795918) < 1e-12
            && !legacy.Clips[0].StopOnOtherStart
            && legacy.Clips[1].StopOnOtherStart,
        "옛 설정(소리 5개 Alt+1~5, 볼륨 20%) 그대로 옮김");

      check(legacy.MusicTarget == "app:spotify" && legacy.MusicTargetName == "Spotify"
            && legacy.Get("music.toggle").Same(new KeyCombo(32, KeyCombo.Alt)),
        "옛 SpotifyEnabled=true → 처음엔 Spotify 를 조종 · Alt+Space");
      // The old builds' default keys are not carried over, so each of these actions must come out
      // empty after Upgrade.
      check(new[] { "music.next", "music.prev", "sounds.pauseAll",
                    "sounds.stopAll", "app.hotkeys", "app.show" }
              .All(a => legacy.Get(a).IsNone),
        "옛 기본(End · Ctrl+Alt+Space · Alt+Z · Alt+X)은 옮기지 않음 → 없음");

      // The second clip (key 49, modifier 0, fifth argument true) uses the old Space+number style.
      // Upgrade must clear SpaceChord and its key, while the music flag "false" leaves the target
      // on auto and music.toggle empty.
      Settings musicOff = SettingsStore.Parse(string.Format(OldXml,
        "false", OldClip("a", "가", 32, 1, false, false, false, 0.8)
               + OldClip("b", "나", 49, 0, true, false, false, 0.8)));
      SettingsStore.Upgrade(musicOff);
      check(musicOff.MusicTarget == "auto" && musicOff.Get("music.toggle").IsNone,
        "옛 SpotifyEnabled=false → 자동, 음악 단축키는 비움(예전에 끈 것 존중)");
      check(!musicOff.Clips[1].SpaceChord && musicOff.Clips[1].Key == 0,
        "Space+숫자 방식 소리는 단축키를 비움(그 방식은 없어짐)");

      // Round-trips the upgraded settings: serialize, parse and upgrade again. Upgrade must not
      // refill shortcuts that were saved as empty, and the saved XML must drop the old flag.
      StringWriter swNew = new StringWriter();
      try { new XmlSerializer(typeof(Settings)).Serialize(swNew, legacy); }
      finally { if (swNew != null) swNew.Dispose(); }
      string xmlNew = swNew.ToString();
      Settings back = SettingsStore.Parse(xmlNew);
      SettingsStore.Upgrade(back);
      check(!xmlNew.Contains("SpotifyEnabled") && xmlNew.Contains("<Version>2</Version>")
            && back.Get("sounds.stopAll").IsNone
            && back.Get("music.toggle").Same(new KeyCombo(32, KeyCombo.Alt))
            && back.Clips.Count == 5
            && back.MusicTarget == "app:spotify",
        "새 설정 저장·다시 읽기(비운 단축키도 비운 채로)");

      // Minimal XML with only a clip name. Missing fields must default to overlapping playback and
      // the app music target.
      Settings ancient = SettingsStore.Parse(
        "<Settings><Clips><Clip><Name>Legacy</Name></Clip></Clips></Settings>");
      SettingsStore.Upgrade(ancient);
      check(!ancient.Clips[0].StopOnOtherStart && ancient.MusicTarget == "app:spotify",
        "아주 옛 설정도 읽음(겹쳐 재생이 기본)");

      // 이 폴더 설정 파일을 실제로 옮겨 봐요. 파일은 읽기만 해요.
      string xmlPath = Path.Combine(AppInfo.Root, "settings.xml");
      // Reads the settings.xml beside the program, if one exists. SHA-256 hashes taken before Read
      // and after Upgrade must match, which shows that reading and upgrading never write the file.
      if (File.Exists(xmlPath))
      {
        string before = Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(xmlPath)));
        string err;
        Settings real = SettingsStore.Read(xmlPath, out err);
        int old = real.Version;
        SettingsStore.Upgrade(real);
        string after = Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(xmlPath)));
        lines.Add("INFO 이 폴더 settings.xml: 판 " + old + " → 2, 소리 " + real.Clips.Count + "개 [" +
                  string.Join(", ", real.Clips.Select(c => c.Combo.Label)) +
                  "], 전체 볼륨 " + Math.Round(real.Master * 100) + "%, 음악 " +
                  real.MusicTarget + " " + real.Get("music.toggle").Label);
        check(err == null && real.Clips.Count > 0 && before == after,
          "이 폴더의 진짜 설정 파일을 읽어 옮길 수 있음(파일은 건드리지 않음)");
      }
    }

    /// <summary>단축키 규칙 + 기본값 배정(엔진·창 없이).</summary>
    static void RunRuleTests(Action<bool, string> check)
    {
        // A combo counts as accepted when HotkeyRules.Check returns null, meaning no rejection
        // message. The codes are Windows virtual keys: 0x41 'A', 0x31 '1', 0x20 Space.
        Func<int, int, bool> accepted = (k, m) => HotkeyRules.Check(new KeyCombo(k, m)) == null;
        check(!accepted(0x41, KeyCombo.Shift) && !accepted(0x41, 0) && !accepted(0x31, 0) && !accepted(0x20, 0),
          "Ctrl/Alt 없이 글자·숫자·Space 는 거절(타자를 막지 않게)");
        // F5 alone and Shift+F1 pass. F12 (0x7B) is rejected with or without Ctrl.
        check(accepted(0x74, 0) && accepted(0x70, KeyCombo.Shift) && !accepted(0x7B, 0) && !accepted(0x7B, KeyCombo.Ctrl),
          "F1~F11 은 혼자 가능, F12 는 거절");
        // Tab, F4, Esc and Delete with these modifiers, and any combo with Win, are system keys
        // and must be rejected.
        check(!accepted(0x09, KeyCombo.Alt) && !accepted(0x73, KeyCombo.Alt)
              && !accepted(0x1B, KeyCombo.Ctrl) && !accepted(0x41, KeyCombo.Win | KeyCombo.Alt)
              && !accepted(0x2E, KeyCombo.Ctrl | KeyCombo.Alt),
          "Windows 키(Alt+Tab · Alt+F4 · Ctrl+Esc · Win · Ctrl+Alt+Del)는 거절");
        check(accepted(0x20, KeyCombo.Alt) && accepted(0x53, KeyCombo.Ctrl | KeyCombo.Alt)
              && accepted(0x31, KeyCombo.Alt | KeyCombo.Shift) && accepted(0x5A, KeyCombo.Alt),
          "Alt+Space · Ctrl+Alt+S · Alt+Shift+1 · Alt+Z 는 고를 수 있음");

        // 기본값 배정 — 엔진·창 없이.
        Settings s = SettingsStore.Fresh();
        // An empty list gives index 0 the slot default Alt+1.
        check(SettingsStore.DefaultForNew(s, 0).Same(new KeyCombo(0x31, KeyCombo.Alt)),
          "첫 소리 = Alt+1");
        s.Clips.Add(new Clip { Name = "가", Combo = new KeyCombo(0x31, KeyCombo.Alt) });
        s.Clips.Add(new Clip { Name = "나", Combo = new KeyCombo(0x33, KeyCombo.Alt) });
        // Index 2 would get Alt+3, which clip "나" already holds, so DefaultForNew falls back to
        // the free Alt+2.
        check(SettingsStore.DefaultForNew(s, 2).Same(new KeyCombo(0x32, KeyCombo.Alt)),
          "자리 기본(Alt+3)이 이미 쓰이면 비어 있는 Alt+2");
        s.Clips.Clear();
        // Fills all ten slot defaults (Alt+1 to Alt+0), so no free default is left for an eleventh
        // clip.
        for (int i = 0; i < 10; i++) s.Clips.Add(new Clip { Name = "s" + i, Combo = Actions.ClipDefault(i) });
        check(SettingsStore.DefaultForNew(s, 10).IsNone, "Alt+1~0 이 다 차면 11번째는 없음");

        // 기본값으로 되돌리기.
        s.Clips[0].Combo = new KeyCombo(0x51, KeyCombo.Ctrl | KeyCombo.Alt);
        s.Set("sounds.stopAll", new KeyCombo(0x32, KeyCombo.Alt));
        // ResetAll must give clips their slot defaults in list order, put Alt+Space (32) back on
        // music.toggle and clear every other action.
        SettingsStore.ResetAll(s);
        check(s.Clips[0].Combo.Same(new KeyCombo(0x31, KeyCombo.Alt))
              && s.Get("sounds.stopAll").IsNone
              && s.Get("music.toggle").Same(new KeyCombo(32, KeyCombo.Alt)),
          "모두 기본값으로: 목록 순서대로 Alt+1~0, 음악 Alt+Space, 나머지 없음");

        // 겹침 찾기는 동작과 소리 사이도 봐요.
        s.Set("music.next", new KeyCombo(0x32, KeyCombo.Alt));
        // After the reset clip 1 holds Alt+2, and music.next is now given Alt+2 too. UsedBy with
        // music.next excluded must return exactly that clip's action, because Single throws on
        // zero or several matches.
        check(SettingsStore.UsedBy(s, new KeyCombo(0x32, KeyCombo.Alt), "music.next").Single()
              == Actions.ClipAction(s.Clips[1]),
          "겹침 찾기: 동작과 소리 사이도 찾음");
    }

    void RunHotkeyTests(Action<bool, string> check, List<string> lines)
    {
        // 다른 프로그램이 쓰지 않는 키를 골라요.
        List<int> freeKeys = new List<int>();
        // Scans A to Z with Ctrl+Alt+Shift and keeps the first four keys no other program holds.
        // Without four, the test cannot proceed and throws.
        for (int k = 0x41; k <= 0x5A && freeKeys.Count < 4; k++)
        {
          if (HotkeyHost.IsFreeInSystem(handle, new KeyCombo(k, KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift)))
            freeKeys.Add(k);
          else
            lines.Add("INFO Ctrl+Alt+Shift+" + (char)k + " 는 다른 프로그램이 씀");
        }
        if (freeKeys.Count < 4) throw new Exception("시험용 단축키를 찾지 못했어요");
        KeyCombo key1 = new KeyCombo(freeKeys[0], KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);
        KeyCombo key2 = new KeyCombo(freeKeys[1], KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);
        KeyCombo stopAll = new KeyCombo(freeKeys[2], KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);
        KeyCombo toggle = new KeyCombo(freeKeys[3], KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);

        // Starts from an empty setup with every action cleared, so exactly four keys are expected:
        // two clips, stop-all and the hotkeys toggle.
        settings.Clips.Clear();
        foreach (string a in Actions.All) settings.Set(a, KeyCombo.None);
        Clip b = new Clip { Name = "시험 하나", File = "x.wav", Combo = key1 };
        Clip c = new Clip { Name = "시험 둘", File = "x.wav", Combo = key2 };
        settings.Clips.Add(b);
        settings.Clips.Add(c);
        settings.Set("sounds.stopAll", stopAll);
        settings.Set("app.hotkeys", toggle);
        settings.HotkeysOn = true;
        RegisterKeys(true);
        check(hotkeys.Count == 4 && hotkeys.Problems.Count == 0,
          "단축키 4개를 전역으로 걸음");
        // A key this window just registered must no longer test as free, which proves the
        // registration is real.
        check(!HotkeyHost.IsFreeInSystem(handle, key1), "건 키는 다른 곳에서 못 씀(진짜 등록 확인)");

        SetHotkeysOn(false);
        check(hotkeys.Count == 1 && hotkeys.Has("app.hotkeys") && HotkeyHost.IsFreeInSystem(handle, key1)
              && offBar.Visibility == Visibility.Visible,
          "단축키 끄기: 켜기/끄기 키 하나만 남고 나머지는 풀림 · 꺼짐 띠");
        bool handled = false;
        // Sends WM_HOTKEY (0x0312) straight to Hook with the toggle's id, as Windows would when
        // the key is pressed.
        Hook(handle, 0x0312, new IntPtr(hotkeys.IdFor("app.hotkeys")), IntPtr.Zero, ref handled);
        check(handled && settings.HotkeysOn && hotkeys.Count == 4 && offBar.Visibility == Visibility.Collapsed,
          "꺼진 상태에서 켜기/끄기 키로 다시 켬");

        // Gives both clips key1. The second clip must be flagged, with a message naming the first
        // clip.
        c.Combo = key1;
        RegisterKeys(true);
        check(hotkeys.Problems.ContainsKey(Actions.ClipAction(c))
              && hotkeys.Problems[Actions.ClipAction(c)].Contains("시험 하나"),
          "같은 키 두 개면 겹친다고 표시");
        c.Combo = key2;
        RegisterKeys(true);

        // A separate native window registers a fifth free key under id 77 with MOD_NOREPEAT
        // (0x4000). To this window the key then looks taken by another program.
        System.Windows.Forms.NativeWindow native = new System.Windows.Forms.NativeWindow();
        native.CreateHandle(new System.Windows.Forms.CreateParams());
        KeyCombo taken = KeyCombo.None;
        for (int k = 0x41; k <= 0x5A; k++)
        {
          KeyCombo candidate = new KeyCombo(k, KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);
          if (!freeKeys.Contains(k) && HotkeyHost.IsFreeInSystem(handle, candidate)) { taken = candidate; break; }
        }
        Native.RegisterHotKey(native.Handle, 77, (uint)(taken.Mods | 0x4000), (uint)taken.Key);
        check(!HotkeyHost.IsFreeInSystem(handle, taken), "다른 프로그램이 쓰는 키를 알아봄");
        check(!TryAssign("music.next", taken) &&
              rowProblems["music.next"].Text.Contains("다른 프로그램") &&
              settings.Get("music.next").IsNone,
          "단축키 설정: 다른 프로그램이 쓰는 키는 거절하고 바로 알림");
        b.Combo = taken;
        RegisterKeys(true);
        // The clip whose key is taken fails to register, leaving 3 keys: the other clip, stop-all
        // and the toggle.
        check(HotkeyProblem(Actions.ClipAction(b)) != null && hotkeys.Count == 3,
          "이미 정한 키를 다른 프로그램이 가져가면 그 소리에 표시");
        // Releases the outside key and window, then restores the clip's own key so the later steps
        // start from four registered keys.
        Native.UnregisterHotKey(native.Handle, 77);
        native.DestroyHandle();
        b.Combo = key1;
        RegisterKeys(true);

        // key2 belongs to clip c, so the assignment is refused, and the row offers to move the
        // key from c.
        check(!TryAssign("music.next", key2)
              && rowProblems["music.next"].MoveFrom == Actions.ClipAction(c)
              && settings.Get("music.next").IsNone,
          "단축키 설정: 다른 동작과 겹치면 거절하고 [여기로 옮기기]");
        // MoveKey clears the key on c and gives it to music.next, which is then registered.
        MoveKey(Actions.ClipAction(c), "music.next", key2);
        check(settings.Get("music.next").Same(key2) && c.Combo.IsNone
              && hotkeys.Has("music.next"), "여기로 옮기기: 키가 옮겨 가고 원래 쪽은 없음");

        // Assigning None always succeeds and unregisters the action.
        check(TryAssign("music.next", KeyCombo.None)
              && settings.Get("music.next").IsNone && !hotkeys.Has("music.next"),
          "없음으로 비우기");

        ShowShortcuts();
        check(shortcutsView.Visibility == Visibility.Visible
              && recorders.ContainsKey("music.toggle") && recorders.ContainsKey(Actions.ClipAction(b)),
          "단축키 설정 화면에 모든 동작과 소리가 있음");
        KeyRecorder recorder = recorders["sounds.pauseAll"];
        // Recording unregisters every global key, so the keys pressed while recording do not fire
        // actions.
        recorder.Start();
        check(recording && hotkeys.Count == 0,
          "키를 기록하는 동안에는 전역 단축키를 잠시 풂(누른 키가 소리를 내지 않게)");
        // Finish ends recording, saves the combo and registers the keys again.
        recorder.Finish(key2);
        check(!recording && settings.Get("sounds.pauseAll").Same(key2) && hotkeys.Has("sounds.pauseAll"),
          "기록한 키가 저장되고 다시 걸림");

        // Leaves the main view with no clips and no actions, so nothing stays registered after the
        // test.
        ShowMain();
        settings.Clips.Clear();
        foreach (string a in Actions.All) settings.Set(a, KeyCombo.None);
        RegisterKeys(true);
        check(hotkeys.Count == 0, "단축키 모두 풀림");
    }

    /// <summary>소리 판·빈 상태·안내 띠·잠김 화면·재생 거부·되돌리기.</summary>
    void RunUiTests(Action<bool, string> check)
    {
        settings.Clips.Clear();
        RebuildPads();
        check(emptyState.Visibility == Visibility.Visible && padPanel.Children.Count == 0,
          "빈 상태: 소리를 추가해 보세요");

        // Both files are missing on purpose, to drive the broken-file marking and the refused
        // playback below.
        settings.Clips.Add(new Clip { Name = "가", File = "없는파일.wav" });
        settings.Clips.Add(new Clip { Name = "나", File = "없는파일.wav", Loop = true });
        RebuildPads();
        check(emptyState.Visibility == Visibility.Collapsed && padPanel.Children.Count == 2
              && countText.Text == "2개", "소리 판: 소리마다 한 칸");
        // pads is keyed by clip Id, so each pad can be looked up from its clip.
        Pad broken = pads[settings.Clips[0].Id];
        Pad loop = pads[settings.Clips[1].Id];
        check(broken.StatusRow.Children.OfType<TextBlock>().Any(t => t.Text.Contains("파일을 찾을 수 없어요"))
              && broken.Root.BorderBrush == Ui.B("WarnEdge"),
          "파일이 없으면 그 칸에 손볼 것 표시");
        check(loop.Kind.Text == "반복" && broken.Kind.Text == "효과음", "효과음 / 반복 표시");

        // 안내는 기한 앞뒤만이고 지금은 이용권 확인이 없어 잠기지 않아요.
        Func<DateTime> realNow = Now;

        Now = () => new DateTime(2026, 12, 1);
        settings.NoticeHidden = false;
        RefreshAll(true);
        check(noticeBar.Visibility == Visibility.Visible, "1월 1일 전: 이용권 안내 띠가 보임");
        Now = () => new DateTime(2027, 1, 2);
        RefreshAll(true);
        check(noticeBar.Visibility == Visibility.Collapsed && lockView.Visibility == Visibility.Collapsed,
          "1월 1일 뒤에도 지금은 잠기지 않음(확인 방식 아직 없음)");

        Now = realNow;
        // forceLock makes RefreshAll show the lock view regardless of the date. It is switched off
        // again straight after.
        forceLock = true;
        RefreshAll(true);
        check(lockView.Visibility == Visibility.Visible, "잠김 화면 자리(지금은 쓰이지 않음)");
        forceLock = false;
        RefreshAll(true);

        // Pressing a pad whose file is missing must start nothing and must show the problem in the
        // status text.
        Trigger(settings.Clips[0]);
        check(engine.Playing.Count == 0 && statusText.Text.Contains("찾을 수 없어요"),
          "없는 파일을 누르면 재생하지 않고 알림");

        Clip removed = settings.Clips[0];
        RemoveClip(removed);
        check(settings.Clips.Count == 1 && toast.Visibility == Visibility.Visible,
          "목록에서 빼면 되돌리기 알림");
        // Raising Click on the toast's button runs undo, which must put the same clip object back
        // at index 0.
        toastAction.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        check(settings.Clips.Count == 2 && settings.Clips[0] == removed,
          "되돌리기로 같은 자리에 돌아옴");

        settings.Clips.Clear();
        RebuildPads();
    }

    // ---- 시험용 소리 파일 ----------------------------------------------------

    static void WriteWave(string path, int seconds = 1)
    {
        // Writes a silent 16-bit mono PCM WAV at 22050 Hz. Each frame is 2 bytes, so one second is
        // 44100 data bytes and the RIFF size is 36 + 44100 = 44136.
        const int rate = 22050;
        int frames = rate * seconds;
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + frames * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk size 16, format 1 (PCM), 1 channel, then byte rate rate*2, block align 2
            // and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(frames * 2);
            for (int i = 0; i < frames; i++) w.Write((short)0);
        }
    }

    double Pos(Clip c)
    {
        // Returns the clip's playback position in seconds, or -1 when the engine has no player for
        // it.
        MediaPlayer player = engine.PlayerOf(c.Id);
        return player != null ? player.Position.TotalSeconds : -1;
    }

    static string AutomationNameOf(DependencyObject o)
    {
      return AutomationProperties.GetName(o);
    }

    /// <summary>최소화·닫기는 창을 숨기기만 하고 단축키는 남는지.</summary>
    void RunTrayTests(Action<bool, string> check)
    {
      KeyCombo key = KeyCombo.None;
      // Scans Z down to A for a free Ctrl+Alt+Shift key. It keeps KeyCombo.None if every one is
      // taken.
      for (int k = 0x5A; k >= 0x41; k--)
      {
        KeyCombo c = new KeyCombo(k, KeyCombo.Ctrl | KeyCombo.Alt | KeyCombo.Shift);
        if (HotkeyHost.IsFreeInSystem(handle, c)) { key = c; break; }
      }
      settings.Set("sounds.stopAll", key);
      RegisterKeys(true);
      // registered records whether the key registered before minimising. It also appears in the
      // message, so a failure shows which condition broke.
      bool registered = hotkeys.Has("sounds.stopAll");

      WindowState = WindowState.Minimized;
      check(registered && !IsVisible && hotkeys.Has("sounds.stopAll"),
        "최소화하면 숨고 단축키는 그대로 (걸림 " + registered + ", 보임 " + IsVisible + ", 상태 " + WindowState + ")");

      ShowDeck();
      // Close must only hide the window, so the hotkey stays registered afterwards.
      Close();
      check(!IsVisible && hotkeys.Has("sounds.stopAll"),
        "닫기(X)는 숨기기 · 단축키 그대로");

      // Clearing the host must free the key in the system, as happens when the app exits.
      hotkeys.Clear();
      check(HotkeyHost.IsFreeInSystem(handle, key), "끝낼 때 단축키를 모두 풂");
      settings.Set("sounds.stopAll", KeyCombo.None);
    }

    /// <summary>시트 머리 - 제목 + ✕ 닫기.</summary>
    static FrameworkElement SheetHead(string title, Action close)
    {
        // The close button is docked right and added first, so the title fills the rest. The
        // negative margins pull the button toward the top-right corner.
        DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        Button x = Ui.Icon("\uE711", "닫기", close, "BtnIcon");
        x.FontSize = 13;
        x.Margin = new Thickness(0, -6, -8, 0);
        x.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        TextBlock t = Ui.T(title, 20, "Ink", true);
        // Marks the title as a level-2 heading for screen readers.
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
        head.Children.Add(t);
        return head;
    }

    static TextBlock FieldLabel(string text, double top = 18)
    {
        // Bold 13-point label. top sets the gap above it, 18 by default.
        TextBlock t = Ui.T(text, 13, "Ink", true);
        t.Margin = new Thickness(0, top, 0, 6);
        return t;
    }

    /// <summary>시트의 문제 한 줄 - 경고 표시 + 글 + (있으면) 단추.</summary>
    static FrameworkElement ProblemLine(string text, Button action = null)
    {
        DockPanel line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The note fills the line only when there is no button. With a button, the note keeps its
        // text width and the button sits right after it.
        line.LastChildFill = action == null;
        TextBlock g = Ui.Glyph("\uE7BA", 13, "Warn");
        g.Margin = new Thickness(0, 2, 6, 0);
        g.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(g, Dock.Left);
        line.Children.Add(g);
        TextBlock note = Ui.T(text, 13, "Warn", false);
        note.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(note, Dock.Left);
        line.Children.Add(note);
        if (action != null)
        {
            // The negative top and bottom margins keep the button from making the line taller.
            action.Margin = new Thickness(4, -6, 0, -6);
            DockPanel.SetDock(action, Dock.Left);
            line.Children.Add(action);
        }
        // Naming the whole line after its text lets a screen reader read the warning as one item.
        AutomationProperties.SetName(line, text);
        return line;
    }
  }
}

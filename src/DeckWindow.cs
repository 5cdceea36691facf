/*
 * Runs the main sound-board window: it loads or seeds settings, builds the clip engine and music
 * controller, wires global hotkeys through a window-message hook, and hides to the tray instead of
 * closing. Hotkey, pad, add/remove and drag-and-drop actions change the shared settings object,
 * then call Save, RegisterKeys and RebuildPads in that order, so the saved file, registered keys
 * and visible pads stay in step. Status text is the single feedback channel: it is mirrored to the
 * tray tooltip and announced to screen readers. Music commands and refreshes are async and guarded
 * by busy flags so that overlapping calls are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        /// <summary>
        /// Composite format template: {0} fills the SpotifyEnabled element and {1} the inner
        /// content of Clips.
        /// </summary>
        const string OldXml = @"<?xml version=""1.0""?><Settings xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""><Master>0.2</Master><SpotifyEnabled>{0}</SpotifyEnabled><Clips>{1}</Clips></Settings>";
        const string T1 = "2026-11-28T12:00:00Z";
        const string T0 = "2026-11-27T12:00:00Z";
        const string T2 = "2026-11-29T12:00:00Z";

        public readonly string Mode;
        internal readonly bool testing, snap;
        readonly string settingsPath;
        internal Settings settings;
        internal SoundEngine engine;
        internal MusicController music;
        internal HotkeyHost hotkeys;
        HwndSource source;
        internal IntPtr handle;
        Forms.NotifyIcon tray;
        Forms.ToolStripMenuItem trayHotkeys;
        bool quitting, saveFailed, balloonShown;
        internal Func<DateTime> Now = () => DateTime.Now;

        // 음악/화면 상태
        bool musicBusy, polling;
        internal bool recording;
        DispatcherTimer musicTimer, progressTimer, toastTimer;
        internal MediaSnapshot lastSnap;
        internal string musicNote;      // 현재 재생기로 보낼 수 없을 때의 설명
        internal string startupNote;    // 처음 켤 때만 줄 안내
        internal double snapWidth;
        internal bool forceLock;        // 검증용: 라이선스 잠금 화면 강제 표시
        internal readonly Dictionary<string, string> fakeProblems = new Dictionary<string, string>();   // 검증용: 단축키 문제 표시 주입

        // 화면
        internal Grid rootGrid, mainView, shortcutsView, sheetLayer, lockView;
        Border sheetHost, toast, dropOverlay, noticeBar, offBar;
        TextBlock statusText, statusGlyph, toastText, countText;
        Button toastAction;
        Action toastDo;
        ToggleButton hotkeySwitch;
        internal WrapPanel padPanel;
        ScrollViewer padScroll;
        Border emptyState;
        Grid padsHost;
        Button pauseAllBtn, stopAllBtn;
        internal VolumeControl masterVolume;
        IInputElement focusBeforeSheet;
        internal readonly Dictionary<string, Pad> pads = new Dictionary<string, Pad>();
        bool building;
        double padItemWidth = 300;

        Action sheetClosed;

        // 음악 바 요소
        Border musicBand, monogram, noteRow;
        Grid musicGrid;
        TextBlock monoText, monoGlyph, appName, appState, songLine, noteText;
        StackPanel stateRow, targetBox, transport;
        Border stateLamp;
        Button prevBtn, toggleBtn, nextBtn, targetBtn;
        ContentControl musicKeys;
        bool narrowMusic;

        internal readonly Dictionary<string, RowProblem> rowProblems = new Dictionary<string, RowProblem>();
        readonly Dictionary<string, Border> problemHosts = new Dictionary<string, Border>();
        internal readonly Dictionary<string, KeyRecorder> recorders = new Dictionary<string, KeyRecorder>();
        string keepFocusAction;
        ScrollViewer shortcutsScroller;
        internal KeyRecorder editRecorder;
        internal Border editKeyProblem;
        internal string updateEvent;
        internal string startInfo;
        DispatcherTimer updateTimer;
        bool updateBusy;

        // ---------- 생성 ----------
        public DeckWindow(string mode, Settings preset = null, MusicController musicOverride = null)
        {
            // A null mode becomes empty, which leaves both testing and snap false; test mode gets
            // its own settings file so a self-test never overwrites the user's real one.
            Mode = mode ?? "";
            testing = Mode == "test";
            snap = Mode == "snap";
            settingsPath = Path.Combine(AppInfo.Root, testing ? "test-settings.xml" : "settings.xml");

            Title = AppInfo.Title;
            Width = 1000; Height = 740;
            MinWidth = 720; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.B("Paper");
            Foreground = Ui.B("Ink");
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
            FontSize = 15;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            try
            {
                string ico = Path.Combine(AppInfo.Root, "SoundDeck.ico");
                if (File.Exists(ico)) Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(ico));
            }
            catch { }

            // A preset still passes through Upgrade so it matches the current schema; test mode
            // starts with every action unbound and master volume 0.0, so nothing registers or
            // sounds during the self-test.
            if (preset != null)
            {
                settings = preset;
                SettingsStore.Upgrade(settings);
            }
            else if (testing)
            {
                settings = SettingsStore.Fresh();
                foreach (string a in Actions.All) settings.Set(a, KeyCombo.None);
                settings.Master = 0.0;
            }
            else LoadSettings();

            // The engine gets lambdas rather than values, so it reads settings.Clips and
            // settings.Master at call time and follows later edits without being rebuilt.
            engine = new SoundEngine(() => settings.Clips, () => settings.Master, c => ClipPath(c));
            engine.Changed += c => { UpdatePad(c); UpdateSoundButtons(); EnsureProgressTimer(); };
            engine.Failed += (c, msg) => SetStatus("‘" + c.Name + "’ 파일을 재생하지 못했어요. 편집에서 다른 파일을 골라 주세요.", "warn");

            // In test and snap modes the controller reads an empty snapshot and ignores every
            // command, so no real media app is touched.
            if (musicOverride != null) music = musicOverride;
            else if (testing || snap) music = new MusicController(() => Task.FromResult(new MediaSnapshot()), c => { });
            else { var ms = new WindowsMediaSource(); music = new MusicController(ms.ReadAsync, MediaKeys.Send); }

            BuildUi();

            AllowDrop = !snap;
            DragEnter += OnDrag; DragOver += OnDrag; DragLeave += OnDragLeave; Drop += OnDrop;
            KeyDown += OnWindowKey;
            // The window handle exists only after SourceInitialized, so the message hook and
            // HotkeyHost are created here; the hook is added before RegisterKeys so no WM_HOTKEY
            // message arrives unheard.
            SourceInitialized += delegate
            {
                handle = new WindowInteropHelper(this).Handle;
                source = HwndSource.FromHwnd(handle);
                source.AddHook(Hook);
                hotkeys = new HotkeyHost(handle);
                if (!snap) { RegisterKeys(); if (!testing) SetupTray(); }
            };
            StateChanged += delegate { if (WindowState == WindowState.Minimized && !snap) HideToTray(false); };
            // Closing only hides the window unless quitting is set, so the app keeps running in
            // the tray with its hotkeys live.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (!quitting) { e.Cancel = true; HideToTray(true); }
            };
            // Teardown releases hotkeys, audio and the tray icon; the icon is hidden before
            // Dispose so it does not linger in the notification area.
            Closed += delegate
            {
                if (hotkeys != null) hotkeys.Clear();
                engine.CloseAll();
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (source != null) source.RemoveHook(Hook);
                StopTimers();
                StopUpdateChecks();
            };
            // Timers run only while the window is visible; hiding to the tray stops them, and
            // showing the window again restarts them.
            IsVisibleChanged += delegate
            {
                if (IsVisible) StartTimers();
                else StopTimers();
            };

            if (testing) Loaded += delegate { RunSelfTests(); };
            // A startup warning outranks plain start info, so only one of the two messages
            // appears.
            if (!testing && !snap) Loaded += delegate
            {
                if (startupNote != null) SetStatus(startupNote, "warn");
                else if (startInfo != null) SetStatus(startInfo);
                SignalUpdated();
                RefreshMusic();
                StartUpdateChecks();
            };
        }

        // ---------- 저장/읽기 ----------
        void LoadSettings()
        {
            string diag;
            settings = SettingsStore.Read(settingsPath, out diag);
            // The file check comes after Read, and together with Upgrade's notes it decides
            // whether to write at once, so a first run or an upgraded schema is saved immediately.
            bool noFile = !File.Exists(settingsPath);
            List<string> notes = SettingsStore.Upgrade(settings);
            // Any diagnostic from Read means defaults are in use; the note waits until Loaded,
            // because the status bar does not exist yet.
            if (diag != null) startupNote = "저장된 설정을 읽지 못해 새로 시작했어요. 예전 파일은 settings.xml.unreadable 로 남겨 두었어요.";
            if (!testing && (notes.Count > 0 || noFile)) Save();
        }

        internal bool Save()
        {
            // Snap mode never writes to disk and reports success.
            if (snap) return true;
            try { SettingsStore.Write(settingsPath, settings); saveFailed = false; return true; }
            catch (Exception e)
            {
                // 저장 실패를 끝내 모르는 것이 가장 나쁘니까, 처음 한 번은 알려 준다.
                if (!saveFailed && !testing)
                    System.Windows.MessageBox.Show(this, "설정을 저장하지 못했어요. SoundDeck 폴더를 바탕화면이나 문서처럼 쓸 수 있는 곳으로 옮겨 주세요.\n\n" + e.Message, "SoundDeck");
                // saveFailed limits the message box to the first failure of a run; a later
                // successful save clears it, so a new failure is reported again.
                saveFailed = true;
                SetStatus("설정을 저장하지 못했어요.", "warn");
                return false;
            }
        }

        internal string ClipPath(Clip c)
        {
            // An empty File still yields a path, a fixed placeholder name under Audio, so callers
            // never receive null.
            if (string.IsNullOrEmpty(c.File)) return Path.Combine(AppInfo.Root, "Audio", "(없음)");
            if (Path.IsPathRooted(c.File)) return c.File;
            // Relative paths resolve against AppInfo.Root, e.g. "Audio\x.mp3" becomes
            // Root\Audio\x.mp3, so a copied folder keeps its clips.
            return Path.Combine(AppInfo.Root, c.File);
        }

        internal bool FileMissing(Clip c)
        {
            // Snap mode uses the literal "(missing)" as a marker and never touches the disk.
            if (snap) return c.File == "(missing)";
            return !File.Exists(ClipPath(c));
        }

        internal void RefreshPadsOnly()
        {
            foreach (Clip c in settings.Clips) UpdatePad(c);
        }

        // ---------- 단축키 ----------
        // 한 곳에서만 단축키를 등록/해제한다(잠금 화면·단축키 끄기·창 닫기가 같은 길을 쓴다).
        internal bool Locked { get { return License.Current() == LicenseState.Locked || forceLock; } }

        internal void RegisterKeys(bool rebuildShortcuts = true)
        {
            // Recording or a locked license clears every key; otherwise Apply gets all bindings,
            // the master on/off flag, the toggle action's id and a name lookup.
            if (hotkeys == null || snap) return;
            if (recording || Locked) hotkeys.Clear();
            else hotkeys.Apply(SettingsStore.AllBindings(settings), settings.HotkeysOn,
                "app.hotkeys", a => SettingsStore.NameOf(settings, a));
            // Every registration path also refreshes the UI, so problem markers follow the latest
            // registration result.
            RefreshAll(rebuildShortcuts);
        }

        // 키 입력을 받는 동안에는 끼어들던 키까지 전역 단축키가 가로채지 않도록 내려 둔다.
        internal void SuspendKeys(bool on, bool rebuildShortcuts = true)
        {
            // Turning recording off goes through RegisterKeys, so the lock and the on/off switch
            // are checked again instead of old keys simply being restored.
            recording = on;
            if (on) { if (hotkeys != null) hotkeys.Clear(); }
            else RegisterKeys(rebuildShortcuts);
        }

        internal string HotkeyProblem(string action)
        {
            string p;
            // Injected problems take priority over real registration problems, so verification can
            // show them on any row.
            if (fakeProblems.TryGetValue(action, out p)) return p;
            if (hotkeys != null && hotkeys.Problems.TryGetValue(action, out p)) return p;
            return null;
        }

        internal void SetHotkeysOn(bool on)
        {
            settings.HotkeysOn = on;
            Save(); RegisterKeys();
            SetStatus(on ? "단축키를 켰어요. 다른 창을 보고 있어도 돼요." : "단축키를 껐어요. 키보드는 평소처럼 써져요.");
        }

        IntPtr Hook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312, WM_SYSCOMMAND = 0x0112, SC_MASK = 0xFFF0, SC_KEYMENU = 0xF100;
            if (msg == WM_HOTKEY && hotkeys != null)
            {
                // For WM_HOTKEY, wParam carries the id given at registration; an id with no action
                // is left unhandled.
                string act = hotkeys.ActionFor(w.ToInt32());
                if (act != null) { Dispatch(act); handled = true; }
            }
            else if (msg == WM_SYSCOMMAND && recording && ((w.ToInt32() & SC_MASK) == SC_KEYMENU))
                handled = true;   // Ctrl+Alt 조합을 배정하려 할 때 삐 소리를 막는다
            // Zero is returned in every case; the handled flag alone decides whether WPF stops
            // processing.
            return IntPtr.Zero;
        }

        internal void Dispatch(string a)
        {
            switch (a)
            {
                case "music.toggle": ControlMusic(MusicCommand.Toggle); break;
                case "music.next": ControlMusic(MusicCommand.Next); break;
                case "music.prev": ControlMusic(MusicCommand.Previous); break;
                case "sounds.pauseAll": TogglePauseAll(); break;
                case "sounds.stopAll": StopAll(); break;
                case "app.hotkeys": SetHotkeysOn(!settings.HotkeysOn); break;
                case "app.show": ShowDeck(); break;
                default:
                    // Clip actions have no fixed case; the first five characters are dropped to
                    // get the clip id, and an id that no longer exists is ignored.
                    if (Actions.IsClip(a))
                    {
                        Clip c = settings.ClipById(a.Substring(5));
                        if (c != null) Trigger(c);
                    }
                    break;
            }
        }

        // ---------- 소리 ----------
        internal void Trigger(Clip c)
        {
            // Every engine result maps to one status line; Missing also refreshes the pad so it
            // shows the missing file state.
            switch (engine.Trigger(c))
            {
                case TriggerResult.Fresh: SetStatus("‘" + c.Name + "’ " + (c.Loop ? "반복 재생" : "재생")); break;
                case TriggerResult.Interrupted: SetStatus("‘" + c.Name + "’ 처음부터 다시 재생"); break;
                case TriggerResult.Stopped: SetStatus("‘" + c.Name + "’ 정지"); break;
                case TriggerResult.Missing: SetStatus("‘" + c.Name + "’ 파일을 찾을 수 없어요. 편집에서 다른 파일을 골라 주세요.", "warn"); UpdatePad(c); break;
                case TriggerResult.Failed: SetStatus("‘" + c.Name + "’ 재생하지 못했어요.", "warn"); break;
            }
        }

        internal void TogglePause(Clip c)
        {
            // The nullable result has three states: true paused, false resumed, and null nothing
            // to do, which leaves the status unchanged.
            bool? r = engine.TogglePause(c);
            if (r == true) SetStatus("‘" + c.Name + "’ 일시정지. 이어 재생을 누르면 멈춘 곳부터 나와요.");
            else if (r == false) SetStatus("‘" + c.Name + "’ 멈춘 곳부터 이어 재생");
        }

        internal void TogglePauseAll()
        {
            string r = engine.TogglePauseAll();
            // Any result other than "paused" or "resumed" is reported as nothing playing.
            SetStatus(r == "paused" ? "모든 소리를 일시정지했어요. 한 번 더 누르면 멈춘 곳부터 이어 나와요." : r == "resumed" ? "멈춘 소리를 모두 이어 재생해요." : "나오고 있는 소리가 없어요.");
            UpdateSoundButtons();
        }

        internal void StopAll()
        {
            engine.StopAll();
            SetStatus("모든 소리를 정지했어요.");
            UpdateSoundButtons();
        }

        // ---------- 음악 ----------
        internal void ControlMusic(MusicCommand cmd)
        {
            // The lock check comes first so that a locked app neither sends media keys nor queries
            // the player; RunMusic does the rest.
            if (Locked) { SetStatus("무료 체험이 끝났어요. 음악 조종을 하려면 구매해 주세요.", "warn"); return; }
            RunMusic(cmd);
        }

        internal void SetMusicTarget(string target, string name)
        {
            settings.MusicTarget = target;
            // A null name is stored as empty, but the status line uses the name as given.
            settings.MusicTargetName = name ?? "";
            musicNote = null;
            Save();
            SetStatus(target == "auto" ? "이제 지금 재생 중인 앱을 조종해요." : target == "media-key" ? "이제 미디어 키로 보내요." : "이제 ‘" + name + "’ 앱을 조종해요.");
            RefreshMusic();
        }

        // ---------- 추가/편집/삭제 ----------
        internal string CopyAudio(string file)
        {
            string dir = Path.Combine(AppInfo.Root, "Audio");
            Directory.CreateDirectory(dir);
            // A new GUID in "N" form (32 hex digits) plus the lowercased extension, e.g.
            // "Song.MP3" becomes "<hex>.mp3", so copies never collide and the source can be moved
            // or deleted.
            string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file).ToLowerInvariant();
            File.Copy(file, Path.Combine(AppInfo.Root, "Audio", name));
            // The relative path is what gets stored, and ClipPath resolves it again against the
            // root.
            return Path.Combine("Audio", name);
        }

        internal static bool IsAudio(string path)
        {
            // A null extension becomes empty before the lookup, so any path can be tested.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return AudioExt.Contains(ext);
        }

        internal List<Clip> AddPaths(IEnumerable<string> paths)
        {
            List<Clip> added = new List<Clip>();
            int notSound = 0, failed = 0;
            foreach (string p in paths)
            {
                // Non-audio and missing files are only counted, so one bad item does not stop the
                // batch.
                if (!IsAudio(p) || !File.Exists(p)) { notSound++; continue; }
                try
                {
                    Clip c = new Clip { Name = Path.GetFileNameWithoutExtension(p), Modifiers = 0, Loop = false, StopOnOtherStart = false, Volume = 0.8 };
                    // The default shortcut is chosen from the clip count before Add, so each new
                    // clip in a batch gets the next slot.
                    c.Combo = SettingsStore.DefaultForNew(settings, settings.Clips.Count);
                    c.File = CopyAudio(p);
                    settings.Clips.Add(c);
                    added.Add(c);
                }
                catch { failed++; }
            }
            // Save, key registration and the pad rebuild run once per batch, not once per file.
            if (added.Count > 0)
            {
                Save(); RegisterKeys(); RebuildPads();
            }
            // Example: two added and one rejected gives the two-clip line followed by the format
            // hint; the status is a warning only when nothing was added.
            string msg = added.Count == 1 ? "‘" + added[0].Name + "’ 소리를 추가했어요" + (added[0].Key != 0 ? "(단축키 " + added[0].Combo.Label + ")." : ". 단축키는 단축키 설정에서 정해 주세요.") :
                added.Count > 1 ? added.Count + "개 소리를 추가했어요." : "";
            if (notSound > 0) msg = (msg + " MP3, WAV, M4A, WMA 파일만 넣을 수 있어요.").Trim();
            if (failed > 0) msg = (msg + " " + failed + "개는 복사하지 못했어요.").Trim();
            if (msg.Length > 0) SetStatus(msg, added.Count == 0 ? "warn" : null);
            return added;
        }

        internal void AddFromDialog()
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Title = "소리 추가";
            d.Filter = "소리 파일 (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma";
            d.Multiselect = true;
            // Global hotkeys are suspended while the dialog is open so typing in it cannot fire
            // clips; finally restores them even if the dialog throws.
            SuspendKeys(true);
            bool? r;
            try { r = d.ShowDialog(this); }
            finally { SuspendKeys(false); }
            if (r != true) return;
            List<Clip> added = AddPaths(d.FileNames);
            // A single new clip opens its edit sheet at once; a batch does not.
            if (added.Count == 1) ShowEditSheet(added[0]);
        }

        internal void RemoveClip(Clip c)
        {
            // The index is kept for undo; a clip not in the list is ignored.
            int i = settings.Clips.IndexOf(c);
            if (i < 0) return;
            // The engine releases the clip before it leaves the list, so nothing keeps playing a
            // clip that has no pad.
            engine.Release(c);
            settings.Clips.Remove(c);
            Save(); RegisterKeys(); RebuildPads();
            ShowToast("‘" + c.Name + "’ 소리를 목록에서 뺐어요.", "되돌리기", delegate
            {
                // Undo is a no-op if the clip is already back, so a second click does nothing.
                if (settings.Clips.Contains(c)) return;
                // 되돌리는 사이에 같은 단축키를 새 소리가 가져갔다면 되돌아온 소리는 단축키 없이 돌아온다
                if (!c.Combo.IsNone && SettingsStore.UsedBy(settings, c.Combo, null).Any())
                    c.Combo = KeyCombo.None;
                // The list may have shrunk since removal; e.g. removed at 5 with 3 clips left, it
                // is reinserted at 3, the end.
                settings.Clips.Insert(Math.Min(i, settings.Clips.Count), c);
                Save(); RegisterKeys(); RebuildPads();
                SetStatus("‘" + c.Name + "’ 소리를 되돌렸어요.");
            });
        }

        // ---------- 마우스로 놓기 ----------
        void OnDrag(object sender, System.Windows.DragEventArgs e)
        {
            // Drops are refused while a sheet is open or the app is locked, and the overlay
            // appears only for file drops.
            bool ok = e.Data.GetDataPresent(DataFormats.FileDrop) && !SheetOpen && !Locked;
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (ok) ShowDrop(true);
        }

        void OnDragLeave(object sender, System.Windows.DragEventArgs e)
        {
            Point p = e.GetPosition(this);
            // DragLeave also fires when the pointer crosses child elements, so the overlay hides
            // only when the pointer is within one pixel of the window edge.
            if (p.X <= 1 || p.Y <= 1 || p.X >= ActualWidth - 1 || p.Y >= ActualHeight - 1) ShowDrop(false);
        }

        void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            ShowDrop(false);
            // The conditions are checked again at drop time because the state may have changed
            // since the drag began.
            if (SheetOpen || Locked || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) AddPaths(files);
        }

        void OnWindowKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Escape closes an open sheet first and leaves the shortcuts view only when no sheet
            // is open.
            if (SheetOpen) { CloseSheet(); e.Handled = true; }
            else if (shortcutsView.Visibility == Visibility.Visible) { ShowMain(); e.Handled = true; }
        }

        // ---------- 창 모양 ----------
        internal void SetStatus(string text, string kind = null)
        {
            // Calls made before the UI is built are silently dropped.
            if (statusText == null) return;
            statusText.Text = text ?? "";
            // 요약은 눈으로는 읽지만, 화면 읽기는 바뀐 것을 직접 말해야 한다
            statusText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            statusText.Foreground = Ui.B(kind == "warn" ? "Warn" : "Ink2");
            statusGlyph.Visibility = kind == "warn" ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                // A LiveRegionChanged event makes screen readers announce the new text; failures
                // are ignored so status updates never throw.
                AutomationPeer peer = UIElementAutomationPeer.FromElement(statusText) ?? UIElementAutomationPeer.CreatePeerForElement(statusText);
                if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
            catch { }
            if (tray != null)
            {
                string t = "SoundDeck · " + (text ?? "");
                // NotifyIcon text allows at most 63 characters, so longer text is cut to 62 plus
                // an ellipsis, e.g. 70 becomes 63.
                tray.Text = t.Length > 63 ? t.Substring(0, 62) + "…" : t;
            }
        }
    }
}

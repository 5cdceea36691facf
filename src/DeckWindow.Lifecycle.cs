/*
 * Runs the soundboard window's lifecycle and its now-playing music band. OnLoaded hooks the window
 * procedure, builds the hotkey host, registers keys and sets up the tray, except in snap and
 * testing modes. OnLoadedFinal then shows any startup note, reports that this version started,
 * reads the music app once and arms a single delayed update check. Closing becomes hiding unless
 * quitting is set, and OnClosed tears down hotkeys, audio, tray, hook and timers. RunMusic and
 * RefreshMusic each guard against overlapping runs with a flag, and both end in RenderMusic
 * drawing the band from one snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        // Ask for a newer version a moment after the window is up, then on MaybeUpdate's schedule.
        void StartUpdateChecks()
        {
            // Skipped in snap and testing modes. The null check keeps a second call from creating
            // a second timer, so at most one check is scheduled per window.
            if (testing || snap || updateTimer != null) return;

            updateTimer = new DispatcherTimer { Interval = Updater.FirstCheck };
            // The tick stops the timer while a check runs; MaybeUpdate re-arms it with
            // Updater.Every, or Updater.RetryAfterFail after a failed or refused check.
            updateTimer.Tick += delegate { updateTimer.Stop(); MaybeUpdate(); };
            updateTimer.Start();
        }

        void StopUpdateChecks()
        {
            // The field is not cleared, so a later StartUpdateChecks still sees the timer and will
            // not reschedule.
            if (updateTimer != null) updateTimer.Stop();
        }

        internal static string UpdateReadyText(string version)
        {
            return "새 판 " + Ko.Eul(version) + " 받아 두었어요. 다음에 켤 때 바뀌어요.";
        }

        void SignalUpdated()
        {
            // updateEvent is signalled once and then cleared, so calling this again does not
            // signal a second time.
            if (updateEvent != null)
            {
                Updater.SignalStarted(updateEvent);
                updateEvent = null;
            }

            var root = AppInfo.Root;
            var version = AppInfo.Version;
            // Root and version are copied to locals before the task starts, so the delegate
            // captures fixed values. ConfirmStarted is not awaited, and its outcome is never
            // observed.
            Task.Run(delegate { Updater.ConfirmStarted(root, version); });
        }

        static DateTime CurrentTime() { return DateTime.Now; }
        List<Clip> CurrentClips() { return settings.Clips; }
        double CurrentMaster() { return settings.Master; }
        /// <summary>
        /// A clip state change redraws that clip's pad and the shared sound buttons, then makes
        /// sure the progress timer is running.
        /// </summary>
        void OnClipChanged(Clip c) { UpdatePad(c); UpdateSoundButtons(); EnsureProgressTimer(); }
        void OnClipFailed(Clip c, string m) { SetStatus("‘" + c.Name + "’ 파일을 재생하지 못했어요. 편집에서 다른 파일을 골라 주세요.", "warn"); }
        static Task<MediaSnapshot> EmptyMedia() { return Task.FromResult(new MediaSnapshot()); }
        static void IgnoreMusic(MusicCommand c) { }
        // ----- Window events ------------------------------------------------------------------

        void OnLoaded(object sender, EventArgs e)
        {
            // The native handle only exists once the window is loaded. Hook is attached to its
            // message loop here and removed again in OnClosed.
            handle = new WindowInteropHelper(this).Handle;
            source = HwndSource.FromHwnd(handle);
            source.AddHook(Hook);

            hotkeys = new HotkeyHost(handle);

            // In snap mode no hotkeys are registered and no tray is made; testing mode registers
            // keys but skips the tray.
            if (!snap)
            {
                RegisterKeys(true);
                if (!testing) SetupTray();
            }
        }

        void OnStateChanged(object sender, EventArgs e)
        {
            // Minimized goes to the tray.

            if (WindowState == WindowState.Minimized && !snap) HideToTray(false);
        }

        void OnClosing(object s, CancelEventArgs e)
        {
            // Unless quitting is set, the close is cancelled and the window hides to the tray
            // instead, so OnClosed only runs on a real quit.
            if (!quitting) { e.Cancel = true; HideToTray(true); }
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Each resource is null-checked because OnLoaded and SetupTray may not have created it
            // in snap or testing mode.
            if (hotkeys != null) hotkeys.Clear();
            engine.CloseAll();
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
            if (source != null) source.RemoveHook(Hook);
            StopTimers();
            StopUpdateChecks();
        }

        void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Timers run only while the window is visible, so hiding to the tray stops all
            // polling.
            if (IsVisible) StartTimers();
            else StopTimers();
        }

        void OnSelfTest(object sender, RoutedEventArgs e) { RunSelfTests(); }

        void OnLoadedFinal(object sender, RoutedEventArgs e)
        {
            // A startup warning takes precedence over plain startup info; only one of them is
            // shown.
            if (startupNote != null)
            {
                SetStatus(startupNote, "warn");
            }
            else if (startInfo != null)
            {
                SetStatus(startInfo, null);
            }
            SignalUpdated();
            // Not awaited: the first music read starts, and update checks are armed without
            // waiting for it.
            RefreshMusic();
            StartUpdateChecks();
        }

        static bool IsPassLine(string l) { return l.StartsWith("PASS"); }

        // ----- Private helpers ---------------------------------------------------------------

        void OnMasterChanged(double v)
        {
            settings.Master = v;
            engine.UpdateVolumes();
        }

        static string MediaApp(IMediaSession s) { return AppNames.Key(s.AppId); }

        static bool SessionPlaying(IMediaSession x) { return x.Status == "Playing"; }

        async void RunMusic(MusicCommand cmd)
        {
            // A command issued while another is in flight is dropped, not queued.
            if (musicBusy) return;
            musicBusy = true;
            SetMusicBusy(true);
            try
            {
                var result = await music.ExecuteAsync(settings.MusicTarget, settings.MusicTargetName, cmd);
                // musicNote keeps the message only when the command failed or changed nothing. For
                // example, Ok true and Unchanged true keeps the note and shows a warning.
                musicNote = result.Ok && !result.Unchanged ? null : result.Message;
                SetStatus(result.Message, result.Ok && !result.Unchanged ? null : "warn");
            }
            catch (Exception)
            {
                musicNote = "음악 앱을 조종하지 못했어요.";
                SetStatus(musicNote, "warn");
            }
            finally
            {
                musicBusy = false;
                SetMusicBusy(false);
            }

            // Gives the music app about 350 ms to apply the command before its state is read
            // again; snap and testing modes skip the wait.
            await Task.Delay(snap || testing ? 0 : 350);
            await RefreshMusic();
        }

        internal async Task RefreshMusic()
        {
            // Guards against overlap between timer ticks and refreshes started by RunMusic. A call
            // made while a read is running returns at once without rendering.
            if (polling) return;
            polling = true;
            try
            {
                var shot = await music.ReadAsync();
                lastSnap = shot;
                // Only the auto target feeds each snapshot to music.Observe; pinned and media-key
                // targets skip it.
                if (settings.MusicTarget == "auto") music.Observe(shot);
                await RenderMusic(shot);
            }
            catch { }
            finally
            {
                polling = false;
            }
        }

        async void OnMusicTimer(object sender, EventArgs e)
        {
            await RefreshMusic();
        }

        async Task RenderMusic(MediaSnapshot s)
        {
            if (musicBand == null) return;

            SetTargetLabel();
            var target = settings.MusicTarget;
            var mediaKey = target == "media-key";
            var pinned = MusicTargets.IsApp(target);
            // No session is picked in media-key mode or when there is no snapshot. Otherwise Pick
            // chooses from the snapshot by target, with music.LastAppKey passed along.
            var session = mediaKey || s == null ? null : MusicController.Pick(s, target, music.LastAppKey);

            string name;
            string state = null;
            var stateColor = "Ink2";
            string lamp = null;
            string initial = null;
            string title = null;
            string artist = null;
            string hint = null;
            var enabled = true;
            var playing = false;
            var warn = false;

            // Cases are tested in priority order: media key, unreadable snapshot, pinned app not
            // running, no app running, then a live session. Only the unreadable case sets warn,
            // and only the media-key and live-session cases keep the buttons enabled.
            if (mediaKey)
            {
                name = "미디어 키로 보내기";
                // The hint names an app only when a usable session's AppId equals CurrentAppId.
                var current = s == null || s.Unavailable
                    ? null
                    : MusicController.Usable(s).FirstOrDefault(x => x.AppId == s.CurrentAppId);
                hint = current != null
                    ? "지금은 ‘" + AppNames.Friendly(current.AppId) + "’ 앱으로 가요. 어느 앱이 받을지는 Windows 가 정해요."
                    : "어느 앱이 받을지는 Windows 가 정해요.";
                playing = current != null && current.Status == "Playing";
            }
            else if (s == null || s.Unavailable)
            {
                name = "음악 앱 목록을 읽을 수 없어요";
                hint = "[조종할 앱]에서 ‘미디어 키로 보내기’를 골라 주세요.";
                enabled = false;
                warn = true;
            }
            else if (session == null && pinned)
            {
                // Falls back to a generic label when no name was saved for the pinned app.
                name = string.IsNullOrEmpty(settings.MusicTargetName) ? "고른 앱" : settings.MusicTargetName;
                initial = Initial(name);
                state = "꺼져 있어요";
                stateColor = "Warn";
                lamp = "Ink3";
                hint = "앱을 켜고 곡을 한 번 틀면 조종할 수 있어요.";
                enabled = false;
            }
            else if (session == null)
            {
                name = "켜진 음악 앱이 없어요";
                hint = "Spotify, 유튜브, 멜론 같은 앱에서 곡을 한 번 틀면 여기에 나와요.";
                enabled = false;
            }
            else
            {
                name = AppNames.Friendly(session.AppId);
                initial = Initial(name);
                playing = session.Status == "Playing";
                state = StateText(session.Status);
                stateColor = playing ? "Air" : "Ink2";
                lamp = playing ? "Air" : "Ink3";

                string[] song = null;
                try
                {
                    // A failed title read is treated like a missing title, so the band shows the
                    // app's hint instead.
                    song = await session.ReadTitleAsync();
                }
                catch
                {
                    song = null;
                }

                // A title needs a non-empty first element, and a second element, if present, is
                // the artist. For example, {"Song","Band"} shows both, while {"","Band"} shows the
                // hint.
                if (song != null && !string.IsNullOrEmpty(song[0]))
                {
                    title = song[0];
                    artist = song.Length > 1 ? song[1] : null;
                }
                else
                {
                    hint = AppNames.Hint(AppNames.Key(session.AppId)) ?? "곡 정보가 없어요";
                }
            }

            appName.Text = name;
            appName.ToolTip = name;
            // When an initial exists, the letter is shown; otherwise a glyph is shown, chosen by
            // whether the target is the media key.
            if (initial != null)
            {
                monoText.Text = initial;
                monoText.Visibility = Visibility.Visible;
                monoGlyph.Visibility = Visibility.Collapsed;
            }
            else
            {
                monoText.Visibility = Visibility.Collapsed;
                monoGlyph.Visibility = Visibility.Visible;
                monoGlyph.Text = mediaKey ? "\uE765" : "\uE8D6";
            }

            stateRow.Visibility = state == null ? Visibility.Collapsed : Visibility.Visible;
            appState.Text = state ?? "";
            appState.Foreground = Ui.B(stateColor);
            stateLamp.Visibility = lamp == null ? Visibility.Collapsed : Visibility.Visible;
            if (lamp != null) stateLamp.Background = Ui.B(lamp);

            // The song line is rebuilt on every render, so old runs never pile up.
            songLine.Inlines.Clear();
            if (title != null)
            {
                songLine.Inlines.Add(new Run(title) { Foreground = Ui.B("Ink") });
                if (!string.IsNullOrEmpty(artist))
                {
                    songLine.Inlines.Add(new Run("   " + artist) { Foreground = Ui.B("Ink2") });
                }
                songLine.ToolTip = title + (string.IsNullOrEmpty(artist) ? "" : " / " + artist);
            }
            else
            {
                songLine.Inlines.Add(new Run(hint ?? "") { Foreground = Ui.B(warn ? "Warn" : "Ink2") });
                songLine.ToolTip = hint;
            }

            // The accessible name joins app, state and title, leaving out whichever of the last
            // two are null.
            AutomationProperties.SetName(musicBand,
                "음악 앱: " + name + (state == null ? "" : ", " + state) + (title == null ? "" : ", " + title));
            // Previous, next and play/pause are always enabled or disabled together.
            prevBtn.IsEnabled = nextBtn.IsEnabled = toggleBtn.IsEnabled = enabled;
            // The toggle offers pause while music is playing and play otherwise.
            Ui.SetGlyph(toggleBtn, playing ? "\uE769" : "\uE768", playing ? "음악 일시정지" : "음악 재생");
            RenderMusicKeys();
        }

        static readonly string[] AudioExt = { ".mp3", ".wav", ".wma", ".m4a" };

        /// <summary>
        /// Groups the controls built for one clip's pad together with that clip, so an update for
        /// the clip can reach every part of its pad.
        /// </summary>
        internal sealed class Pad
        {
            public Clip Clip;
            public Border Root;
            public Button Play, Pause, Edit;
            public ContentControl Keys;
            public TextBlock Name, Kind, KindGlyph;
            public StackPanel StatusRow;
            public Border Track;
            public Border Fill;
            public VolumeControl Volume;
        }

        internal sealed class RowProblem
        {
            public string Text;
            public string MoveFrom;
            public KeyCombo Combo;
        }

        // A stand-in for the update server, so every network path runs without the network.
        sealed class MemoryWeb : IUpdateWeb
        {
            /// <summary>
            /// Files maps each URL to its response bytes. Asked records every requested URL in
            /// order, including ones that are not found.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<string> Asked = new List<string>();

            public byte[] Get(string url, int max)
            {
                Asked.Add(url);
                byte[] data;
                // Get returns null for an unknown URL but throws UpdateRefused when the data
                // exceeds max. The limit is inclusive, so data exactly max bytes long passes.
                if (!Files.TryGetValue(url, out data)) return null;
                if (data.Length > max) throw new UpdateRefused("파일이 너무 커요");
                return data;
            }

            public void Download(string url, string file, long max)
            {
                Asked.Add(url);
                byte[] data;
                // Download instead throws WebException for an unknown URL. It writes the bytes to
                // file only after the size check passes.
                if (!Files.TryGetValue(url, out data)) throw new System.Net.WebException("404");
                if (data.Length > max) throw new UpdateRefused("묶음이 알림보다 커요");
                System.IO.File.WriteAllBytes(file, data);
            }
        }
    }
}

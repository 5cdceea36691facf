/*
 * Starts the app. It picks a mode from the command-line flags and sends update commands straight
 * to UpdateTools. Every other mode takes a per-mode named mutex, so only one copy of each mode
 * runs. In normal mode it first cleans up and applies a waiting update, then launches the new copy
 * and rolls back if that copy does not confirm within 60 seconds. RunApp then either runs a
 * snapshot or media-list job and exits, or shows DeckWindow while polling the reveal event that a
 * second launch sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;

namespace SoundDeck
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Flags are checked in this order, so with both --self-test and --snapshot the mode is
            // "test"; any other arguments leave "" for the normal app.
            string mode = args.Contains("--self-test") ? "test"
                        : args.Contains("--snapshot") ? "snap"
                        : args.Contains("--media-list") ? "list"
                        : args.Contains("--update-check") ? "upd"
                        : args.Contains("--verify-update") ? "verify" : "";
            // 업데이트 명령은 GUI·단일 실행 뮤텍스와 무관 — 먼저 갈라진다.
            if (mode == "upd" || mode == "verify") return UpdateTools.Run(mode, args);
            // Each mode gets its own mutex and event names; for example, --snapshot gives the
            // suffix "_snap", so a test run can exist beside the normal app.
            string suffix = mode == "" ? "" : "_" + mode;
            // Only normal mode looks for an update confirmation argument; when one is found, the
            // update steps below are skipped and Acquire waits for the mutex instead of giving up.
            string okEvent = mode == "" ? Updater.OkEventArg(args) : null;

            Mutex mutex; EventWaitHandle reveal;
            if (!Acquire(suffix, okEvent != null, out mutex, out reveal))
                return 0;                   // 이미 켜져 있어 앞으로 올리고 끝낸다

            try
            {
                string warn = null, info = null;
                if (mode == "" && okEvent == null)
                {
                    // 정리 → 새 판으로 바꾸기.
                    Updater.CleanupAtStart(AppInfo.Root, AppInfo.Version);
                    // Cleanup must run before Apply; a non-null result means a new copy was put in
                    // place, and when wroteMarker is set the warning comes from ManualFixText.
                    bool wroteMarker;
                    var applied = Updater.Apply(AppInfo.Root, AppInfo.Version, EntryExe(),
                                                Updater.TrustedKeys(), out _, out wroteMarker);
                    if (wroteMarker) warn = Updater.ManualFixText(AppInfo.Root);

                    if (applied != null)
                    {
                        ReleaseAll(ref mutex, ref reveal);      // 새 판이 자리를 쓰게
                        // Returning here still runs the finally block, which finds both handles
                        // already null and does nothing.
                        if (Updater.LaunchAndConfirm(applied, TimeSpan.FromSeconds(60)))
                            return 0;                           // 새 판이 맡았다
                        bool rolledBack = Updater.Rollback(applied);
                        Updater.MarkFailed(applied.Dir);
                        // This waits because the mutex was released for the launched copy before
                        // the launch; if another copy still holds it after about 15 seconds, that
                        // copy is brought forward and this one exits.
                        if (!Acquire(suffix, true, out mutex, out reveal)) return 0;
                        // A failed rollback replaces the rollback message with the ManualFixText
                        // warning.
                        warn = rolledBack
                            ? "새 판 " + Ko.Eul(applied.Version) + " 켜지 못해 지금 판으로 켰어요."
                            : Updater.ManualFixText(AppInfo.Root);
                    }
                }
                if (okEvent != null)
                    info = "새 판 " + Ko.Euro(AppInfo.Version) + " 바뀌었어요.";
                return RunApp(mode, args, reveal, okEvent, warn, info);
            }
            finally { ReleaseAll(ref mutex, ref reveal); }
        }

        static string EntryExe()
        {
            // Any failure reading the location gives null, which is passed to Apply as it is.
            try { return Assembly.GetEntryAssembly().Location; } catch { return null; }
        }

        /// <summary>
        /// Tries to create and own the named mutex; with wait it retries every 200 ms for up to 76
        /// attempts (about 15 seconds), otherwise it tries once. Returns true with both handles
        /// held, or false after signalling the running copy's reveal event.
        /// </summary>
        static bool Acquire(string suffix, bool wait, out Mutex mutex, out EventWaitHandle reveal)
        {
            reveal = null;
            for (int i = 0; ; i++)
            {
                bool first;
                // Ownership is requested at creation but granted only when first is true; an
                // existing mutex is disposed without being owned.
                mutex = new Mutex(true, @"Local\SoundDeckPortable_v1" + suffix, out first);
                if (first)
                {
                    reveal = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                 @"Local\SoundDeckPortable_Show" + suffix);
                    return true;
                }
                mutex.Dispose(); mutex = null;
                if (!wait || i >= 75) break;
                Thread.Sleep(200);
            }
            // Errors while opening or setting the event are ignored, so a failed signal still ends
            // in false.
            try { using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset,
                                 @"Local\SoundDeckPortable_Show" + suffix)) ev.Set(); }
            catch { }
            return false;
        }

        static void ReleaseAll(ref Mutex mutex, ref EventWaitHandle reveal)
        {
            // Both references are nulled, so a second call does nothing.
            if (reveal != null) { try { reveal.Dispose(); } catch { } reveal = null; }
            if (mutex != null)
            {
                // ReleaseMutex throws if this thread does not own the mutex; the error is
                // swallowed so that Dispose still runs.
                try { mutex.ReleaseMutex(); } catch { }
                try { mutex.Dispose(); } catch { }
                mutex = null;
            }
        }

        // ────────────────── 상화면 ──────────────────
        static int RunApp(string mode, string[] args, EventWaitHandle reveal,
                          string okEvent, string warn, string info)
        {
            var app = new Application();
            app.Resources = Theme.Load();
            app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // app.
                e.Handled = true;
                if (mode != "")
                {
                    try
                    {
                        // Only snapshot mode writes to snapshot-error.txt; test and list modes
                        // both append to self-test-result.txt, and in these modes no dialog is
                        // shown.
                        File.AppendAllText(Path.Combine(AppInfo.Root,
                            mode == "snap" ? "snapshot-error.txt" : "self-test-result.txt"),
                            "FAIL unhandled " + e.Exception + Environment.NewLine);
                    }
                    catch { }
                    return;
                }
                MessageBox.Show("문제가 생겨 하던 일을 끝내지 못했어요. 같은 일이 또 생기면 SoundDeck 을 껐다 켜 주세요.\n\n(자세히: " + e.Exception.Message + ")", "SoundDeck");
            };

            if (mode == "snap")
            {
                // Explicit shutdown keeps Run from ending when windows open and close before
                // Snapshot.Run returns; Shutdown is called once it finishes or fails.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                app.Startup += delegate
                {
                    try
                    {
                        int i = Array.IndexOf(args, "--snapshot");
                        // The argument after --snapshot is the output folder, so "--snapshot out"
                        // gives "out"; when the flag comes last, the snapshots folder under Root
                        // is used.
                        string dir = i + 1 < args.Length ? args[i + 1] : Path.Combine(AppInfo.Root, "snapshots");
                        Snapshot.Run(dir);
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(Path.Combine(AppInfo.Root, "snapshot-error.txt"), ex.ToString());
                    }
                    app.Shutdown();
                };
                app.Run();
                return 0;
            }
            if (mode == "list")
            {
                int i = Array.IndexOf(args, "--media-list");
                string file = i + 1 < args.Length ? args[i + 1] : Path.Combine(AppInfo.Root, "media-list.txt");
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The handler is async, so Shutdown waits for Write to finish; a failure
                // overwrites the list file with the error text.
                app.Startup += async delegate
                {
                    try
                    {
                        await MediaList.Write(file);
                    }
                    catch (Exception ex)
                    {
                        try { File.WriteAllText(file, "ERR " + ex); } catch { }
                    }
                    app.Shutdown();
                };
                app.Run();
                return 0;
            }

            // Test mode also reaches this point and runs the normal window.
            var deck = new DeckWindow(mode, null, null);
            deck.updateEvent = okEvent;
            // A note the window has already set keeps priority over the update warning.
            if (warn != null && deck.startupNote == null) deck.startupNote = warn;
            if (info != null) deck.startInfo = info;
            // 뒤늦게 온 켜기 신호를 받는다 — 다시 창을 띄우지 않는다.
            var revealTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // WaitOne(0) only polls, and the auto-reset event clears when it succeeds, so each
            // signal from another launch causes one ShowDeck.
            revealTimer.Tick += delegate { if (reveal.WaitOne(0)) deck.ShowDeck(); };
            revealTimer.Start();
            // Run blocks until the app shuts down and returns its exit code, which Main passes on.
            int code = app.Run(deck);
            revealTimer.Stop();
            return code;
        }
    }

    /// <summary>지금 들리는 앱 목록을 파일에 적는다 — 상주하지 않는다.</summary>
    public static class MediaList
    {
        /// <summary>
        /// Reads the sessions once and overwrites the file; the header carries a timestamp to the
        /// minute.
        /// </summary>
        public static async Task Write(string file)
        {
            var s = await new WindowsMediaSource().ReadAsync();
            var lines = new List<string> {
                "SoundDeck 2.1.0 음악 앱 목록 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            // An unavailable source only adds this note; the remaining lines are still written.
            if (s.Unavailable) lines.Add("이 Windows 에서는 미디어 세션을 읽을 수 없어요.");
            lines.Add("Windows 가 고른 앱: " + (s.CurrentAppId ?? "(없음)"));
            foreach (var se in s.Sessions)
                lines.Add("- " + se.AppId + " → " + AppNames.Friendly(se.AppId)
                          + " (열쇠 " + AppNames.Key(se.AppId) + ", " + se.Status + ")");
            // The header lines always come first, so an empty session list shows up as this
            // placeholder line.
            if (s.Sessions.Count == 0) lines.Add("(켜진 음악 앱 없음)");
            File.WriteAllLines(file, lines);
        }
    }
}

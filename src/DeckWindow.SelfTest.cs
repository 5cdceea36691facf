/*
 * Runs the app's built-in self-test and turns it into a report file and an exit code. RunSelfTests
 * calls each test group in turn and gives every group the same check callback, which appends a
 * PASS or FAIL line and counts failures. RunMusicTests drives music controllers built from
 * FakeMedia and FakeSession. It checks which session receives each command and what message comes
 * back, then points the window's music field at a fake to test what the music panel shows. While
 * the tests run, the master setting is set to 0 and the music target, shell-name hook and
 * controller are swapped out; the music tests put the last three back when they finish.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Automation;

namespace SoundDeck
{
    /// <summary>자체 시험.</summary>
    public partial class DeckWindow
    {
        async void RunSelfTests()
        {
            var lines = new List<string>();
            int fails = 0; string outFile = Path.Combine(AppInfo.Root, "self-test-result.txt");
            // Only the PASS/FAIL prefix matters later, because the header counts passes by
            // matching the "PASS" prefix.
            Action<bool, string> check = (ok, name) => { lines.Add((ok ? "PASS " : "FAIL ") + name); if (!ok) fails++; };
            try
            {
                settings.Master = 0;            // 출력이 섞이지 않게 0으로 두고 시험한다
                // The groups run strictly in sequence, so an exception in any group skips every
                // group after it and is recorded as a single failure by the catch below.
                RunModelTests(check); RunMigrationTests(check, lines); RunRuleTests(check); RunUpdateTests(check, lines); await RunMusicTests(check); RunHotkeyTests(check, lines); RunUiTests(check);
                await TestPlayback(check);
                await TestPause(check);
                await TestOverlapAndVolume(check);
                RunTrayTests(check);
            }
            catch (Exception ex) { lines.Add("FAIL " + ex); fails++; }
            // The header is inserted at index 0 only after all results are in, so its counts are
            // final; for example, 40 PASS lines and 2 failures produce "통과 40 / 실패 2".
            lines.Insert(0, $"SoundDeck 2.1.0 자체 시험 {DateTime.Now:yyyy-MM-dd HH:mm:ss} — 통과 {lines.Count(l => l.StartsWith("PASS"))} / 실패 {fails}");
            File.WriteAllLines(outFile, lines);
            // The exit code is 0 only when nothing failed, including an exception caught above;
            // any failure gives 1. It is set before the window closes, because closing the last
            // window starts a shutdown with code 0 that a later Shutdown call cannot change.
            Application.Current.Shutdown(fails == 0 ? 0 : 1);
            quitting = true;
            Close();
        }

        async Task RunMusicTests(Action<bool, string> check)
        {
            // ① 앱 이름 — 같은 프로그램(설치판·스토어판)은 같게, 브라우저는 구분해서.
            check(AppNames.Friendly("Spotify.exe") == "Spotify"
                  && AppNames.Key("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify") == "spotify"
                  && AppNames.Key("Spotify.exe") == "spotify",
                  "Spotify: 설치판·스토어판을 같은 앱으로");
            check(AppNames.Friendly("whale.exe") == "웨일 브라우저" && AppNames.Friendly("chrome.exe") == "크롬 브라우저"
                  && AppNames.Friendly("msedge.exe") == "엣지 브라우저" && AppNames.Friendly("308046B0AF4A39CB") == "파이어폭스",
                  "브라우저 이름(유튜브·유튜브 뮤직 웹)");
            check(AppNames.Friendly("com.github.th-ch.youtube-music") == "유튜브 뮤직" && AppNames.Key("MelOn.exe") == "melon"
                  && AppNames.Friendly("Bugs.exe") == "벅스" && AppNames.Friendly("geniePlayer.exe") == "지니" && AppNames.Friendly("FLO.exe") == "FLO",
                  "음악 앱 이름(유튜브 뮤직 앱·멜론·벅스·지니·FLO)");
            // 브라우저가 고정 창 하나로 띄운 웹 앱(PWA)은 브라우저 앱이 아니라 그 웹 앱이다.
            var savedShell = AppNames.ShellName;                  // 시험 끝나면 되돌린다(자동 시험이 읽는 이름표가 바뀌지 않게)
            // The hook returns a shell name only for ids containing "_crx_" and null for every
            // other id, so only the web-app id below gets a name from it.
            AppNames.ShellName = id => id.Contains("_crx_") ? "YouTube Music" : null;
            check(AppNames.Friendly("Chrome._crx_testapp01") == "유튜브 뮤직", "설치한 웹 앱(PWA)은 Windows 앱 이름으로");
            AppNames.ShellName = savedShell;
            // ② 조종 — 자동: 지금 재생 중인 앱을 멈추고, 다시 누르면 되살린다.
            var media = new FakeMedia();
            var spotify = new FakeSession("Spotify.exe", "Paused");
            var browser = new FakeSession("whale.exe", "Playing");
            var self = new FakeSession("SoundDeck.exe", "Playing");
            media.Sessions.Add(spotify); media.Sessions.Add(browser); media.Sessions.Add(self);
            // Current marks the session the OS picked; the checks below expect a playing session
            // to win over it.
            media.Current = "Spotify.exe";                                   // OS 가 고른 앱
            var mc = media.Controller();
            var first = await mc.ExecuteAsync("auto", "", MusicCommand.Toggle);           // 지금 재생 중인 웨일을 멈춤
            check(first.Ok && browser.Calls.Count == 1 && spotify.Calls.Count == 0 && self.Calls.Count == 0, "자동: 지금 재생 중인 앱(웨일)을 멈춤 · Windows 가 고른 앱(Spotify)보다 먼저");
            var second = await mc.ExecuteAsync("auto", "", MusicCommand.Toggle);          // 다시 누르면 웨일을 다시 튼다
            // Two toggles leave the browser Playing, so the fake session flips its status on each
            // call unless Flip is turned off.
            check(second.Ok && browser.Calls.Count == 2 && spotify.Calls.Count == 0 && browser.Status == "Playing", "자동: 다시 누르면 방금 멈춘 앱(웨일)을 다시 틂");
            browser.Status = "Paused";
            // A fresh controller has no memory of the app it last paused, so with every session
            // paused the command should fall to Current.
            var empty = media.Controller();
            await empty.ExecuteAsync("auto", "", MusicCommand.Next);                      // 아무도 재생 중이 아니고 기억도 없으면 Windows 가 고른 앱
            check(spotify.Calls.Count == 1 && spotify.Calls[0] == MusicCommand.Next, "자동: 모두 멈춰 있고 기억이 없으면 Windows 가 고른 앱");
            // Counts are cleared here, so the later checks expecting exactly one spotify call
            // refer to the call made on the next line.
            spotify.Calls.Clear(); browser.Calls.Clear();
            browser.Status = "Playing"; spotify.Status = "Paused"; // 고른 앱을 지정하면 그 앱만 — 브라우저가 재생 중이어도 안 건드림
            var chosen = await mc.ExecuteAsync("app:spotify", "Spotify", MusicCommand.Toggle);
            check(chosen.Ok && spotify.Calls.Count == 1 && browser.Calls.Count == 0, "고른 앱(Spotify)만 조종 · 브라우저가 재생 중이어도 안 건드림");
            var off = await mc.ExecuteAsync("app:melon", "멜론", MusicCommand.Toggle);    // 고른 앱이 꺼져 있으면 다른 앱에 보내지 않는다
            check(!off.Ok && off.Message.Contains("꺼져 있어요") && browser.Calls.Count == 0 && spotify.Calls.Count == 1, "고른 앱이 꺼져 있으면 다른 앱에 보내지 않고 알림");
            self.Calls.Clear();
            // Here the only session is the app's own, and the controller must refuse rather than
            // fall back to it.
            var single = new FakeMedia(); single.Sessions.Add(self);
            var guard = await single.Controller().ExecuteAsync("auto", "", MusicCommand.Toggle);  // SoundDeck 자기 소리는 건드리지 않음
            check(!guard.Ok && self.Calls.Count == 0, "SoundDeck 자기 소리는 음악 단축키로 건드리지 않음");
            // ② 미디어 키로 보내기(media-key): 앱에 직접 보내지 않고 재생 키를 보낸다 — 가짜 보내기로 시험
            var sent = await mc.ExecuteAsync("media-key", "", MusicCommand.Toggle);   // PC 전체가 듣는 키 — 앱에 직접 보내지 않음
            // MediaKeys records each key sent, and the first one must cast to 0. The spotify count
            // stays at 1, which proves nothing went to the app directly.
            check(sent.Ok && media.MediaKeys.Count == 1 && (int)media.MediaKeys[0] == 0
                  && spotify.Calls.Count == 1 && sent.Message.Contains("Windows"), "미디어 키로 보내기: 앱에 직접 보내지 않고 재생 키를 보냄(가짜 보내기로 시험)");
            spotify.Result = false;                            // 앱이 거절한 것처럼
            var rejected = await mc.ExecuteAsync("app:spotify", "Spotify", MusicCommand.Next);
            check(!rejected.Ok && rejected.Message.Contains("받지 않았어요"), "앱이 명령을 거절하면 됐다고 하지 않음");
            // With Hang set the fake never answers. The 4500 ms bound gives 1.5 s of slack over
            // the expected 3-second timeout.
            spotify.Result = true; spotify.Hang = true;      // 앱이 대답하지 않음 — 판을 막지 않고 3초 뒤 알림
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var silent = await mc.ExecuteAsync("app:spotify", "Spotify", MusicCommand.Next);
            check(!silent.Ok && silent.Message.Contains("대답하지") && sw.ElapsedMilliseconds < 4500, "앱이 대답하지 않으면 3초 뒤 알림");
            // ③ 확인 — 보냈는데 바뀐 게 없으면 그렇게 알린다
            spotify.Hang = false; spotify.Flip = false;
            // Flip is off, so the status cannot change, and the shorter confirm delay keeps this
            // check fast while still reporting Unchanged.
            mc.ConfirmDelayMs = 50;
            var unchanged = await mc.ExecuteAsync("app:spotify", "Spotify", MusicCommand.Toggle);
            check(unchanged.Ok && unchanged.Unchanged && unchanged.Message.Contains("그대로"), "보냈는데 재생 상태가 안 바뀌면 그대로라고 알림");
            // Unavailable simulates a session list that cannot be read at all, which is different
            // from an empty list (tested next).
            var blocked = new FakeMedia { Unavailable = true };   // 목록을 끝내 못 읽음(예: AppLocker)
            var unreadable = await blocked.Controller().ExecuteAsync("auto", "", MusicCommand.Toggle);
            check(!unreadable.Ok && unreadable.Message.Contains("미디어 키"), "음악 앱 목록을 못 읽으면 미디어 키를 권함");
            var silentMedia = await new FakeMedia().Controller().ExecuteAsync("auto", "", MusicCommand.Toggle);
            check(!silentMedia.Ok && silentMedia.Message.Contains("켜진 음악 앱이 없어요"), "켜진 음악 앱이 없으면 알림");

            // ③ 칸: 앱 이름과 상태
            var media2 = new FakeMedia();
            var playing = new FakeSession("Spotify.exe", "Playing") { Title = "시험 곡", Artist = "시험 가수" };
            media2.Sessions.Add(playing);
            var savedMusic = music;
            var savedTarget = settings.MusicTarget; var savedTargetName = settings.MusicTargetName;
            // RefreshMusic reads the window's music field, so it is pointed at the fake here and
            // put back at the end.
            music = media2.Controller();
            settings.MusicTarget = "auto";
            await RefreshMusic();
            check(appName.Text == "Spotify" && appState.Text == "재생 중", "음악 칸: 앱 이름과 재생 상태");
            SetMusicTarget("app:melon", "멜론");                            // 고른 앱이 꺼져 있으면 꺼져 있어요
            await RefreshMusic();
            check(appName.Text == "멜론" && appState.Text == "꺼져 있어요" && !toggleBtn.IsEnabled, "음악 칸: 고른 앱이 꺼져 있으면 꺼져 있어요");
            SetMusicTarget("media-key", "");                               // 미디어 키로 보내기 — 보내는 칸
            await RefreshMusic();
            // In media-key mode the toggle stays enabled even though no session is targeted.
            check(appName.Text == "미디어 키로 보내기" && toggleBtn.IsEnabled, "음악 칸: 미디어 키로 보내기");
            // The settings are put back directly because the SetMusicTarget calls above changed
            // the user's target and name.
            settings.MusicTarget = savedTarget; settings.MusicTargetName = savedTargetName;  // 되돌린다
            music = savedMusic;
        }

        /// <summary>세션이 조종을 받아들여 상태가 바뀔 때까지 기다린다(새 세션은 늦게 들어올 수 있다).</summary>
        async Task WaitUntil(Func<bool> done, int tries = 30)
        {
            // Polls every 100 ms and stops as soon as done returns true, so the default 30 tries
            // wait at most about 3 seconds. It does not report whether the condition was ever met.
            for (int i = 0; i < tries && !done(); i++) await Task.Delay(100);
        }
    }
}

/*
 * Builds the sheet for choosing which music app the play/pause shortcut and button control, and
 * runs the background update check. The picker works from the last media snapshot. It shows an
 * Auto row, one row per running app grouped by app key, a row for a saved app that is no longer
 * running, and a media-key row. Each row is compared with settings.MusicTarget to mark the current
 * choice. The update check runs off the UI thread, guarded by updateBusy. It then rearms
 * updateTimer, sooner when the check failed or was refused.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        internal async Task OpenMusicPicker()
        {
            // Works from the cached lastSnap rather than reading again. The refresh button
            // rebuilds the whole sheet by calling this method again.
            var snap = lastSnap;
            var outer = new StackPanel();
            outer.Children.Add(SheetHead("조종할 음악 앱", CloseSheet));
            var toggle = settings.Get("music.toggle");
            // The sentence names the toggle shortcut only when one is set.
            var how = toggle.IsNone ? "위의 재생 단추"
                : "음악 재생 / 정지 단축키(" + toggle.Label + ")와 위의 재생 단추";
            outer.Children.Add(Ui.T(how + "가 고른 앱을 조종해요.", 14, "Ink2"));

            var body = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            var target = settings.MusicTarget;
            body.Children.Add(PickRow(MusicTargets.Auto, "", null,
                ChoiceText("자동", "재생 중인 앱을 조종해요. 다 멈춰 있으면 마지막에 조종한 앱이에요."),
                target == MusicTargets.Auto, "자동"));

            var listHead = Ui.T("지금 켜진 음악 앱", 13, "Ink2", true);
            listHead.Margin = new Thickness(2, 16, 0, 8);
            body.Children.Add(listHead);
            var usable = MusicController.Usable(snap);
            // Sessions from the same app share one key from AppNames.Key, so an app with several
            // sessions yields a single row.
            var groups = usable.GroupBy(s => AppNames.Key(s.AppId)).ToList();
            bool usedMatch = false;
            foreach (var group in groups)
            {
                // The row describes a playing session if the group has one, otherwise the group's
                // first session.
                var first = group.FirstOrDefault(s => s.Status == "Playing") ?? group.First();
                var key = group.Key;
                var named = AppNames.Friendly(first.AppId);
                string[] info = null;
                // A failed title read is ignored and treated like missing song info.
                try { info = await first.ReadTitleAsync(); } catch { }
                string line;
                // With no title, the row falls back to the app's hint or a fixed "no song info"
                // text. The artist is appended after three spaces only when present, e.g.
                // {"Song","Band"} gives "Song   Band".
                if (info == null || String.IsNullOrEmpty(info[0]))
                {
                    line = AppNames.Hint(key) ?? "곡 정보가 없어요";
                }
                else
                {
                    line = info[0] +
                        ((info.Length > 1 && !String.IsNullOrEmpty(info[1])) ? "   " + info[1] : "");
                }
                var st = StateText(first.Status);
                var highlight = target == MusicTargets.ForApp(key);
                // usedMatch records whether the saved target matched a running app, so the
                // fallback row below is added only when it did not.
                if (highlight) usedMatch = true;
                body.Children.Add(PickRow(MusicTargets.ForApp(key), named, Initial(named),
                    AppChoice(named, st, first.Status == "Playing" ? "Air" : "Ink2", line),
                    highlight, named + ", " + st));
            }

            // A saved app target whose app isn't running still gets a selected row marked as off,
            // so the choice stays visible. It shows the saved display name, or a generic label if
            // none is saved.
            if (MusicTargets.IsApp(target) && !usedMatch)
            {
                var named = String.IsNullOrEmpty(settings.MusicTargetName) ? "고른 앱" : settings.MusicTargetName;
                body.Children.Add(PickRow(target, named, Initial(named),
                    AppChoice(named, "꺼져 있어요", "Warn", "켜면 다시 이 앱을 조종해요"), true, named + ", 꺼져 있어요"));
            }

            // With no running apps, an explanatory box appears. Its text depends on whether the
            // snapshot said the list is unavailable, and a null snapshot gets the "no apps
            // running" text.
            if (groups.Count == 0)
            {
                var empty = new Border { Background = Ui.B("Wall"), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8) };
                empty.Child = Ui.T(snap != null && snap.Unavailable
                    ? "이 Windows 에서는 음악 앱 목록을 읽을 수 없어요. 아래 ‘미디어 키로 보내기’를 써 주세요."
                    : "지금 켜진 음악 앱이 없어요. 음악 앱에서 곡을 한 번 틀면 여기에 나와요.",
                    14, "Ink2");
                body.Children.Add(empty);
            }

            var keyHead = Ui.T("목록에 없는 앱", 13, "Ink2", true);
            keyHead.Margin = new Thickness(2, 16, 0, 8);
            body.Children.Add(keyHead);
            body.Children.Add(PickRow(MusicTargets.MediaKey, "", null,
                ChoiceText("미디어 키로 보내기", "키보드의 재생 단추를 누른 것과 같아요. 받을 앱은 Windows 가 정해요.\n위에 안 나오는 앱(멜론, 벅스 PC 앱 등)은 이걸로 해 보세요."),
                target == MusicTargets.MediaKey, "미디어 키로 보내기"));

            // The list's height is capped at the window height minus 215, but never below 240;
            // e.g. a 600-high window gives 385, and a 400-high one gives 240. ActualHeight is 0
            // before layout, so Height is used then.
            var scroll = new ScrollViewer
            {
                Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                MaxHeight = Math.Max(240, (ActualHeight > 0 ? ActualHeight : Height) - 215),
            };
            outer.Children.Add(scroll);

            var foot = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
            var refresh = Ui.Btn("목록 다시 읽기", "BtnQuiet", () => OpenMusicPicker(), "\uE72C");
            refresh.Margin = new Thickness(-10, 0, 0, 0);
            DockPanel.SetDock(refresh, Dock.Left);
            foot.Children.Add(refresh);
            var close = Ui.Btn("닫기", null, CloseSheet);
            DockPanel.SetDock(close, Dock.Right);
            foot.Children.Add(close);
            outer.Children.Add(foot);

            ShowSheet(outer, 540);
        }

        private async void MaybeUpdate()
        {
            // Only one check runs at a time, and none starts once the app is quitting.
            if (updateBusy || quitting) return;
            updateBusy = true;
            CheckOutcome result = null;
            try
            {
                var root = AppInfo.Root;
                var ver = AppInfo.Version;
                // The check runs on a worker thread. Any exception leaves result null, which
                // counts as a failure below.
                result = await Task.Run(() => Updater.SafeCheck(root, ver));
            }
            catch { result = null; }
            updateBusy = false;
            // quitting is tested again after the await because closing may have begun meanwhile.
            // In that case the timer is not restarted.
            if (quitting) return;
            // Both "ready" and "already" put the update-ready text in the status bar, but only
            // when a version came back.
            if (result != null && (result.Kind == "ready" || result.Kind == "already"))
                if (result.Version != null) SetStatus(UpdateReadyText(result.Version));
            // A null result, "failed" or "refused" reschedules after Updater.RetryAfterFail. Any
            // other kind waits the full Updater.Every.
            bool concluded = result != null && result.Kind != "failed" && result.Kind != "refused";
            updateTimer.Interval = concluded ? Updater.Every : Updater.RetryAfterFail;
            updateTimer.Start();
        }
    }
}

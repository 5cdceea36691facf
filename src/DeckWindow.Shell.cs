/*
 * Builds the frame of the deck window that the other DeckWindow files fill: the root grid with the
 * main view, the shortcuts page, the lock screen, the sheet layer and the toast. The main view has
 * six rows: header, bands, music band, sounds header, pads and footer; rows 2, 4 and 5 come from
 * BuildMusicBand, BuildPadsArea and BuildFooter. The file also keeps the two bands and the
 * pause-all and stop-all buttons in step, runs the progress and music timers while the window is
 * visible, and owns the tray icon that the window hides into.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        void BuildUi()
        {
            // building keeps the volume controls made below from saving their starting values.
            building = true;
            rootGrid = new Grid();
            Content = rootGrid;

            // Row 4, the pads, takes the height the other rows leave.
            mainView = new Grid { Margin = new Thickness(24, 18, 24, 14) };
            for (int i = 0; i < 6; i++)
                mainView.RowDefinitions.Add(new RowDefinition { Height = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            rootGrid.Children.Add(mainView);

            // 0: the title, then the shortcuts switch, the shortcuts page and adding sounds. The
            // right-docked buttons are added first, so the title fills what is left.
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var add = Ui.Btn("소리 추가", "BtnPrimary", AddFromDialog, "\uE710");
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);
            var keys = Ui.Btn("단축키 설정", "BtnQuiet", ShowShortcuts, "\uE765");
            keys.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(keys, Dock.Right);
            head.Children.Add(keys);
            // RefreshAll sets the switch's state, text and tooltip; a click has already flipped
            // IsChecked when it arrives here.
            hotkeySwitch = new ToggleButton { MinHeight = 36, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 0) };
            hotkeySwitch.Click += delegate { SetHotkeysOn(hotkeySwitch.IsChecked == true); };
            DockPanel.SetDock(hotkeySwitch, Dock.Right);
            head.Children.Add(hotkeySwitch);
            var title = Ui.T("SoundDeck", 22, "Ink", true);
            title.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
            head.Children.Add(title);
            mainView.Children.Add(head);

            // 1: the licence notice and the shortcuts-off band; RefreshBands shows or hides them.
            var bands = new StackPanel();
            Grid.SetRow(bands, 1);
            noticeBar = Ui.Band("\uE946", "2027년 1월 1일부터는 먼치킨 이용권이 있어야 SoundDeck 을 쓸 수 있어요.",
                "info", out DockPanel noticeRow);
            var hide = Ui.Btn("다시 보지 않기", "BtnQuiet", delegate { settings.NoticeHidden = true; Save(); RefreshBands(); });
            DockPanel.SetDock(hide, Dock.Right);
            noticeRow.Children.Add(hide);
            noticeRow.Children.Add((TextBlock)noticeRow.Tag);
            noticeBar.Margin = new Thickness(0, 0, 0, 10);
            bands.Children.Add(noticeBar);
            offBar = Ui.Band("\uE7BA", "단축키가 꺼져 있어요. 소리와 음악은 화면의 단추로만 조종돼요.",
                "warn", out DockPanel offRow);
            var on = Ui.Btn("단축키 켜기", "BtnQuiet", delegate { SetHotkeysOn(true); });
            DockPanel.SetDock(on, Dock.Right);
            offRow.Children.Add(on);
            offRow.Children.Add((TextBlock)offRow.Tag);
            offBar.Margin = new Thickness(0, 0, 0, 10);
            bands.Children.Add(offBar);
            mainView.Children.Add(bands);

            BuildMusicBand();

            // 3: the sounds heading with its count, pause-all and stop-all.
            var soundsHead = new DockPanel { Margin = new Thickness(0, 20, 0, 10) };
            Grid.SetRow(soundsHead, 3);
            stopAllBtn = Ui.Btn("모두 정지", null, StopAll, "\uE71A");
            DockPanel.SetDock(stopAllBtn, Dock.Right);
            soundsHead.Children.Add(stopAllBtn);
            pauseAllBtn = Ui.Btn("모두 일시정지", null, TogglePauseAll, "\uE769");
            pauseAllBtn.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(pauseAllBtn, Dock.Right);
            soundsHead.Children.Add(pauseAllBtn);
            var headingRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var soundsTitle = Ui.T("소리", 17, "Ink", true);
            AutomationProperties.SetHeadingLevel(soundsTitle, AutomationHeadingLevel.Level2);
            headingRow.Children.Add(soundsTitle);
            countText = Ui.T("", 14, "Ink2");
            countText.Margin = new Thickness(8, 0, 0, 0);
            countText.VerticalAlignment = VerticalAlignment.Center;
            headingRow.Children.Add(countText);
            soundsHead.Children.Add(headingRow);
            mainView.Children.Add(soundsHead);

            BuildPadsArea();
            BuildFooter();

            // BuildShortcutsPage fills this page each time it is shown.
            shortcutsView = new Grid { Visibility = Visibility.Collapsed };
            rootGrid.Children.Add(shortcutsView);
            lockView = BuildLockView();
            rootGrid.Children.Add(lockView);

            // A dimmed layer over everything holds the open sheet; Tab cycles inside it, so focus
            // cannot wander to the view underneath.
            sheetLayer = new Grid { Visibility = Visibility.Collapsed };
            sheetLayer.Children.Add(new Border { Background = Ui.B("Ink"), Opacity = 0.3 });
            sheetHost = new Border { Background = Ui.B("Card"), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24, 20, 24, 20), Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sheetLayer.Children.Add(sheetHost);
            KeyboardNavigation.SetTabNavigation(sheetLayer, KeyboardNavigationMode.Cycle);
            rootGrid.Children.Add(sheetLayer);

            // The toast's button hides the toast before running its action, so an action that
            // shows a new toast keeps it.
            toastText = Ui.T("", 14, "Paper");
            toastText.VerticalAlignment = VerticalAlignment.Center;
            toastAction = Ui.Btn("", "BtnLink", delegate
            {
                Action act = toastDo;
                toastDo = null;
                HideToast();
                if (act != null) act();
            });
            toastAction.Foreground = Ui.B("AccentSoft");
            toastAction.Margin = new Thickness(12, 0, 0, 0);
            var toastRow = new DockPanel();
            DockPanel.SetDock(toastAction, Dock.Right);
            toastRow.Children.Add(toastAction);
            toastRow.Children.Add(toastText);
            toast = new Border { Child = toastRow, Background = Ui.B("Ink"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 6, 8, 6), MaxWidth = 560, Margin = new Thickness(24, 0, 24, 64),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed };
            rootGrid.Children.Add(toast);

            RebuildPads();
            RefreshAll();
            building = false;
        }

        void RefreshBands()
        {
            noticeBar.Visibility = License.ShowNotice(Now(), settings.NoticeHidden) ? Visibility.Visible : Visibility.Collapsed;
            offBar.Visibility = settings.HotkeysOn ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void UpdateSoundButtons()
        {
            if (pauseAllBtn == null) return;
            // Both buttons work only while something plays or is paused; with only paused sounds
            // left, pause-all offers to resume them.
            bool resume = engine.Playing.Count == 0 && engine.Paused.Count > 0;
            pauseAllBtn.IsEnabled = stopAllBtn.IsEnabled = engine.AnyActive;
            string text = resume ? "모두 이어 재생" : "모두 일시정지";
            pauseAllBtn.Content = Ui.Label(resume ? "\uE768" : "\uE769", text);
            AutomationProperties.SetName(pauseAllBtn, text);
        }

        // ---------- Timers ----------
        void EnsureProgressTimer()
        {
            // Runs only while something plays and the window shows; the tick stops it once nothing
            // plays, and StopTimers stops it when the window hides.
            if (engine.Playing.Count == 0 || !IsVisible) return;
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                progressTimer.Tick += delegate
                {
                    UpdateProgress();
                    if (engine.Playing.Count == 0) progressTimer.Stop();
                };
            }
            progressTimer.Start();
        }

        void StartTimers()
        {
            if (musicTimer == null)
            {
                musicTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                musicTimer.Tick += OnMusicTimer;
            }
            musicTimer.Start();
            EnsureProgressTimer();
        }

        void StopTimers()
        {
            if (musicTimer != null) musicTimer.Stop();
            if (progressTimer != null) progressTimer.Stop();
        }

        // ---------- Tray ----------
        void SetupTray()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("창 열기", null, delegate { ShowDeck(); });
            trayHotkeys = new Forms.ToolStripMenuItem("단축키 켜기", null, delegate { SetHotkeysOn(!settings.HotkeysOn); });
            menu.Items.Add(trayHotkeys);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("끝내기", null, delegate { quitting = true; Close(); });
            // The check mark is read each time the menu opens, so it follows every other way of
            // switching shortcuts.
            menu.Opening += delegate { trayHotkeys.Checked = settings.HotkeysOn; };

            tray = new Forms.NotifyIcon { Text = "SoundDeck", ContextMenuStrip = menu };
            string ico = Path.Combine(AppInfo.Root, "SoundDeck.ico");
            try { tray.Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Application; }
            catch { tray.Icon = System.Drawing.SystemIcons.Application; }
            tray.DoubleClick += delegate { ShowDeck(); };
            // Shown only once it has an icon, because an icon-less NotifyIcon does not appear.
            tray.Visible = true;
        }

        // Hiding keeps the hotkeys registered. The balloon explains that once per run; there is
        // no tray in test and snap modes, so nothing pops up there.
        void HideToTray(bool closing)
        {
            Hide();
            if (tray == null || balloonShown) return;
            balloonShown = true;
            tray.ShowBalloonTip(4000, "SoundDeck", (closing ? "창을 닫아도" : "창을 내려도")
                + " SoundDeck 은 알림 영역에서 계속 켜져 있어요. 단축키도 그대로 돼요."
                + " 끝내려면 아이콘을 오른쪽 단추로 눌러 [끝내기]를 골라 주세요.",
                Forms.ToolTipIcon.None);
        }

        internal void ShowDeck()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }
}

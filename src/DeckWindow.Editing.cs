/*
 * Builds two code-made WPF screens: the sheet that edits one clip and the page that lists every
 * shortcut. The edit sheet keeps its unsaved choices (new file, new key, and an action whose key
 * must be taken away) in locals captured by the button and recorder handlers, so nothing on the
 * clip changes until Save runs and Cancel simply drops them. Global keys are suspended while the
 * file dialog is open or a key recorder is listening, so pressing keys there does not trigger
 * shortcuts. The shortcuts page is torn down and rebuilt as a whole by BuildShortcutsPage, which
 * keeps the scroll position and can put focus back on one action's recorder.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        internal void ShowEditSheet(Clip c)
        {
            // A clip that is no longer in the list gets no sheet.
            if (!settings.Clips.Contains(c)) return;
            // Staged edits: the chosen source file, the action whose key this clip will take over,
            // and the key combo to store on Save.
            string pendingFile = null;
            string moveFrom = null;
            KeyCombo pending = c.Combo;
            var panel = new StackPanel();
            panel.Children.Add(SheetHead("소리 편집", CloseSheet));

            panel.Children.Add(FieldLabel("이름", 10));
            var name = new TextBox { Text = c.Name };
            AutomationProperties.SetName(name, "소리 이름");
            panel.Children.Add(name);
            // Empty host; setting its Child shows a message under the field and clearing it hides
            // the message.
            var nameProblem = new Border();
            panel.Children.Add(nameProblem);

            panel.Children.Add(FieldLabel("파일", 18));
            var fileRow = new DockPanel { LastChildFill = true };
            var fileText = Ui.Line(FileDescription(c), 14, "Ink2", false);
            fileText.VerticalAlignment = VerticalAlignment.Center;
            var fileProblem = new Border();
            var pick = Ui.Btn("다른 파일 고르기", null, delegate
            {
                var dlg = new OpenFileDialog
                {
                    Title = "소리 파일 고르기",
                    Filter = "소리 파일 (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma",
                };
                // If keys are already suspended by a listening recorder, the dialog leaves them
                // alone, so closing it cannot turn shortcuts back on mid-recording; the finally
                // resumes them even if ShowDialog throws.
                bool wasRecording = recording;
                if (!wasRecording) SuspendKeys(true, true);
                bool? ok;
                try { ok = dlg.ShowDialog(this); }
                finally { if (!wasRecording) SuspendKeys(false, true); }
                // Only an explicit OK stages the file; a cancelled dialog keeps any file picked
                // earlier.
                if (ok == true)
                {
                    pendingFile = dlg.FileName;
                    fileText.Text = "새 파일: " + Path.GetFileName(dlg.FileName);
                    fileText.ToolTip = dlg.FileName;
                    // A newly picked file replaces the missing-file warning.
                    fileProblem.Child = null;
                }
            }, "\uE8E5");
            pick.Margin = new Thickness(12, 0, 0, 0);
            // The button is docked right and added before the text, so LastChildFill gives the
            // file text the rest of the row.
            DockPanel.SetDock(pick, Dock.Right);
            fileRow.Children.Add(pick);
            fileRow.Children.Add(fileText);
            panel.Children.Add(fileRow);
            if (FileMissing(c))
                fileProblem.Child = ProblemLine(
                    "파일을 찾을 수 없어요. 다른 파일을 골라 주세요.", null);
            panel.Children.Add(fileProblem);

            panel.Children.Add(FieldLabel("재생 방식", 18));
            var kindRow = new UniformGrid { Columns = 2 };
            // The group name includes the clip id, so these two buttons group only with each other
            // and not with other radio groups in the window.
            var effect = new RadioButton
            {
                Style = Ui.S("Choice"),
                GroupName = "kind" + c.Id,
                IsChecked = !c.Loop,
                Margin = new Thickness(0, 0, 6, 0),
                Content = ChoiceText("효과음", "누르면 처음부터 한 번 나와요"),
            };
            var loop = new RadioButton
            {
                Style = Ui.S("Choice"),
                GroupName = "kind" + c.Id,
                IsChecked = c.Loop,
                Margin = new Thickness(6, 0, 0, 0),
                Content = ChoiceText("반복", "배경 음악처럼 계속 나와요. 다시 누르면 멈춰요"),
            };
            AutomationProperties.SetName(effect, "효과음");
            AutomationProperties.SetName(loop, "반복");
            kindRow.Children.Add(effect);
            kindRow.Children.Add(loop);
            panel.Children.Add(kindRow);

            var stop = new CheckBox
            {
                IsChecked = c.StopOnOtherStart,
                Margin = new Thickness(0, 16, 0, 0),
                Content = ChoiceText("다른 소리가 나오면 이 소리 멈추기",
                    "끄면 다른 소리와 함께 나와요"),
            };
            AutomationProperties.SetName(stop, "다른 소리가 나오면 이 소리 멈추기");
            panel.Children.Add(stop);

            panel.Children.Add(FieldLabel("단축키", 18));
            var keyRow = new StackPanel { Orientation = Orientation.Horizontal };
            var rec = new KeyRecorder(Actions.ClipAction(c), pending, c.Name);
            var keyProblem = new Border();
            rec.Problem = (r, msg) => keyProblem.Child = ProblemLine(msg, null);
            // Starting to listen clears the old key message, and global keys stay suspended for as
            // long as the recorder listens.
            rec.ListeningChanged = delegate(bool on)
            {
                if (on) keyProblem.Child = null;
                SuspendKeys(on, true);
            };
            // Returning false rejects the combo and leaves pending unchanged. moveFrom is reset on
            // every commit, so only the latest accepted combo's conflict is acted on. Example: if
            // k is already used by "music.next", moveFrom becomes "music.next" and Save later sets
            // that action to none. A key held by another program is refused outright, and None
            // skips both checks.
            rec.Commit = delegate(KeyRecorder r, KeyCombo k)
            {
                moveFrom = null;
                keyProblem.Child = null;
                if (!k.IsNone)
                {
                    // This clip's own action is excluded, and only the first other user found is
                    // taken over.
                    string other = SettingsStore.UsedBy(settings, k, Actions.ClipAction(c)).FirstOrDefault();
                    if (other != null)
                    {
                        moveFrom = other;
                        keyProblem.Child = ProblemLine("‘"
                            + SettingsStore.NameOf(settings, other)
                            + "’ 단축키와 겹쳐요. 저장하면 그쪽 단축키는 없음이 돼요.", null);
                    }
                    else if (!SystemFree(k))
                    {
                        keyProblem.Child = ProblemLine("다른 프로그램이 이 키("
                            + k.Label + ")를 쓰고 있어요. 다른 키를 골라 주세요.", null);
                        return false;
                    }
                }
                pending = k;
                return true;
            };
            keyRow.Children.Add(rec);
            // Passes None to the recorder rather than setting pending here.
            var none = Ui.Btn("없음", null, delegate { rec.Finish(KeyCombo.None); }, null);
            none.Margin = new Thickness(8, 0, 0, 0);
            AutomationProperties.SetName(none, "단축키 없애기");
            keyRow.Children.Add(none);
            panel.Children.Add(keyRow);
            // Shows a problem already known for this clip's key when the sheet opens. It stays
            // until listening starts or a combo is committed.
            string heldBack = HotkeyProblem(Actions.ClipAction(c));
            if (heldBack != null) keyProblem.Child = ProblemLine(heldBack, null);
            panel.Children.Add(keyProblem);

            var buttonRow = new DockPanel { Margin = new Thickness(0, 26, 0, 0) };
            buttonRow.LastChildFill = false;
            var remove = Ui.Btn("목록에서 빼기", "BtnDanger", delegate
            {
                // The sheet is closed before the clip is removed.
                CloseSheet();
                RemoveClip(c);
            }, "\uE74D");
            remove.Margin = new Thickness(-10, 0, 0, 0);
            DockPanel.SetDock(remove, Dock.Left);
            buttonRow.Children.Add(remove);
            var save = Ui.Btn("저장", "BtnPrimary", delegate
            {
                // Checks run before any change, so an empty name or a failed copy leaves the clip
                // exactly as it was.
                string newName = (name.Text ?? "").Trim();
                if (newName.Length == 0)
                {
                    nameProblem.Child = ProblemLine("이름을 넣어 주세요.", null);
                    name.Focus();
                    return;
                }
                string newFile = null;
                if (pendingFile != null)
                    try
                    {
                        // The audio is copied first. Only after that succeeds is the engine's hold
                        // on the old clip released, the new path stored and the clip's old error
                        // dropped.
                        newFile = CopyAudio(pendingFile);
                        engine.Release(c);
                        c.File = newFile;
                        engine.Errors.Remove(c.Id);
                    }
                    catch (Exception ex)
                    {
                        fileProblem.Child = ProblemLine("파일을 복사하지 못했어요. " + ex.Message, null);
                        return;
                    }
                c.Name = newName;
                c.Loop = loop.IsChecked == true;
                c.StopOnOtherStart = stop.IsChecked == true;
                // The conflicting action loses its key before this clip takes it, and Save stores
                // both changes together.
                if (moveFrom != null) SettingsStore.SetCombo(settings, moveFrom, KeyCombo.None);
                c.Combo = pending;
                Save();
                CloseSheet();
                // Keys are registered again after saving and closing, so the new combos take
                // effect and the key taken from the other action is freed.
                RegisterKeys(true);
                RebuildPads();
                SetStatus("‘" + c.Name + "’ 저장했어요.", null);
            }, "\uE73E");
            save.MinWidth = 88;
            DockPanel.SetDock(save, Dock.Right);
            buttonRow.Children.Add(save);
            // Cancel only closes the sheet; the staged file and key are dropped with it.
            var cancel = Ui.Btn("취소", null, CloseSheet, null);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(cancel, Dock.Right);
            buttonRow.Children.Add(cancel);
            panel.Children.Add(buttonRow);
            // 이름 칸에서 Enter 를 누르면 저장한다
            name.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Raising Click on the save button runs the same validation as clicking it.
                // Handled stops the Enter key from being processed further.
                if (e.Key == Key.Return)
                {
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    e.Handled = true;
                }
            };

            ShowSheet(panel, 540, null);
            // Focus is deferred to Input priority so it runs after the sheet is shown. It is
            // skipped when snap is set.
            if (!snap)
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    name.Focus();
                    name.SelectAll();
                }), DispatcherPriority.Input);
            // Kept on the window so other members can reach the open sheet's recorder and its
            // message host.
            editRecorder = rec;
            editKeyProblem = keyProblem;
        }

        /// <summary>
        /// The label is the file's extension in capitals without the dot, or a generic word if
        /// there is none, plus the size of the copied file. For 1,572,864 bytes the size is "1.5
        /// MB". For 300 bytes, 300/1024 is 0 and is raised to "1 KB". If the file is missing or
        /// cannot be read, the size is left out.
        /// </summary>
        string FileDescription(Clip c)
        {
            string ext = (Path.GetExtension(c.File ?? "") ?? "").TrimStart('.').ToUpperInvariant();
            if (ext.Length == 0) ext = "소리";
            try
            {
                var info = new FileInfo(ClipPath(c));
                if (info.Exists)
                    return "복사해 둔 " + ext + " 파일 ("
                        + (info.Length >= 1048576
                            ? (info.Length / 1048576.0).ToString("0.0") + " MB"
                            : Math.Max(1L, info.Length / 1024) + " KB") + ")";
            }
            catch { }
            return "복사해 둔 " + ext + " 파일";
        }

        /// <summary>
        /// Two-line content for a choice: a bold title and a smaller line under it.
        /// </summary>
        static FrameworkElement ChoiceText(string title, string sub)
        {
            var box = new StackPanel();
            box.Children.Add(Ui.T(title, 15, "Ink", true));
            var s = Ui.T(sub, 13, "Ink2", false);
            s.Margin = new Thickness(0, 3, 0, 0);
            box.Children.Add(s);
            return box;
        }

        /// <summary>
        /// Row content for a music app: a square tile with the name's initial, then the name with a
        /// state badge, and a detail line below.
        /// </summary>
        FrameworkElement AppChoice(string name, string state, string stateBrush, string line)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = Ui.B("Wall"),
                BorderBrush = Ui.B("Hair"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            mark.Child = Ui.T(Initial(name), 15, "Ink", true);
            ((TextBlock)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)mark.Child).VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(mark);
            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(Ui.T(name, 15, "Ink", true));
            var badge = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The lamp appears only for the "Air" state brush; every other state is text only.
            if (stateBrush == "Air") badge.Children.Add(Ui.Lamp("Air", 8));
            badge.Children.Add(Ui.T(state, 13, stateBrush, true));
            head.Children.Add(badge);
            text.Children.Add(head);
            var line1 = Ui.Line(line, 13, "Ink2", false);
            line1.Margin = new Thickness(0, 3, 0, 0);
            // The tooltip repeats the full detail line.
            line1.ToolTip = line;
            text.Children.Add(line1);
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// All rows share the "musicTarget" group, so one target stays checked. Clicking a row
        /// applies that target and closes the sheet right away.
        /// </summary>
        RadioButton PickRow(string target, string name, string mono, FrameworkElement content,
                            bool chosen, string a11y)
        {
            var row = new RadioButton
            {
                Style = Ui.S("Choice"), GroupName = "musicTarget", IsChecked = chosen,
                Content = content, Margin = new Thickness(0, 0, 0, 8),
            };
            AutomationProperties.SetName(row, a11y);
            row.Click += delegate
            {
                SetMusicTarget(target, name);
                CloseSheet();
            };
            return row;
        }


        internal void ShowShortcuts()
        {
            // Any open sheet is closed and old row messages are cleared before the main view is
            // swapped for the shortcuts view.
            CloseSheet();
            rowProblems.Clear();
            mainView.Visibility = Visibility.Collapsed;
            shortcutsView.Visibility = Visibility.Visible;
            // With null, the build falls back to any stored keepFocusAction.
            BuildShortcutsPage(null);
            if (!snap)
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    shortcutsView.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }), DispatcherPriority.Input);
        }

        internal void ShowMain()
        {
            // Leaving the page while a recorder is listening turns global keys back on; otherwise
            // they would stay suspended.
            if (recording) SuspendKeys(false, true);
            shortcutsView.Visibility = Visibility.Collapsed;
            mainView.Visibility = Visibility.Visible;
            rowProblems.Clear();
            RefreshAll(true);
        }

        /// <summary>
        /// Rebuilds the whole page. The problemHosts and recorders maps are cleared because every
        /// row is recreated.
        /// </summary>
        internal void BuildShortcutsPage(string focusAction = null)
        {
            // The offset is read from the old scroller before a new one replaces it, and it is
            // restored at the end of the build.
            double offset = shortcutsScroller == null ? 0 : shortcutsScroller.VerticalOffset;
            if (focusAction == null) focusAction = keepFocusAction;
            // keepFocusAction is used up here, so it applies to one build only.
            keepFocusAction = null;
            shortcutsView.Children.Clear();
            problemHosts.Clear();
            recorders.Clear();

            var page = new DockPanel { Margin = new Thickness(24, 18, 24, 16) };
            shortcutsView.Children.Add(page);

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            head.LastChildFill = true;
            var back = Ui.Btn("돌아가기", "BtnQuiet", ShowMain, "\uE72B");
            back.Margin = new Thickness(-10, 0, 8, 0);
            DockPanel.SetDock(back, Dock.Left);
            head.Children.Add(back);
            // The right-docked button is added before the heading so the heading fills the space
            // between the two buttons.
            var resetAll = Ui.Btn("모두 기본값으로", null, ResetAllShortcuts, "\uE7A7");
            DockPanel.SetDock(resetAll, Dock.Right);
            head.Children.Add(resetAll);
            var heading = Ui.T("단축키 설정", 22, "Ink", true);
            heading.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
            head.Children.Add(heading);
            // Header and guide are docked to the top. The scroller is added last, so it fills the
            // remaining height.
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);

            var guide = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            guide.Children.Add(Ui.T("바꿀 칸을 누르고, 쓰고 싶은 키를 함께 누르세요.", 15, "Ink", false));
            var how = Ui.T("Ctrl 이나 Alt 와 함께 누르는 키, 또는 F1~F11 을 쓸 수 있어요. "
                + "지우려면 [없음]을 누르세요.", 13, "Ink2", false);
            how.Margin = new Thickness(0, 4, 0, 0);
            guide.Children.Add(how);
            if (!settings.HotkeysOn)
            {
                // The band returns its row through the out parameter, and the message text in that
                // row's Tag is added to the row here.
                var band = Ui.Band("\uE7BA", "단축키가 꺼져 있어요. 여기서 바꾼 키는 단축키를 켜면 돼요.",
                    "warn", out DockPanel row);
                row.Children.Add((TextBlock)row.Tag);
                band.Margin = new Thickness(0, 12, 0, 0);
                band.Padding = new Thickness(14, 9, 14, 9);
                guide.Children.Add(band);
            }
            DockPanel.SetDock(guide, Dock.Top);
            page.Children.Add(guide);

            var rows = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
            // The scroller itself is not focusable, so Tab moves straight into the rows.
            shortcutsScroller = new ScrollViewer { Content = rows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false };
            page.Children.Add(shortcutsScroller);

            rows.Children.Add(Group("음악"));
            // "auto" and "media-key" get fixed descriptions; any other value shows the stored app
            // name.
            string target = settings.MusicTarget == "auto" ? "자동(지금 재생 중인 앱)"
                : settings.MusicTarget == "media-key" ? "미디어 키"
                : settings.MusicTargetName;
            rows.Children.Add(Row("music.toggle", "재생 / 정지", "조종할 앱: " + target));
            rows.Children.Add(Row("music.next", "다음 곡", null));
            rows.Children.Add(Row("music.prev", "이전 곡", null));

            rows.Children.Add(Group("모든 소리"));
            rows.Children.Add(Row("sounds.pauseAll", "일시정지 / 이어 재생",
                "한 번 누르면 멈추고, 다시 누르면 멈춘 곳부터 나와요"));
            rows.Children.Add(Row("sounds.stopAll", "정지", null));

            rows.Children.Add(Group("SoundDeck"));
            rows.Children.Add(Row("app.hotkeys", "단축키 켜기 / 끄기", "단축키를 꺼도 이 키는 남아 있어요"));
            rows.Children.Add(Row("app.show", "창 열기", "알림 영역에 숨어 있을 때 창을 열어요"));

            rows.Children.Add(Group(settings.Clips.Count == 0 ? "소리" : "소리 " + settings.Clips.Count + "개"));
            if (settings.Clips.Count == 0)
            {
                var none = Ui.T("소리를 추가하면 여기에 나와요.", 14, "Ink2", false);
                none.Margin = new Thickness(0, 4, 0, 0);
                rows.Children.Add(none);
            }
            // Clips from index 10 onward (the 11th clip and later) are marked as having no default
            // shortcut. For example, i = 10 gets the note.
            for (int i = 0; i < settings.Clips.Count; i++)
            {
                Clip c = settings.Clips[i];
                rows.Children.Add(Row(Actions.ClipAction(c), c.Name,
                    (c.Loop ? "반복" : "효과음") + (i >= 10 ? ", 기본 단축키 없음(11번째부터)" : "")));
            }

            shortcutsScroller.ScrollToVerticalOffset(offset);
            // Focus is restored only if a recorder was built for that action, and it waits until
            // the page is laid out.
            if (focusAction != null && !snap)
            {
                KeyRecorder r;
                if (recorders.TryGetValue(focusAction, out r))
                    Dispatcher.BeginInvoke(new Action(delegate { r.Focus(); }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Section heading marked as level 2 for screen readers, under the page's level 1 title.
        /// </summary>
        static FrameworkElement Group(string title)
        {
            var t = Ui.T(title, 14, "Ink2", true);
            t.Margin = new Thickness(0, 18, 0, 4);
            AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
            return t;
        }
    }
}

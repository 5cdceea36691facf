/*
 * Builds the sound-card area of the deck window and keeps it in step with the clip list and the
 * playback engine. BuildPadsArea stacks three layers in one grid cell: a scrolling WrapPanel of
 * cards, an empty-deck prompt and a drag-and-drop overlay. RebuildPads recreates every card from
 * settings.Clips and records each in pads by clip Id. UpdatePad looks a card up there and redraws
 * its state-dependent parts from the engine, and UpdateProgress repeats that for playing clips
 * only. Relayout picks the column count and card width, which SetFill also uses, so BuildPadsArea
 * must run before the others do any work.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoundDeck
{
    // 사운드덱 — 창과 재생 화면

    public partial class DeckWindow : Window
    {
    // 사운드 버튼을 깔아 두는 곳
        
        /// <summary>
        /// 사운드 버튼 칸과, 비었을 때 보여 주는 점선 칸, 파일을 끌어 올 때 밝아지는 칸을 만들어요.
        /// </summary>
        private void BuildPadsArea()
        {
            // The three layers share this one cell and are added in order (list, empty prompt,
            // drop overlay), so each later layer draws over the earlier ones.
            padsHost = new Grid();
            Grid.SetRow(padsHost, 4);
            mainView.Children.Add(padsHost);
            padScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false
            };
            // The -12 right margin cancels the 12-unit right margin every card carries, so the
            // last column ends flush with the host; Relayout adds the same 12 back into the usable
            // width.
            padPanel = new WrapPanel { Margin = new Thickness(0, 0, -12, 4) };
            padScroll.Content = padPanel;
            padsHost.Children.Add(padScroll);

            // The scroll handler reacts only to viewport width changes, such as a vertical scroll
            // bar appearing, and ignores changes to the scroll offset.
            padsHost.SizeChanged += (_, __) => Relayout();
            padScroll.ScrollChanged += (s, e) => { if (e.ViewportWidthChange != 0) Relayout(); };

            // 비었을 때 보여 주는 칸
            var dash = new System.Windows.Shapes.Rectangle { Stroke = Ui.B("Ink3"), StrokeThickness = 1.5, StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }, RadiusX = 14, RadiusY = 14 };
            var inner = new Grid();
            inner.Children.Add(dash);
            var center = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 440, Margin = new Thickness(24) };
            var tile = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = Ui.B("Wall"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Child = Ui.Glyph("\uE8D6", 24, "Ink") };
            ((System.Windows.Controls.TextBlock)tile.Child).HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            center.Children.Add(tile);
            var heading = Ui.T("소리를 추가해 보세요", 20, "Ink", true);
            heading.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; heading.Margin = new Thickness(0, 16, 0, 8);
            center.Children.Add(heading);
            var sub = Ui.T("MP3, WAV 파일을 이 칸에 끌어 놓거나 [소리 추가]를 누르세요. 처음 10개는 Alt + 1 부터 Alt + 0 까지 단축키가 저절로 붙어요.", 15, "Ink2", false);
            sub.TextAlignment = TextAlignment.Center; sub.LineHeight = 22;
            center.Children.Add(sub);
            var add = Ui.Btn("소리 추가", "BtnPrimary", () => AddFromDialog(), "\uE710");
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; add.Margin = new Thickness(0, 18, 0, 0);
            center.Children.Add(add);
            inner.Children.Add(center);
            // Starts collapsed; RebuildPads shows it, and hides the scroll list, whenever there
            // are no clips.
            emptyState = new Border { Child = inner, Background = Ui.B("Card"), CornerRadius = new CornerRadius(14), Visibility = Visibility.Collapsed };
            padsHost.Children.Add(emptyState);

            // 놓을 때 밝아지는 칸
            dropOverlay = new Border { Background = Ui.B("AccentSoft"), CornerRadius = new CornerRadius(14), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            var ov = new Grid();
            var dash2 = new System.Windows.Shapes.Rectangle { Stroke = Ui.B("Accent"), StrokeThickness = 2, StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }, RadiusX = 14, RadiusY = 14 };
            ov.Children.Add(dash2);
            var dropCenter = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var dropGlyph = Ui.Glyph("\uE896", 28, "AccentInk"); dropGlyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            dropCenter.Children.Add(dropGlyph);
            var dropHeading = Ui.T("여기에 놓으면 소리로 추가돼요", 20, "AccentInk", true); dropHeading.Margin = new Thickness(0, 12, 0, 4); dropHeading.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            dropCenter.Children.Add(dropHeading);
            var dropFormats = Ui.T("MP3, WAV, M4A, WMA 파일", 14, "AccentInk", false); dropFormats.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            dropCenter.Children.Add(dropFormats);
            ov.Children.Add(dropCenter);
            dropOverlay.Child = ov;
            padsHost.Children.Add(dropOverlay);
        }

        internal void ShowDrop(bool on)
        {
            // The null check makes this a no-op when it is called before BuildPadsArea.
            if (dropOverlay != null) dropOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 재생 목록을 다시 그려요. 소리가 하나도 없으면 점선 칸으로 바꿔요.
        /// </summary>
        internal void RebuildPads()
        {
            if (padPanel == null) return;
            // Both the panel and the dictionary are emptied, so a removed clip leaves no card
            // behind and every card is built fresh.
            padPanel.Children.Clear();
            pads.Clear();
            foreach (var c in settings.Clips)
            {
                var pad = BuildPad(c);
                // If two clips share an Id, the indexer keeps only the later card in pads, while
                // both cards stay in the panel.
                pads[c.Id] = pad;
                padPanel.Children.Add(pad.Root);
                // UpdatePad finds the card through pads, so it has to come after the dictionary
                // entry is stored.
                UpdatePad(c);
            }
            bool empty = settings.Clips.Count == 0;
            emptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            padScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            // Shows the count with a suffix, for example three clips give "3개"; an empty deck
            // shows nothing.
            countText.Text = empty ? "" : settings.Clips.Count + "개";
            UpdateSoundButtons();
            Relayout();
        }

        private Pad BuildPad(Clip c)
        {
            var pad = new Pad { Clip = c };
            var grid = new Grid();
            // Five auto-height rows: hotkey and kind line, name, status, progress track, buttons.
            for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 윗줄 오른쪽은 반복 표시, 왼쪽은 단축키
            var top = new DockPanel { LastChildFill = false };
            var kind = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            pad.KindGlyph = Ui.Glyph("\uE8EE", 12, "Ink2"); pad.KindGlyph.Margin = new Thickness(0, 1, 5, 0);
            pad.Kind = Ui.T("", 13, "Ink2", false);
            kind.Children.Add(pad.KindGlyph); kind.Children.Add(pad.Kind);
            DockPanel.SetDock(kind, Dock.Right); top.Children.Add(kind);
            pad.Keys = new ContentControl { Focusable = false, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            top.Children.Add(pad.Keys);
            grid.Children.Add(top);

            // 소리 이름
            pad.Name = Ui.Line(c.Name, 17, "Ink", true);
            pad.Name.Margin = new Thickness(0, 12, 0, 2);
            pad.Name.ToolTip = c.Name;
            Grid.SetRow(pad.Name, 1); grid.Children.Add(pad.Name);

            // 상태줄 — 재생 중일 때는 시간이 나와요
            pad.StatusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // A fixed height keeps every card the same height whether the row shows a warning, a
            // time or plain text.
            pad.StatusRow.Height = 20;
            Grid.SetRow(pad.StatusRow, 2); grid.Children.Add(pad.StatusRow);

            // 재생 줄
            pad.Track = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = Ui.B("Hair"), Margin = new Thickness(0, 10, 0, 0) };
            // The fill starts at zero width inside the track; SetFill later sets its width as a
            // fraction of the track.
            pad.Fill = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = Ui.B("Air"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 0 };
            pad.Track.Child = pad.Fill;
            Grid.SetRow(pad.Track, 3); grid.Children.Add(pad.Track);

            // 켜기 (플레이어의 ▷) · 멈추기(‖) · 편집
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
            pad.Play = new Button { Style = Ui.S("BtnRound"), Margin = new Thickness(0, 0, 6, 0) };
            pad.Play.Click += (s2, e2) => Trigger(c);
            DockPanel.SetDock(pad.Play, Dock.Left);
            row.Children.Add(pad.Play);
            // These labels use the name at build time; UpdatePad later resets them with the
            // current name.
            pad.Pause = Ui.Icon("\uE769", "‘" + c.Name + "’ 일시정지", () => TogglePause(c), "BtnIcon");
            DockPanel.SetDock(pad.Pause, Dock.Left);
            row.Children.Add(pad.Pause);
            pad.Edit = Ui.Icon("\uE70F", "‘" + c.Name + "’ 편집", () => ShowEditSheet(c), "BtnIcon");
            pad.Edit.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(pad.Edit, Dock.Right);
            row.Children.Add(pad.Edit);
            // The volume callback writes to the clip, pushes it to the engine and saves, except
            // while building is true.
            pad.Volume = new VolumeControl("‘" + c.Name + "’ 볼륨", c.Volume, v => { c.Volume = v; engine.UpdateVolumes(); if (!building) Save(); }, true);
            pad.Volume.Margin = new Thickness(6, 0, 0, 0);
            pad.Volume.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(pad.Volume);
            Grid.SetRow(row, 4); grid.Children.Add(row);

            // 하나의 사각 카드
            pad.Root = new Border
            {
                Child = grid,
                Background = Ui.B("Card"),
                BorderBrush = Ui.B("Hair"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 14, 12),
                Margin = new Thickness(0, 0, 12, 12)
            };
            // The automation name is set only here; UpdatePad never touches it.
            AutomationProperties.SetName(pad.Root, c.Name);
            // 오른쪽 버튼을 놓으면 편집 창이 열려요
            pad.Root.MouseRightButtonUp += (s2, e2) => ShowEditSheet(c);
            return pad;
        }

        /// <summary>
        /// 사운드 버튼의 글과 아이콘을 지금 상태에 맞게 갈아요.
        ///   재생 중이면 초록 테두리, 파일이나 단축키에 문제가 있으면 경고색 테두리예요.
        /// </summary>
        internal void UpdatePad(Clip c)
        {
            Pad pad;
            // Does nothing for a null clip or for a clip that has no card in pads.
            if (c == null || !pads.TryGetValue(c.Id, out pad)) return;

            bool playing = engine.IsPlaying(c);
            bool paused = engine.IsPaused(c);
            string problem = null;
            bool hotkeyProblem = false;
            // Problems are ranked: missing file first, then an engine error for this Id, then a
            // hotkey problem, and only that last case sets hotkeyProblem.
            if (FileMissing(c)) problem = "파일을 찾을 수 없어요";
            else if (engine.Errors.TryGetValue(c.Id, out var engineError)) problem = engineError;
            else
            {
                problem = HotkeyProblem(Actions.ClipAction(c));
                hotkeyProblem = problem != null;
            }

            pad.Name.Text = c.Name;
            pad.Name.ToolTip = c.Name;
            pad.Kind.Text = c.Loop ? "반복" : "효과음";
            pad.KindGlyph.Visibility = c.Loop ? Visibility.Visible : Visibility.Collapsed;
            // The second argument is true when hotkeys are off globally or this clip's hotkey has
            // a problem.
            pad.Keys.Content = Ui.Keys(c.Combo, !settings.HotkeysOn || hotkeyProblem, 12, "단축키 없음");

            // 상태줄
            pad.StatusRow.Children.Clear();
            // has reports whether the engine gave times; cur and tot are read only when it is
            // true.
            TimeSpan cur, tot; bool has = engine.Times(c, out cur, out tot);
            // A problem is shown only while the clip is not playing; a playing clip always shows
            // the playing status.
            if (problem != null && !playing)
            {
                var ic = Ui.Glyph("\uE7BA", 13, "Warn"); ic.Margin = new Thickness(0, 0, 6, 0);
                pad.StatusRow.Children.Add(ic);
                // A hotkey problem is shortened by whether its message contains "겹쳐요" (a clash
                // with another sound) or not (another program holds the key); other problems are
                // shown as they are, and their tooltip adds a hint to pick a different file
                // through edit.
                var t = Ui.Line(hotkeyProblem
                    ? (problem.Contains("겹쳐요") ? "다른 소리와 단축키가 겹쳐요" : "다른 프로그램이 이 키를 쓰고 있어요")
                    : problem, 13, "Warn", false);
                t.ToolTip = problem + (hotkeyProblem ? "" : ". 편집(연필)을 눌러 다른 파일을 골라 주세요.");
                t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                pad.StatusRow.Children.Add(t);
            }
            else if (playing)
            {
                pad.StatusRow.Children.Add(Ui.Lamp("Air", 8));
                var t = Ui.T("재생 중", 13, "Air", true); t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                pad.StatusRow.Children.Add(t);
                if (has)
                {
                    var tt = Ui.T("  " + Ui.Time(cur) + " / " + Ui.Time(tot), 13, "Ink2", false);
                    tt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    pad.StatusRow.Children.Add(tt);
                }
            }
            else if (paused)
            {
                pad.StatusRow.Children.Add(Ui.Lamp("Ink3", 8));
                var t = Ui.T("일시정지" + (has ? "  " + Ui.Time(cur) : ""), 13, "Ink2", true);
                t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                pad.StatusRow.Children.Add(t);
            }
            else
            {
                var t = Ui.Line(c.StopOnOtherStart ? "다른 소리가 나오면 멈춰요" : "다른 소리와 함께 나와요", 13, "Ink2", false);
                t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                pad.StatusRow.Children.Add(t);
            }

            // 테두리 — 재생 중이면 초록, 문제가 있으면 경고색
            pad.Root.BorderBrush = Ui.B(playing ? "Air" : problem != null ? "WarnEdge" : "Hair");
            // The border grows by 0.5, so the padding shrinks by 0.5 on every side: the left is 1
            // + 16 = 17 either way, as 1.5 + 15.5.
            pad.Root.BorderThickness = new Thickness(playing ? 1.5 : 1);
            pad.Root.Padding = playing
                ? new Thickness(15.5, 13.5, 13.5, 11.5)   // 굵어진 만큼 안쪽 여백을 줄여서 글이 움직이지 않게
                : new Thickness(16, 14, 14, 12);

            // ▷의 아이콘과 설명은 지금 상태에 따라 달라져요.
            if (playing && c.Loop)
            {
                // The play button's glyph and label follow the state: stop for a looping clip that
                // is playing, restart for any other playing clip, play from the start when paused,
                // plain play when idle.
                Ui.SetGlyph(pad.Play, "\uE71A", "‘" + c.Name + "’ 정지");
                pad.Play.Background = Ui.B("Air");
            }
            else if (playing)
            {
                Ui.SetGlyph(pad.Play, "\uE72C", "‘" + c.Name + "’ 처음부터 다시");
                pad.Play.Background = Ui.B("Air");
            }
            else if (paused)
            {
                Ui.SetGlyph(pad.Play, "\uE72C", "‘" + c.Name + "’ 처음부터 재생");
                pad.Play.Background = Ui.B("Ink");
            }
            else
            {
                Ui.SetGlyph(pad.Play, "\uE768", "‘" + c.Name + "’ 재생");
                pad.Play.Background = Ui.B("Ink");
            }

            // ‖는 재생 중이거나 일시정지 상태일 때만 눌러요.
            pad.Pause.IsEnabled = playing || paused;
            // While paused, the pause button switches to a resume label.
            if (paused) Ui.SetGlyph(pad.Pause, "\uE768", "‘" + c.Name + "’ 이어 재생");
            else Ui.SetGlyph(pad.Pause, "\uE769", "‘" + c.Name + "’ 일시정지");

            // 재생 줄 — 재생 중이거나 일시정지일 때 지금 위치를 보여 줘요
            pad.Track.Visibility = (playing || paused) ? Visibility.Visible : Visibility.Hidden;
            pad.Fill.Background = Ui.B(playing ? "Air" : "Ink3");
            // For example, cur 30 s and tot 120 s give 0.25; with no times or a zero total the
            // ratio is 0, which avoids dividing by zero.
            SetFill(pad, has && tot.TotalMilliseconds > 0 ? cur.TotalMilliseconds / tot.TotalMilliseconds : 0);
        }

        private void SetFill(Pad pad, double ratio)
        {
            // Clamping keeps the fill inside the track even if cur runs past tot.
            ratio = Math.Max(0, Math.Min(1, ratio));
            // Before layout the track width is 0, so it is estimated from the item width minus 44:
            // 16 + 14 padding, 12 right margin and 2 of border.
            double width = pad.Track.ActualWidth > 0 ? pad.Track.ActualWidth : Math.Max(0, padItemWidth - 44);
            pad.Fill.Width = width * ratio;
        }

        /// <summary>
        /// 재생 중인 소리의 카드를 새로 그려요.
        /// </summary>
        private void UpdateProgress()
        {
            foreach (var c in settings.Clips)
            {
                // Only playing clips are redrawn here.
                if (engine.IsPlaying(c)) UpdatePad(c);
            }
        }

        // --- 창 크기가 바뀔 때 단의 수와 칸 폭을 고쳐요 ---

        internal void Relayout()
        {
            if (padPanel == null) return;
            // inner is snapWidth when that is positive, otherwise the window width; it serves as
            // the last fallback (minus 48) and is passed on to LayoutMusic.
            double inner = snapWidth > 0 ? snapWidth : ActualWidth;
            var box = padScroll.ViewportWidth > 0 ? padScroll.ViewportWidth
                    : padsHost.ActualWidth > 0 ? padsHost.ActualWidth : inner - 48;
            if (box <= 0) return;
            // For example, a 840-wide viewport with no scroll bar gives 852, floor(852 / 276) = 3
            // columns and an item width of 284.
            double avail = box + 12 - (padScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 6 : 0); // 스크롤선이 생기면 칸 폭이 6만큼 밀려요
            // At least one column is kept, so an avail of 200 gives one column 200 wide.
            int cols = Math.Max(1, (int)Math.Floor(avail / 276));
            // Flooring keeps cols × width within avail, so the last card in a row never wraps.
            padItemWidth = Math.Floor(avail / cols);
            padPanel.ItemWidth = padItemWidth;
            LayoutMusic(inner);
        }
    }
}

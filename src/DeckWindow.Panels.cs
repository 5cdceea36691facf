/*
 * Builds and refreshes the deck window's footer, music band, toasts, pop-up sheets and lock
 * overlay, and holds self-tests for the key and settings model. The Build methods create controls
 * once and keep them in fields; RefreshAll and RenderMusicKeys later read settings and only change
 * those fields' text, visibility and state. Toasts and sheets share one layer each, so a new call
 * replaces the current content. Sheets remember where keyboard focus was and give it back on
 * close. RunModelTests feeds pass/fail results and descriptions to a caller-supplied check
 * callback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace SoundDeck {
 public partial class DeckWindow : Window {

 /// <summary>
 /// Footer row of the main grid: an auto-width volume label, a fixed 300-pixel master volume
 /// slider, and a status area that takes the remaining width.
 /// </summary>
 void BuildFooter() {
 var foot = new Grid { Margin = new Thickness(0, 10, 0, 0) };
 foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
 foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
 foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
 Grid.SetRow(foot, 5); mainView.Children.Add(foot);
 // The negative top margin pulls the one-pixel line up into the 10-pixel gap set by the footer's
 // own margin.
 foot.Children.Add(new Border { Height = 1, Background = Ui.B("Hair"), VerticalAlignment = VerticalAlignment.Top,
 Margin = new Thickness(0, -10, 0, 0) }); // 하단 행의 말단 선
 Grid.SetColumnSpan(foot.Children[0], 3);
 var vleft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
 Margin = new Thickness(0, 0, 12, 0) };
 vleft.Children.Add(Ui.Glyph("\uE767", 15, "Ink"));
 var vlabel = Ui.T("전체 볼륨", 14, "Ink", true); vlabel.Margin = new Thickness(8, 0, 0, 0); vleft.Children.Add(vlabel);
 foot.Children.Add(vleft);
 // Each change writes the setting and pushes it to the engine at once. Saving is skipped while
 // building is true, so setting the starting value during construction doesn't trigger a save.
 masterVolume = new VolumeControl("전체 볼륨", settings.Master, v => { settings.Master = v; engine.UpdateVolumes(); if (!building) Save(); }, false);
 masterVolume.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(masterVolume, 1); foot.Children.Add(masterVolume);
 var st = new DockPanel { Margin = new Thickness(20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
 HorizontalAlignment = HorizontalAlignment.Right };
 // The warning glyph starts collapsed, so only the status text shows until something changes its
 // visibility.
 statusGlyph = Ui.Glyph("\uE7BA", 13, "Warn"); statusGlyph.Margin = new Thickness(0, 0, 6, 0);
 statusGlyph.Visibility = Visibility.Collapsed; DockPanel.SetDock(statusGlyph, Dock.Left);
 st.Children.Add(statusGlyph);
 statusText = Ui.Line("준비됐어요. 단축키는 다른 창을 보고 있어도 돼요.", 13, "Ink2", false);
 statusText.TextAlignment = TextAlignment.Right;
 // A Polite live setting lets screen readers announce new status text without cutting off what
 // they are reading.
 System.Windows.Automation.AutomationProperties.SetLiveSetting(statusText,
 System.Windows.Automation.AutomationLiveSetting.Polite);
 System.Windows.Automation.AutomationProperties.SetName(statusText, "상태");
 st.Children.Add(statusText);
 Grid.SetColumn(st, 2); foot.Children.Add(st);
 }

 // ---------- 화면을 그리는 것은 여기 한 곳뿐 ----------
 internal void RefreshAll(bool force = true) {
 // Each section below only updates controls it already has, so a caller can run this after any
 // settings change.
 if (rootGrid == null) return; // 첫 부팅 중(세션·번들 준비 전) 호출은 건너뜀
 if (hotkeySwitch != null) {
 hotkeySwitch.IsChecked = settings.HotkeysOn;
 hotkeySwitch.Content = settings.HotkeysOn ? "단축키 켜짐" : "단축키 꺼짐";
 System.Windows.Automation.AutomationProperties.SetName(hotkeySwitch, "단축키 켜기 / 끄기");
 var app = settings.Get("app.hotkeys");
 // The tooltip adds the label of the key bound to "app.hotkeys" only when one is set. With no
 // binding the sentence ends without brackets.
 hotkeySwitch.ToolTip = settings.HotkeysOn
 ? "끄면 다른 프로그램에서 키보드를 평소처럼 써요" + (app.IsNone ? "" : " (" + app.Label + ")")
 : "켜면 다른 창을 보고 있어도 단축키가 돼요" + (app.IsNone ? "" : " (" + app.Label + ")");
 }
 RefreshBands();
 foreach (var clip in settings.Clips) UpdatePad(clip);
 UpdateSoundButtons();
 RenderMusicKeys();
 lockView.Visibility = Locked ? Visibility.Visible : Visibility.Collapsed;
 if (shortcutsView.Visibility == Visibility.Visible && !recording && force)
 BuildShortcutsPage(null); // 단축키 화면 재구성이 녹화를 부수지 않도록 guard
 }

 // ---------- 일시 안내 ----------
 internal void ShowToast(string text, string action, Action act) {
 // The action callback is stored for the toast button. A null action hides the button.
 toastText.Text = text; toastAction.Content = action; toastDo = act;
 System.Windows.Automation.AutomationProperties.SetName(toastAction, action);
 toastAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
 toast.Visibility = Visibility.Visible;
 // The timer is created once and reused. Stopping and restarting it makes each new toast stay 8
 // seconds from its own call, not from the first toast. While snap is set the timer is never
 // started, so the toast stays until HideToast.
 if (toastTimer == null) { toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
 toastTimer.Tick += (x, y) => HideToast(); }
 toastTimer.Stop(); if (!snap) toastTimer.Start();
 }
 void HideToast() { toast.Visibility = Visibility.Collapsed; if (toastTimer != null) toastTimer.Stop(); }

 internal bool SheetOpen => sheetLayer != null && sheetLayer.Visibility == Visibility.Visible;
 internal void ShowSheet(FrameworkElement content, double width, Action onClosed = null) {
 // When one sheet replaces another, the focus saved for the first one is kept, so closing returns
 // to where the user started.
 if (!SheetOpen) focusBeforeSheet = Keyboard.FocusedElement; // 새로 열 때만 기억
 sheetHost.Child = content; sheetHost.Width = width; sheetClosed = onClosed;
 sheetLayer.Visibility = Visibility.Visible;
 // The focus move is queued at Input priority so it runs after the new content has been added to
 // the visual tree. It is skipped while snap is set.
 if (!snap) Dispatcher.BeginInvoke(new Action(() => sheetHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))),
 DispatcherPriority.Input);
 }
 internal void CloseSheet() {
 if (!SheetOpen) return;
 if (recording) SuspendKeys(false, true); // 시트 안에서 단축키 녹화 중 창을 닫아도 이중 수신 방지
 sheetLayer.Visibility = Visibility.Collapsed; sheetHost.Child = null;
 var back = focusBeforeSheet; focusBeforeSheet = null;
 // Focus goes back only if the saved element is still a visible UIElement. Otherwise focus stays
 // where closing left it.
 if (back is UIElement el && el.IsVisible) Keyboard.Focus(back); // 호출한 컨텍스트 메뉴로 되돌림
 // The callback runs last, so a sheet it opens saves the restored focus and keeps its own. The
 // callback field is cleared before the call, so that sheet's own close callback is kept.
 var cb = sheetClosed; sheetClosed = null; if (cb != null) cb();
 }

 // ---------- 음악 띠 ----------
 void BuildMusicBand() {
 // Five columns: monogram, app info (fills the space, at least 120 wide), shortcut chip, transport
 // buttons, target picker.
 musicBand = new Border { Background = Ui.B("Wall"), CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14, 16, 14) };
 System.Windows.Automation.AutomationProperties.SetName(musicBand, "음악 앱");
 Grid.SetRow(musicBand, 2); mainView.Children.Add(musicBand);
 musicGrid = new Grid(); musicBand.Child = musicGrid;
 musicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
 musicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
 musicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 단축키
 musicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
 musicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
 musicGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
 musicGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

 monogram = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(12),
 Background = Ui.B("Card"), BorderBrush = Ui.B("Hair"), BorderThickness = new Thickness(1),
 VerticalAlignment = VerticalAlignment.Center };
 var mg = new Grid();
 monoText = Ui.T("", 20, "Ink", true); monoText.HorizontalAlignment = HorizontalAlignment.Center;
 monoText.VerticalAlignment = VerticalAlignment.Center;
 monoGlyph = Ui.Glyph("\uE8D6", 20, "Ink2"); monoGlyph.HorizontalAlignment = HorizontalAlignment.Center;
 mg.Children.Add(monoText); mg.Children.Add(monoGlyph);
 monogram.Child = mg; musicGrid.Children.Add(monogram);

 var info = new StackPanel { Margin = new Thickness(14, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
 stateRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0),
 VerticalAlignment = VerticalAlignment.Center };
 stateLamp = Ui.Lamp("Air", 8); stateRow.Children.Add(stateLamp);
 appState = Ui.T("", 13, "Ink2", true); appState.VerticalAlignment = VerticalAlignment.Center; stateRow.Children.Add(appState);
 appName = Ui.Line("", 16, "Ink", true);
 // The state lamp and text sit on the same line right after the app name.
 var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
 nameLine.Children.Add(appName); nameLine.Children.Add(stateRow); info.Children.Add(nameLine);
 songLine = Ui.Line("", 14, "Ink2", false); songLine.Margin = new Thickness(0, 3, 0, 0); info.Children.Add(songLine);

 // Stays collapsed until ShowMusicNote gets a non-empty message.
 noteRow = new Border { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
 var nr = new StackPanel { Orientation = Orientation.Horizontal };
 var ni = Ui.Glyph("\uE7BA", 13, "Warn"); ni.Margin = new Thickness(0, 0, 6, 0); nr.Children.Add(ni);
 noteText = Ui.Line("", 13, "Warn", false); noteText.VerticalAlignment = VerticalAlignment.Center; nr.Children.Add(noteText);
 noteRow.Child = nr; info.Children.Add(noteRow);
 Grid.SetColumn(info, 1); musicGrid.Children.Add(info);

 musicKeys = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
 Grid.SetColumn(musicKeys, 2); musicGrid.Children.Add(musicKeys);

 transport = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
 prevBtn = Ui.Icon("\uE892", "이전 곡", () => ControlMusic(MusicCommand.Previous), "BtnIcon");
 toggleBtn = new Button { Style = Ui.S("BtnRound"), Width = 44, Height = 44, FontSize = 17, Margin = new Thickness(6, 0, 6, 0) };
 Ui.SetGlyph(toggleBtn, "\uE768", "음악 재생 / 정지"); toggleBtn.Click += (s, e) => ControlMusic(MusicCommand.Toggle);
 nextBtn = Ui.Icon("\uE893", "다음 곡", () => ControlMusic(MusicCommand.Next), "BtnIcon");
 transport.Children.Add(prevBtn); transport.Children.Add(toggleBtn); transport.Children.Add(nextBtn);
 Grid.SetColumn(transport, 3); musicGrid.Children.Add(transport);

 targetBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) };
 var tl = Ui.T("조종할 앱", 12, "Ink2", false);
 tl.Margin = new Thickness(2, 0, 0, 4); targetBox.Children.Add(tl);
 targetBtn = new Button { MinWidth = 150, HorizontalContentAlignment = HorizontalAlignment.Stretch,
 Padding = new Thickness(12, 0, 10, 0) };
 targetBtn.Click += (s, e) => OpenMusicPicker();
 targetBox.Children.Add(targetBtn);
 Grid.SetColumn(targetBox, 4); musicGrid.Children.Add(targetBox);
 // Runs last because it writes into targetBtn, which is created just above.
 SetTargetLabel();
 }

 // 고른 앱 + 작은 화살표
 void SetTargetLabel() {
 string tgt = settings.MusicTarget;
 // "auto" and "media-key" get fixed labels. Any other target shows its stored name, or a generic
 // label when no name was stored.
 string nm = tgt == "auto" ? "자동" : tgt == "media-key" ? "미디어 키"
 : string.IsNullOrEmpty(settings.MusicTargetName) ? "고른 앱" : settings.MusicTargetName;
 var dp = new DockPanel { LastChildFill = true };
 var arrow = Ui.Glyph("\uE70D", 11, "Ink2");
 // The arrow is docked right and added first, so the label fills the rest of the button.
 arrow.Margin = new Thickness(10, 1, 0, 0); DockPanel.SetDock(arrow, Dock.Right);
 dp.Children.Add(arrow);
 var label = Ui.Line(nm, 14, "Ink", true);
 label.VerticalAlignment = VerticalAlignment.Center; dp.Children.Add(label);
 targetBtn.Content = dp; targetBtn.ToolTip = "조종할 음악 앱 고르기";
 System.Windows.Automation.AutomationProperties.SetName(targetBtn, "조종할 음악 앱: " + nm + ". 바꾸려면 누르세요");
 }

 void LayoutMusic(double width) {
 if (musicGrid == null) return;
 // A width of 0 (not yet measured) counts as wide. For example, 850 is narrow: the shortcut chip
 // is hidden and the picker gets a 14 margin and a 132 minimum width.
 bool narrow = width > 0 && width < 900;
 narrowMusic = narrow;
 musicKeys.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
 targetBox.Margin = new Thickness(narrow ? 14 : 20, 0, 0, 0);
 targetBtn.MinWidth = narrow ? 132 : 150;
 }

 // 음악 재생/정지 단축키 칩. 등록 실패면 어겨진 모양 + 한 줄
 void RenderMusicKeys() {
 if (musicKeys == null) return;
 var c = settings.Get("music.toggle");
 // The chip is drawn dimmed when hotkeys are switched off or the toggle key reports a registration
 // problem.
 musicKeys.Content = c.IsNone ? null
 : Ui.Keys(c, !settings.HotkeysOn || HotkeyProblem("music.toggle") != null, 11, "단축키 없음");
 musicKeys.ToolTip = c.IsNone ? null : "음악 재생 / 정지 단축키";
 var prob = HotkeyProblem("music.toggle");
 // The conflict message is built fresh on every refresh and is not stored in musicNote. A note set
 // elsewhere takes priority, and a null musicNote with no problem hides the row.
 if (prob != null && musicNote == null) ShowMusicNote("음악 단축키(" + c.Label
 + ")를 다른 프로그램이 쓰고 있어요. 단축키 설정에서 바꿔 주세요.");
 else ShowMusicNote(musicNote);
 }
 void ShowMusicNote(string msg) {
 if (noteRow == null) return;
 noteRow.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
 noteText.Text = msg ?? "";
 // With a null message the tooltip is removed too.
 noteText.ToolTip = msg; // 잘리는 문구는 hover 로 온전히 읽힌다
 }
 /// <summary>
 /// Only changes how the button looks; the button stays clickable.
 /// </summary>
 void SetMusicBusy(bool busy) { if (toggleBtn == null) return; toggleBtn.Opacity = busy ? 0.6 : 1; }

 /// <summary>
 /// Any status other than the three known strings, including null, shows as still preparing.
 /// </summary>
 internal static string StateText(string status) { return status == "Playing" ? "재생 중"
 : status == "Paused" ? "일시정지" : status == "Stopped" ? "정지" : "준비 중"; }
 static string Initial(string name) {
 if (string.IsNullOrEmpty(name)) return "";
 // Null or empty names give an empty monogram. Otherwise the first character is upper-cased with
 // invariant rules, so the result doesn't depend on the system culture.
 return name.Substring(0, 1).ToUpperInvariant(); }

 // ---------- 셀프테스트 ----------
 static void RunModelTests(Action<bool,string> check) {
 // Key codes 49 to 57 with modifier 1 are the Alt + 1 to Alt + 9 defaults for the first nine
 // clips. Clip index 9 maps to 48, shown as Alt + 0, and clips 10 and later have no default.
 bool sameActions = true; for (int i=0;i<9;i++) sameActions &= Actions.ClipDefault(i).Same(new KeyCombo(49+i,KeyCombo.Alt));
 check(sameActions && Actions.ClipDefault(9).Same(new KeyCombo(48,KeyCombo.Alt))
 && Actions.ClipDefault(10).IsNone && Actions.ClipDefault(25).IsNone, "기본 단축키: 소리 1~9번째 Alt+1~9, 10번째 Alt+0, 11번째부터 없음");
 check(Actions.Default("music.toggle").Same(new KeyCombo(32, KeyCombo.Alt))
 && Actions.All.Where(a => a != "music.toggle").All(a => Actions.Default(a).IsNone),
 "기본 단축키: 음악 재생/정지 Alt+Space, 나머지 동작은 없음");
 // A fresh settings store must have exactly one binding for each action, with only the music
 // toggle bound.
 var fresh = SettingsStore.Fresh();
 check(fresh.Version == 2 && fresh.HotkeysOn && fresh.MusicTarget == "auto"
 && fresh.Get("music.toggle").Same(new KeyCombo(32, KeyCombo.Alt))
 && fresh.Get("sounds.stopAll").IsNone && fresh.Bindings.Count == Actions.All.Length,
 "새 설정: 자동 조종 · Alt+Space · 나머지 없음");
 // 단축키 이름은 사람이 읽는 모양으로 (문자열 직조·D1/N1 잔재 화면 노출 금지)
 check(new KeyCombo(49, KeyCombo.Alt).Label == "Alt + 1"
 && new KeyCombo(32, 3).Label == "Ctrl + Alt + Space"
 && new KeyCombo(99, KeyCombo.Ctrl).Label == "Ctrl + 숫자패드 3"
 && new KeyCombo(116, 0).Label == "F5"
 && KeyCombo.None.Label == "없음",
 "단축키 이름이 사람이 읽는 모양(Alt + 1, 예전 Alt + D1 아님)");
 // License.Current() — 이용권 확인 창구 존재 (지금은 항상 Free)
 check(License.Current() == LicenseState.Free, "이용권 상태 자리: 지금은 늘 Free");
 // License.ShowNotice(today, dismissed) — 안내 표시 여부 (1월 1일 전에만, 닫으면 조용)
 check(License.ShowNotice(new DateTime(2026,12,31,23,59,0), false)
 && !License.ShowNotice(new DateTime(2027,1,1), false)
 && !License.ShowNotice(new DateTime(2026,11,28), true),
 "이용권 안내: 1월 1일 전에만, 닫으면 안 보임");
 // Checks only the address's prefix and suffix, and puts the full address in the result text.
 check(MunchkinUrl().StartsWith("https://xn--") && MunchkinUrl().EndsWith(".com/"),
 "먼치킨 받기 주소: " + MunchkinUrl());
 }

 /// <summary>
 /// Builds one clip in the older XML layout, with the file path taken from the id. The volume is
 /// written with the invariant culture so the decimal separator is always a period, whatever the
 /// system locale.
 /// </summary>
 static string OldClip(string id, string name, int key, int mods, bool space, bool loop, bool stop, double vol) {
 return "<Clip><Id>" + id + "</Id><Name>" + name + "</Name>"
 + "<File>Audio\\" + id + ".mp3</File><Key>" + key + "</Key><Modifiers>" + mods + "</Modifiers>"
 + "<SpaceChord>" + (space ? "true" : "false") + "</SpaceChord><Loop>" + (loop ? "true" : "false")
 + "</Loop><StopOnOtherStart>" + (stop ? "true" : "false") + "</StopOnOtherStart>"
 + "<Volume>" + vol.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</Volume></Clip>";
 }
 }
}

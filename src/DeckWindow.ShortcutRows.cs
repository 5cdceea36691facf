/*
 * Builds the shortcut settings rows of the deck window, where each row pairs a KeyRecorder with a
 * clear button, a default button and a problem line beneath. Every change goes through TryAssign,
 * which checks for a clash with another action through SettingsStore.UsedBy and with other
 * programs through SystemFree, then saves and re-registers the global hotkeys. MoveKey and
 * ResetAllShortcuts follow the same save-then-RegisterKeys path. Per-row messages are kept in
 * rowProblems and drawn into problemHosts by UpdateRowProblem, and both are keyed by action name.
 * The file also builds the lock screen and static helpers that pack zips, hash them and serve a
 * signed update manifest from a MemoryWeb.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        /// <summary>
        /// Builds one row as a four-column grid: the label stack, the recorder, the clear button
        /// and a 92-wide default button, with a second grid row spanning all four columns for the
        /// problem line. The recorder and the host are stored under the action key, so building the
        /// row again replaces both entries.
        /// </summary>
        FrameworkElement Row(string action, string label, string sub)
        {
            var row = new Border { BorderBrush = Ui.B("Hair"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 10, 0, 10) };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 150 });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var ln = Ui.Line(label, 15, "Ink", true);
            ln.ToolTip = label;
            names.Children.Add(ln);
            // The sub-line is optional, and when it is null the row shows only the label.
            if (sub != null)
            {
                var ls = Ui.Line(sub, 13, "Ink2", false);
                ls.ToolTip = sub;
                ls.Margin = new Thickness(0, 2, 0, 0);
                names.Children.Add(ls);
            }
            g.Children.Add(names);

            var combo = SettingsStore.ComboOf(settings, action);
            var rec = new KeyRecorder(action, combo, label) { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            recorders[action] = rec;
            // The default combo is read once per build, so the default button, its tooltip and its
            // name keep this value until the row is rebuilt.
            var def = SettingsStore.DefaultOf(settings, action);
            // syncRow captures these variables, and they are assigned only after the closures are
            // created.
            Button noneBtn = null, defBtn = null;
            // Re-reads the stored combo after a commit. The clear button is disabled when the
            // action has no key, and the default button is hidden but keeps its space when the key
            // already equals the default.
            Action syncRow = () =>
            {
                var c = SettingsStore.ComboOf(settings, action);
                if (noneBtn != null) noneBtn.IsEnabled = !c.IsNone;
                if (defBtn != null) defBtn.Visibility = c.Same(def) ? Visibility.Hidden : Visibility.Visible;
            };
            // The recorder receives TryAssign's result, so a clash or a key taken by another
            // program is reported back as a failure. syncRow runs either way.
            rec.Commit = (r, k) => { var ok = TryAssign(action, k); syncRow(); return ok; };
            // Problems raised by the recorder are stored without MoveFrom, so no move link is
            // shown for them.
            rec.Problem = (r, m) => { rowProblems[action] = new RowProblem { Text = m }; UpdateRowProblem(action); };
            // Listening clears this row's old problem before SuspendKeys is called. When listening
            // stops, every row's problem line is redrawn, because one assignment can change the
            // clashes shown on other rows.
            rec.ListeningChanged = on =>
            {
                if (on)
                {
                    rowProblems.Remove(action);
                    UpdateRowProblem(action);
                    SuspendKeys(true, true);
                }
                else
                {
                    SuspendKeys(false, false);
                    foreach (var a in problemHosts.Keys.ToList()) UpdateRowProblem(a);
                }
            };
            Grid.SetColumn(rec, 1);
            g.Children.Add(rec);

            // Assigning KeyCombo.None skips both clash checks in TryAssign. keepFocusAction is set
            // to this action before the page is rebuilt, and the rebuild is skipped while
            // recording.
            noneBtn = Ui.Btn("없음", null, () => { keepFocusAction = action; TryAssign(action, KeyCombo.None); if (!recording) BuildShortcutsPage(action); });
            noneBtn.IsEnabled = !combo.IsNone;
            AutomationProperties.SetName(noneBtn, "‘" + label + "’ 단축키 없애기");
            Grid.SetColumn(noneBtn, 2);
            g.Children.Add(noneBtn);
            // Restoring the default still goes through TryAssign. A default that clashes with
            // another action or program is refused and shown as a problem, and the page is rebuilt
            // either way.
            defBtn = Ui.Btn("기본값", "BtnQuiet", () => { keepFocusAction = action; TryAssign(action, def); BuildShortcutsPage(action); });
            defBtn.Margin = new Thickness(4, 0, 0, 0);
            defBtn.ToolTip = "기본값: " + def.Label;
            AutomationProperties.SetName(defBtn, "‘" + label + "’ 기본값으로(" + def.Label + ")");
            defBtn.Visibility = combo.Same(def) ? Visibility.Hidden : Visibility.Visible;
            Grid.SetColumn(defBtn, 3);
            g.Children.Add(defBtn);

            // This empty border sits in the second grid row, and UpdateRowProblem fills or empties
            // it.
            var host = new Border();
            Grid.SetRow(host, 1);
            Grid.SetColumnSpan(host, 4);
            g.Children.Add(host);
            problemHosts[action] = host;
            row.Child = g;
            // Draws any stored problem right away, so a rebuilt row keeps its message.
            UpdateRowProblem(action);
            return row;
        }

        /// <summary>
        /// Shows the stored RowProblem for the action if one exists, and otherwise falls back to
        /// HotkeyProblem's text. A null text empties the host, and actions without a built row are
        /// ignored.
        /// </summary>
        void UpdateRowProblem(string action)
        {
            if (!problemHosts.TryGetValue(action, out var host)) return;
            string text = null;
            Button btn = null;
            if (rowProblems.TryGetValue(action, out var p))
            {
                text = p.Text;
                // Only clash problems carry MoveFrom, and they get a link button that moves the
                // key from the other action to this one.
                if (p.MoveFrom != null)
                {
                    // These are copied to locals so the button closure keeps this problem's values
                    // after rowProblems changes.
                    var from = p.MoveFrom;
                    var combo = p.Combo;
                    btn = Ui.Btn("여기로 옮기기", "BtnLink", () => MoveKey(from, action, combo));
                }
            }
            else
            {
                text = HotkeyProblem(action);
            }
            host.Child = text == null ? null : ProblemLine(text, btn);
        }

        /// <summary>
        /// Returns false without saving when the key clashes. A clash with another action is
        /// checked first and wins over a clash with another program. For example, if Ctrl+1 is
        /// already on action B, the message names B and carries a move link.
        /// </summary>
        internal bool TryAssign(string action, KeyCombo k)
        {
            // The old problem is dropped first, so a successful assignment leaves the row without
            // a stored problem.
            rowProblems.Remove(action);
            if (!k.IsNone)
            {
                var used = SettingsStore.UsedBy(settings, k, action).FirstOrDefault();
                if (used != null)
                {
                    rowProblems[action] = new RowProblem { Text = "‘" + SettingsStore.NameOf(settings, used) + "’ 단축키와 겹쳐요.", MoveFrom = used, Combo = k };
                    UpdateRowProblem(action);
                    return false;
                }
                if (!SystemFree(k))
                {
                    rowProblems[action] = new RowProblem { Text = "다른 프로그램이 이 키(" + k.Label + ")를 쓰고 있어요. 다른 키를 골라 주세요." };
                    UpdateRowProblem(action);
                    return false;
                }
            }
            SettingsStore.SetCombo(settings, action, k);
            Save();
            SetStatus("‘" + SettingsStore.NameOf(settings, action) + "’ 단축키: " + k.Label);
            UpdateRowProblem(action);
            if (!recording) RegisterKeys();
            return true;
        }

        /// <summary>
        /// Returns true without probing when there is no handle, no hotkey host or no key. When not
        /// recording, the app's own hotkeys are cleared first, so a key the app itself holds is not
        /// reported as taken. They are reapplied from settings in the finally block, even if the
        /// probe throws.
        /// </summary>
        internal bool SystemFree(KeyCombo k)
        {
            if (handle == IntPtr.Zero || hotkeys == null || k.IsNone) return true;
            var wasRecording = recording;
            if (!wasRecording) hotkeys.Clear();
            try { return HotkeyHost.IsFreeInSystem(handle, k); }
            finally
            {
                if (!wasRecording)
                {
                    recording = false;
                    hotkeys.Apply(SettingsStore.AllBindings(settings), settings.HotkeysOn, "app.hotkeys", a => SettingsStore.NameOf(settings, a));
                }
            }
        }

        // 문제 있는 줄의 ‘여기로 옮기기’ — 앞쪽 줄을 비우고 이 줄로 옮겨 놓는다
        internal void MoveKey(string from, string to, KeyCombo k)
        {
            // The source action is cleared first and stays cleared in both branches. The target
            // receives the key only when SystemFree reports it free.
            SettingsStore.SetCombo(settings, from, KeyCombo.None);
            rowProblems.Remove(to);
            if (!SystemFree(k))
                rowProblems[to] = new RowProblem { Text = "다른 프로그램이 이 키(" + k.Label + ")를 쓰고 있어요. 다른 키를 골라 주세요." };
            else
                SettingsStore.SetCombo(settings, to, k);
            Save();
            keepFocusAction = to;
            RegisterKeys();
            SetStatus("‘" + SettingsStore.NameOf(settings, to) + "’ 단축키를 바꿨어요(" + k.Label + "). ‘" + SettingsStore.NameOf(settings, from) + "’ 쪽은 비웠어요.");
            // The page is rebuilt only while the shortcuts view is visible.
            if (shortcutsView.Visibility == Visibility.Visible) BuildShortcutsPage(to);
        }

        internal void ResetAllShortcuts()
        {
            // This snapshot lets the toast's undo write each binding back through SetCombo, then
            // save and re-register. The undo does not bring back the row problems cleared below.
            var before = SettingsStore.AllBindings(settings);
            SettingsStore.ResetAll(settings);
            rowProblems.Clear();
            Save();
            RegisterKeys();
            if (shortcutsView.Visibility == Visibility.Visible) BuildShortcutsPage();
            ShowToast("모든 단축키를 기본값으로 되돌렸어요.", "되돌리기", () =>
            {
                foreach (var kv in before) SettingsStore.SetCombo(settings, kv.Key, kv.Value);
                Save();
                RegisterKeys();
                if (shortcutsView.Visibility == Visibility.Visible) BuildShortcutsPage();
                SetStatus("단축키를 바꾸기 전으로 돌려놓았어요.");
            });
        }

        /// <summary>
        /// Builds the full-window lock screen, hidden at first. A centred column of at most 460
        /// wide holds the badge, heading, note, two buttons and a version line.
        /// </summary>
        Grid BuildLockView()
        {
            var grid = new Grid { Background = Ui.B("Paper"), Visibility = Visibility.Hidden };
            var box = new StackPanel { MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
            var badge = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), Background = Ui.B("Wall"), HorizontalAlignment = HorizontalAlignment.Center };
            var icon = Ui.Glyph("\uE72E", 26, "Ink");
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            badge.Child = icon;
            box.Children.Add(badge);
            var head = Ui.T("먼치킨 이용권이 필요해요", 24, "Ink", true);
            head.HorizontalAlignment = HorizontalAlignment.Center;
            head.Margin = new Thickness(0, 20, 0, 10);
            AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level1);
            box.Children.Add(head);
            var note = Ui.T("이 컴퓨터에 먼치킨을 설치하고\n이용권이 있는 계정으로 로그인해 주세요.", 15, "Ink2", false);
            note.TextAlignment = TextAlignment.Center;
            note.LineHeight = 23;
            box.Children.Add(note);
            var go = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
            var getBtn = Ui.Btn("먼치킨 받기", "BtnPrimary", OpenMunchkinSite, "\uE896");
            getBtn.Margin = new Thickness(0, 0, 8, 0);
            getBtn.MinHeight = 40;
            // Retry clears forceLock and calls RegisterKeys, then reads Locked again. If the
            // window is still locked, only a status message is shown.
            var retry = Ui.Btn("다시 확인", null, () => { forceLock = false; RegisterKeys(); if (Locked) SetStatus("아직 이용권을 확인하지 못했어요."); }, "\uE72C");
            retry.MinHeight = 40;
            go.Children.Add(getBtn);
            go.Children.Add(retry);
            box.Children.Add(go);
            var ver = Ui.T("SoundDeck 2.1.0", 12, "Ink2", false);
            ver.HorizontalAlignment = HorizontalAlignment.Center;
            ver.Margin = new Thickness(0, 28, 0, 0);
            box.Children.Add(ver);
            grid.Children.Add(box);
            return grid;
        }

        internal static string MunchkinUrl()
        {
            // IdnMapping.GetAscii converts the host to its ASCII form. If that throws, the
            // unconverted string is used instead.
            try { return "https://" + new IdnMapping().GetAscii("deckhome.example") + "/"; }
            catch { return "https://deckhome.example/"; }
        }

        void OpenMunchkinSite()
        {
            // Does nothing when snap or testing is set. If Process.Start fails, a warning status
            // is shown in place of the opened page.
            if (snap || testing) return;
            try { Process.Start(MunchkinUrl()); }
            catch { SetStatus("인터넷 창을 열지 못했어요. deckhome.example 에 들어가 주세요.", "warn"); }
        }

        static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }
        /// <summary>
        /// Writes each name and bytes pair as a zip entry, and a null value makes an empty entry.
        /// The archive is disposed before ToArray so its central directory reaches the stream.
        /// leaveOpen true keeps the MemoryStream usable after that.
        /// </summary>
        static byte[] MakeZip(IEnumerable<KeyValuePair<string, byte[]>> entries)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true, Encoding.UTF8))
                {
                    foreach (var e in entries)
                    {
                        var en = zip.CreateEntry(e.Key);
                        if (e.Value != null) using (var st = en.Open()) st.Write(e.Value, 0, e.Value.Length);
                    }
                }
                return ms.ToArray();
            }
        }
        static KeyValuePair<string, byte[]> E(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }
        /// <summary>
        /// The SHA-256 digest is turned into text by Updater.ToHex.
        /// </summary>
        static string Sha(byte[] b) { using (var h = SHA256.Create()) return Updater.ToHex(h.ComputeHash(b)); }
        /// <summary>
        /// Builds the manifest's files array by hand. Each entry name is mapped by
        /// Updater.MapEntry, and entries that map to null or empty, or that keep rejects, are
        /// skipped. Each remaining entry is read fully to record its SHA-256 and byte size.
        /// </summary>
        static string FilesJson(byte[] zip, Func<string, bool> keep = null)
        {
            var list = new List<string>();
            using (var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                foreach (var e in z.Entries)
                {
                    var name = Updater.MapEntry(e.FullName, out _);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (keep != null && !keep(name)) continue;
                    byte[] data;
                    using (var st = e.Open()) using (var ms = new MemoryStream()) { st.CopyTo(ms); data = ms.ToArray(); }
                    list.Add("{\"name\": \"" + name + "\", \"sha256\": \"" + Sha(data) + "\", \"size\": " + data.Length + "}");
                }
            }
            return "[" + string.Join(", ", list) + "]";
        }
        /// <summary>
        /// Writes the fields in a fixed order, with size as an unquoted number and files inserted
        /// as the raw array text.
        /// </summary>
        static byte[] ManifestJson(string app, string version, string url, string sha, long size, string created, string files)
        {
            return B("{\n  \"app\": \"" + app + "\",\n  \"version\": \"" + version + "\",\n  \"created\": \"" + created + "\",\n  \"url\": \"" + url + "\",\n  \"sha256\": \"" + sha + "\",\n  \"size\": " + size + ",\n  \"files\": " + files + ",\n  \"notes\": \"시험 소식\"\n}\n");
        }
        /// <summary>
        /// Fills a MemoryWeb with the manifest, its base64 ECDSA signature and the zip at the
        /// versioned URL. sha, size and files default to values computed from the zip. Passing them
        /// makes a manifest that disagrees with the package; for example, size 0 for a 1000-byte
        /// zip, because only a negative size falls back to zip.Length.
        /// </summary>
        static MemoryWeb Serve(byte[] zip, string version, ECDsa key, string sha = null, long size = -1, string created = T1, string files = null)
        {
            var s = new MemoryWeb();
            var url = Updater.Base + "SoundDeck-" + version + ".zip";
            var mf = ManifestJson("SoundDeck", version, url, sha ?? Sha(zip), size >= 0 ? size : zip.Length, created, files ?? FilesJson(zip));
            s.Files[Updater.ManifestUrl] = mf;
            // The signature covers the manifest bytes exactly as stored under the manifest
            // address, and the base64 text is followed by a newline.
            s.Files[Updater.SigUrl] = B(Convert.ToBase64String(key.SignData(mf, HashAlgorithmName.SHA256)) + "\n");
            s.Files[url] = zip;
            return s;
        }
        static List<UpdateFile> OneFile() { return new List<UpdateFile> { new UpdateFile { Name = "SoundDeck.exe", Sha256 = new string('0', 64), Size = 10 } }; }
        /// <summary>
        /// Fills every UpdateInfo field, with the created time T1 and the single-entry list from
        /// OneFile.
        /// </summary>
        static UpdateInfo Info(string app, string version, string url, string sha, long size)
        {
            return new UpdateInfo { App = app, Version = version, Url = url, Sha256 = sha, Size = size, Created = T1, Files = OneFile() };
        }
        /// <summary>
        /// True only when the file exists and its whole text equals text exactly.
        /// </summary>
        static bool Same(string file, string text) { return File.Exists(file) && File.ReadAllText(file) == text; }
    }
}

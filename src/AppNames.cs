/*
 * Turns media-session app identifiers into a normalized key and a readable display name. Key
 * collapses many id shapes (executable names, packaged app ids, prefixes) into one short key.
 * Friendly resolves a name in this order: the fixed table by key, then the per-key cache, then the
 * shell display name, then the running process's file description for ".exe" ids, and finally a
 * trimmed-down form of the id itself. Names found by that fallback chain are cached by key, so the
 * shell and process lookups normally run once per key. ShellDisplayName asks the shell's
 * AppsFolder for the name of an app id.
 */
namespace SoundDeck
{
    using System;
    using System.Collections.Generic;

    public static class AppNames
    {
        /// <summary>
        /// These delegates can be swapped or set to null. Friendly skips a null delegate and treats
        /// any exception from it as "no name".
        /// </summary>
        public static Func<string, string> ShellName = ShellDisplayName.Get;
        public static Func<string, string> ProcessName = ProcessDescription;

        /// <summary>
        /// Keyed by Key's output, not by raw ids. A hit here is returned before the cache or any
        /// lookup is consulted.
        /// </summary>
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            { "spotify", "Spotify" },
            { "youtube-music", "유튜브 뮤직" },
            { "chrome", "크롬 브라우저" },
            { "msedge", "엣지 브라우저" },
            { "whale", "웨일 브라우저" },
            { "firefox", "파이어폭스" },
            { "opera", "오페라 브라우저" },
            { "brave", "브레이브 브라우저" },
            { "vivaldi", "비발디 브라우저" },
            { "melon", "멜론" },
            { "bugs", "벅스" },
            { "genie", "지니" },
            { "flo", "FLO" },
            { "vibe", "바이브" },
            { "applemusic", "Apple Music" },
            { "mediaplayer", "미디어 플레이어" },
            { "itunes", "iTunes" },
            { "foobar", "foobar2000" },
            { "potplayer", "팟플레이어" },
            { "vlc", "VLC" }
        };

        /// <summary>
        /// Keys that IsBrowser and Hint treat as web browsers.
        /// </summary>
        private static readonly HashSet<string> browsers = new HashSet<string>
        {
            "chrome", "msedge", "whale", "firefox", "opera", "brave", "vivaldi"
        };

        public static bool IsBrowser(string key) { return browsers.Contains(key); }

        public static string Friendly(string aumid)
        {
            string key = Key(aumid);
            string name;
            if (names.TryGetValue(key, out name))
            {
                return name;
            }

            // Fixed table names always win over cached ones. Ids that share a key share the first
            // name resolved for that key.
            lock (cache)
            {
                if (cache.TryGetValue(key, out name))
                {
                    return name;
                }
            }

            name = null;
            try
            {
                if (ShellName != null)
                {
                    name = ShellName(aumid);
                }
            }
            catch
            {
                name = null;
            }

            // The process lookup runs only for ".exe" ids, because ProcessDescription searches
            // running processes by file name without extension.
            if (string.IsNullOrWhiteSpace(name) && aumid != null && aumid.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    name = ProcessName == null ? null : ProcessName(aumid);
                }
                catch
                {
                    name = null;
                }
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                // Clean never returns null or empty, so name is non-null when it is trimmed below.
                name = Clean(aumid);
            }

            name = name.Trim();

            // Any resolved name containing the English web-music title is mapped to the same
            // Korean label the fixed table uses.
            if (name.IndexOf("YouTube Music", StringComparison.OrdinalIgnoreCase) >= 0)
                name = "유튜브 뮤직";
            else if (name.Equals("YouTube", StringComparison.OrdinalIgnoreCase))
                name = "유튜브";

            // Two concurrent callers may both resolve the same key. The last write stands.
            lock (cache)
            {
                cache[key] = name;
            }

            return name;
        }

        /// <summary>
        /// Written only by Friendly after the fallback chain and never evicted.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        /// <summary>
        /// Example: "Foo.Player_abc123!App" is cut at '!' to "Foo.Player_abc123", then at '_' to
        /// "Foo.Player", then after the last dot to "Player". "music.exe" becomes "music". Cuts
        /// happen only when the mark is past index 0, so a leading '!' or '_' is kept. An empty
        /// result gives the Korean "unknown app" label.
        /// </summary>
        private static string Clean(string aumid)
        {
            string text = aumid ?? "";
            int bang = text.IndexOf('!');
            if (bang > 0)
            {
                text = text.Substring(0, bang);
            }

            int underscore = text.IndexOf('_');
            if (underscore > 0)
            {
                text = text.Substring(0, underscore);
            }

            if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 4);
            }

            int dot = text.LastIndexOf('.');
            // A trailing dot is kept as is: "app." stays "app.".
            if (dot > 0 && dot < text.Length - 1)
            {
                text = text.Substring(dot + 1);
            }

            return text.Length > 0 ? text : "알 수 없는 앱";
        }

        /// <summary>
        /// Returns the first matching process's FileDescription, or its ProductName when the
        /// description is blank. Processes whose main module can't be read are skipped by the empty
        /// catch. Every process is disposed, in finally or before the return. Returns null when
        /// nothing matches.
        /// </summary>
        private static string ProcessDescription(string exe)
        {
            string processName = System.IO.Path.GetFileNameWithoutExtension(exe);
            System.Diagnostics.Process[] all = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (System.Diagnostics.Process p in all)
            {
                try
                {
                    System.Diagnostics.FileVersionInfo info = p.MainModule.FileVersionInfo;
                    string desc = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription : info.ProductName;
                    if (!string.IsNullOrWhiteSpace(desc))
                    {
                        // The processes not yet reached are disposed here, since returning skips them.
                        foreach (System.Diagnostics.Process rest in all) rest.Dispose();
                        return desc.Trim();
                    }
                }
                catch
                {
                }
                finally
                {
                    p.Dispose();
                }
            }

            return null;
        }

        public static string Hint(string key)
        {
            return IsBrowser(key) ? "유튜브, 유튜브 뮤직 같은 웹 음악" : null;
        }

        /// <summary>
        /// The id is trimmed and lowercased first. Null or empty gives "", and any unmatched id is
        /// returned as that normalized string. Rule order decides the result: an id containing a
        /// web-music marker becomes "youtube-music" even if it also looks like a browser id. Ids
        /// containing "_crx_" are returned whole, before the browser checks, so they never collapse
        /// into a browser key.
        /// </summary>
        public static string Key(string aumid)
        {
            if (string.IsNullOrEmpty(aumid)) return "";
            string id = aumid.Trim().ToLowerInvariant();

            if (id == "spotify.exe" || id == "spotify" || id.StartsWith("spotifyab.spotifymusic_"))
                return "spotify";

            if (id.Contains("youtube-music") || id.Contains("youtubemusic") || id.Contains("youtube music"))
                return "youtube-music";
            if (id.Contains("_crx_"))
                return id;

            if (id == "chrome.exe" || id == "chrome" || id.StartsWith("chrome.")) return "chrome";
            if (id == "msedge.exe" || id == "msedge" || id.StartsWith("microsoft.microsoftedge") || id.StartsWith("msedge.")) return "msedge";
            if (id == "whale.exe" || id == "whale" || id.StartsWith("whale.") || id.StartsWith("naverwhale")) return "whale";
            if (id == "firefox.exe" || id == "308046b0af4a39cb" || id.StartsWith("mozilla.firefox") || id.StartsWith("firefox")) return "firefox";
            if (id == "opera.exe" || id.StartsWith("opera")) return "opera";
            if (id == "brave.exe" || id.StartsWith("brave")) return "brave";
            if (id == "vivaldi.exe" || id.StartsWith("vivaldi")) return "vivaldi";

            // These are loose substring tests, so an id containing "melon" and "genie" becomes
            // "melon" because it is tested first.
            if (id.Contains("melon")) return "melon";
            if (id.Contains("bugs")) return "bugs";
            if (id.Contains("genie")) return "genie";
            if (id == "flo.exe" || id == "flo" || id.StartsWith("flo.") || id.Contains("dreamus")) return "flo";
            if (id == "vibe.exe" || id.StartsWith("vibe") || id.Contains("naver.vibe") || id.Contains("navervibe")) return "vibe";
            if (id.StartsWith("appleinc.applemusic")) return "applemusic";
            if (id.StartsWith("microsoft.zunemusic") || id.StartsWith("microsoft.media.player")) return "mediaplayer";
            if (id == "itunes.exe" || id.StartsWith("appleinc.itunes")) return "itunes";
            if (id == "foobar2000.exe") return "foobar";
            if (id.StartsWith("potplayer")) return "potplayer";
            if (id == "vlc.exe" || id.Contains("videolan")) return "vlc";

            return id;
        }
    }

    internal static class ShellDisplayName
    {
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            string path,
            IntPtr pbc,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid riid,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out SoundDeck.IShellItem item);

        public static string Get(string aumid)
        {
            // Ids with path separators or a colon are rejected, so the string appended to the
            // AppsFolder prefix stays a single app id rather than a path.
            if (string.IsNullOrEmpty(aumid) || aumid.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
            {
                return null;
            }

            SoundDeck.IShellItem item = null;
            try
            {
                // With PreserveSig false, a failing HRESULT surfaces as an exception, which the
                // catch turns into null.
                SHCreateItemFromParsingName("shell:AppsFolder\\" + aumid, IntPtr.Zero, typeof(SoundDeck.IShellItem).GUID, out item);
                string display;
                item.GetDisplayName(0, out display);
                return display;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The COM item is released on success and also when GetDisplayName throws.
                if (item != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                }
            }
        }
    }

    // The shell's IShellItem, declared in vtable order as far as GetDisplayName, the one call made.
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IntPtr ppsi);
        void GetDisplayName(int sigdnName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] out string ppszName);
    }
}

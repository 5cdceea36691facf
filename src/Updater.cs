/*
 * Fetches a signed update notice and its signature from fixed addresses through IUpdateWeb, checks
 * the ECDSA P-256 signature against the built-in keys before reading any field, validates the
 * notice, then downloads the zip, checks its size and SHA-256, and stages only allowed top-level
 * files into a folder named after the version. On a later start, Apply picks the highest staged
 * version above the running one, verifies it again, backs up the files it will replace, swaps the
 * exe through .new and .old renames, and on any failure calls Rollback and counts the failure in
 * failed.txt. LaunchAndConfirm starts the new exe and waits for a named event that the new process
 * sets through SignalStarted. ConfirmStarted counts successful runs in exe-old.txt and removes the
 * .old exe after the second one. seen.txt keeps the newest Created time seen so that older notices
 * are refused, and every step writes to a size-trimmed update-log.txt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace SoundDeck {
    public static class Updater {
        /// <summary>
        /// UrlAllowed requires the parsed host to equal Host exactly, and Base is the shared prefix
        /// of the notice, signature and zip addresses.
        /// </summary>
        public const string Host = "updates.example";
        public const string Base = "https://updates.example/tools/";
        public const string ManifestUrl = Base + "sounddeck-update.json";
        public const string SigUrl = Base + "sounddeck-update.json.sig";
        /// <summary>
        /// MaxZip caps both the whole download and every single file inside it; MaxUnpacked caps
        /// the sum of all declared entry lengths during Extract.
        /// </summary>
        public const long MaxZip = 50L * 1024 * 1024;
        public const long MaxUnpacked = 200L * 1024 * 1024;
        /// <summary>
        /// Byte limits passed to web.Get so that an oversized notice or signature is never read in
        /// full.
        /// </summary>
        public const int MaxManifest = 1024 * 64;
        public const int MaxSig = 1024;
        public const int MaxEntries = 500;
        /// <summary>
        /// A staged version whose failed.txt count reaches GiveUpAfter is skipped by FindPending
        /// and reported as "gaveup" by CheckAndStage.
        /// </summary>
        public const int GiveUpAfter = 3;
        public const int ConfirmRuns = 2;
        /// <summary>
        /// Marker kept in the update folder with the lines "for=&lt;version&gt;" and
        /// "ok=&lt;runs&gt;", read by MarkerRuns.
        /// </summary>
        public const string OldMarker = "exe-old.txt";
        /// <summary>
        /// Each pair holds the X and Y coordinates, in hex, of one P-256 public key; a signature
        /// from any one key is accepted.
        /// </summary>
        static readonly string[][] KeyHex = {
            new[] { "d4a50f54648ed8d51ba018e9d2b48e6ec6e54678a796fbafe353c54ebe957328",
                    "6b76fbebdc324988b50f10b6bb77675ef55e7ae086c981460df9f41fbb8f1fb2" },
            new[] { "67a77cfaa237cb37c4bdc73ce568aaf49ffc2d86e4d435688cf52afcd085ee95",
                    "914b6f16f8806dd8446ff313ea0f6929bc8f505b5b96b25146175f00051ac39f" },
        };

        /// <summary>
        /// Only Q is set, so the resulting keys can verify signatures but never sign.
        /// </summary>
        public static ECParameters[] TrustedKeys() {
            return KeyHex.Select(k => new ECParameters {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = FromHex(k[0]), Y = FromHex(k[1]) },
            }).ToArray();
        }

        /// <summary>
        /// Each output byte comes from two hex characters, so "0aff" gives {0x0a, 0xff}; an odd
        /// trailing character is dropped because Length / 2 rounds down, and a non-hex pair throws
        /// FormatException.
        /// </summary>
        static byte[] FromHex(string h) {
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }
        /// <summary>
        /// Lowercase output, which matches ShaRx, so the ordinal == comparisons against hashes from
        /// the notice work.
        /// </summary>
        public static string ToHex(byte[] b) {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static readonly System.Text.RegularExpressions.Regex VersionRx =
            new System.Text.RegularExpressions.Regex(@"^[0-9]{1,5}(\.[0-9]{1,5}){1,3}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// The zip must be a single name of 1 to 100 characters directly under the tools path,
        /// starting with a letter or digit, so it cannot contain a slash, query or fragment.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex ZipUrlRx =
            new System.Text.RegularExpressions.Regex(@"^https://updates\.example/tools/[A-Za-z0-9][A-Za-z0-9._-]{0,99}\.zip\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Only lowercase hex is accepted, so a notice that uses uppercase hashes is refused.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex ShaRx =
            new System.Text.RegularExpressions.Regex(@"^[0-9a-f]{64}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public static bool IsVersion(string v) { return v != null && VersionRx.IsMatch(v); }

        /// <summary>
        /// Missing trailing parts count as 0, so "1.2" equals "1.2.0", and parts compare as
        /// numbers, so "1.10" is greater than "1.9"; input that is not dotted digits makes
        /// int.Parse throw.
        /// </summary>
        public static int CompareVersions(string a, string b) {
            int[] xa = a.Split('.').Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            int[] xb = b.Split('.').Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            for (int i = 0; i < Math.Max(xa.Length, xb.Length); i++) {
                int va = i < xa.Length ? xa[i] : 0, vb = i < xb.Length ? xb[i] : 0;
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Accepts only the exact form yyyy-MM-ddTHH:mm:ssZ and returns a UTC time; on null or a
        /// failed parse, utc is DateTime.MinValue.
        /// </summary>
        public static bool TryCreated(string s, out DateTime utc) {
            utc = DateTime.MinValue;
            return s != null && DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out utc);
        }

        /// <summary>
        /// The signature covers the raw notice bytes exactly as fetched, so it is checked before
        /// any parsing; it must decode to exactly 64 bytes, the r||s form for P-256 that
        /// ECDsa.VerifyData uses, and a key that throws is skipped in favour of the next one.
        /// </summary>
        public static bool VerifySignature(byte[] data, string sigText, System.Collections.Generic.IEnumerable<ECParameters> keys) {
            if (data == null || sigText == null) return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(sigText.Trim()); } catch { return false; }
            if (sig.Length != 64) return false;
            foreach (var p in keys) {
                try {
                    using (var ecdsa = ECDsa.Create(p)) {
                        if (ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return true;
                    }
                } catch { }
            }
            return false;
        }

        /// <summary>
        /// Throws on malformed JSON, and every caller either catches that or lets it turn into a
        /// failure.
        /// </summary>
        public static UpdateInfo Parse(byte[] json) {
            using (var ms = new System.IO.MemoryStream(json))
                return (UpdateInfo)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UpdateInfo)).ReadObject(ms);
        }

        /// <summary>
        /// The string checks and the parsed Uri checks must both pass, and the Uri checks also rule
        /// out a non-default port, user info, a query and a fragment.
        /// </summary>
        public static bool UrlAllowed(string url) {
            if (url == null || !url.StartsWith(Base, StringComparison.Ordinal) || !ZipUrlRx.IsMatch(url) || url.Contains("..")) return false;
            System.Uri u; if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out u)) return false;
            return u.Scheme == System.Uri.UriSchemeHttps && u.Host == Host && u.IsDefaultPort
                && u.UserInfo.Length == 0 && u.AbsolutePath.StartsWith("/tools/", StringComparison.Ordinal)
                && u.Query.Length == 0 && u.Fragment.Length == 0;
        }

        /// <summary>
        /// Returns null for a valid list. The list may be no longer than TopFiles, every name must
        /// come from TopFiles and appear only once (ignoring case), and SoundDeck.exe must be
        /// present; unlike the zip, a single file may have size 0.
        /// </summary>
        static string FilesProblem(System.Collections.Generic.List<UpdateFile> files) {
            if (files == null || files.Count == 0 || files.Count > TopFiles.Length) return "파일 목록이 없거나 이상해요";
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files) {
                if (f == null || f.Name == null || !TopFiles.Contains(f.Name) || !seen.Add(f.Name)) return "파일 목록에 넣을 수 없는 이름이 있어요";
                if (f.Sha256 == null || !ShaRx.IsMatch(f.Sha256) || f.Size < 0 || f.Size > MaxZip) return "파일 목록의 해시·크기가 이상해요: " + f.Name;
            }
            return seen.Contains(ExeName) ? null : "파일 목록에 SoundDeck.exe 가 없어요";
        }

        /// <summary>
        /// A null result means the notice is acceptable. When the version is not newer, latest is
        /// set and a message is still returned, for example notice "1.4.0" with current "1.4"
        /// compares as 0. The address, hash, size and file list are checked only for a newer
        /// version.
        /// </summary>
        public static string Problem(UpdateInfo u, string current, out bool latest) {
            latest = false;
            if (u == null) return "알림 파일이 비어 있어요";
            if (u.App != "SoundDeck") return "SoundDeck 알림이 아니에요";
            if (!IsVersion(u.Version)) return "판 번호가 이상해요";
            DateTime et; if (!TryCreated(u.Created, out et)) return "만든 시각이 없거나 이상해요";
            // 최신이면 주소·해시까지 보지 않고 돌아가요. 옛 주소가 빌더에 남아도 최신인 분은 안 막힙니다.
            if (CompareVersions(u.Version, current) <= 0) { latest = true; return "지금 판이 최신이에요"; }
            if (!UrlAllowed(u.Url)) return "받을 주소가 updates.example/tools/ 가 아니에요";
            if (u.Sha256 == null || !ShaRx.IsMatch(u.Sha256)) return "해시 모양이 이상해요";
            if (u.Size <= 0 || u.Size > MaxZip) return "묶음 크기가 이상해요 (" + u.Size + ")";
            return FilesProblem(u.Files);
        }

        public static readonly TimeSpan Every = TimeSpan.FromHours(12);
        public static readonly TimeSpan RetryAfterFail = TimeSpan.FromHours(1);
        public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);

        public const string FolderName = "업데이트";
        public const string ExeName = "SoundDeck.exe";
        /// <summary>
        /// The only names that can ever be installed; every other entry in the package is either
        /// ignored or causes a refusal.
        /// </summary>
        public static readonly string[] TopFiles = {
            "SoundDeck.exe", "SoundDeck.exe.config", "SoundDeck.ico", "SoundDeck-icon.png", "사용안내.txt"
        };
        /// <summary>
        /// Characters and device names that Windows does not allow in file names.
        /// </summary>
        static readonly char[] BadChars = { ':', '*', '?', '"', '<', '>', '|' };
        static readonly string[] Reserved = {
            "con", "prn", "aux", "nul", "conin$", "conout$",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
        };

        /// <summary>
        /// Has three outcomes: null with problem set refuses the whole package, "" lets the entry
        /// pass without extracting it, and a TopFiles name is the target file name. For example
        /// "SoundDeck/SoundDeck.exe" gives "SoundDeck.exe", "SoundDeck/docs/a.txt" gives "", and
        /// "SoundDeck/Audio/x.wav" or "other/SoundDeck.exe" is refused. Backslashes become '/' and
        /// the text is NFC-normalized before any check.
        /// </summary>
        public static string MapEntry(string fullName, out string problem) {
            problem = null;
            string n = (fullName ?? "").Replace('\\', '/');
            try { n = n.Normalize(System.Text.NormalizationForm.FormC); }
            catch { problem = "이름이 이상해요"; return null; }
            if (n.Length == 0 || n.Length > 240) { problem = "이름이 이상해요"; return null; }
            if (n.Any(ch => ch < 0x20 || ch == 0x7f) || n.IndexOfAny(BadChars) >= 0) { problem = "쓸 수 없는 글자가 있어요: " + n; return null; }
            // Every entry must sit inside a top-level SoundDeck/ folder, and this test is
            // case-sensitive.
            if (!n.StartsWith("SoundDeck/", StringComparison.Ordinal)) { problem = "SoundDeck 폴더 밖이에요: " + n; return null; }
            string sub = n.Substring("SoundDeck/".Length);
            // The SoundDeck/ folder entry itself.
            if (sub.Length == 0) return "";
            bool dir = sub.EndsWith("/", StringComparison.Ordinal);
            if (dir) sub = sub.Substring(0, sub.Length - 1);
            string[] parts = sub.Split('/');
            foreach (var seg in parts) {
                // Rejects empty segments such as those from "//", dot segments, and leading or
                // trailing spaces or trailing dots, which Windows strips from names.
                if (seg.Length == 0 || seg == "." || seg == ".." || seg.EndsWith(".") || seg.EndsWith(" ") || seg.StartsWith(" ")) { problem = "경로가 이상해요: " + n; return null; }
                // Only the part before the first dot is compared, so "nul.txt" and "COM1.log" are
                // refused as well.
                if (Reserved.Contains(seg.Split('.')[0].ToLowerInvariant())) { problem = "쓸 수 없는 이름이에요: " + n; return null; }
            }
            string last = parts[parts.Length - 1], low = last.ToLowerInvariant();
            // Settings files and the suffixes that this updater uses for its own temporary and
            // backup files are refused anywhere in the package.
            if (low.Contains("settings.xml") || low.EndsWith(".bak") || low.EndsWith(".tmp") || low.EndsWith(".old") || low.EndsWith(".new") || low.EndsWith(".unreadable")) {
                problem = "넣으면 안 되는 파일이에요: " + n; return null;
            }
            // Only the bare "SoundDeck/Audio/" folder entry passes; any file or subfolder beneath
            // it refuses the whole package.
            if (parts[0].Equals("Audio", StringComparison.OrdinalIgnoreCase)) {
                if (dir && parts.Length == 1) return "";
                problem = "Audio 폴더 안의 것은 넣을 수 없어요(DJ 소리 자리): " + n; return null;
            }
            if (dir) return "";
            // Only top-level names matching TopFiles exactly (case-sensitive) are extracted, so
            // "SoundDeck/soundDeck.exe" is ignored.
            if (parts.Length == 1 && TopFiles.Contains(last)) return last;
            return "";
        }

        /// <summary>
        /// Works in two passes. The first maps and checks every entry, including duplicates and
        /// sizes, before anything is written. The second writes each kept file with CreateNew and
        /// hashes it while copying. Afterwards the extracted set must match the signed list
        /// exactly, and the exe's version must match the notice; every refusal is an UpdateRefused,
        /// and Stage removes the partly written folder.
        /// </summary>
        public static void Extract(System.IO.Stream zipStream, string filesDir, UpdateInfo u) {
            // Maps each name to {size, hash}; during the first pass a null value only reserves the
            // name.
            var got = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // The trailing separator keeps the containment test from matching a sibling folder
            // such as "files2".
            var canDir = System.IO.Path.GetFullPath(filesDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // leaveOpen is true, so the caller still owns zipStream; the UTF-8 encoding applies to
            // entry names that carry no UTF-8 flag.
            var zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read, true, new System.Text.UTF8Encoding(false));
            try {
                if (zip.Entries.Count > MaxEntries) throw new UpdateRefused("묶음 안 파일이 너무 많아요");
                var keep = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.IO.Compression.ZipArchiveEntry, string>>();
                long total = 0;
                foreach (var e in zip.Entries) {
                    string problem; var rel = MapEntry(e.FullName, out problem);
                    if (rel == null) throw new UpdateRefused(problem ?? "묶음 안 이름이 이상해요");
                    if (rel.Length == 0) continue;
                    // The dictionary ignores case, so "SoundDeck.exe" and "soundDeck.exe" count as
                    // duplicates, just as Windows would treat them.
                    if (got.ContainsKey(rel)) throw new UpdateRefused("같은 파일이 두 번 있어요: " + rel);
                    got[rel] = null; // 예약
                    // e.Length is the uncompressed size that the archive declares; CopyCapped
                    // later holds the real bytes to it.
                    if (e.Length < 0 || e.Length > MaxZip) throw new UpdateRefused("파일이 너무 커요: " + rel);
                    // Five files of 45 MB each pass the per-file cap but reach 225 MB in total and
                    // are refused.
                    total += e.Length; if (total > MaxUnpacked) throw new UpdateRefused("풀면 너무 커요");
                    keep.Add(new System.Collections.Generic.KeyValuePair<System.IO.Compression.ZipArchiveEntry, string>(e, rel));
                }
                if (!got.ContainsKey(ExeName)) throw new UpdateRefused("묶음에 SoundDeck.exe 가 없어요");
                foreach (var kv in keep) {
                    // Resolving the full path again ensures that no mapped name can land outside
                    // canDir.
                    string dest = System.IO.Path.GetFullPath(System.IO.Path.Combine(canDir, kv.Value));
                    if (!dest.StartsWith(canDir, StringComparison.OrdinalIgnoreCase)) throw new UpdateRefused("폴더 밖으로 풀려고 해요: " + kv.Value);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    using (var src = kv.Key.Open())
                    using (var fs = new System.IO.FileStream(dest, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    using (var sha = System.Security.Cryptography.SHA256.Create()) {
                        // CopyCapped refuses as soon as the real data grows past the declared
                        // length, and the next line catches data that is shorter.
                        long n = CopyCapped(src, fs, sha, kv.Key.Length);
                        if (n != kv.Key.Length) throw new UpdateRefused("파일 크기가 달라요: " + kv.Value);
                        // The size is stored as invariant text so it can be compared with the
                        // signed size.
                        got[kv.Value] = new[] { n.ToString(System.Globalization.CultureInfo.InvariantCulture), ToHex(sha.Hash) };
                    }
                }
            } finally { zip.Dispose(); }

            // 서명된 알림이 믿는 것은 “묶음 파일”이지 “묶음에 우연히 있던 것”이 아니에요
            if (got.Count != u.Files.Count) throw new UpdateRefused("묶음 안 파일이 서명된 목록과 달라요");
            // Equal counts, together with every signed name being found with matching size and
            // hash, mean the extracted set is exactly the signed list.
            foreach (var f in u.Files) {
                string[] g;
                if (!got.TryGetValue(f.Name, out g) || g == null || g[0] != f.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) || g[1] != f.Sha256)
                    throw new UpdateRefused("묶음 안 파일이 서명된 목록과 달라요: " + f.Name);
            }
            // 목록··이름··해시가 맞아도 실제 실행 파일의 판이 알림과 다르면 곧장 바꾸지 않아요
            string pv = ExeVersion(System.IO.Path.Combine(filesDir, ExeName));
            // An exe version of "1.5.0" matches notice "1.5" because CompareVersions treats
            // missing parts as 0; an empty version from a failed read fails IsVersion.
            if (!IsVersion(pv) || CompareVersions(pv, u.Version) != 0)
                throw new UpdateRefused("묶음 안 SoundDeck.exe 판(" + pv + ")이 알림 판(" + u.Version + ")과 달라요");
        }

        // SoundDeck.exe 의 판은 실행 파일 안 숫자가 셈입니다
        public static string ExeVersion(string exe) {
            // Returns "" when the file cannot be read or has no product version.
            try { var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe); return (fv.ProductVersion ?? "").Trim(); }
            catch { return ""; }
        }

        // 만들어 둔 줄과 실제 바이트가 어긋나면 서명이 좋아도 여기서 막아요
        static long CopyCapped(System.IO.Stream src, System.IO.Stream dst, System.Security.Cryptography.HashAlgorithm sha, long cap) {
            byte[] buf = new byte[81920];
            long n = 0; int r;
            while ((r = src.Read(buf, 0, buf.Length)) > 0) {
                // The count is checked before the block is written, so at most cap bytes ever
                // reach dst.
                n += r; if (n > cap) throw new UpdateRefused("파일이 적힌 크기보다 커요");
                // With dst null the data is only hashed.
                if (dst != null) dst.Write(buf, 0, r);
                sha.TransformBlock(buf, 0, r, null, 0);
            }
            // Finalizing here makes sha.Hash valid for the caller.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return n;
        }

        public static string Sha256Stream(System.IO.Stream s) {
            using (var h = System.Security.Cryptography.SHA256.Create()) return ToHex(h.ComputeHash(s));
        }
        public static string Sha256File(string file) {
            using (var fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) return Sha256Stream(fs);
        }

        /// <summary>
        /// Copies with write-through and Flush(true), so the bytes are on disk before Apply renames
        /// the file. The size and hash are computed from the bytes actually read from src, and an
        /// IOException lets Apply roll back; a bad dst stays behind for Rollback or CleanupAtStart
        /// to delete.
        /// </summary>
        static void WriteChecked(string src, string dst, string sha, long size) {
            using (var r = new System.IO.FileStream(src, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var w = new System.IO.FileStream(dst, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 81920, System.IO.FileOptions.WriteThrough))
            using (var h = System.Security.Cryptography.SHA256.Create()) {
                long n = CopyCapped(r, w, h, size);
                w.Flush(true);
                if (n != size || ToHex(h.Hash) != sha) throw new System.IO.IOException("복사할 파일이 서명된 목록과 달라요: " + System.IO.Path.GetFileName(dst));
            }
        }

        // 서명된 판이라도 지난번에 본 “새 쪽” 판보다 옛날 발행이면 거부해요.
        public static bool OlderThanSeen(string root, DateTime created) {
            // A missing or unreadable seen.txt, or any error, gives false so it never blocks; an
            // equal time does not count as older.
            try {
                string s = SeenPath(root);
                DateTime seen;
                return System.IO.File.Exists(s)
                    && TryCreated(System.IO.File.ReadAllText(s).Trim(), out seen)
                    && created < seen;
            } catch { return false; }
        }
        /// <summary>
        /// Only moves forward: it writes only when the new time is later than the stored one, and
        /// it ignores every error.
        /// </summary>
        static void RememberSeen(string root, string created) {
            try {
                string s = SeenPath(root);
                DateTime parsed;
                if (!TryCreated(created, out parsed)) return;
                DateTime old;
                if (System.IO.File.Exists(s) && TryCreated(System.IO.File.ReadAllText(s).Trim(), out old) && old >= parsed) return;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(s));
                System.IO.File.WriteAllText(s, created, System.Text.Encoding.ASCII);
            } catch { }
        }

        static CheckOutcome Out(string kind, string version, string message) { return new CheckOutcome { Kind = kind, Version = version, Message = message }; }

        /// <summary>
        /// Runs in this order: notice, signature, verification, parse, Problem, the seen check,
        /// then remembering the time, and only for a newer version the download and Stage. The
        /// results are none, refused, latest, already, gaveup and ready. A missing notice is
        /// "none", but a notice without a signature is "refused".
        /// </summary>
        public static CheckOutcome CheckAndStage(string root, string current, ECParameters[] keys, IUpdateWeb web) {
            byte[] json = web.Get(ManifestUrl, MaxManifest);
            if (json == null) return Out("none", null, "알림 파일 없음");
            byte[] sigb = web.Get(SigUrl, MaxSig);
            if (sigb == null) return Out("refused", null, "서명 파일 없음");
            // VerifySignature trims surrounding whitespace, so a trailing newline in the file is
            // harmless.
            string sig = System.Text.Encoding.ASCII.GetString(sigb);
            // 서명이 맞지 않으면 다른 아무 칸도 보지 않아요.
            if (!VerifySignature(json, sig, keys)) return Out("refused", null, "서명이 맞지 않아요");
            UpdateInfo u; bool latest;
            try { u = Parse(json); } catch { return Out("refused", null, "알림 파일을 읽지 못했어요"); }
            var why = Problem(u, current, out latest);
            // When latest is set, the message is not a refusal and execution continues to the seen
            // check.
            if (why != null && !latest) return Out("refused", u.Version, why);
            // The result can be ignored because Problem has already checked that Created parses.
            DateTime created; TryCreated(u.Created, out created);
            if (OlderThanSeen(root, created)) return Out("refused", u.Version, "지난번에 본 알림보다 옛 알림이에요");
            // This runs even for a latest result, so the oldest acceptable notice time keeps
            // moving forward.
            RememberSeen(root, u.Created);
            if (latest) return Out("latest", u.Version, null);

            string updates = System.IO.Path.Combine(root, FolderName);
            string dir = System.IO.Path.Combine(updates, u.Version);
            // A version folder exists only after Stage's move, with ready.txt inside; the same zip
            // hash means nothing is downloaded, while a reissued notice with a different hash for
            // the same version deletes the folder and stages it again.
            if (System.IO.File.Exists(System.IO.Path.Combine(dir, "ready.txt"))) {
                string cachedSha = null;
                try { cachedSha = Parse(System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "manifest.json"))).Sha256; } catch { }
                if (cachedSha == u.Sha256) { if (FailCount(dir) < GiveUpAfter) return Out("already", u.Version, null); return Out("gaveup", u.Version, "여러 번 바꾸지 못한 판이라 그만둠"); }
                TryDeleteDir(dir);
            }
            System.IO.Directory.CreateDirectory(updates);
            // A unique name in the update folder; the finally deletes it, and CleanupAtStart
            // removes any *.tmp left after a crash.
            string tmp = System.IO.Path.Combine(updates, "download-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // A refusal from the download becomes "refused", while any other exception reaches
                // SafeCheck as "failed".
                try { web.Download(u.Url, tmp, u.Size); }
                catch (UpdateRefused ex) { return Out("refused", u.Version, ex.Message); }
                using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                    // Size and hash are checked again here whatever Download itself enforced.
                    if (fs.Length != u.Size) return Out("refused", u.Version, "받은 묶음 크기가 알림과 달라요");
                    if (Sha256Stream(fs) != u.Sha256) return Out("refused", u.Version, "받은 묶음 해시가 알림과 달라요");
                    // Rewinds after hashing so that Extract reads from the start.
                    fs.Position = 0;
                    try { Stage(updates, fs, u, json, sig); }
                    catch (UpdateRefused ex) { return Out("refused", u.Version, ex.Message); }
                    catch (System.IO.InvalidDataException) { return Out("refused", u.Version, "묶음을 풀지 못했어요"); }
                }
                return Out("ready", u.Version, null);
            } finally { TryDelete(tmp); }
        }

        /// <summary>
        /// Builds everything in a unique .part- folder and then moves it to the version name, so
        /// FindPending never sees a half-written folder. On any exception the part folder is
        /// deleted, and after success older version folders are removed.
        /// </summary>
        static void Stage(string updates, System.IO.Stream zip, UpdateInfo u, byte[] json, string sig) {
            string part = System.IO.Path.Combine(updates, u.Version + ".part-" + Guid.NewGuid().ToString("N"));
            bool keepPart = false;
            try {
                string files = System.IO.Path.Combine(part, "files");
                System.IO.Directory.CreateDirectory(files);
                Extract(zip, files, u);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(part, "manifest.json"), json);
                // Stored trimmed and ASCII so VerifyStaged can read it back as it was verified.
                System.IO.File.WriteAllText(System.IO.Path.Combine(part, "manifest.json.sig"), sig.Trim(), System.Text.Encoding.ASCII);
                // 서명된 쪽이 셈입니다
                var lines = new System.Collections.Generic.List<string> {
                    "SoundDeck 업데이트 준비됨 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " (참고용 — 확인은 manifest.json 서명으로)",
                    "version=" + u.Version, "zip=" + u.Sha256
                };
                // These lines are informational; VerifyStaged trusts only manifest.json and its
                // signature.
                foreach (var f in u.Files) lines.Add("file=" + f.Sha256 + "\t" + f.Size + "\t" + f.Name);
                System.IO.File.WriteAllLines(System.IO.Path.Combine(part, "ready.txt"), lines, Utf8);
                string dir = System.IO.Path.Combine(updates, u.Version);
                // Directory.Move fails when the target exists, so a folder left for the same
                // version is removed first.
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                System.IO.Directory.Move(part, dir);
                keepPart = true;
            } finally { if (!keepPart) TryDeleteDir(part); }
            // Only folders with a lower version are deleted; the new one and any higher ones stay.
            foreach (var old in VersionDirs(updates)) {
                if (CompareVersions(System.IO.Path.GetFileName(old), u.Version) < 0) TryDeleteDir(old);
            }
        }

        // 실패는 결과로 돌려주고 update-log.txt 에 남깁니다.
        public static CheckOutcome SafeCheck(string root, string current) {
            // Any exception becomes "failed". Ready and refused results may create the update
            // folder to log, but failed results are logged only when the folder already exists.
            CheckOutcome o;
            try { o = CheckAndStage(root, current, TrustedKeys(), new RealWeb()); }
            catch (Exception ex) { o = Out("failed", null, ex.GetType().Name + ": " + ex.Message); }
            if (o.Kind == "ready" || o.Kind == "refused") Log(root, "확인: " + o, true);
            else if (o.Kind == "failed") Log(root, "확인: " + o, false);
            return o;
        }

        /// <summary>
        /// Only subfolders whose name is a valid version, and none at all when the folder is
        /// missing or cannot be listed.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> VersionDirs(string updates) {
            try {
                if (!System.IO.Directory.Exists(updates)) return new string[0];
                return System.IO.Directory.GetDirectories(updates).Where(d => IsVersion(System.IO.Path.GetFileName(d))).ToArray();
            } catch { return new string[0]; }
        }

        // 지난번에 본 알림보다 옛 알림은 받지 않아요.
        public const string SeenFile = "seen.txt";
        static string SeenPath(string root) { return System.IO.Path.Combine(root, FolderName, SeenFile); }

        /// <summary>
        /// Returns the highest staged version above current that has ready.txt and a failure count
        /// below GiveUpAfter, or null.
        /// </summary>
        public static string FindPending(string root, string current) {
            string best = null;
            foreach (var dir in VersionDirs(System.IO.Path.Combine(root, FolderName))) {
                string v = System.IO.Path.GetFileName(dir);
                if (CompareVersions(v, current) <= 0) continue;
                if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "ready.txt"))) continue;
                if (FailCount(dir) >= GiveUpAfter) continue;
                if (best == null || CompareVersions(v, System.IO.Path.GetFileName(best)) > 0) best = dir;
            }
            return best;
        }

        // 여러 번 못 바꾸면 다시 시도하지 않아요.
        // 받아 둔 판 폴더에 적어 두어요.
        public static int FailCount(string dir) {
            // A count that cannot be read or is not a number gives GiveUpAfter, so that version is
            // skipped from then on.
            string f = System.IO.Path.Combine(dir, "failed.txt");
            try { if (!System.IO.File.Exists(f)) return 0; int n; return int.TryParse(System.IO.File.ReadAllText(f).Trim(), out n) ? n : GiveUpAfter; }
            catch { return GiveUpAfter; } // 더는 시도하지 않는 쪽으로
        }

        // 못 셌으면 빈 폴더를 두면 안 돼요
        public static void MarkFailed(string dir) {
            // A count of 2 becomes 3 and is read back, after which FindPending skips the folder;
            // when the write does not read back, the whole folder is deleted.
            int n = FailCount(dir) + 1;
            try {
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "failed.txt"), n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (FailCount(dir) == n) return; // 다음 실행에도 읽혀요
            } catch { }
            TryDeleteDir(dir);
        }

        // 받아 둔 판을 지금의 신뢰 키로 다시 확인해서 목록(파일 이름·크기·해시)을 돌려줘요.
        public static System.Collections.Generic.List<UpdateFile> VerifyStaged(string dir, string version, string current, ECParameters[] keys) {
            // A missing file throws FileNotFoundException, which Apply handles just like a
            // refusal.
            byte[] json = System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "manifest.json"));
            string sig = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "manifest.json.sig"), System.Text.Encoding.ASCII);
            if (!VerifySignature(json, sig, keys)) throw new UpdateRefused("서명이 맞지 않아요");
            UpdateInfo u = Parse(json); bool latest;
            // Here the full result must be null, so a version that is no longer newer than current
            // is refused.
            string why = Problem(u, current, out latest);
            if (why != null) throw new UpdateRefused(why);
            // This is exact string equality, so a folder "1.5.0" holding notice "1.5" is refused.
            if (u.Version != version) throw new UpdateRefused("폴더 판과 알림 판이 달라요");
            foreach (var f in u.Files) {
                string p = System.IO.Path.Combine(dir, "files", f.Name);
                using (var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                    if (fs.Length != f.Size || Sha256Stream(fs) != f.Sha256) throw new UpdateRefused("받아 둔 파일이 서명된 목록과 달라요: " + f.Name);
                }
            }
            string exeV = ExeVersion(System.IO.Path.Combine(dir, "files", ExeName));
            // Reads the exe's version again, because the notice version alone could differ from
            // the binary that is actually staged.
            if (!IsVersion(exeV) || CompareVersions(exeV, version) != 0) throw new UpdateRefused("SoundDeck.exe 판이 달라요");
            return u.Files;
        }

        /// <summary>
        /// Returns the applied state on success, for the caller to pass to LaunchAndConfirm.
        /// Returns null when nothing is pending or the update is refused or failed, with problem
        /// set in the last two cases. manualFix is true only when the rollback itself failed.
        /// </summary>
        public static AppliedUpdate Apply(string root, string current, string runningExe, ECParameters[] keys, out string problem, out bool manualFix) {
            problem = null; manualFix = false;
            string dir = FindPending(root, current);
            if (dir == null) return null;
            string v = System.IO.Path.GetFileName(dir);
            // Normalizing root without a trailing backslash keeps the path comparison and the
            // Combine calls consistent.
            root = System.IO.Path.GetFullPath(root).TrimEnd('\\');
            string exe = System.IO.Path.Combine(root, ExeName);
            // An exe started from another place or under another name never swaps the files in
            // root.
            if (runningExe == null || !string.Equals(System.IO.Path.GetFullPath(runningExe), exe, StringComparison.OrdinalIgnoreCase)) {
                problem = "SoundDeck.exe 이름으로 켜지 않아 새 판으로 바꾸지 않았어요";
                Log(root, problem, true); return null;
            }
            System.Collections.Generic.List<UpdateFile> files;
            try { files = VerifyStaged(dir, v, current, keys); }
            catch (Exception ex) {
                problem = "받아 둔 새 판이 맞지 않아 지웠어요: " + ex.Message;
                // 받아 둔 판이 틀린 것은 같은 결과가 다시 나오니 반복하지 않아요.
                Log(root, problem, true); TryDeleteDir(dir); return null;
            }
            // First cannot fail, because FilesProblem requires SoundDeck.exe in the list.
            UpdateFile exeFile = files.First(f => f.Name == ExeName);

            string oldExe = exe + ".old";
            // A leftover .old means an earlier swap is not yet confirmed. Deleting it is allowed
            // when the marker cannot be read, or when it names the current version with at least
            // one run; for example for=1.5 ok=1 with current 1.5 lets the update proceed.
            if (System.IO.File.Exists(oldExe)) {
                string markFor; int markRuns = MarkerRuns(root, out markFor);
                if (markRuns >= 0 && (!IsVersion(markFor) || CompareVersions(markFor, current) != 0 || markRuns < 1)) { problem = "지난 바꾸기를 아직 확인하지 않아 이번엔 바꾸지 않았어요"; Log(root, problem, true); return null; }
                try { System.IO.File.Delete(oldExe); TryDelete(MarkerPath(root)); }
                catch (Exception ex) { problem = "SoundDeck.exe.old 를 지우지 못해 이번엔 바꾸지 않았어요: " + ex.Message; Log(root, problem, true); return null; }
            }

            var m = new AppliedUpdate { Root = root, Dir = dir, Version = v, From = current,
                ExePath = exe, OldExe = oldExe, NewExe = exe + ".new",
                BackupDir = System.IO.Path.Combine(dir, "backup"), ExeSha = exeFile.Sha256 };
            string srcDir = System.IO.Path.Combine(dir, "files");
            try {
                // The backup is emptied on each attempt because the copies below do not overwrite.
                if (System.IO.Directory.Exists(m.BackupDir)) System.IO.Directory.Delete(m.BackupDir, true);
                System.IO.Directory.CreateDirectory(m.BackupDir);
                foreach (var f in files) {
                    if (f.Name == ExeName) continue;
                    string cur = System.IO.Path.Combine(root, f.Name);
                    // HadBefore tells Rollback whether to restore a file or delete it.
                    if (System.IO.File.Exists(cur)) { System.IO.File.Copy(cur, System.IO.Path.Combine(m.BackupDir, f.Name), false); m.HadBefore.Add(f.Name); }
                }
                string keep = System.IO.Path.Combine(root, "settings.xml");
                // The user's settings are copied so Rollback can put them back.
                if (System.IO.File.Exists(keep)) System.IO.File.Copy(keep, System.IO.Path.Combine(m.BackupDir, "settings.xml.keep"), false);

                // Set before writing so that a partly written .new is cleaned up.
                m.NewWritten = true;
                WriteChecked(System.IO.Path.Combine(srcDir, ExeName), m.NewExe, exeFile.Sha256, exeFile.Size);
                // The old exe is moved aside, not overwritten, and each flag is set right after
                // its step so Rollback knows exactly how far the swap got.
                System.IO.File.Move(exe, m.OldExe); m.ExeMoved = true;
                System.IO.File.Move(m.NewExe, exe); m.ExeSwapped = true; m.NewWritten = false; // 이때부터 exe 는 새 판
                // ok=0 starts the count that ConfirmStarted advances.
                WriteMarker(root, v, 0);
                // 못 바꾸면 되돌려 두지만, 되돌리기에 실패하면 손으로 고쳐 달라고 알립니다.
                foreach (var f in files) {
                    if (f.Name == ExeName) continue;
                    string cur = System.IO.Path.Combine(root, f.Name), nw = cur + ".new";
                    // Added before writing so that a half-replaced file is reverted too.
                    m.Touched.Add(f.Name);
                    WriteChecked(System.IO.Path.Combine(srcDir, f.Name), nw, f.Sha256, f.Size);
                    // File.Replace with a null backup swaps the new content into the existing
                    // name.
                    if (System.IO.File.Exists(cur)) System.IO.File.Replace(nw, cur, null, true);
                    else System.IO.File.Move(nw, cur);
                }
                // 복사할 때만이 아니라 바꿔 놓은 뒤에도 다시 맞춰 봐요.
                foreach (var f in files) if (Sha256File(System.IO.Path.Combine(root, f.Name)) != f.Sha256) throw new System.IO.IOException("바꾼 파일이 서명된 목록과 달라요: " + f.Name);
                Log(root, "바꿈 " + current + " → " + v, true);
                return m;
            } catch (Exception ex) {
                // The folder is marked failed whether or not the rollback worked, so a broken
                // version is retried at most GiveUpAfter times.
                bool back = Rollback(m);
                MarkFailed(dir); manualFix = !back;
                problem = "새 판으로 바꾸지 못해 " + (back ? "되돌렸어요" : "되돌리다 못 했어요") + ": " + ex.Message;
                Log(root, problem, true);
                return null;
            }
        }

        // 막 바꾸던 파일만 되돌려요
        // 원래 없던 파일은 지우고
        // 설정 파일은 원본이 있을 때만 되돌립니다.
        public static bool Rollback(AppliedUpdate a) {
            // Restores other files first, then settings, and the exe last; returns false if any
            // step fails, and a null state counts as success.
            if (a == null) return true;
            bool ok = true;
            foreach (var name in a.Touched) {
                string p = System.IO.Path.Combine(a.Root, name), b = System.IO.Path.Combine(a.BackupDir, name);
                try {
                    TryDelete(p + ".new");
                    // A name that was not there before is deleted instead of restored.
                    if (a.HadBefore.Contains(name)) {
                        // 이미 원래 파일과 같으면 다시 덮어쓰지 않아요.
                        if (!System.IO.File.Exists(p) || Sha256File(p) != Sha256File(b)) System.IO.File.Copy(b, p, true);
                    }
                    else if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                }
                catch { ok = false; }
            }
            // Settings are copied back only when a kept copy exists and differs.
            string keep = System.IO.Path.Combine(a.BackupDir, "settings.xml.keep"), keepTo = System.IO.Path.Combine(a.Root, "settings.xml");
            try { if (System.IO.File.Exists(keep)) { if (!System.IO.File.Exists(keepTo) || Sha256File(keepTo) != Sha256File(keep)) System.IO.File.Copy(keep, keepTo, true); } } catch { ok = false; }
            // exe 는 맨 나중에 바꿔요.
            if (a.ExeSwapped) {
                // 고정된 임시 이름은 건드리면 안 되는 파일을 밀어낼 수 있어서 이번 바꾸기에서만 쓸 이름을 새로 만들어요.
                string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
                string tmp = a.ExePath + ".restore-" + tag, failed = a.ExePath + ".failed-" + tag;
                // Moves the .old to a temp name, moves the new exe aside, then moves the temp name
                // into place. Each catch reverses its own step, and the whole sequence is retried
                // up to RollbackTries times 250 ms apart, about 10 s with 40 tries.
                for (int i = 0; i < RollbackTries && a.ExeSwapped; i++) {
                    try {
                        System.IO.File.Move(a.OldExe, tmp);
                        try {
                            if (System.IO.File.Exists(a.ExePath)) System.IO.File.Move(a.ExePath, failed);
                            try { System.IO.File.Move(tmp, a.ExePath); a.ExeSwapped = false; a.ExeMoved = false; }
                            catch { if (System.IO.File.Exists(failed) && !System.IO.File.Exists(a.ExePath)) System.IO.File.Move(failed, a.ExePath); throw; }
                        }
                        catch { if (System.IO.File.Exists(tmp) && !System.IO.File.Exists(a.OldExe)) System.IO.File.Move(tmp, a.OldExe); throw; }
                    }
                    catch { System.Threading.Thread.Sleep(250); }
                }
                // The set-aside new exe is deleted only after a successful restore; otherwise
                // CleanupAtStart removes failed-* copies once SoundDeck.exe exists.
                if (a.ExeSwapped) ok = false;
                else TryDelete(failed);
            } else if (a.ExeMoved) {
                // When the old exe was moved but the new one never arrived, only the move back is
                // needed.
                for (int i = 0; i < RollbackTries && a.ExeMoved; i++) {
                    try { System.IO.File.Move(a.OldExe, a.ExePath); a.ExeMoved = false; }
                    catch { System.Threading.Thread.Sleep(250); }
                }
                if (a.ExeMoved) ok = false;
            }
            // .new is removed only after the exe names are settled.
            if (!a.ExeMoved && !a.ExeSwapped) { TryDelete(a.NewExe); a.NewWritten = false; }
            // The marker stays when the rollback was incomplete.
            if (ok) TryDelete(System.IO.Path.Combine(a.Root, FolderName, OldMarker));
            Log(a.Root, "되돌림 " + a.Version + " → " + a.From + (ok ? "" : " (못 함 — SoundDeck.exe.old 를 손으로 SoundDeck.exe 로 바꿔야 함)"), true);
            return ok;
        }

        /// <summary>
        /// The advice tells the user to delete SoundDeck.exe only when one exists.
        /// </summary>
        public static string ManualFixText(string root) {
            bool hasExe = System.IO.File.Exists(System.IO.Path.Combine(root, ExeName));
            return "새 판을 되돌리지 못했어요. SoundDeck 을 끈 뒤 " + (hasExe ? "SoundDeck.exe 를 지우고 " : "") + "SoundDeck.exe.old 이름을 SoundDeck.exe 로 바꿔 주세요.";
        }

        /// <summary>
        /// The event is created before the process starts so the child's TryOpenExisting can find
        /// it. The exe is hashed again just before starting. The loop polls every 250 ms and
        /// returns true when the event is set, and false if the process exits first or the timeout
        /// passes, in which case the process is killed.
        /// </summary>
        public static bool LaunchAndConfirm(AppliedUpdate a, TimeSpan timeout) {
            string eventName = "SoundDeckUpdated_" + Guid.NewGuid().ToString("N");
            using (var ready = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, @"Local\" + eventName)) {
                System.Diagnostics.Process p = null;
                try {
                    using (var ck = new System.IO.FileStream(a.ExePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                        if (Sha256Stream(ck) != a.ExeSha)
                        { Log(a.Root, "켜기 직전 SoundDeck.exe 해시가 달라 켜지 않음", true); return false; }
                    }
                    p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(a.ExePath, "--after-update " + eventName) { UseShellExecute = false, WorkingDirectory = a.Root });
                } catch (Exception ex) { Log(a.Root, "새 판을 켜지 못함: " + ex.Message, true); return false; }
                if (p == null) return false;
                using (p) {
                    DateTime by = DateTime.UtcNow + timeout;
                    for (;;) {
                        if (ready.WaitOne(250)) { Log(a.Root, "새 판 " + a.Version + " 이 창을 띄움", true); return true; }
                        bool exited;
                        try { exited = p.HasExited; } catch { exited = true; }
                        if (exited) {
                            // Covers a process that set the event and exited between two polls.
                            if (ready.WaitOne(0)) return true;
                            Log(a.Root, "새 판이 창을 띄우기 전에 꺼짐", true); return false;
                        }
                        if (DateTime.UtcNow > by) { try { p.Kill(); p.WaitForExit(10000); } catch { } Log(a.Root, "새 판이 " + (int)timeout.TotalSeconds + "초 안에 창을 띄우지 않음", true); return false; }
                    }
                }
            }
        }

        // 띄운 쪽이 만든 자리 이름만 받아요
        internal static int RollbackTries = 40;
        /// <summary>
        /// Matches only names that LaunchAndConfirm creates: the prefix plus 32 lowercase hex
        /// digits from Guid "N".
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex OkEventRx =
            new System.Text.RegularExpressions.Regex(@"^SoundDeckUpdated_[0-9a-f]{32}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Returns the value after --after-update, or null when the flag is missing, is the last
        /// argument, or the value has another shape.
        /// </summary>
        public static string OkEventArg(string[] args) {
            int i = Array.IndexOf(args, "--after-update");
            return (i >= 0 && i + 1 < args.Length && OkEventRx.IsMatch(args[i + 1])) ? args[i + 1] : null;
        }
        /// <summary>
        /// Only opens an existing event and never creates one, so a start without a launcher
        /// waiting does nothing.
        /// </summary>
        public static void SignalStarted(string eventName) {
            if (eventName == null || !OkEventRx.IsMatch(eventName)) return;
            try { System.Threading.EventWaitHandle ev; if (System.Threading.EventWaitHandle.TryOpenExisting(@"Local\" + eventName, out ev)) using (ev) ev.Set(); }
            catch { }
        }

        static string MarkerPath(string root) { return System.IO.Path.Combine(root, FolderName, OldMarker); }
        /// <summary>
        /// Overwrites the whole marker on every call.
        /// </summary>
        static void WriteMarker(string root, string version, int okRuns) {
            System.IO.File.WriteAllLines(MarkerPath(root),
                new[] { "for=" + version, "ok=" + okRuns.ToString(System.Globalization.CultureInfo.InvariantCulture) }, System.Text.Encoding.ASCII);
        }
        /// <summary>
        /// Returns -1 when the marker cannot be read, including when it is missing; version is null
        /// without a for= line, and a missing or non-numeric ok= gives 0.
        /// </summary>
        public static int MarkerRuns(string root, out string version) {
            version = null;
            try {
                var lines = System.IO.File.ReadAllLines(MarkerPath(root));
                version = lines.Where(l => l.StartsWith("for=")).Select(l => l.Substring(4)).FirstOrDefault();
                int n; return int.TryParse(lines.Where(l => l.StartsWith("ok=")).Select(l => l.Substring(3)).FirstOrDefault(), out n) ? n : 0;
            } catch { return -1; }
        }
        /// <summary>
        /// Runs at each start. After a swap the marker holds ok=0, the first matching start writes
        /// ok=1, and the second reaches 2 and removes the .old.
        /// </summary>
        public static void ConfirmStarted(string root, string current) {
            // ok=2 까지 기다려 떠난 자리를 지워요
            string version; int runs = MarkerRuns(root, out version);
            if (runs < 0) return;
            string old = System.IO.Path.Combine(root, "SoundDeck.exe.old");
            try {
                // A marker for another version is removed when no .old exists, and otherwise left
                // for Apply's check.
                if (!IsVersion(version) || CompareVersions(version, current) != 0) { if (!System.IO.File.Exists(old)) TryDelete(MarkerPath(root)); return; }
                runs++;
                if (runs < ConfirmRuns) { WriteMarker(root, current, runs); return; }
            } catch { return; }
            // Retries the delete up to 60 times one second apart, since the old exe may still be
            // in use; the marker is removed only once the .old is gone.
            var t = new System.Threading.Thread(() => {
                for (int i = 0; i < 60 && System.IO.File.Exists(old); i++) {
                    try { System.IO.File.Delete(old); } catch { System.Threading.Thread.Sleep(1000); }
                }
                if (!System.IO.File.Exists(old)) TryDelete(MarkerPath(root));
            }) { IsBackground = true };
            t.Start();
        }

        // 받지 않아도 되는, 가만두면 다시 헷갈리는 찌꺼기만.
        public static void CleanupAtStart(string root, string current) {
            // Removes unfinished .part- folders, version folders no newer than current, *.tmp
            // downloads and leftover .new files.
            string updates = System.IO.Path.Combine(root, FolderName);
            try {
                if (System.IO.Directory.Exists(updates)) {
                    foreach (var d in System.IO.Directory.GetDirectories(updates)) {
                        string leaf = System.IO.Path.GetFileName(d);
                        if (leaf.Contains(".part-") || (IsVersion(leaf) && CompareVersions(leaf, current) <= 0)) TryDeleteDir(d);
                    }
                    foreach (var f in System.IO.Directory.GetFiles(updates, "*.tmp")) TryDelete(f);
                }
            } catch { }
            foreach (var n in TopFiles) TryDelete(System.IO.Path.Combine(root, n + ".new"));
            // failed-* copies are removed only while SoundDeck.exe exists, because otherwise one
            // of them may be the only exe left.
            if (System.IO.File.Exists(System.IO.Path.Combine(root, ExeName)))
                foreach (var f in SafeFiles(root, "SoundDeck.exe.failed-*")) TryDelete(f);
        }
        static string[] SafeFiles(string dir, string pat) { try { return System.IO.Directory.GetFiles(dir, pat); } catch { return new string[0]; } }

        public static void TryDelete(string f) { try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { } }
        public static void TryDeleteDir(string d) { try { if (System.IO.Directory.Exists(d)) System.IO.Directory.Delete(d, true); } catch { } }

        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);
        static readonly object logLock = new object();
        /// <summary>
        /// The lock serializes writers inside this process. With create false, nothing is logged
        /// when the update folder is missing.
        /// </summary>
        public static void Log(string root, string text, bool create) {
            lock (logLock) try {
                string dir = System.IO.Path.Combine(root, FolderName);
                if (!System.IO.Directory.Exists(dir)) { if (!create) return; System.IO.Directory.CreateDirectory(dir); }
                string log = System.IO.Path.Combine(dir, "update-log.txt");
                var fi = new System.IO.FileInfo(log);
                // Past 64 KB only the newer half is kept, so 1000 lines become the last 500.
                if (fi.Exists && fi.Length > 64 * 1024) { var old = System.IO.File.ReadAllLines(log, Utf8); System.IO.File.WriteAllLines(log, old.Skip(old.Length / 2), Utf8); }
                System.IO.File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, Utf8);
            } catch { }
        }
    }
}

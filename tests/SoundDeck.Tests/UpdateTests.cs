/*
 * Tests for the update check, staging and applying: Updater.CheckAndStage with keys made here and
 * an in-memory IUpdateWeb, then Apply and Rollback on a temporary install. The zip carries the
 * built SoundDeck.exe (product version 2.1.0), so the updater reads a genuine version from it;
 * the current version is given as 2.0.0 to make it newer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SoundDeck.Tests
{
    /// <summary>
    /// Builds release zips and JSON update notices in memory, signs each notice with an ECDsa P-256
    /// key made per test instance, and serves them through the in-memory Web. The public half of
    /// that key is the only trusted key handed to Updater. CheckAndStage is run into per-test
    /// folders under a unique temp directory, and each outcome is checked by its kind, its message
    /// and the files left on disk; Web.Asked counts how many fetches were made. Apply,
    /// ConfirmStarted, MarkerRuns and Rollback then work on an installed tree, and each of them
    /// needs a successful CheckAndStage in the same root first.
    /// </summary>
    public sealed class UpdateTests : IDisposable
    {
        /// <summary>
        /// Values for the notice's created field; T0 comes before T1.
        /// </summary>
        const string T0 = "2026-11-27T12:00:00Z", T1 = "2026-11-28T12:00:00Z";
        /// <summary>
        /// The assembly that holds Updater is read and shipped as the new exe, so the staged file
        /// has a real version resource.
        /// </summary>
        static readonly byte[] Exe = File.ReadAllBytes(typeof(Updater).Assembly.Location);

        readonly string temp = Path.Combine(Path.GetTempPath(), "SoundDeckUpdate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A new key pair for each instance; RefusesABadSignatureAWrongHashAndAnOlderNotice signs
        /// with a second, untrusted key.
        /// </summary>
        readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        readonly ECParameters[] keys;

        public UpdateTests()
        {
            // ExportParameters(false) leaves out the private key, so Updater gets only what it
            // needs to verify.
            keys = new[] { key.ExportParameters(false) };
        }

        public void Dispose()
        {
            key.Dispose();
            // The temp folder exists only once Root has made a subfolder in it.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        // The update server, held in memory.
        sealed class Web : IUpdateWeb
        {
            /// <summary>
            /// Keyed by the full URL; the notice, the signature and the zip each have an entry.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Counts every Get and Download, including misses, so tests can prove which fetches
            /// happened.
            /// </summary>
            public int Asked;

            public byte[] Get(string url, int max)
            {
                Asked++;
                // An unknown URL gives null, as RealWeb does for a 404.
                if (!Files.TryGetValue(url, out byte[] data)) return null;
                // Same limit rule as RealWeb: refused only when the data is longer than max.
                if (data.Length > max) throw new UpdateRefused("too big");
                return data;
            }

            public void Download(string url, string file, long max)
            {
                Asked++;
                byte[] data = Files[url];
                if (data.Length > max) throw new UpdateRefused("too big");
                File.WriteAllBytes(file, data);
            }
        }

        static byte[] B(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        static string Sha(byte[] b)
        {
            // Uses Updater's own hex encoding, so the hashes in the notice match the form it
            // compares against.
            return Updater.ToHex(SHA256.HashData(b));
        }

        // The program files of an update, by their installed names.
        static Dictionary<string, byte[]> Program(string guide)
        {
            // The files under their installed names: the exe, its config and the guide text, whose
            // content the caller chooses.
            return new Dictionary<string, byte[]>
            {
                { "SoundDeck.exe", Exe }, { "SoundDeck.exe.config", B("NEW CONFIG") }, { "사용안내.txt", B(guide) }
            };
        }

        // A release zip: the files under SoundDeck/, a source file the updater skips, and extras.
        static byte[] Zip(Dictionary<string, byte[]> files, params string[] extra)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream outlives the archive. Disposing the
                // archive first writes the zip's central directory, which ToArray must include.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true, Encoding.UTF8))
                {
                    // The given files go under SoundDeck/. A Source/App.cs entry is added that
                    // staging must skip, plus each extra path with the body "x".
                    var entries = files.Select(f => new KeyValuePair<string, byte[]>("SoundDeck/" + f.Key, f.Value))
                        .Append(new KeyValuePair<string, byte[]>("SoundDeck/Source/App.cs", B("code")))
                        .Concat(extra.Select(e => new KeyValuePair<string, byte[]>(e, B("x"))));
                    foreach (var e in entries)
                    {
                        using (Stream st = zip.CreateEntry(e.Key).Open()) st.Write(e.Value, 0, e.Value.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        // A server holding the zip and a notice listing files, signed by signer (else the key).
        Web Serve(byte[] zip, Dictionary<string, byte[]> files, string version = "2.1.0", string created = T1,
                  string sha = null, ECDsa signer = null)
        {
            // The zip's URL is built from Updater.Base and the version, so the "2.1" case fetches
            // SoundDeck-2.1.zip.
            string url = Updater.Base + "SoundDeck-" + version + ".zip";
            // One JSON object per file, with its name, SHA-256 and size.
            string list = string.Join(", ", files.Select(f =>
                "{\"name\": \"" + f.Key + "\", \"sha256\": \"" + Sha(f.Value) + "\", \"size\": " + f.Value.Length + "}"));
            // Passing sha replaces only the zip's hash; the size stays correct, so the hash check
            // alone has to catch it.
            byte[] notice = B("{\"app\": \"SoundDeck\", \"version\": \"" + version + "\", \"created\": \"" + created
                + "\", \"url\": \"" + url + "\", \"sha256\": \"" + (sha ?? Sha(zip)) + "\", \"size\": " + zip.Length
                + ", \"files\": [" + list + "], \"notes\": \"test\"}");
            var web = new Web();
            web.Files[Updater.ManifestUrl] = notice;
            // The signature is the base64 of an ECDSA SHA-256 signature over the exact notice
            // bytes, followed by a newline.
            web.Files[Updater.SigUrl] = B(Convert.ToBase64String((signer ?? key).SignData(notice, HashAlgorithmName.SHA256)) + "\n");
            web.Files[url] = zip;
            return web;
        }

        string Root(string name)
        {
            string p = Path.Combine(temp, name);
            Directory.CreateDirectory(p);
            return p;
        }

        // True when no version folder and no download is left in the update folder.
        static bool NothingStaged(string root)
        {
            string up = Path.Combine(root, Updater.FolderName);
            // A missing update folder counts as empty. So does one with no subfolder and no .tmp
            // file.
            return !Directory.Exists(up) || (Directory.GetDirectories(up).Length == 0 && Directory.GetFiles(up, "*.tmp").Length == 0);
        }

        [Fact]
        public void StagesASignedUpdateThenReportsAlready()
        {
            string root = Root("stage");
            Web web = Serve(Zip(Program("NEW 안내")), Program("NEW 안내"));

            // The same server is asked twice. The second run must see the version already staged
            // and skip the zip.
            CheckOutcome first = Updater.CheckAndStage(root, "2.0.0", keys, web);
            CheckOutcome again = Updater.CheckAndStage(root, "2.0.0", keys, web);

            string files = Path.Combine(root, Updater.FolderName, "2.1.0", "files");
            Assert.Equal("ready 2.1.0", first.ToString());
            Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(files, "SoundDeck.exe")));
            Assert.Equal("NEW 안내", File.ReadAllText(Path.Combine(files, "사용안내.txt")));
            // The Source entry was skipped, not extracted.
            Assert.False(Directory.Exists(Path.Combine(files, "Source")));
            Assert.Equal("already", again.Kind);
            // Notice and signature twice, the zip only once.
            Assert.Equal(5, web.Asked);
        }

        [Fact]
        public void RefusesABadSignatureAWrongHashAndAnOlderNotice()
        {
            byte[] zip = Zip(Program("NEW 안내"));

            string signed = Root("signature");
            CheckOutcome badSig;
            using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                Web web = Serve(zip, Program("NEW 안내"), signer: other);
                // Signed with a key that is not among the trusted keys.
                badSig = Updater.CheckAndStage(signed, "2.0.0", keys, web);
                // Refused before the zip is asked for.
                Assert.Equal(2, web.Asked);
            }
            string hashed = Root("hash");
            // Sixty-four '1' characters form a well-formed hash, but not the zip's.
            CheckOutcome badHash = Updater.CheckAndStage(hashed, "2.0.0", keys, Serve(zip, Program("NEW 안내"), sha: new string('1', 64)));
            string seen = Root("seen");
            // This first run stages 2.1.0 with created T1 in this root.
            Updater.CheckAndStage(seen, "2.0.0", keys, Serve(zip, Program("NEW 안내")));
            // The notice has a newer version but an earlier created value than the one already
            // seen here, so it is refused as an older notice.
            CheckOutcome older = Updater.CheckAndStage(seen, "2.0.0", keys, Serve(zip, Program("NEW 안내"), "2.1.5", T0));

            // The exact message is compared only for the bad signature; the other two are checked
            // by a fragment.
            Assert.Equal(("refused", "서명이 맞지 않아요"), (badSig.Kind, badSig.Message));
            Assert.Equal("refused", badHash.Kind);
            Assert.Contains("해시", badHash.Message);
            Assert.Equal("refused", older.Kind);
            Assert.Contains("옛 알림", older.Message);
            Assert.True(NothingStaged(signed) && NothingStaged(hashed));
            // Nothing was staged for the refused version.
            Assert.False(Directory.Exists(Path.Combine(seen, Updater.FolderName, "2.1.5")));
        }

        [Theory]
        [InlineData("Other/a.txt")]             // outside the SoundDeck folder
        [InlineData("SoundDeck/../a.txt")]      // climbs out of it
        [InlineData("SoundDeck/settings.xml")]  // the user's settings
        [InlineData("SoundDeck/Audio/a.mp3")]   // the user's sounds
        public void RefusesAZipWithAnEntryOutsideTheAllowedNames(string entry)
        {
            string root = Root("zip");

            // The bad entry sits beside a complete, valid set of files, so the entry by itself
            // causes the refusal.
            CheckOutcome o = Updater.CheckAndStage(root, "2.0.0", keys, Serve(Zip(Program("NEW 안내"), entry), Program("NEW 안내")));

            Assert.Equal("refused", o.Kind);
            Assert.True(NothingStaged(root));
        }

        // An installed copy with an exe stand-in, a config, the user's settings and a staged 2.1.0.
        string Installed(string name)
        {
            string root = Root(name);
            // The files that Apply must replace and that Rollback must restore.
            File.WriteAllText(Path.Combine(root, "SoundDeck.exe"), "OLD EXE");
            File.WriteAllText(Path.Combine(root, "SoundDeck.exe.config"), "OLD CONFIG");
            // The user's settings, which Apply must leave alone.
            File.WriteAllText(Path.Combine(root, "settings.xml"), "USER");
            // Stages 2.1.0 into the root; the helper is useless unless this succeeds.
            Assert.Equal("ready", Updater.CheckAndStage(root, "2.0.0", keys, Serve(Zip(Program("NEW 안내")), Program("NEW 안내"))).Kind);
            return root;
        }

        [Fact]
        public void AppliesAStagedUpdateAndRollsItBack()
        {
            string root = Installed("apply");
            string exe = Path.Combine(root, "SoundDeck.exe");

            AppliedUpdate a = Updater.Apply(root, "2.0.0", exe, keys, out string problem, out bool manual);

            Assert.Null(problem);
            Assert.NotNull(a);
            Assert.Equal(Exe, File.ReadAllBytes(exe));
            // The replaced exe is kept beside the new one with the .old suffix.
            Assert.Equal("OLD EXE", File.ReadAllText(exe + ".old"));
            Assert.Equal("NEW CONFIG", File.ReadAllText(exe + ".config"));
            Assert.Equal("NEW 안내", File.ReadAllText(Path.Combine(root, "사용안내.txt")));
            // MarkerRuns gives 0 right after Apply, 1 after one ConfirmStarted, and -1 once
            // Rollback has removed the marker. Its out value names the applied version.
            Assert.Equal(0, Updater.MarkerRuns(root, out string markedFor));
            Assert.Equal("2.1.0", markedFor);

            // Changes the settings after Apply, so the assert below shows Rollback brings back the
            // pre-update file.
            File.WriteAllText(Path.Combine(root, "settings.xml"), "NEW FORMAT");
            Assert.True(Updater.Rollback(a));

            Assert.Equal("OLD EXE", File.ReadAllText(exe));
            Assert.Equal("OLD CONFIG", File.ReadAllText(exe + ".config"));
            Assert.Equal("USER", File.ReadAllText(Path.Combine(root, "settings.xml")));
            // The guide file did not exist before the update, so rolling back deletes it.
            Assert.False(File.Exists(Path.Combine(root, "사용안내.txt")));
            Assert.False(File.Exists(exe + ".old"));
            Assert.Equal(-1, Updater.MarkerRuns(root, out _));
        }

        [Fact]
        public void AStartOfTheAppliedVersionCountsWhenTheNoticeGaveFewerParts()
        {
            string root = Root("confirm");
            File.WriteAllText(Path.Combine(root, "SoundDeck.exe"), "OLD EXE");
            // The notice gives a version with only two parts, "2.1".
            Updater.CheckAndStage(root, "2.0.0", keys, Serve(Zip(Program("NEW 안내")), Program("NEW 안내"), "2.1"));
            Assert.NotNull(Updater.Apply(root, "2.0.0", Path.Combine(root, "SoundDeck.exe"), keys, out _, out _));

            // The notice said 2.1; the new exe runs as 2.1.0.
            Updater.ConfirmStarted(root, "2.1.0");

            Assert.Equal(1, Updater.MarkerRuns(root, out _));
        }

        [Fact]
        public void ApplyRefusesAStagedFileChangedAfterStaging()
        {
            string root = Installed("tampered");
            string dir = Path.Combine(root, Updater.FolderName, "2.1.0");
            // Changes a staged file after CheckAndStage, so its hash no longer matches the notice.
            File.WriteAllText(Path.Combine(dir, "files", "사용안내.txt"), "CHANGED");

            AppliedUpdate a = Updater.Apply(root, "2.0.0", Path.Combine(root, "SoundDeck.exe"), keys, out string problem, out bool manual);

            // Apply refuses before touching the install, and the checks below confirm it.
            Assert.Null(a);
            Assert.NotNull(problem);
            Assert.Equal("OLD EXE", File.ReadAllText(Path.Combine(root, "SoundDeck.exe")));
            Assert.False(File.Exists(Path.Combine(root, "사용안내.txt")));
            // The rejected staged version folder is removed.
            Assert.False(Directory.Exists(dir));
        }
    }
}

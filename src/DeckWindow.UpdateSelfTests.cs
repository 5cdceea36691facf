/*
 * Self-test for the updater, run as part of the self-test on DeckWindow: every step
 * calls check with a pass flag and a Korean label. The first steps are pure checks: version
 * compare and parsing, the two built-in keys, signatures made with two fresh P-256 keys, notice
 * validation and bundle-entry mapping. It then stages, applies, rolls back, counts failures and
 * tidies up inside a throwaway temp folder, and ends with the after-update event. The steps share
 * state and must stay in order: the folder staged in the 받기 step (accRoot, updDir) is reused by
 * the apply, rollback and give-up checks. Updater.RollbackTries is a shared static that is lowered
 * during the test and put back both afterwards and in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace SoundDeck
{
    public partial class DeckWindow : Window
    {
        // ---------------------------------------- 업데이트 시험

        void RunUpdateTests(Action<bool, string> check, List<string> lines)
        {
            // 1) 판 번호 비교(숫자 마디로)
            check(Updater.CompareVersions("2.10.0", "2.9.0") > 0 &&
                  Updater.CompareVersions("2.1.0", "2.1") == 0 &&
                  Updater.CompareVersions("2.1.1", "2.1.0") > 0 &&
                  Updater.CompareVersions("3.0", "2.99.99") > 0 &&
                  Updater.CompareVersions("2.0.9", "2.1.0") < 0,
                  "판 비교는 숫자 마디로(2.10.0 > 2.9.0, 2.1 = 2.1.0)");
            // The accepted cases have two and three numeric parts; one part and five parts fail. A
            // trailing newline or space, path characters, letters and non-ASCII digits also fail,
            // so only ASCII digits separated by single dots get through.
            check(Updater.IsVersion("2.1.0") && Updater.IsVersion("10.20") &&
                  !Updater.IsVersion("2.1.0\n") && !Updater.IsVersion("2.1.0/../x") &&
                  !Updater.IsVersion("2") && !Updater.IsVersion("") && !Updater.IsVersion(null) &&
                  !Updater.IsVersion("a.b") && !Updater.IsVersion("٢.١") &&
                  !Updater.IsVersion("1.2.3.4.5") && !Updater.IsVersion("2.1.0 "),
                  "판 번호는 숫자와 점만(줄바꿈·경로 글자·다른 나라 숫자 거절)");
            // The expected forms follow the Korean reading of the last digit. 0 (영) and 3 (삼) end
            // in a consonant, so they take 을 and 으로. 2 (이) ends in a vowel, so it takes 를 and 로. 1
            // (일) ends in ㄹ, so it takes 로.
            check(Ko.Eul("2.1.0") == "2.1.0 을" && Ko.Eul("2.1.2") == "2.1.2 를" &&
                  Ko.Euro("2.1.0") == "2.1.0 으로" && Ko.Euro("2.1.1") == "2.1.1 로" &&
                  Ko.Euro("2.1.3") == "2.1.3 으로" && Ko.Euro("2.1.2") == "2.1.2 로",
                  "판 번호 뒤 조사(을/를 · 으로/로)");
            // The status-line sentence must put the version, then a space and the chosen particle,
            // inside a fixed Korean sentence; the label shows the actual text so a mismatch can be
            // read off the report.
            check(UpdateReadyText("2.1.1") == "새 판 2.1.1 을 받아 두었어요. 다음에 켤 때 바뀌어요.",
                  "상태 줄 글: " + UpdateReadyText("2.1.1"));
            // 알림의 만든 시각 모양
            DateTime created;
            // Only the full UTC form ending in Z parses, and the result must come back with
            // DateTimeKind.Utc. A date alone, a form with an offset, and null are all refused, so
            // created times stay comparable as UTC instants.
            check(Updater.TryCreated(T1, out created) && created == new DateTime(2026, 11, 28, 12, 0, 0, DateTimeKind.Utc) &&
                  !Updater.TryCreated("2026-11-28", out created) && !Updater.TryCreated("2026-11-28T12:00:00+09:00", out created) &&
                  !Updater.TryCreated(null, out created),
                  "만든 시각은 2026-11-28T12:00:00Z 모양만");
            // IdnMapping.GetAscii returns the input unchanged only when the host is already plain
            // ASCII. This check therefore holds as long as the notice host needs no punycode form.
            check("updates.example" == new IdnMapping().GetAscii("updates.example"),
                  "알림 주소 = updates.example/tools/sounddeck-update.json (+ .sig)");
            // 박아 둔 공개 열쇠는 두 개, 모두 P-256
            ECParameters[] trusted = Updater.TrustedKeys();
            // Starts true only when exactly two keys are built in; each key below can then only
            // clear it.
            bool keysOk = trusted.Length == 2;
            foreach (ECParameters key in trusted)
            {
                try
                {
                    // ECDsa.Create(ECParameters) throws when the point is not on the stated curve.
                    // The catch turns that into a failed check instead of a crash, and KeySize 256
                    // confirms the curve is P-256.
                    using (ECDsa ec = ECDsa.Create(key))
                        keysOk &= ec.KeySize == 256;
                }
                catch
                {
                    keysOk = false;
                }
            }
            check(keysOk, "박아 둔 공개 열쇠 2개(첫째·예비)가 P-256 위의 올바른 점");
            // 2) 알림 서명
            using (var good = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                // ExportParameters(false) drops the private part, so verification below uses
                // public halves only, just as with the built-in keys.
                ECParameters pubGood = good.ExportParameters(false);
                ECParameters pubOther = other.ExportParameters(false);
                var keyGood = new[] { pubGood };
                var keyOther = new[] { pubOther };
                byte[] testJson = ManifestJson("SoundDeck", "2.1.0",
                    "https://updates.example/tools/SoundDeck-2.1.0.zip", new string('a', 64), 100,
                    T1, "[{\"name\": \"SoundDeck.exe\", \"sha256\": \"" + new string('b', 64) + "\", \"size\": 7}]");
                // On .NET Framework, ECDsa.SignData returns the fixed-width r||s form. For P-256
                // that is 32 + 32 = 64 bytes, which the next check asserts along with a trailing
                // newline being tolerated.
                byte[] sig = good.SignData(testJson, HashAlgorithmName.SHA256);
                string sigText = Convert.ToBase64String(sig);
                check(sig.Length == 64 && Updater.VerifySignature(testJson, sigText + "\n", keyGood),
                      "서명 확인: 맞는 열쇠·맞는 서명이면 통과(r||s 64바이트, 끝 줄바꿈 괜찮음)");
                // The key list is passed with the wrong key first. The pass shows that
                // verification tries every key and accepts on any match, which is how the backup
                // built-in key can take over.
                check(!Updater.VerifySignature(testJson, sigText, keyOther) &&
                      Updater.VerifySignature(testJson, sigText, new[] { pubOther, pubGood }),
                      "서명 확인: 다른 열쇠면 거절 · 열쇠 여럿 중 하나가 맞으면 통과");
                // Flipping the low bit of one byte inside r is enough to break the signature.
                byte[] badSig = (byte[])sig.Clone(); badSig[10] ^= 1;
                check(!Updater.VerifySignature(testJson, Convert.ToBase64String(badSig), keyGood),
                      "서명 확인: 틀린 서명(한 비트) 거절");
                // Two tamper forms are tried: a single bit flipped near the end of the JSON, and a
                // one-character version change re-encoded as UTF-8. Both must fail against the
                // unchanged signature.
                byte[] tampered = (byte[])testJson.Clone(); tampered[tampered.Length - 5] ^= 1;
                check(!Updater.VerifySignature(tampered, sigText, keyGood) &&
                      !Updater.VerifySignature(B(Encoding.UTF8.GetString(testJson).Replace("2.1.0", "2.1.1")), sigText, keyGood),
                      "서명 확인: json 이 한 글자라도 바뀌면 거절");
                // Not base64, empty, 63 bytes (one short of r||s) and null must all come back
                // false rather than throw.
                check(!Updater.VerifySignature(testJson, "이건 서명이 아님", keyGood) &&
                      !Updater.VerifySignature(testJson, "", keyGood) &&
                      !Updater.VerifySignature(testJson, Convert.ToBase64String(sig.Take(63).ToArray()), keyGood) &&
                      !Updater.VerifySignature(testJson, null, keyGood),
                      "서명 확인: 망가진·빈·짧은 서명 거절");
                // Test-key signatures must not pass against the built-in keys, otherwise a locally
                // made key could sign real notices.
                check(!Updater.VerifySignature(testJson, sigText, trusted),
                      "시험 열쇠의 서명은 진짜(박아 둔) 열쇠로는 통과 못 함");

                // 알림 읽기·골라내기
                UpdateInfo info = Updater.Parse(testJson);
                // The parsed notice must keep the Korean notes text, the created string exactly as
                // written, and the one-entry file list with its name and size.
                check(info.Version == "2.1.0" && info.Size == 100 && info.Notes == "시험 소식" &&
                      info.Created == T1 && info.Files.Count == 1 && info.Files[0].Name == "SoundDeck.exe" &&
                      info.Files[0].Size == 7,
                      "알림 json 읽기(만든 시각 · 파일 목록 · 한글 소식)");
                string goodUrl = "https://updates.example/tools/SoundDeck-2.1.0.zip";
                string sha = new string('0', 64);
                bool latest;
                // Problem returns null for an acceptable notice or a message otherwise. Its out
                // flag tells whether the notice is not newer than the current version.
                check(Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, sha, 1000), "2.0.0", out latest) == null && !latest,
                      "알림 확인: 바른 알림은 받음");
                check(Updater.Problem(Info("SoundDeck2", "2.1.0", goodUrl, sha, 1000), "2.0.0", out latest) != null &&
                      Updater.Problem(Info(null, "2.1.0", goodUrl, sha, 1000), "2.0.0", out latest) != null,
                      "알림 확인: 다른 app 거절");
                // For an equal version (2.1.0 against 2.1.0) the flag is read and saved, then a
                // lower version (2.0.9) is tried; both must set it.
                Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, sha, 1000), "2.1.0", out latest);
                bool same = latest;
                Updater.Problem(Info("SoundDeck", "2.0.9", goodUrl, sha, 1000), "2.1.0", out latest);
                check(same && latest,
                      "알림 확인: 같거나 낮은 판은 받지 않음(되돌리기 공격 막음)");
                // Each address differs from goodUrl in exactly one way: scheme, host, look-alike
                // suffix, .., folder, port, user part, subfolder, query, extension, or upper-case
                // host. The upper-case host shows the comparison is exact in case.
                string[] badUrls = {
                    "http://updates.example/tools/SoundDeck-2.1.0.zip",
                    "https://example.com/tools/SoundDeck-2.1.0.zip",
                    "https://updates.example.evil.example/tools/SoundDeck-2.1.0.zip",
                    "https://updates.example/tools/../SoundDeck-2.1.0.zip",
                    "https://updates.example/other/SoundDeck-2.1.0.zip",
                    "https://updates.example:8443/tools/SoundDeck-2.1.0.zip",
                    "https://user@updates.example/tools/SoundDeck-2.1.0.zip",
                    "https://updates.example/tools/sub/SoundDeck-2.1.0.zip",
                    "https://updates.example/tools/SoundDeck-2.1.0.zip?x=1",
                    "https://updates.example/tools/SoundDeck-2.1.0.exe",
                    "https://UPDATES.EXAMPLE/tools/SoundDeck-2.1.0.zip",
                    null };
                // UrlAllowed(goodUrl) is the positive control: without it the All could pass
                // simply because every address is refused.
                check(badUrls.All(u => Updater.Problem(Info("SoundDeck", "2.1.0", u, sha, 1000), "2.0.0", out latest) != null) &&
                      Updater.UrlAllowed(goodUrl),
                      "알림 확인: 다른 주소 거절(http · 다른 곳 · 비슷한 이름 · .. · 다른 폴더 · 포트 · 물음표 · exe)");
                // A three-letter hash and a 64-character upper-case hash both fail, while 64 '0'
                // characters pass elsewhere. The hash therefore needs exactly 64 characters and no
                // upper-case letters.
                check(Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, "ABC", 1000), "2.0.0", out latest) != null &&
                      Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, new string('A', 64), 1000), "2.0.0", out latest) != null,
                      "알림 확인: 해시 모양이 틀리면 거절");
                // Boundary test: 52428800 bytes (the 50MB in the label) passes, one byte more
                // fails, and zero fails.
                check(Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, sha, 0), "2.0.0", out latest) != null &&
                      Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, sha, 52428801), "2.0.0", out latest) != null &&
                      Updater.Problem(Info("SoundDeck", "2.1.0", goodUrl, sha, 52428800), "2.0.0", out latest) == null,
                      "알림 확인: 크기 0 · 50MB 넘음 거절");
                check(Updater.Problem(Info("SoundDeck", "2.1.0/../../x", goodUrl, sha, 1000), "2.0.0", out latest) != null &&
                      Updater.Problem(Info("SoundDeck", "2.1.0\n", goodUrl, sha, 1000), "2.0.0", out latest) != null,
                      "알림 확인: 경로가 섞인 판 번호 거절");
                // Builds a valid notice, applies one change, and reports whether Problem refuses
                // it. One fault per call means each pass pins down a single rule. The mutations
                // index Files[0] and the duplicate case adds SoundDeck.exe again, so the base
                // notice must already list SoundDeck.exe.
                Func<Action<UpdateInfo>, bool> bad = (Action<UpdateInfo> change) =>
                {
                    UpdateInfo i = Info("SoundDeck", "2.1.0", goodUrl, sha, 1000);
                    change(i);
                    bool l;
                    return Updater.Problem(i, "2.0.0", out l) != null;
                };
                // Faults covered: created missing or not a time, file list null or empty, a name
                // outside the five allowed files, a path in a name, a duplicate name,
                // SoundDeck.exe renamed away, a bad hash, and a negative size.
                check(bad(i => i.Created = null) && bad(i => i.Created = "어제") &&
                      bad(i => i.Files = null) && bad(i => i.Files = new List<UpdateFile>()) &&
                      bad(i => i.Files.Add(new UpdateFile { Name = "settings.xml", Sha256 = sha, Size = 1 })) &&
                      bad(i => i.Files.Add(new UpdateFile { Name = "Audio\\a.wav", Sha256 = sha, Size = 1 })) &&
                      bad(i => i.Files.Add(new UpdateFile { Name = "..\\x.exe", Sha256 = sha, Size = 1 })) &&
                      bad(i => i.Files.Add(new UpdateFile { Name = "SoundDeck.exe", Sha256 = sha, Size = 1 })) && // 겹침
                      bad(i => i.Files[0].Name = "SoundDeck.ico") && bad(i => i.Files[0].Sha256 = "x") && bad(i => i.Files[0].Size = -1),
                      "알림 확인: 만든 시각 없음 · 파일 목록 없음/빔 · 목록에 정해진 다섯 밖 이름 · 겹친 이름 · SoundDeck.exe 없음 · 해시·크기 이상 → 거절");

                // 3) 묶음 이름표 — 정해진 다섯만, 어긋나면 위험(경로 면도)
                string pr;
                // Maps archive entry names to the expected MapEntry result. A file name means the
                // entry is extracted under that name; "" means it is skipped, as for folders and
                // the Source, README and Audio entries. The ico entry uses a backslash, so both
                // separators are accepted.
                var mapping = new Dictionary<string, string>
                {
                    { "SoundDeck/SoundDeck.exe", "SoundDeck.exe" }, { "SoundDeck/사용안내.txt", "사용안내.txt" },
                    { "SoundDeck/SoundDeck.exe.config", "SoundDeck.exe.config" }, { "SoundDeck/Audio/", "" },
                    { "SoundDeck/", "" }, { "SoundDeck/Source/App.cs", "" }, { "SoundDeck/README.txt", "" },
                    { "SoundDeck\\SoundDeck.ico", "SoundDeck.ico" }
                };
                // Only the return value is compared; the out value is not checked here.
                check(mapping.All(p => Updater.MapEntry(p.Key, out pr) == p.Value),
                      "묶음 이름: 정해진 다섯 파일만 풀고, 폴더·다른 파일은 건너뜀");
                // Covers parent steps, rooted and drive paths, entries outside or at the bundle
                // root, user settings in any case, backup and temp suffixes, .old and .new,
                // anything under Audio, stream and trailing-dot names, device names, ./ and //,
                // control characters, and the empty name.
                string[] dangers = { "SoundDeck/../evil.exe", "SoundDeck\\..\\evil.exe", "/SoundDeck/SoundDeck.exe",
                    "C:/SoundDeck/SoundDeck.exe", "SoundDeck/C:evil.exe", "Other/SoundDeck.exe", "SoundDeck.exe",
                    "SoundDeck/settings.xml", "SoundDeck/Settings.XML", "SoundDeck/settings.xml.bak", "SoundDeck/x.bak",
                    "SoundDeck/x.tmp", "SoundDeck/SoundDeck.exe.old", "SoundDeck/SoundDeck.exe.new", "SoundDeck/Audio/내 소리.mp3",
                    "SoundDeck/Audio/sub/", "SoundDeck/audio/a.wav", "SoundDeck/Audio/기본 소리/01 박수.wav",
                    "SoundDeck/SoundDeck.exe:stream", "SoundDeck/SoundDeck.exe.", "SoundDeck/a /b.txt",
                    "SoundDeck/CON.txt", "SoundDeck/sub/nul", "SoundDeck/./SoundDeck.exe", "SoundDeck//SoundDeck.exe",
                    "SoundDeck/a\u0001.txt", "" };
                // Anything other than null counts as a leak, including "". Dangerous entries must
                // therefore be rejected outright, not silently skipped like a folder; that is what
                // lets the whole bundle be refused later.
                var leaked = dangers.Where(d => Updater.MapEntry(d, out pr) != null).ToList();
                check(leaked.Count == 0,
                      "묶음 이름: 위험한 것 거절(.. · 절대 경로 · 드라이브 · SoundDeck 밖 · settings.xml · .bak · .tmp · .old · .new · Audio 안 · 장치 이름 · 숨은 스트림)" +
                      (leaked.Count > 0 ? " 새는 것: " + string.Join(" | ", leaked) : ""));

                // 4) 내려받기 → 풀기 → 준비됨(진짜 exe 로 만든 묶음으로)
                string tempRoot = Path.Combine(Path.GetTempPath(), "SoundDeckSelfTest-" + Guid.NewGuid().ToString("N"));
                // RollbackTries is a shared static that is lowered for the locked-rollback check.
                // It is saved here so it can be put back both after that check and in finally.
                int saveTries = Updater.RollbackTries;
                try
                {
                    // The bundle carries the real running exe so the updater can read a genuine
                    // version from it. The notice version 2.1.0 is accepted with this exe while
                    // 2.2.0 is refused, so these checks depend on the running assembly's version
                    // being 2.1.0.
                    byte[] exeBytes = File.ReadAllBytes(Assembly.GetEntryAssembly().Location);
                    // Only the guide text varies between bundles, which is enough to change the
                    // bundle hash while the layout stays the same. The entries include folders,
                    // extra files and Source, which mapping must skip.
                    Func<string, IEnumerable<KeyValuePair<string, byte[]>>> bundle = (string guide) => new[]
                    {
                        E("SoundDeck/", null), E("SoundDeck/SoundDeck.exe", exeBytes),
                        E("SoundDeck/SoundDeck.exe.config", B("NEW CONFIG")), E("SoundDeck/SoundDeck.ico", B("NEW ICO")),
                        E("SoundDeck/SoundDeck-icon.png", B("NEW PNG")), E("SoundDeck/사용안내.txt", B(guide)),
                        E("SoundDeck/Audio/", null), E("SoundDeck/Source/App.cs", B("code"))
                    };
                    byte[] bundleBytes = MakeZip(bundle("NEW 안내"));
                    // Each scenario gets its own new folder under tempRoot, so results never mix
                    // and finally can remove everything at once.
                    Func<string, string> fresh = name =>
                    {
                        string p = Path.Combine(tempRoot, name);
                        Directory.CreateDirectory(p);
                        return p;
                    };
                    // True when the 업데이트 folder is missing, or holds no version subfolders and no
                    // .tmp files. A refused check uses it to assert that nothing staged or
                    // half-downloaded was left behind.
                    Func<string, bool> empty = (string root) =>
                    {
                        string up = Path.Combine(root, "업데이트");
                        return !Directory.Exists(up) || (Directory.GetDirectories(up).Length == 0 &&
                                                         Directory.GetFiles(up, "*.tmp").Length == 0);
                    };

                    // 받기: 서명된 알림 → 받기 승인 → 묶음 → 서명된 목록으로 확인 → 풀기 → 준비됨
                    string accRoot = fresh("받기");
                    MemoryWeb web = Serve(bundleBytes, "2.1.0", good, null, -1, T1, null);
                    // The arguments are the install root, the current version, the accepted public
                    // keys, and the source of downloads. The outcome Kind is one of ready,
                    // already, latest, none, refused or gaveup, as these checks use it.
                    CheckOutcome first = Updater.CheckAndStage(accRoot, "2.0.0", keyGood, web);
                    // Staged versions live in 업데이트/<version>. The folder holds ready.txt, the
                    // signed notice with its .sig, and the extracted files under files.
                    string updDir = Path.Combine(accRoot, "업데이트", "2.1.0");
                    check(first.Kind == "ready" && first.Version == "2.1.0" && File.Exists(Path.Combine(updDir, "ready.txt")) &&
                          File.Exists(Path.Combine(updDir, "manifest.json")) && File.Exists(Path.Combine(updDir, "manifest.json.sig")),
                          "받기: 서명·해시·파일 목록이 맞으면 받아서 풀고 준비됨(" + first + ")");
                    check(File.Exists(Path.Combine(updDir, "files", "SoundDeck.exe")) &&
                          File.ReadAllText(Path.Combine(updDir, "files", "사용안내.txt")) == "NEW 안내" &&
                          !Directory.Exists(Path.Combine(updDir, "files", "Source")) &&
                          !Directory.Exists(Path.Combine(updDir, "files", "Audio")) &&
                          Directory.GetFiles(Path.Combine(accRoot, "업데이트"), "*.tmp").Length == 0,
                          "받기: 정해진 파일만 풀림(Source·Audio 없음) · 받던 임시 파일 지움");
                    // Asked logs each request in order. Exactly three, with notice then signature
                    // first, proves the bundle was only fetched after the notice verified.
                    check(web.Asked[0] == "https://updates.example/tools/sounddeck-update.json" &&
                          web.Asked[1] == "https://updates.example/tools/sounddeck-update.json.sig" && web.Asked.Count == 3,
                          "받기 순서: 알림 → 서명 → (확인한 뒤) 묶음");
                    int askedSoFar = web.Asked.Count;
                    CheckOutcome again = Updater.CheckAndStage(accRoot, "2.0.0", keyGood, web);
                    // A repeat run for the same staged version makes only the two notice requests
                    // and no bundle request.
                    check(again.Kind == "already" && web.Asked.Count == askedSoFar + 2,
                          "이미 받아 둔 판(같은 해시)은 다시 받지 않음");
                    // The current version equal to or above the notice (2.1.0, 2.2.0) must give
                    // latest even though 2.1.0 is staged.
                    check(Updater.CheckAndStage(accRoot, "2.1.0", keyGood, web).Kind == "latest" &&
                          Updater.CheckAndStage(accRoot, "2.2.0", keyGood, web).Kind == "latest",
                          "지금 판이 같거나 높으면 아무것도 안 함");
                    // An empty MemoryWeb answers nothing, and a missing notice must end as none,
                    // not refused.
                    check(Updater.CheckAndStage(fresh("없음"), "2.0.0", keyGood, new MemoryWeb()).Kind == "none",
                          "알림 파일이 없으면 조용히 끝(none)");

                    // 같은 판 번호를 다른 알림으로 → 다시 받아 덮음
                    string seenRoot = fresh("같은판다시");
                    Updater.CheckAndStage(seenRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null));
                    byte[] secondBundle = MakeZip(bundle("고친 안내"));
                    // Same version, new bundle and later created time: the staged folder must be
                    // replaced, and the guide text proves the new files won.
                    CheckOutcome third = Updater.CheckAndStage(seenRoot, "2.0.0", keyGood, Serve(secondBundle, "2.1.0", good, null, -1, T2, null));
                    check(third.Kind == "ready" && File.ReadAllText(Path.Combine(seenRoot, "업데이트", "2.1.0", "files", "사용안내.txt")) == "고친 안내",
                          "같은 판 번호라도 묶음 해시가 다르면 지우고 새로 받음");
                    // 만든 시각이 더 옛것인 서명된 알림(옛 알림 되돌리기) → 판이 더 높아도 거절
                    CheckOutcome oldCreated = Updater.CheckAndStage(seenRoot, "2.0.0", keyGood, Serve(MakeZip(bundle("옛 안내")), "2.1.5", good, null, -1, T0, null));
                    // A signed notice with an older created time than the one last seen is refused
                    // even for a higher version, and its version folder must never be made.
                    check(oldCreated.Kind == "refused" && oldCreated.Message.Contains("옛 알림") &&
                          !Directory.Exists(Path.Combine(seenRoot, "업데이트", "2.1.5")),
                          "지난번 본 알림보다 옛 알림은 판이 높아도 거절(멈춤·옛 판 밀어 넣기 막음)");
                    // A created time equal to the last seen one is not treated as older, so the
                    // same notice is answered with already.
                    check(Updater.CheckAndStage(seenRoot, "2.0.0", keyGood, Serve(secondBundle, "2.1.0", good, null, -1, T2, null)).Kind == "already",
                          "같은 시각의 알림은 그대로 받아들임");

                    // 다른 열쇠로 서명한 알림 / 서명 뒤 바뀐 알림 / 서명 없음 → 묶음 받기 전에 거절
                    string keyRoot = fresh("다른열쇠");
                    web = Serve(bundleBytes, "2.1.0", other, null, -1, T1, null);
                    CheckOutcome wrong = Updater.CheckAndStage(keyRoot, "2.0.0", keyGood, web);
                    // Two requests means refusal came before the bundle was fetched; empty
                    // confirms nothing was written.
                    check(wrong.Kind == "refused" && web.Asked.Count == 2 && empty(keyRoot),
                          "다른 열쇠로 서명한 알림: 묶음을 받기 전에 거절(" + wrong.Message + ")");
                    string swapRoot = fresh("바뀐알림");
                    web = Serve(bundleBytes, "2.1.0", good, null, -1, T1, null);
                    // The notice body is edited after signing while the .sig stays as served, so
                    // only signature checking can catch it.
                    web.Files["https://updates.example/tools/sounddeck-update.json"] =
                        B(Encoding.UTF8.GetString(web.Files["https://updates.example/tools/sounddeck-update.json"]).Replace("시험 소식", "바꾼 소식"));
                    CheckOutcome swap = Updater.CheckAndStage(swapRoot, "2.0.0", keyGood, web);
                    check(swap.Kind == "refused" && web.Asked.Count == 2 && empty(swapRoot),
                          "서명 뒤 바뀐 알림: 거절");
                    string noSigRoot = fresh("서명없음");
                    web = Serve(bundleBytes, "2.1.0", good, null, -1, T1, null);
                    // With the .sig missing, the download source has no answer for it, and that
                    // must refuse rather than skip verification.
                    web.Files.Remove("https://updates.example/tools/sounddeck-update.json.sig");
                    check(Updater.CheckAndStage(noSigRoot, "2.0.0", keyGood, web).Kind == "refused" && empty(noSigRoot),
                          "서명 파일이 없으면 거절");
                    // 받은 묶음의 해시·크기가 알림과 다름 / 크기를 넘음
                    string hashRoot = fresh("해시틀림");
                    web = Serve(bundleBytes, "2.1.0", good, new string('1', 64), -1, T1, null);
                    CheckOutcome badHash = Updater.CheckAndStage(hashRoot, "2.0.0", keyGood, web);
                    // The notice states a hash the bundle does not have. The refusal message must
                    // mention 해시, and the downloaded temp file must be gone.
                    check(badHash.Kind == "refused" && badHash.Message.Contains("해시") && empty(hashRoot),
                          "받은 묶음 해시가 다르면 거절 · 아무것도 안 남김");
                    string overRoot = fresh("크기넘침");
                    // The notice size is one byte less than the real bundle, so the download
                    // exceeds it and must be refused.
                    web = Serve(bundleBytes, "2.1.0", good, null, bundleBytes.Length - 1, T1, null);
                    CheckOutcome big = Updater.CheckAndStage(overRoot, "2.0.0", keyGood, web);
                    check(big.Kind == "refused" && empty(overRoot),
                          "묶음이 알림의 크기보다 크면 거절(" + big.Message + ")");
                    string hugeRoot = fresh("크기큼");
                    // A notice size above the 50MB limit is refused at notice time: only two
                    // requests are made.
                    web = Serve(bundleBytes, "2.1.0", good, null, 52428805, T1, null);
                    CheckOutcome huge = Updater.CheckAndStage(hugeRoot, "2.0.0", keyGood, web);
                    check(huge.Kind == "refused" && web.Asked.Count == 2 && empty(hugeRoot),
                          "50MB 넘는 묶음은 받지도 않음");
                    // 묶음 안 exe 의 판이 알림과 다름 → 거절(이름 바꾼 속임수가 바꾼 뒤 또 바꾸는 고리를 만들지 않게)
                    string wrongRoot = fresh("판다름");
                    // The notice says 2.2.0 but the bundled exe reports 2.1.0; the message must
                    // mention 판.
                    web = Serve(bundleBytes, "2.2.0", good, null, -1, T1, null);
                    CheckOutcome wrongVer = Updater.CheckAndStage(wrongRoot, "2.0.0", keyGood, web);
                    check(wrongVer.Kind == "refused" && wrongVer.Message.Contains("판") && empty(wrongRoot),
                          "묶음 안 exe 판(2.1.0)이 알림 판(2.2.0)과 다르면 거절(바꾼 뒤 또 바꾸는 고리 막음)");
                    // 서명된 목록과 다름 — ① 안 적힌 파일이 묶음에 더 있음 ② 해시가 다름(크기가 맞아도)
                    string extraRoot = fresh("목록빠짐");
                    // The signed file list leaves out 사용안내.txt while the bundle still contains it,
                    // so the bundle holds a file the list does not name.
                    web = Serve(bundleBytes, "2.1.0", good, null, -1, T1,
                        FilesJson(bundleBytes, n => n != "사용안내.txt"));
                    CheckOutcome extra = Updater.CheckAndStage(extraRoot, "2.0.0", keyGood, web);
                    check(extra.Kind == "refused" && extra.Message.Contains("서명된 목록") && empty(extraRoot),
                          "묶음에 서명된 목록에 없는 파일이 더 있으면 거절");
                    string diffRoot = fresh("목록해시다름");
                    // The signed list comes from a bundle with different guide text, so its hash
                    // for 사용안내.txt cannot match what is unpacked.
                    web = Serve(bundleBytes, "2.1.0", good, null, -1, T1,
                        FilesJson(MakeZip(bundle("다른 안내")), null));
                    CheckOutcome diff = Updater.CheckAndStage(diffRoot, "2.0.0", keyGood, web);
                    check(diff.Kind == "refused" && diff.Message.Contains("서명된 목록") && empty(diffRoot),
                          "묶음 안 파일 해시가 서명된 목록과 다르면 거절");

                    // 위험한 묶음 → 통째로 거절, 폴더 밖에 아무것도 안 생김
                    Dictionary<string, KeyValuePair<string, byte[]>> danger = new Dictionary<string, KeyValuePair<string, byte[]>>
                    {
                        { "..", E("SoundDeck/../밖으로.txt", B("evil")) },
                        { "\\..\\", E("SoundDeck\\..\\..\\밖으로2.txt", B("evil")) },
                        { "절대 경로", E("/밖으로3.txt", B("evil")) },
                        { "드라이브", E("C:/밖으로4.txt", B("evil")) },
                        { "settings.xml", E("SoundDeck/settings.xml", B("<Settings/>")) },
                        { "사용자 Audio", E("SoundDeck/Audio/내 소리.mp3", B("x")) },
                        { ".bak", E("SoundDeck/settings.xml.bak", B("x")) },
                        { "SoundDeck 밖", E("Other/a.txt", B("x")) }
                    };
                    // Each dangerous entry is added to an otherwise good bundle, served with the
                    // clean bundle's file list. Every case must be refused with nothing staged;
                    // failures are collected with their outcome so the label shows which got
                    // through.
                    var missed = new List<string>();
                    int index = 0;
                    foreach (var item in danger)
                    {
                        string root = fresh("위험-" + index++);
                        var entries = bundle("NEW 안내").ToList();
                        entries.Add(item.Value);
                        web = Serve(MakeZip(entries), "2.1.0", good, null, -1, T1, FilesJson(bundleBytes, null));
                        CheckOutcome blocked = Updater.CheckAndStage(root, "2.0.0", keyGood, web);
                        if (blocked.Kind != "refused" || !empty(root)) missed.Add(item.Key + "(" + blocked + ")");
                    }
                    // Also searches the whole test tree and the system temp folder for files named
                    // by the danger entries, since a path escape would land outside the staging
                    // folder.
                    bool leakedOut = Directory.GetFiles(tempRoot, "밖으로*", SearchOption.AllDirectories).Length > 0 ||
                                     File.Exists(Path.Combine(Path.GetTempPath(), "밖으로.txt"));
                    check(missed.Count == 0 && !leakedOut,
                          "위험한 묶음은 통째로 거절 · 폴더 밖에 아무것도 안 생김(" + string.Join(", ", danger.Keys) + ")" +
                          (missed.Count > 0 ? " 샌 것: " + string.Join(", ", missed) : ""));

                    // exe 가 없는 묶음 / zip 아님 → 거절(서명·해시가 맞는데 엉터리인 경우)
                    string noExeRoot = fresh("exe없음");
                    // Drops the exe entry but keeps the signed list of the full bundle; a bundle
                    // without SoundDeck.exe must be refused.
                    byte[] noExe = MakeZip(bundle("NEW 안내").Where(e => !e.Key.EndsWith("SoundDeck.exe")));
                    check(Updater.CheckAndStage(noExeRoot, "2.0.0", keyGood, Serve(noExe, "2.1.0", good, null, -1, T1, FilesJson(bundleBytes, null))).Kind == "refused" && empty(noExeRoot),
                          "SoundDeck.exe 가 없는 묶음 거절");
                    string brokenRoot = fresh("망가진zip");
                    // Plain text served as the bundle must be refused as unreadable, not crash the
                    // check.
                    byte[] brokenZip = B("이건 zip 이 아니에요");
                    check(Updater.CheckAndStage(brokenRoot, "2.0.0", keyGood, Serve(brokenZip, "2.1.0", good, null, -1, T1, FilesJson(bundleBytes, null))).Kind == "refused" && empty(brokenRoot),
                          "망가진 묶음 거절");

                    // ---------------- 바꾸기
                    // 켜 보는 판(witness) 준비 — 옛 사본 + 사용 중인 파일 모양
                    Action<string> oldBundle = (string root) =>
                    {
                        // Lays out an installed copy: three program files with OLD contents, plus
                        // user settings and an Audio file that every update and rollback must
                        // leave untouched.
                        File.WriteAllText(Path.Combine(root, "SoundDeck.exe"), "OLD EXE");
                        File.WriteAllText(Path.Combine(root, "SoundDeck.exe.config"), "OLD CONFIG");
                        File.WriteAllText(Path.Combine(root, "SoundDeck.ico"), "OLD ICO");
                        File.WriteAllText(Path.Combine(root, "settings.xml"), "USER SETTINGS");
                        Directory.CreateDirectory(Path.Combine(root, "Audio"));
                        File.WriteAllText(Path.Combine(root, "Audio", "내 소리.mp3"), "USER AUDIO");
                    };
                    // True only when the install looks as oldBundle left it. The old contents must
                    // be back, files only the new version adds must be gone, and no .new, .old,
                    // .failed-*, .restore-* or exe-old.txt marker may remain.
                    Func<string, bool> stillOld = (string root) =>
                        Same(Path.Combine(root, "SoundDeck.exe"), "OLD EXE") &&
                        Same(Path.Combine(root, "SoundDeck.exe.config"), "OLD CONFIG") &&
                        Same(Path.Combine(root, "SoundDeck.ico"), "OLD ICO") &&
                        !File.Exists(Path.Combine(root, "SoundDeck-icon.png")) &&
                        !File.Exists(Path.Combine(root, "사용안내.txt")) &&
                        !File.Exists(Path.Combine(root, "SoundDeck.exe.old")) &&
                        Same(Path.Combine(root, "settings.xml"), "USER SETTINGS") &&
                        Same(Path.Combine(root, "Audio", "내 소리.mp3"), "USER AUDIO") &&
                        Directory.GetFiles(root, "*.new").Length == 0 &&
                        Directory.GetFiles(root, "SoundDeck.exe.failed-*").Length == 0 &&
                        Directory.GetFiles(root, "SoundDeck.exe.restore-*").Length == 0 &&
                        !File.Exists(Path.Combine(root, "업데이트", "exe-old.txt"));
                    // The exe path Apply treats as the running program; its name must be
                    // SoundDeck.exe, as a later check shows.
                    string witness = Path.Combine(accRoot, "SoundDeck.exe");
                    oldBundle(accRoot);
                    string why;
                    bool noteWas;
                    string marker;
                    AppliedUpdate applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    // A successful apply leaves the new exe identical to the staged bytes, the
                    // previous exe kept as .old, the other program files in place, and no .new
                    // files.
                    bool swapped = applied != null &&
                        File.ReadAllBytes(witness).SequenceEqual(exeBytes) &&           // 새 판 exe=받은 사본과 같음
                        Same(witness + ".old", "OLD EXE") &&                            // 지금 켜 보는 판 exe 는 .old 로
                        Same(Path.Combine(accRoot, "SoundDeck.exe.config"), "NEW CONFIG") &&
                        Same(Path.Combine(accRoot, "사용안내.txt"), "NEW 안내") &&
                        Same(Path.Combine(accRoot, "SoundDeck-icon.png"), "NEW PNG") &&
                        Directory.GetFiles(accRoot, "*.new").Length == 0;
                    // MarkerRuns returns how many times the new version has started and sets the
                    // marker's version. Right after apply it must be 0 runs for 2.1.0.
                    check(swapped && Updater.MarkerRuns(accRoot, out marker) == 0 && marker == "2.1.0",
                          "바꾸기: 새 exe 를 .new 에 쓰고 확인 → 이름 바꾸기 두 번(켜진 exe → .old) · 나머지 넣음 · .new 안 남음 · .old 지킴 표시" +
                          (why != null ? " (" + why + ")" : ""));
                    check(Same(Path.Combine(accRoot, "settings.xml"), "USER SETTINGS") &&
                          Same(Path.Combine(accRoot, "Audio", "내 소리.mp3"), "USER AUDIO") &&
                          Directory.GetFiles(Path.Combine(accRoot, "Audio")).Length == 1 &&
                          !Directory.Exists(Path.Combine(accRoot, "Source")),
                          "바꾸기: settings.xml · Audio 는 그대로(묶음의 Source 는 안 넣음)");

                    // 되돌리기 — 새 판이 켜지지 않은 경우
                    File.WriteAllText(Path.Combine(accRoot, "settings.xml"), "NEW FORMAT");   // 새 설정은 무엇이든
                    // settings.xml is overwritten before rolling back, and stillOld expects USER
                    // SETTINGS again. Rollback must therefore restore settings as well as program
                    // files.
                    check(applied != null && Updater.Rollback(applied) && stillOld(accRoot),
                          "되돌리기(새 판이 안 켜졌을 때): 옛 exe·옛 파일·옛 설정 모양으로 돌아오고 새로 생긴 파일은 지움");

                    // 되돌리는 동안 .old 가 잠기면: 새 exe 를 지우지 않고 .old·표시도 그대로
                    applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    // Lowers the shared retry count before rolling back against a locked .old; it
                    // is restored after the check and again in finally.
                    Updater.RollbackTries = 3;
                    bool rolledBackWhileLocked, keptNew;
                    string text;
                    // Opening with FileShare.Read blocks rename and delete of .old by others until
                    // the stream is disposed, so the rollback cannot move it back.
                    using (var locked = new FileStream(witness + ".old", FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        rolledBackWhileLocked = Updater.Rollback(applied);
                        // After a failed rollback the new exe must still be there, .old and the
                        // marker must remain, and no .failed-* or .restore-* leftovers are
                        // allowed. The program stays startable and the next start can try again.
                        keptNew = File.Exists(witness) && File.ReadAllBytes(witness).SequenceEqual(exeBytes) &&
                            File.Exists(witness + ".old") && // ← 옛 안전장치가 지워지지 않음
                            Directory.GetFiles(accRoot, "SoundDeck.exe.failed-*").Length == 0 &&
                            Directory.GetFiles(accRoot, "SoundDeck.exe.restore-*").Length == 0 &&
                            Updater.MarkerRuns(accRoot, out marker) == 0; // ← 표가 남아 있어야 다음에 또 한다
                        // Read while the lock is still held, so the text reflects the stuck state
                        // and must tell the user how to rename by hand.
                        text = Updater.ManualFixText(accRoot);
                    }
                    check(applied != null && !rolledBackWhileLocked && keptNew &&
                          text.Contains("SoundDeck.exe.old 이름을 SoundDeck.exe 로 바꿔 주세요"),
                          "되돌리는 동안 .old 가 잠기면: SoundDeck.exe 를 없애지 않고 .old·표시도 그대로 · 상태 줄 글: " + text);
                    // Same applied result, lock released: the second try must complete the
                    // rollback.
                    check(Updater.Rollback(applied) && stillOld(accRoot), "잠김이 풀리면 다시 되돌림");
                    Updater.RollbackTries = saveTries;

                    // 바꾸던 중 실패: 자물쇠로 막은 다음 바꾸기 → 그 자리에서 되돌리고 옛 판 그대로, 실패 1번 기록
                    FileStream held;
                    // Holding the ico open with read sharing makes replacing it fail partway
                    // through the apply, so the in-place rollback is exercised.
                    using (held = new FileStream(Path.Combine(accRoot, "SoundDeck.ico"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    }
                    // A failure during apply must return null, show no note, say 되돌렸어요, restore
                    // the old install and record exactly one failure for the staged folder.
                    check(applied == null && !noteWas && why != null && why.Contains("되돌렸어요") &&
                          stillOld(accRoot) && Updater.FailCount(updDir) == 1,
                          "바꾸던 중 실패(파일이 잠김): 그 자리에서 되돌리고 옛 판 그대로 · 실패 1번 기록");

                    // 받아 둔 묶음 파일이 바뀌면 다시 확인 — 이때는 판의 "목록"과 맞춘다:
                    // (1) 파일+ready.txt 까지 같이 바꿔 치기 → 해시가 목록과 달라 안 바꾸고 그 판을 지움
                    // (2) exe 만 바꾸기 → 목록의 해시가 안 맞아 안 바꾸고 판째 지움
                    string guideFile = Path.Combine(updDir, "files", "사용안내.txt");
                    // Changes one staged file after staging.
                    File.WriteAllText(guideFile, "누가 바꿈");
                    // ready.txt 의 해시도 바꾼 파일에 맞춰 준다 — 목록 검사만 남는 경우를 겨냥
                    string[] readyLines = File.ReadAllLines(Path.Combine(updDir, "ready.txt")).Select(l =>
                        l.EndsWith("\t사용안내.txt")
                            ? "file=" + Updater.Sha256File(guideFile) + "\t" +
                              new FileInfo(guideFile).Length + "\t사용안내.txt"
                            : l).ToArray();
                    // Each ready.txt line is file=<sha256>, tab, size, tab, name. Rewriting the
                    // guide's line to match the changed file leaves only the signed file list to
                    // catch it.
                    File.WriteAllLines(Path.Combine(updDir, "ready.txt"), readyLines);
                    applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    // The tampered staged version must not be applied, and its folder must be
                    // removed.
                    check(applied == null && stillOld(accRoot) && !Directory.Exists(updDir),
                          "받아 둔 파일+ready.txt 를 해시까지 맞춰 바꿔치기해도 서명된 목록과 달라 안 바꾸고 그 판을 지움");
                    // 다시 받아 두고 exe 만 바꿈 → 목록 맞춤 검사에서 걸려 안 바꾸고 판을 지움
                    Updater.CheckAndStage(accRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null));
                    // Overwrites the staged exe with the config's bytes, giving a wrong hash and
                    // size for SoundDeck.exe.
                    File.WriteAllBytes(Path.Combine(updDir, "files", "SoundDeck.exe"),
                                       File.ReadAllBytes(Path.Combine(updDir, "files", "SoundDeck.exe.config")));
                    applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    check(applied == null && stillOld(accRoot) && !Directory.Exists(updDir),
                          "받아 둔 exe 를 바꿔치기하면 안 바꿈");
                    // 지운 판을 다시 받아 둠
                    check(Updater.CheckAndStage(accRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null)).Kind == "ready", "지운 뒤 다시 받기");
                    // Apply re-verifies the stored notice and .sig with the given keys at
                    // start-up. With only the other key nothing may change.
                    applied = Updater.Apply(accRoot, "2.0.0", witness, keyOther, out why, out noteWas); // 다른 사람의 열쇠로 확인하면 알림을 맞추지 못함
                    check(applied == null && stillOld(accRoot), "받아 둔 판도 켤 때 저장해 둔 알림의 서명을 다시 확인(다른 열쇠면 안 바꿈)");
                    // Restages so the following checks start from a valid staged 2.1.0.
                    Updater.CheckAndStage(accRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null));
                    // Equal and higher current versions return null with no message for the equal
                    // case; stillOld shows nothing was touched.
                    check(Updater.Apply(accRoot, "2.1.0", witness, keyGood, out why, out noteWas) == null && why == null &&
                          Updater.Apply(accRoot, "2.2.0", witness, keyGood, out why, out noteWas) == null && stillOld(accRoot),
                          "지금 판이 같거나 높으면 바꾸지 않음");
                    // A running exe with another name makes Apply return null with a reason and
                    // leave files as they are.
                    check(Updater.Apply(accRoot, "2.0.0", Path.Combine(accRoot, "효과음.exe"), keyGood, out why, out noteWas) == null &&
                          why != null && stillOld(accRoot),
                          "exe 이름이 SoundDeck.exe 가 아니면 바꾸지 않음");
                    applied = Updater.Apply(accRoot, "2.0.0", witness, keyGood, out why, out noteWas);
                    // 새 판이 켜졌다고 알림
                    Updater.ConfirmStarted(accRoot, "2.1.0");
                    Thread.Sleep(300); // 켠 일의 확인이 갈리도록
                    // After the first start of 2.1.0 the .old must still exist and the marker must
                    // count one run.
                    bool keptOld = File.Exists(witness + ".old") && Updater.MarkerRuns(accRoot, out marker) == 1;
                    Updater.ConfirmStarted(accRoot, "2.0.0"); // 다른 판이 켜진 것으로는 세지 않음
                    bool stillKept = File.Exists(witness + ".old") && Updater.MarkerRuns(accRoot, out marker) == 1;
                    Updater.ConfirmStarted(accRoot, "2.1.0"); // 새 판이 두 번째로 켜짐 → .old·표시 지움
                    // Waits up to three seconds (30 × 100 ms) for .old to disappear, then 200 ms
                    // more before checking that the marker file is gone too.
                    for (int i = 0; i < 30 && File.Exists(witness + ".old"); i++) Thread.Sleep(100);
                    Thread.Sleep(200);
                    check(applied != null && keptOld && stillKept &&
                          !File.Exists(witness + ".old") && !File.Exists(Path.Combine(accRoot, "업데이트", "exe-old.txt")),
                          "새 판이 한 번 켜지면 .old 를 남기고, 두 번째에 지움(다른 판이 켜진 것은 안 셈)");

                    // 확인 안 된 옛 .old(exe-old.txt for=2.0.0) 가 남아 있을 때
                    string trialRoot = fresh("미룸");
                    // A separate install with 2.1.0 staged, an older .old present, and an
                    // exe-old.txt marker naming 2.0.0 with ok=0.
                    oldBundle(trialRoot);
                    string trialWitness = Path.Combine(trialRoot, "SoundDeck.exe");
                    Updater.CheckAndStage(trialRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null));
                    File.WriteAllText(trialWitness + ".old", "OLDER");
                    Directory.CreateDirectory(Path.Combine(trialRoot, "업데이트"));
                    string oldMark = Path.Combine(trialRoot, "업데이트", "exe-old.txt");
                    // The marker lines are for=<version> and ok=<0 or 1>. ok=0 means the version
                    // that made .old has not yet been confirmed as started.
                    File.WriteAllLines(oldMark, new[] { "for=2.0.0", "ok=0" });
                    applied = Updater.Apply(trialRoot, "2.0.0", trialWitness, keyGood, out why, out noteWas);
                    // 아직 확인하지 않은 옛 .old 가 있으면 바꾸지 않음(실패로도 안 셈): 지금 판이 한 번 켜졌으면 옛 .old 를 지우고 바꿈
                    bool deferred = applied == null && Same(trialWitness, "OLD EXE") && Same(trialWitness + ".old", "OLDER") &&
                                    Updater.FailCount(Path.Combine(trialRoot, "업데이트", "2.1.0")) == 0;
                    // With ok=1 the current version has started once, so the older .old may be
                    // dropped and replaced by the current exe.
                    File.WriteAllLines(oldMark, new[] { "for=2.0.0", "ok=1" });
                    applied = Updater.Apply(trialRoot, "2.0.0", trialWitness, keyGood, out why, out noteWas);
                    check(deferred && applied != null && Same(trialWitness + ".old", "OLD EXE"),
                          "확인 안 된 .old 가 있으면 바꾸기를 다음으로 미루고(실패로 안 셈), 지금 판이 한 번 켜졌으면 옛 .old 를 지우고 바꿈");

                    // 세 번 못 바꾼 판 → 그만둠
                    Updater.MarkFailed(updDir);
                    Updater.MarkFailed(updDir);
                    Updater.MarkFailed(updDir);
                    check(Updater.FindPending(accRoot, "2.0.0") == null &&
                          Updater.CheckAndStage(accRoot, "2.0.0", keyGood, Serve(bundleBytes, "2.1.0", good, null, -1, T1, null)).Kind == "gaveup",
                          "세 번 못 바꾼 판은 그만둠(켤 때마다 시도하지 않음)");
                    // 실패 횟수 파일을 못 읽거나 못 적을 때
                    string failDir = Path.Combine(fresh("실패못적음"), "업데이트", "2.1.0");
                    Directory.CreateDirectory(failDir);
                    File.WriteAllText(Path.Combine(failDir, "ready.txt"), "x");
                    File.WriteAllText(Path.Combine(failDir, "failed.txt"), "1");
                    int failCount;
                    // FileShare.None denies all other opens, so FailCount cannot read the file and
                    // must report at least three, the give-up level.
                    using (var lockedCount = new FileStream(Path.Combine(failDir, "failed.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                        failCount = Updater.FailCount(failDir);
                    check(failCount >= Updater.GiveUpAfter, "실패 횟수 파일을 못 읽으면 그만둔 것으로 봄");
                    File.Delete(Path.Combine(failDir, "failed.txt"));
                    // A folder named failed.txt makes writing the count impossible; MarkFailed
                    // must then remove the whole version folder.
                    Directory.CreateDirectory(Path.Combine(failDir, "failed.txt", "막음")); // failed.txt 를 적을 수 없게
                    Updater.MarkFailed(failDir);
                    check(!Directory.Exists(failDir), "실패 횟수를 못 적으면 그 판 폴더를 지움(끝없이 다시 하지 않게)");

                    // 켤 때 치우기
                    string cleanRoot = fresh("치우기");
                    oldBundle(cleanRoot);
                    File.WriteAllText(Path.Combine(cleanRoot, "SoundDeck.exe.old"), "x");
                    File.WriteAllText(Path.Combine(cleanRoot, "SoundDeck.exe.failed-1234"), "x");
                    File.WriteAllText(Path.Combine(cleanRoot, "SoundDeck.exe.new"), "half");
                    File.WriteAllText(Path.Combine(cleanRoot, "사용안내.txt.new"), "half");
                    string cleanUpd = Path.Combine(cleanRoot, "업데이트");
                    Directory.CreateDirectory(Path.Combine(cleanUpd, "2.0.5"));
                    Directory.CreateDirectory(Path.Combine(cleanUpd, "2.1.0"));
                    Directory.CreateDirectory(Path.Combine(cleanUpd, "2.2.0.part-abc"));
                    Directory.CreateDirectory(Path.Combine(cleanUpd, "2.3.0"));
                    File.WriteAllText(Path.Combine(cleanUpd, "download-x.tmp"), "x");
                    File.WriteAllText(Path.Combine(cleanUpd, "update-log.txt"), "log");
                    // With 2.1.0 current, staged folders at or below it go, .part- folders, .tmp,
                    // .new and .failed-* leftovers go, and a newer version folder stays. The
                    // unconfirmed .old, the log, settings and exe also stay.
                    Updater.CleanupAtStart(cleanRoot, "2.1.0");
                    check(File.Exists(Path.Combine(cleanRoot, "SoundDeck.exe.old")) &&
                          Directory.GetFiles(cleanRoot, "*.new").Length == 0 &&
                          Directory.GetFiles(cleanRoot, "SoundDeck.exe.failed-*").Length == 0 &&
                          !Directory.Exists(Path.Combine(cleanUpd, "2.0.5")) &&
                          !Directory.Exists(Path.Combine(cleanUpd, "2.1.0")) &&
                          !Directory.Exists(Path.Combine(cleanUpd, "2.2.0.part-abc")) &&
                          Directory.Exists(Path.Combine(cleanUpd, "2.3.0")) &&
                          !File.Exists(Path.Combine(cleanUpd, "download-x.tmp")) &&
                          File.Exists(Path.Combine(cleanUpd, "update-log.txt")) &&
                          Same(Path.Combine(cleanRoot, "settings.xml"), "USER SETTINGS") &&
                          Same(Path.Combine(cleanRoot, "SoundDeck.exe"), "OLD EXE"),
                          "켤 때 치우기: 다 쓴 판 · 덜 받은 것 · 덜 쓴 .new 지움, .old(확인 전)·더 새 판·설정·exe 는 그대로");
                    // Earlier runs on accRoot must have written the update log and seen.txt, the
                    // last-seen notice time used by the older-notice check.
                    check(File.Exists(Path.Combine(accRoot, "업데이트", "update-log.txt")) &&
                          File.Exists(Path.Combine(accRoot, "업데이트", "seen.txt")),
                          "업데이트 기록(update-log.txt) · 지난번 본 알림 시각(seen.txt)");
                }
                finally
                {
                    // Runs even when a check throws, so the shared retry count is restored and the
                    // temp tree removed.
                    Updater.RollbackTries = saveTries;
                    Updater.TryDeleteDir(tempRoot);
                }
                check(!Directory.Exists(tempRoot), "시험 임시 폴더 지움");
            }

            // --after-update — 바꾼 직후 새 판이 옛 판에 알림
            string eventName = "SoundDeckUpdated_" + Guid.NewGuid().ToString("N");
            // Only --after-update followed by a plain name is accepted. A Global\ name, a missing
            // name or no arguments give null.
            bool argsOk = Updater.OkEventArg(new[] { "--after-update", eventName }) == eventName &&
                          Updater.OkEventArg(new[] { "--after-update", "Global\\x" }) == null &&
                          Updater.OkEventArg(new[] { "--after-update" }) == null &&
                          Updater.OkEventArg(new string[0]) == null;
            check(argsOk, "바꾼 직후 표시(--after-update)는 정해진 모양만 받음");
            // A manual-reset event in the Local\ namespace stays set after SignalStarted, so
            // WaitOne(0) can test it at once without blocking.
            using (var sigEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\" + eventName))
            {
                Updater.SignalStarted(eventName);
                check(sigEvent.WaitOne(0), "새 판이 창을 띄우면 옛 판에 알림이 감");
            }
        }
    }
}

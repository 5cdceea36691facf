/*
 * Tests for `--verify-update` and `--update-check` through Program.Main, which hands them to
 * UpdateTools before any mutex or window. Both work on AppInfo.Root, the test's own bin folder:
 * a staged update made there is removed again, and the report goes to a temporary file named
 * after the flag. The check cannot reach updates.example here, so it must end as failed.
 */
using System;
using System.IO;
using Xunit;

namespace SoundDeck.Tests
{
    public sealed class CommandLineTests : IDisposable
    {
        readonly string updates = Path.Combine(AppInfo.Root, Updater.FolderName);
        readonly string staged;
        readonly bool hadUpdates;
        readonly string output = Path.Combine(Path.GetTempPath(), "SoundDeckReport-" + Guid.NewGuid().ToString("N") + ".txt");

        public CommandLineTests()
        {
            staged = Path.Combine(updates, "2.2.0");
            hadUpdates = Directory.Exists(updates);
        }

        public void Dispose()
        {
            File.Delete(output);
            if (!hadUpdates && Directory.Exists(updates)) Directory.Delete(updates, true);
            else if (Directory.Exists(staged)) Directory.Delete(staged, true);
        }

        [Fact]
        public void VerifyUpdateReportsNothingStagedThenRefusesAnUpdateThatDoesNotVerify()
        {
            Assert.Equal(0, Program.Main(new[] { "--verify-update", output }));
            Assert.Contains("받아 둔 새 판이 없어요", File.ReadAllText(output));

            // Staged for a newer version, but its notice is not signed by a built-in key.
            Directory.CreateDirectory(staged);
            File.WriteAllText(Path.Combine(staged, "ready.txt"), "version=2.2.0");
            File.WriteAllText(Path.Combine(staged, "manifest.json"), "{\"app\": \"SoundDeck\", \"version\": \"2.2.0\"}");
            File.WriteAllText(Path.Combine(staged, "manifest.json.sig"), Convert.ToBase64String(new byte[64]));

            Assert.Equal(1, Program.Main(new[] { "--verify-update", output }));
            Assert.Contains("서명이 맞지 않아요", File.ReadAllText(output));
        }

        [Fact]
        public void UpdateCheckThatCannotReachTheServerWritesFailed()
        {
            Assert.NotEqual(0, Program.Main(new[] { "--update-check", output }));
            Assert.Contains("failed — ", File.ReadAllText(output));
        }
    }
}

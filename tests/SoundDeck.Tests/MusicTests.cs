/*
 * Tests for music control: MusicController.ExecuteAsync over FakeMedia and FakeSession, as the
 * app's self-test drives it, and the app names (AppNames.Key and Friendly) the band shows. The
 * AppNames test swaps the shared ShellName hook, so it lives in this class, whose tests run one
 * at a time, and puts the hook back.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace SoundDeck.Tests
{
    public sealed class MusicTests
    {
        [Fact]
        public async Task AutoSendsToThePlayingAppBeforeTheOneWindowsPicked()
        {
            // Current is what the fake reports as Windows' own pick. That pick is Spotify, which
            // is paused, so Auto has to look past it to find the playing app.
            var media = new FakeMedia { Current = "Spotify.exe" };
            // The app's own session is listed first and is playing too, so this test also shows
            // Auto skips it rather than taking the first playing session in the list.
            var self = new FakeSession("SoundDeck.exe", "Playing");
            var spotify = new FakeSession("Spotify.exe", "Paused");
            var whale = new FakeSession("whale.exe", "Playing");
            media.Sessions.AddRange(new[] { self, spotify, whale });
            MusicController mc = media.Controller();

            MusicResult first = await mc.ExecuteAsync(MusicTargets.Auto, "", MusicCommand.Toggle);
            // Pressed again with nothing playing, the app just paused wins over Windows' pick.
            MusicResult second = await mc.ExecuteAsync(MusicTargets.Auto, "", MusicCommand.Toggle);

            Assert.True(first.Ok && second.Ok);
            Assert.Equal("웨일 브라우저", first.AppName);
            // Both presses reach whale. Two toggles on a session that started Playing leave it
            // Playing, so the status check below shows each press really changed it.
            Assert.Equal(new[] { MusicCommand.Toggle, MusicCommand.Toggle }, whale.Calls);
            Assert.Equal("Playing", whale.Status);
            Assert.Empty(spotify.Calls);
            Assert.Empty(self.Calls);
            // With no media keys recorded, both presses went through a session, not through the
            // key fallback.
            Assert.Empty(media.MediaKeys);
        }

        [Fact]
        public async Task ChosenAppThatIsOffGetsNothingSent()
        {
            var media = new FakeMedia();
            var whale = new FakeSession("whale.exe", "Playing");
            media.Sessions.Add(whale);

            // ForApp gets the key "melon" and the shown name "멜론" separately, and the message
            // quotes the shown name. Whale is playing but is not used in place of the missing app.
            MusicResult r = await media.Controller().ExecuteAsync(MusicTargets.ForApp("melon"), "멜론", MusicCommand.Toggle);

            Assert.False(r.Ok);
            Assert.Contains("‘멜론’ 앱이 꺼져 있어요", r.Message);
            Assert.Empty(whale.Calls);
            Assert.Empty(media.MediaKeys);
        }

        [Fact]
        public async Task OwnSessionIsNeverTouched()
        {
            var media = new FakeMedia { Current = "SoundDeck.exe" };
            var self = new FakeSession("SoundDeck.exe", "Playing");
            media.Sessions.Add(self);

            // With only its own session present, Auto reports that no music app is on instead of
            // sending to itself.
            MusicResult r = await media.Controller().ExecuteAsync(MusicTargets.Auto, "", MusicCommand.Toggle);

            Assert.False(r.Ok);
            Assert.Contains("켜진 음악 앱이 없어요", r.Message);
            Assert.Empty(self.Calls);
        }

        [Fact]
        public async Task MediaKeyTargetSendsAKeyNotASessionCommand()
        {
            var media = new FakeMedia { Current = "Spotify.exe" };
            var spotify = new FakeSession("Spotify.exe", "Playing");
            media.Sessions.Add(spotify);

            MusicResult r = await media.Controller().ExecuteAsync(MusicTargets.MediaKey, "", MusicCommand.Next);
            // This controller's second delegate throws on any command, so a failed key send has to
            // come back as a result with Ok false and a fixed message, not as an exception.
            var broken = new MusicController(() => media.Read(), c => throw new InvalidOperationException());
            MusicResult failed = await broken.ExecuteAsync(MusicTargets.MediaKey, "", MusicCommand.Toggle);

            Assert.True(r.Ok);
            Assert.Equal(new[] { MusicCommand.Next }, media.MediaKeys);
            Assert.Empty(spotify.Calls);
            Assert.False(failed.Ok);
            Assert.Equal("미디어 키를 보내지 못했어요.", failed.Message);
        }

        [Fact]
        public async Task RefusalAndUnchangedStateAreReported()
        {
            var media = new FakeMedia();
            // With Result false the session turns the command down, and the controller must report
            // a refusal rather than success.
            var spotify = new FakeSession("Spotify.exe", "Playing") { Result = false };
            media.Sessions.Add(spotify);
            MusicController mc = media.Controller();

            MusicResult refused = await mc.ExecuteAsync(MusicTargets.ForApp("spotify"), "Spotify", MusicCommand.Next);
            spotify.Result = true;
            // With Flip off the status does not change after the command, so the result is still
            // Ok but is marked Unchanged.
            spotify.Flip = false;
            mc.ConfirmDelayMs = 1;
            MusicResult same = await mc.ExecuteAsync(MusicTargets.ForApp("spotify"), "Spotify", MusicCommand.Toggle);

            Assert.False(refused.Ok);
            Assert.Contains("받지 않았어요", refused.Message);
            Assert.True(same.Ok && same.Unchanged);
            Assert.Contains("그대로", same.Message);
        }

        [Fact]
        public async Task UnreadableListSuggestsTheMediaKey()
        {
            var blocked = new FakeMedia { Unavailable = true };
            // An unavailable fake and a reader that throws UnauthorizedAccessException must
            // produce the same message, one that points to the media key, and no key is sent on
            // the user's behalf.
            var throwing = new MusicController(() => throw new UnauthorizedAccessException(), c => { });

            MusicResult a = await blocked.Controller().ExecuteAsync(MusicTargets.Auto, "", MusicCommand.Toggle);
            MusicResult b = await throwing.ExecuteAsync(MusicTargets.Auto, "", MusicCommand.Toggle);

            Assert.False(a.Ok || b.Ok);
            Assert.Contains("미디어 키", a.Message);
            Assert.Equal(a.Message, b.Message);
            Assert.Empty(blocked.MediaKeys);
        }

        [Fact]
        public void AppNamesForTheTableAWebAppAndAnUnknownId()
        {
            Func<string, string> saved = AppNames.ShellName;
            AppNames.ShellName = id => id.Contains("_crx_") ? "YouTube Music" : null;
            try
            {
                // A known store id maps to its short key, while the unknown id further down is
                // only lowercased.
                Assert.Equal("spotify", AppNames.Key("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify"));
                Assert.Equal("Spotify", AppNames.Friendly("Spotify.exe"));
                Assert.Equal("웨일 브라우저", AppNames.Friendly("whale.exe"));
                // A web app the browser installed keeps its own key, not the browser's.
                Assert.Equal("chrome._crx_testapp42", AppNames.Key("Chrome._crx_testapp42"));
                // The hook supplies "YouTube Music", and the band shows the Korean name for it.
                Assert.Equal("유튜브 뮤직", AppNames.Friendly("Chrome._crx_testapp42"));
                Assert.Equal("foo.player_x1!app", AppNames.Key("Foo.Player_x1!App"));
                // The hook returns null here because the id has no _crx_, so the name shown is
                // taken from the id itself.
                Assert.Equal("Player", AppNames.Friendly("Foo.Player_x1!App"));
            }
            finally
            {
                // Restoring the hook in finally keeps the stub from leaking into other tests even
                // when an assert fails.
                AppNames.ShellName = saved;
            }
        }
    }
}

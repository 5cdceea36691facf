/*
 * Test doubles stand in for live media sessions. FakeMedia hands a MusicController a snapshot of
 * its FakeSession list and records the media keys it is asked to send. Each FakeSession logs every
 * command it receives and can flip its status, report failure, or never finish.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoundDeck
{
    // 가짜 세션 (시험용)
    public sealed class FakeSession : IMediaSession
    {
        public string AppId { get; set; }
        public string Status { get; set; }
        public string Title = "";
        public string Artist = "";
        public bool Result = true;
        public bool Flip = true;
        public bool Hang;
        public readonly List<MusicCommand> Calls = new List<MusicCommand>();

        public FakeSession(string id, string status)
        {
            AppId = id;
            Status = status;
        }

        public Task<bool> SendAsync(MusicCommand c)
        {
            Calls.Add(c);
            if (Hang) return new TaskCompletionSource<bool>().Task;   // 끝나지 않는 척
            // A successful PlayPause with Flip set toggles Status so a test can see the change,
            // and any status other than "Playing" becomes "Playing".
            if (Result && Flip && c == MusicCommand.PlayPause)
                Status = (Status == "Playing") ? "Paused" : "Playing";
            return Task.FromResult(Result);
        }

        public Task<string[]> ReadTitleAsync()
        {
            return Task.FromResult(new string[] { Title, Artist });
        }
    }

    // 가짜 창구 (시험용)
    public sealed class FakeMedia
    {
        public readonly List<FakeSession> Sessions = new List<FakeSession>();
        public readonly List<MusicCommand> MediaKeys = new List<MusicCommand>();
        public string Current;
        public bool Unavailable;

        public Task<MediaSnapshot> Read()
        {
            var s = new MediaSnapshot {
                CurrentAppId = Current, Unavailable = Unavailable };
            // When Unavailable is set, the snapshot comes back with an empty session list.
            if (!Unavailable)
                foreach (var f in Sessions) s.Sessions.Add(f);
            return Task.FromResult(s);
        }

        public MusicController Controller()
        {
            // The controller reads this fake's snapshot on each call, and anything it sends as a
            // media key lands in MediaKeys. ConfirmDelayMs is set to zero.
            return new MusicController(
                () => Read(), c => MediaKeys.Add(c)) { ConfirmDelayMs = 0 };
        }
    }
}

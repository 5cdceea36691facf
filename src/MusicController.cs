/*
 * Sends play/pause, next and previous commands either as a system media key or to one chosen media
 * session, and reports the outcome as a MusicResult with a Korean message. ExecuteAsync reads a
 * snapshot through the injected reader, lets Pick choose a session by target ("media-key", an app
 * target, or "auto"), and sends the command with a 3-second limit. For play/pause it then waits
 * ConfirmDelayMs to see whether the status changed. LastAppKey is shared state: Observe and every
 * successful send update it, and Pick uses it to prefer the app used last.
 */
namespace SoundDeck
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// The defaults describe a failure, so failure paths set only Message and sometimes AppName.
    /// Unchanged marks a play/pause that was accepted but left the status the same.
    /// </summary>
    public sealed class MusicResult
    {
        public bool Ok = false;
        public bool Unchanged = false;
        public string Message = "";
        public string AppName = "";
        public string AppKey = "";
    }

    public sealed class MusicController
    {
        private readonly Func<Task<MediaSnapshot>> read;
        private readonly Action<MusicCommand> mediaKey;

        /// <summary>
        /// Holds a Key output. It stays null until a playing session is observed or a send
        /// succeeds.
        /// </summary>
        public string LastAppKey = null;
        /// <summary>
        /// Zero or a negative value turns off the play/pause confirmation wait.
        /// </summary>
        public int ConfirmDelayMs = 800;

        public MusicController(Func<Task<MediaSnapshot>> reader, Action<MusicCommand> mediaKeySender)
        {
            this.read = reader;
            this.mediaKey = mediaKeySender;
        }

        public Task<MediaSnapshot> ReadAsync()
        {
            return this.read();
        }

        public static bool IsSelf(string aumid)
        {
            // This is a case-insensitive substring test, so any session whose id contains the
            // app's own name is excluded from Usable.
            return aumid != null && aumid.IndexOf("SoundDeck", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static List<IMediaSession> Usable(MediaSnapshot snap)
        {
            // A null snapshot gives an empty list. Null sessions and this app's own sessions are
            // dropped.
            return snap == null ? new List<IMediaSession>() : snap.Sessions.Where(s => s != null && !IsSelf(s.AppId)).ToList();
        }

        /// <summary>
        /// "media-key" always gives null. An app target picks among that app's sessions, preferring
        /// one that is Playing. Otherwise, among playing sessions it prefers the system's current
        /// app, then lastKey, then the first one. With none playing, it tries lastKey, then the
        /// current app, then any session. Example: if A is current and B matches lastKey, and both
        /// are playing, A is picked.
        /// </summary>
        public static IMediaSession Pick(MediaSnapshot snap, string target, string lastKey)
        {
            List<IMediaSession> candidates = Usable(snap);
            if (target == "media-key")
            {
                return null;
            }

            if (MusicTargets.IsApp(target))
            {
                string key = MusicTargets.AppKeyOf(target);
                List<IMediaSession> mine = candidates.Where(s => AppNames.Key(s.AppId) == key).ToList();
                return mine.FirstOrDefault(s => s.Status == "Playing") ?? mine.FirstOrDefault();
            }

            List<IMediaSession> playing = candidates.Where(s => s.Status == "Playing").ToList();
            if (playing.Count > 0)
            {
                return playing.FirstOrDefault(s => s.AppId == snap.CurrentAppId)
                    ?? playing.FirstOrDefault(s => !string.IsNullOrEmpty(lastKey) && AppNames.Key(s.AppId) == lastKey)
                    ?? playing[0];
            }

            if (!string.IsNullOrEmpty(lastKey))
            {
                IMediaSession lastApp = candidates.FirstOrDefault(s => AppNames.Key(s.AppId) == lastKey);
                if (lastApp != null)
                {
                    return lastApp;
                }
            }

            return candidates.FirstOrDefault(s => s.AppId == snap.CurrentAppId) ?? candidates.FirstOrDefault();
        }

        public void Observe(MediaSnapshot snap)
        {
            // Only the first playing session counts. With none playing, the previous LastAppKey is
            // kept.
            IMediaSession playing = Usable(snap).FirstOrDefault(s => s.Status == "Playing");
            if (playing != null)
            {
                this.LastAppKey = AppNames.Key(playing.AppId);
            }
        }

        public static string Quote(string name)
        {
            return "‘" + name + "’";
        }

        public static string DoneText(string name, MusicCommand c)
        {
            // Any command other than Next or Previous gets the play/pause text.
            if (c == MusicCommand.Next)
            {
                return Quote(name) + " 다음 곡으로 넘겼어요.";
            }

            if (c == MusicCommand.Previous)
            {
                return Quote(name) + " 이전 곡으로 돌렸어요.";
            }

            return Quote(name) + "에 재생 / 정지를 보냈어요.";
        }

        public async Task<MusicResult> ExecuteAsync(string target, string targetName, MusicCommand cmd)
        {
            // This path never reads sessions. Ok only means the key was sent, and AppKey stays
            // empty.
            if (target == "media-key")
            {
                try
                {
                    this.mediaKey(cmd);
                }
                catch
                {
                    return new MusicResult { Message = "미디어 키를 보내지 못했어요." };
                }

                // Any command other than PlayPause or Next is named "previous track".
                string keyName = cmd == MusicCommand.PlayPause ? "재생 / 정지" : (cmd == MusicCommand.Next ? "다음 곡" : "이전 곡");
                return new MusicResult { Ok = true, AppName = "미디어 키", Message = keyName + " 키를 보냈어요. 어느 앱이 받을지는 Windows 가 정해요." };
            }

            MediaSnapshot snap;
            try
            {
                snap = await this.read();
            }
            catch
            {
                snap = null;
            }

            // A reader exception and an Unavailable snapshot both end here, with a hint to choose
            // the media-key target.
            if (snap == null || snap.Unavailable)
            {
                return new MusicResult { Message = "음악 앱 목록을 읽지 못했어요. [조종할 앱]에서 ‘미디어 키로 보내기’를 골라 보세요." };
            }

            // Only "auto" refreshes LastAppKey from the snapshot before picking. A successful send
            // below still overwrites it for any target.
            if (target == "auto")
            {
                this.Observe(snap);
            }

            IMediaSession session = MusicController.Pick(snap, target, this.LastAppKey);
            if (session == null)
            {
                return MusicTargets.IsApp(target)
                    ? new MusicResult { Message = MusicController.Quote(string.IsNullOrEmpty(targetName) ? "고른 앱" : targetName) + " 앱이 꺼져 있어요. 앱을 켜고 곡을 한 번 틀어 주세요." }
                    : new MusicResult { Message = "켜진 음악 앱이 없어요. 음악 앱에서 곡을 한 번 틀어 주세요." };
            }

            string name = AppNames.Friendly(session.AppId);
            // The status is captured before sending, for the confirmation check below.
            string before = session.Status;

            bool sent;
            try
            {
                Task<bool> sendTask = session.SendAsync(cmd);
                // If the send takes longer than 3000 ms, the result is Ok false with a "not
                // responding" message, and the send task is not awaited further.
                Task finished = await Task.WhenAny(sendTask, Task.Delay(3000));
                if (!ReferenceEquals(finished, sendTask))
                {
                    return new MusicResult { AppName = name, Message = MusicController.Quote(name) + " 앱이 대답하지 않아요. 앱이 멈췄는지 봐 주세요." };
                }

                sent = await sendTask;
            }
            catch
            {
                // An exception from SendAsync is treated like a refused command.
                sent = false;
            }

            if (!sent)
            {
                return new MusicResult { AppName = name, Message = MusicController.Quote(name) + " 앱이 명령을 받지 않았어요. 그 앱에서 곡을 한 번 눌러 준 뒤 다시 해 보세요." };
            }

            this.LastAppKey = AppNames.Key(session.AppId);
            var result = new MusicResult
            {
                Ok = true,
                AppName = name,
                AppKey = this.LastAppKey,
                Message = MusicController.DoneText(name, cmd)
            };

            // The check runs only for PlayPause from Playing or Paused. The result stays Ok, but
            // gets Unchanged and a new message when the status is the same after the delay.
            // Example: "Playing" before and still "Playing" after 800 ms. A failed status read
            // counts as unchanged.
            if (cmd == MusicCommand.PlayPause && (before == "Playing" || before == "Paused") && this.ConfirmDelayMs > 0)
            {
                await Task.Delay(this.ConfirmDelayMs);
                string after;
                try { after = session.Status; } catch { after = before; }
                if (after == before)
                {
                    result.Unchanged = true;
                    result.Message = MusicController.Quote(name) + "에 보냈는데 재생 상태가 그대로예요. 그 앱에서 직접 확인해 주세요.";
                }
            }

            return result;
        }
    }
}

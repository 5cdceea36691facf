/*
 * Reads and controls the system's media sessions through Windows Runtime types that are reached
 * only by reflection, and also sends raw media keys. ReadAsync looks up the types and the session
 * manager once, then fills a snapshot with the current app id and one Session wrapper per session.
 * Each wrapper reads the type fields its owner filled, so wrappers work only after a successful
 * read. Every failure is caught and turned into a fallback value, so callers never see an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SoundDeck
{
    // Windows Runtime 전용 API(Windows.Media.Control)를 리플렉션으로 붙잡는다.
    public sealed class WindowsMediaSource
    {
        object manager;
        Type managerType, sessionType, playbackInfoType, mediaPropertiesType;
        /// <summary>
        /// Finds the one generic AsTask overload that takes a single IAsyncOperation&lt;T&gt;.
        /// Single throws if zero or several overloads match.
        /// </summary>
        static readonly MethodInfo asTask =
            typeof(WindowsRuntimeSystemExtensions).GetMethods()
                .Single(m => m.Name == "AsTask" && m.IsGenericMethod &&
                             m.GetGenericArguments().Length == 1 &&
                             m.GetParameters().Length == 1 &&
                             m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1");

        /// <summary>
        /// The true argument makes a missing type throw, and ReadAsync catches that.
        /// </summary>
        static Type WinType(string name) =>
            Type.GetType("Windows.Media.Control." + name + ", Windows, ContentType=WindowsRuntime", true);

        /// <summary>
        /// Closes AsTask over resultType and awaits the result as a plain Task. Result is then read
        /// by reflection because T is only known at run time. For example, Await(op, typeof(bool))
        /// returns a boxed bool.
        /// </summary>
        static async Task<object> Await(object operation, Type resultType)
        {
            var task = (Task)asTask.MakeGenericMethod(resultType).Invoke(null, new object[] { operation });
            await task;
            return task.GetType().GetProperty("Result").GetValue(task);
        }

        public async Task<MediaSnapshot> ReadAsync()
        {
            var snap = new MediaSnapshot();
            try
            {
                // A null manager marks the lookup as not done yet, both on the first call and
                // after a failure.
                if (manager == null)
                {
                    managerType = WinType("GlobalSystemMediaTransportControlsSessionManager");
                    sessionType = WinType("GlobalSystemMediaTransportControlsSession");
                    playbackInfoType = WinType("GlobalSystemMediaTransportControlsSessionPlaybackInfo");
                    mediaPropertiesType = WinType("GlobalSystemMediaTransportControlsSessionMediaProperties");
                    manager = await Await(managerType.GetMethod("RequestAsync").Invoke(null, null), managerType);
                }

                // When no session is current this is null, and CurrentAppId keeps its default.
                var cur = managerType.GetMethod("GetCurrentSession").Invoke(manager, null);
                if (cur != null) snap.CurrentAppId = (string)sessionType.GetProperty("SourceAppUserModelId").GetValue(cur);

                // If enumeration fails partway, the sessions already added stay in the snapshot,
                // which is still marked Unavailable.
                foreach (var s in (System.Collections.IEnumerable)managerType.GetMethod("GetSessions").Invoke(manager, null))
                    snap.Sessions.Add(new Session(this, s));
            }
            catch
            {
                // 미디어 서비스가 없는 PC가 있다. 앱은 계속 돌아가야 한다.
                snap.Unavailable = true;
                // Clearing manager makes the next ReadAsync redo the type lookup and RequestAsync.
                manager = null;
            }
            return snap;
        }

        /// <summary>
        /// Each member catches its own errors. AppId falls back to an empty string, Status to
        /// "Unknown", SendAsync to false and the title to two empty strings.
        /// </summary>
        sealed class Session : IMediaSession
        {
            readonly WindowsMediaSource o;
            readonly object s;
            public Session(WindowsMediaSource owner, object value) { o = owner; s = value; }

            public string AppId
            {
                get { try { return (string)o.sessionType.GetProperty("SourceAppUserModelId").GetValue(s); } catch { return ""; } }
            }
            public string Status
            {
                get
                {
                    // The PlaybackStatus enum value is returned as its name via ToString.
                    try { return o.playbackInfoType.GetProperty("PlaybackStatus").GetValue(o.sessionType.GetMethod("GetPlaybackInfo").Invoke(s, null)).ToString(); }
                    catch { return "Unknown"; }
                }
            }
            public async Task<bool> SendAsync(MusicCommand c)
            {
                try
                {
                    // Any command other than Toggle or Next maps to skip previous.
                    string m = c == MusicCommand.Toggle ? "TryTogglePlayPauseAsync"
                             : c == MusicCommand.Next ? "TrySkipNextAsync" : "TrySkipPreviousAsync";
                    return (bool)await Await(o.sessionType.GetMethod(m).Invoke(s, null), typeof(bool));
                }
                catch { return false; }
            }

            public async Task<string[]> ReadTitleAsync()
            {
                try
                {
                    var mp = await Await(o.sessionType.GetMethod("TryGetMediaPropertiesAsync").Invoke(s, null), o.mediaPropertiesType);
                    // Returns title then artist, with null values replaced by empty strings.
                    return new[] {
                        (string)o.mediaPropertiesType.GetProperty("Title").GetValue(mp) ?? "",
                        (string)o.mediaPropertiesType.GetProperty("Artist").GetValue(mp) ?? ""
                    };
                }
                catch { return new[] { "", "" }; }
            }
        }
    }

    // 가상 키 — 현재 재생 중인 것에 가장 넓게 먹힌다.
    public static class MediaKeys
    {
        [DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        const uint UP = 2;

        /// <summary>
        /// Acts on whatever app listens for media keys, with no choice of session.
        /// </summary>
        public static void Send(MusicCommand c)
        {
            // Next and Toggle have their own codes. Every other command, previous included, takes
            // the default.
            byte vk = c switch { MusicCommand.Next => 0xB0, MusicCommand.Toggle => 0xB3, _ => 0xB1 };
            keybd_event(vk, 0, 1, UIntPtr.Zero);
            // Releases the same key with UP added to the flags, completing one press.
            keybd_event(vk, 0, 1 | UP, UIntPtr.Zero);
        }
    }
}

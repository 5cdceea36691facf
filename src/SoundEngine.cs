/*
 * Plays soundboard clips through one MediaPlayer per clip id, created lazily by GetPlayer on a
 * clip's first trigger and kept in a dictionary. The clip list, master volume and file path are
 * read through delegates on every use, so the engine always sees the caller's current values. Clip
 * state lives in the Playing, Paused, Pending and Opened id sets. Trigger and Resume either play
 * at once when the stream has opened, or park the id in Pending so the MediaOpened handler starts
 * it later. Every state change ends with Raise so Changed subscribers can redraw, a deleted clip
 * must go through Release, and CloseAll belongs to shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace SoundDeck
{
    // Drives clips end to end: one MediaPlayer per clip so any number can play at once, mixed
    // by the OS instead of by us (we never decode or add audio ourselves). Each player is opened
    // on first play and closed on remove, because an open stream is a file handle.
    //
    // What the UI reads off this class:
    //   Playing — clip is sounding
    //   Paused  — clip was paused mid-playback
    //   Opened  — MediaOpened fired, so Position and NaturalDuration are real
    public sealed class SoundEngine
    {
        /// <summary>
        /// Stores the three delegates without calling them. The clip list drives StopOthers,
        /// StopAll, TogglePauseAll and UpdateVolumes, and each player's volume is the clip's own
        /// Volume multiplied by masterVolume.
        /// </summary>
        public SoundEngine(Func<List<Clip>> clipList, Func<double> masterVolume, Func<Clip, string> path)
        {
            clips = clipList;
            master = masterVolume;
            pathOf = path;
        }

        readonly Func<List<Clip>> clips;
        readonly Func<double> master;
        readonly Func<Clip, string> pathOf;

        /// <summary>
        /// Keyed by clip id. An entry exists from a clip's first trigger until MediaFailed, Release
        /// or CloseAll closes and removes it.
        /// </summary>
        readonly Dictionary<string, MediaPlayer> players = new Dictionary<string, MediaPlayer>();

        /// <summary>
        /// Playing and Paused stay disjoint: every move adds the id to one set and removes it from
        /// the other, and Stop clears both.
        /// </summary>
        public readonly HashSet<string> Playing = new HashSet<string>();
        public readonly HashSet<string> Paused = new HashSet<string>();

        // Triggered while the stream is still being read (normal while a clip is loading) —
        // sounds on MediaOpened instead, so the first trigger counts.
        public readonly HashSet<string> Pending = new HashSet<string>();
        /// <summary>
        /// Added only by MediaOpened for the currently registered player, and cleared only by
        /// failure, Release or CloseAll. A stopped clip therefore keeps it and replays at once on
        /// its next trigger.
        /// </summary>
        public readonly HashSet<string> Opened = new HashSet<string>();

        // Resumed as part of a group while the stream was still loading. Resuming from Space
        // means "carry on from where I left it", so such a clip must not stop the others once
        // it opens.
        readonly HashSet<string> resumeGroup = new HashSet<string>();

        // A clip that fails to open — a .mp4 renamed to .mp3 is the common case — records the
        // reason here until the user triggers it again, which retries cleanly.
        public readonly Dictionary<string, string> Errors = new Dictionary<string, string>();

        // Injectable progress so tests can drive the bar without real audio playing.
        // Keyed by clip id, value { position, length }; empty outside tests.
        public readonly Dictionary<string, TimeSpan[]> FakeTimes = new Dictionary<string, TimeSpan[]>();

        // Flips on state change only, never on the playhead creeping forward — subscribers redraw on it.
        public event Action<Clip> Changed;
        // Fires when a clip could not be opened.
        public event Action<Clip, string> Failed;

        // Null until this clip has been triggered at least once this session.
        public MediaPlayer PlayerOf(string id)
        {
            MediaPlayer p;
            return players.TryGetValue(id, out p) ? p : null;
        }

        public bool IsPlaying(Clip c) { return Playing.Contains(c.Id); }
        public bool IsPaused(Clip c) { return Paused.Contains(c.Id); }
        /// <summary>
        /// A clip that is only loading still counts here, because Trigger and Resume put it in
        /// Playing as well as Pending.
        /// </summary>
        public bool AnyActive { get { return Playing.Count > 0 || Paused.Count > 0; } }

        /// <summary>
        /// Copies the delegate first, so a handler unsubscribing between the null check and the
        /// call cannot cause a null reference.
        /// </summary>
        void Raise(Clip c) { var a = Changed; if (a != null) a(c); }

        // Progress meter of a running clip: where it is, and where it ends.
        // False until this clip has opened at least once — there is nothing to show before that.
        public bool Times(Clip c, out TimeSpan position, out TimeSpan length)
        {
            position = TimeSpan.Zero; length = TimeSpan.Zero;
            TimeSpan[] fk;
            // Fake entries win over the real player. For example, FakeTimes[id] = {0:30, 2:00}
            // returns true with position 30 s and length 2 min, even for a clip that never opened.
            if (FakeTimes.TryGetValue(c.Id, out fk)) { position = fk[0]; length = fk[1]; return true; }
            var p = PlayerOf(c.Id);
            if (p == null || !Opened.Contains(c.Id) || !p.NaturalDuration.HasTimeSpan) return false;
            position = p.Position;
            length = p.NaturalDuration.TimeSpan;
            // A known but zero duration also counts as nothing to show.
            return length.TotalMilliseconds > 0;
        }

        /// <summary>
        /// Returns the existing player or builds a new one. All three handlers are attached before
        /// Open, so no event from this stream is missed, and each handler captures both c and p.
        /// </summary>
        MediaPlayer GetPlayer(Clip c)
        {
            MediaPlayer p;
            if (players.TryGetValue(c.Id, out p)) return p;
            p = new MediaPlayer();

            p.MediaOpened += (send, e) =>
            {
                // A deleted clip's player fires once more before Player.Close() takes effect —
                // without this it comes back as an Opened entry for an id that no longer exists.
                MediaPlayer current;
                if (!players.TryGetValue(c.Id, out current) || !ReferenceEquals(current, p)) return;
                Opened.Add(c.Id);
                // Triggered while still loading — start now that it is.
                if (Pending.Remove(c.Id))
                {
                    // Taking the id out of resumeGroup here means a group-resumed clip starts
                    // without silencing the others, and the flag never outlives this one start.
                    bool grouped = resumeGroup.Remove(c.Id);
                    p.Position = TimeSpan.Zero; p.Play();
                    if (!grouped) StopOthers(c);
                }
                Raise(c); // a loading clip earlier gave no feedback; duration is known now
            };

            p.MediaEnded += (send, e) =>
            {
                // A looping clip still in Playing rewinds and plays again with no Raise. Anything
                // else finishes: it leaves Playing and subscribers are notified.
                if (c.Loop && Playing.Contains(c.Id)) { p.Position = TimeSpan.Zero; p.Play(); return; }
                Playing.Remove(c.Id);
                Raise(c);
            };

            p.MediaFailed += (send, e) =>
            {
                // A .mp4 renamed to .mp3 still gets through the extension check, so the failure
                // happens here, at open time. Without this the button waited for a MediaOpened
                // that never came, and the clip was stuck in Pending forever.
                Playing.Remove(c.Id); Paused.Remove(c.Id);
                Pending.Remove(c.Id); Opened.Remove(c.Id);
                // Dropping the player from the dictionary means the next Trigger builds and opens
                // a new one instead of reusing the failed stream.
                p.Close(); players.Remove(c.Id);
                // The stored text is a fixed user-facing message. The Failed event instead carries
                // the exception's message, or an empty string when there is none.
                Errors[c.Id] = "이 파일을 재생할 수 없어요. 다른 파일을 골라 주세요.";
                var a2 = Failed; if (a2 != null) a2(c, e.ErrorException == null ? "" : e.ErrorException.Message);
                Raise(c);
            };

            // Volume is set before Open, and again on every Trigger and Resume, so a master change
            // made between triggers is picked up.
            p.Volume = c.Volume * master();
            // UriKind.Absolute requires pathOf to return a full path. A relative one makes the Uri
            // constructor throw, and when called from Trigger that lands in its catch and returns
            // Failed. The player is registered only once Open has returned, so a failed open
            // leaves nothing behind and the next Trigger builds a new one.
            p.Open(new Uri(pathOf(c), UriKind.Absolute));
            players[c.Id] = p;
            return p;
        }

        // Returns whether this press was an interruption — one-shot: replayed from 0;
        // loop: a click while looping stops it rather than restarting, because a toggle that
        // cannot be switched off from where you stand is not a toggle.
        public TriggerResult Trigger(Clip c)
        {
            // Checked before the file test, so a looping clip can be switched off even after its
            // file has gone.
            if (c.Loop && Playing.Contains(c.Id)) { Stop(c); return TriggerResult.Stopped; }
            // A missing file returns before any state changes, so no player is created for it.
            if (!File.Exists(pathOf(c))) return TriggerResult.Missing;

            // A press on a clip that is already playing or paused counts as an interruption;
            // the clip starts again from the beginning.
            bool interrupting = Playing.Contains(c.Id) || Paused.Contains(c.Id);

            try
            {
                // Clearing the error first means a retry shows no stale message.
                Errors.Remove(c.Id);
                var p = GetPlayer(c);
                // The clip counts as Playing right away, even while Pending. A second press on a
                // loop clip that is still loading therefore stops it through the first check.
                Paused.Remove(c.Id); Playing.Add(c.Id);
                p.Volume = c.Volume * master();

                // Only used by spacebar resume, where the player existed before the trigger.
                resumeGroup.Remove(c.Id);

                // A stream that is still being read reports no NaturalDuration yet, so
                // seeking or guarding on HasTimeSpan at this point throws or drops the
                // trigger entirely — a .wav took ~2s after import to become playable and
                // dropped the first hotkey press inside that window. Wait for
                // MediaOpened instead, which fires once the duration is known.
                if (Opened.Contains(c.Id))
                {
                    // StopOthers runs after Play and skips this clip by id, so only other clips
                    // flagged StopOnOtherStart that are currently Playing go quiet.
                    p.Position = TimeSpan.Zero; p.Play(); StopOthers(c);
                }
                else
                {
                    // Pending is a set, so extra presses during loading add nothing, and
                    // MediaOpened starts the clip once.
                    Pending.Add(c.Id);
                }

                Raise(c);
                // Example: a one-shot that was Paused returns Interrupted and restarts from 0,
                // while an idle one returns Fresh.
                return interrupting ? TriggerResult.Interrupted : TriggerResult.Fresh;
            }
            catch (Exception)
            {
                // Clear its state so the clip does not sit in Pending forever waiting for a
                // MediaOpened that won't come.
                Stop(c);
                return TriggerResult.Failed;
            }
        }

        // Only called when a clip starts sounding, never from Pause or Stop — so StopOthers
        // cannot set off a pause/stop chain of its own.
        void StopOthers(Clip incoming)
        {
            // The list is re-read on each call. Stop changes only the engine's own sets and
            // player, never the list being walked.
            foreach (var x in clips())
                if (x.Id != incoming.Id && x.StopOnOtherStart && Playing.Contains(x.Id)) Stop(x);
        }

        // Paused rather than stopped — the clip resumes from where it was when the user comes back to it.
        public void Pause(Clip c)
        {
            // Only a Playing clip can pause, so pausing twice, or pausing a stopped clip, does
            // nothing.
            if (!Playing.Contains(c.Id)) return;
            var p = PlayerOf(c.Id);
            if (p == null) return;
            // A clip still loading leaves Pending so MediaOpened will not start it. It waits in
            // Paused until Resume puts it back.
            Pending.Remove(c.Id);
            resumeGroup.Remove(c.Id);
            // The player itself is paused only once the stream is open; before that nothing is
            // sounding.
            if (Opened.Contains(c.Id)) p.Pause();
            Playing.Remove(c.Id); Paused.Add(c.Id);
            Raise(c);
        }

        // A still-loading stream starts when MediaOpened fires instead.
        // `group` = part of a space-bar resume: resuming the whole set must not silence the rest.
        public void Resume(Clip c, bool group = false)
        {
            // Unlike Trigger, Resume calls Play without seeking, so an opened clip continues from
            // its paused Position.
            if (!Paused.Contains(c.Id)) return;
            var p = PlayerOf(c.Id);
            if (p == null) return;
            Paused.Remove(c.Id); Playing.Add(c.Id);
            p.Volume = c.Volume * master();

            if (Opened.Contains(c.Id))
            {
                p.Play();
                // A single Resume acts like a new start and silences StopOnOtherStart clips. A
                // group resume leaves the rest of the set playing.
                if (!group) StopOthers(c);
            }
            else
            {
                Pending.Add(c.Id);
                // The group flag is stored so that MediaOpened, which starts the clip later, knows
                // to skip StopOthers.
                if (group) resumeGroup.Add(c.Id);
            }
            Raise(c);
        }

        // Per-clip toggle for clip-row clicks: one button in the row is enough to resume,
        // no need to scroll to the footer. Null when neither playing nor paused.
        public bool? TogglePause(Clip c)
        {
            // Returns the new paused state: false after resuming, true after pausing.
            if (Paused.Contains(c.Id)) { Resume(c); return false; }
            if (Playing.Contains(c.Id)) { Pause(c); return true; }
            return null;
        }

        // Pauses everything that plays, or resumes everything paused, so repeating the hotkey
        // toggles the whole set back and forth. The result tells the caller which of the two
        // just happened, for the status line.
        public string TogglePauseAll()
        {
            if (Playing.Count > 0)
            {
                // Pause ignores clips that are not Playing, so calling it on every clip pauses
                // only the sounding ones.
                foreach (var c in clips()) Pause(c);
                return "paused";
            }
            // Reached only when nothing plays. Passing group = true stops resumed clips from
            // cancelling each other: with A and B paused and A flagged StopOnOtherStart, resuming
            // B alone would stop the just-resumed A.
            if (Paused.Count > 0) { foreach (var c in clips()) Resume(c, true); return "resumed"; }
            return "idle";
        }

        public void Stop(Clip c)
        {
            // Works on any clip, even one never triggered: it clears every state entry, stops the
            // player if one exists, and always raises Changed. Opened is kept, so the next Trigger
            // plays at once.
            Pending.Remove(c.Id);
            resumeGroup.Remove(c.Id);
            Playing.Remove(c.Id); Paused.Remove(c.Id);
            var p = PlayerOf(c.Id);
            if (p != null) p.Stop();
            Raise(c);
        }

        public void StopAll()
        {
            foreach (var c in clips()) Stop(c);
        }

        // A deleted clip has no reason to keep its player, its handle, or its Pending entry.
        // Pending is the one that mattered: delete a clip that was loading, re-import the
        // same file, and that fresh clip inherited the stale wait.
        public void Release(Clip c)
        {
            // Stop clears the sets first. The player is then closed and removed, so the
            // MediaOpened guard ignores any late event from it. Opened is cleared so a new clip
            // with the same id waits for a real open.
            Stop(c);
            var p = PlayerOf(c.Id);
            if (p != null) { p.Close(); players.Remove(c.Id); }
            Opened.Remove(c.Id);
        }

        // Applies the current master level to every open player.
        public void UpdateVolumes()
        {
            foreach (var c in clips())
            {
                var p = PlayerOf(c.Id);
                // Only clips that already have a player are updated. The others get the current
                // level when GetPlayer creates theirs.
                if (p != null) p.Volume = c.Volume * master();
            }
        }

        // Closes every stream — call on shutdown only, never while the UI still needs them.
        public void CloseAll()
        {
            // After this, every clip needs a new player, which its next Trigger creates.
            foreach (var p in players.Values) p.Close();
            players.Clear(); Playing.Clear(); Paused.Clear(); Pending.Clear(); Opened.Clear();
        }
    }

    // What one press of a pad did: Fresh started it, Interrupted restarted it from the beginning.
    public enum TriggerResult
    {
        Fresh,
        Interrupted,
        Stopped,
        Missing,
        Failed
    }
}

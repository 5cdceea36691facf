/*
 * One reading of the system's media sessions, the current app id, and whether listing was
 * possible.
 */
using System.Collections.Generic;

namespace SoundDeck
{
    public sealed class MediaSnapshot
    {
        public string CurrentAppId;
        public bool Unavailable;
        public readonly List<IMediaSession> Sessions = new List<IMediaSession>();
    }
}

/*
 * What the music controller needs of one media session, and the three commands it can send. The
 * live sessions come from WindowsMediaSource, the test ones from FakeSession.
 */
using System.Threading.Tasks;

namespace SoundDeck
{
    // Toggle and PlayPause are two names for the same play/pause command.
    public enum MusicCommand
    {
        Toggle = 0,
        PlayPause = Toggle,
        Next,
        Previous
    }

    public interface IMediaSession
    {
        string AppId { get; }
        string Status { get; }
        Task<bool> SendAsync(MusicCommand c);
        // Title then artist.
        Task<string[]> ReadTitleAsync();
    }
}

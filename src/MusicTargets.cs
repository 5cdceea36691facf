/*
 * Encodes the saved music target as a string: "auto", "media-key", or "app:" followed by an app
 * key. For example, ForApp("x") gives "app:x" and AppKeyOf turns it back, while any non-app string
 * yields null.
 */
namespace SoundDeck
{
    public static class MusicTargets
    {
        public const string Auto = "auto";
        public const string MediaKey = "media-key";
        public const string AppPrefix = "app:";

        public static bool IsApp(string t)
        {
            return t != null && t.StartsWith(AppPrefix);
        }

        public static string AppKeyOf(string t)
        {
            return IsApp(t) ? t.Substring(AppPrefix.Length) : null;
        }

        public static string ForApp(string key)
        {
            return AppPrefix + key;
        }
    }
}

/*
 * Licence state comes from a replaceable Source delegate that defaults to Free. The notice shows
 * while it is not hidden and before PaidFrom.
 */
using System;

namespace SoundDeck
{
    public static class License
    {
        public static readonly DateTime PaidFrom = new DateTime(2027, 1, 1);
        public static Func<LicenseState> Source = () => LicenseState.Free;

        public static LicenseState Current() => Source();

        public static bool ShowNotice(DateTime now, bool hidden) => !hidden && now < PaidFrom;
    }

    public enum LicenseState
    {
        Free,
        Locked
    }
}

/*
 * Holds the app's version string and the folder it runs from.
 */
using System;
using System.Windows;

namespace SoundDeck
{
    public static class AppInfo
    {
        public const string Version = "2.1.0";
        public const string Title = "SoundDeck " + Version;
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    }
}

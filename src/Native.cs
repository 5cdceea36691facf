/*
 * The user32 calls that register and release a system-wide hotkey for a window.
 */
using System;
using System.Runtime.InteropServices;

namespace SoundDeck
{
    internal static class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}

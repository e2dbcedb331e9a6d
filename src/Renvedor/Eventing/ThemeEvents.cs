/*
 * Static publish point for theme switches: OnThemeChanged wraps whether dark theme is on in
 * ThemeChangedEventArgs and raises ThemeChanged synchronously to each handler, or does nothing
 * when none is attached.
 */
using System;

namespace Renvedor.Eventing
{
    public static class ThemeEvents
    {
        public delegate void ThemeChangedEventHandler(ThemeChangedEventArgs e);

        public static event ThemeChangedEventHandler ThemeChanged;

        public static void OnThemeChanged(bool darkThemeEnabled)
        {
            ThemeChanged?.Invoke(new ThemeChangedEventArgs(darkThemeEnabled));
        }
    }

    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(bool darkThemeEnabled)
        {
            this.DarkThemeEnabled = darkThemeEnabled;
        }

        public bool DarkThemeEnabled { get; set; }
    }
}

using System;
using System.Windows;
using NexJot.Models;

namespace NexJot
{
    public partial class App : Application
    {

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Apply saved theme before any window is shown
            try
            {
                // Failures from loading, theme lookup, apply or save are all caught below, and the
                // theme from the XAML resources stays in place.
                var s = UserSettings.Load();
                // An empty or whitespace name falls back to "Dark" before the palette lookup.
                if (string.IsNullOrWhiteSpace(s.ThemeName)) s.ThemeName = "Dark";
                var theme = ThemePalette.ByName(s.ThemeName);
                theme.Apply(this, s);
                s.Save(); // persist migrated theme name if needed
            }
            catch { /* fall back to default XAML theme */ }
            DispatcherUnhandledException += (_, ex) =>
            {
                MessageBox.Show(
                    "Unexpected error:\n\n" + ex.Exception.Message + "\n\n" + ex.Exception.StackTrace,
                    "NexJot — Unhandled Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after the message box
                // instead of letting the dispatcher end the process.
                ex.Handled = true;
            };
        }
    }
}

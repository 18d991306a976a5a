/*
 * Lets the user pick the program language on first launch. A language already saved for the
 * program is applied at once and startup continues. Otherwise this window becomes the main window,
 * highlights the button matching the system language, and on a click saves the choice and
 * continues startup.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SelbeVel.Ui;

// Выбор языка программы при первом запуске: окно открывается с фокусом на подходящей кнопке
public partial class LanguageWindow : Window
{
    public LanguageWindow() => InitializeComponent();

    public static void Start(IClassicDesktopStyleApplicationLifetime desktop, string program, string appName, Action next)
    {
        var saved = Lang.Saved(program);
        // A saved choice skips the window entirely, so it appears only until a language is saved.
        if (saved != null) { Lang.Set(saved); next(); return; }

        var w = new LanguageWindow { Title = appName };
        w.AppName.Text = appName;
        var lang = Lang.FromSystem();
        foreach (var (button, l) in new (Button, string)[] { (w.Ru, "ru"), (w.En, "en"), (w.De, "de") })
        {
            if (l == lang)
            {
                button.Classes.Add("accent");
                // Focus is deferred to Opened because the button cannot take focus before the
                // window is shown.
                w.Opened += (_, _) => button.Focus();
            }
            button.Click += (_, _) =>
            {
                Lang.Save(program, l);
                Core.Log.Write("Язык программы: " + l);
                next();
                // Posting runs this after the click handler returns. It shows whatever
                // desktop.MainWindow holds once next has run, then closes this window.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => { desktop.MainWindow?.Show(); w.Close(); });
            };
        }
        // Start returns before any choice is made; the rest happens in the click handlers.
        desktop.MainWindow = w;
    }
}

/*
 * Startup gate that either opens the main window at once or runs an update first behind a status
 * window. Start makes the update window the MainWindow, and Run starts only after it has opened.
 * Run checks the channel, downloads with progress shown through Show, schedules the install for
 * after exit and shuts down. When there is no update, or any step inside its try fails, SwitchTo
 * replaces the window with the one from openMain.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SelbeVel.Core;

namespace SelbeVel.Ui;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    // запускает программу через окно обновления: если найдена новая версия, скачивает и
    // запускает её вместо текущей, иначе открывает сборку как обычно; если обновление
    // выключено или запуск не из установленной версии — обычное окно немедленно
    public static void Start(IClassicDesktopStyleApplicationLifetime desktop,
        string appName, string version, string channel, bool enabled, Func<Window> openMain)
    {
        if (!enabled || !Updater.CanApply)
        {
            // The log line tells which of the two conditions skipped the check.
            Log.Write(Updater.CanApply
                ? "Обновление: автоматическое обновление выключено в настройках"
                : "Обновление: запуск не из установленной сборки — не проверяется");
            desktop.MainWindow = openMain();
            return;
        }

        // окно обновления открывается сразу, чтобы запуск не выглядел зависшим
        var win = new UpdateWindow { Title = appName };
        win.AppName.Text = appName;
        win.Version.Text = Lang.T("версия ", "version ", "Version ") + version;
        desktop.MainWindow = win;
        // Run starts only after the window is visible, so the status text appears before the
        // network check; the returned task is discarded.
        win.Opened += (_, _) => _ = win.Run(desktop, channel, openMain);
    }

    void Show(string message, string detail = "", double? progress = null)
    {
        Message.Text = message;
        Detail.Text = detail;
        // An empty detail hides the second line entirely.
        Detail.IsVisible = detail != "";
        // A null progress makes the bar indeterminate; otherwise the value is a fraction, e.g.
        // 0.42, which the download text shows as 42%.
        Bar.IsIndeterminate = progress == null;
        if (progress != null) Bar.Value = progress.Value;
    }

    async Task Run(IClassicDesktopStyleApplicationLifetime desktop, string channel, Func<Window> openMain)
    {
        // A null entry, with the five-second limit, is treated as "nothing to install", and the
        // normal window opens.
        var entry = await Updater.CheckAsync(channel, TimeSpan.FromSeconds(5));
        if (entry == null)
        {
            Log.Write("Обновление: установлена последняя версия (или сервер недоступен)");
            SwitchTo(desktop, openMain);
            return;
        }

        string name = entry.Version;
        Log.Write($"Обновление: найдена версия {name}, устанавливаю");
        string wait = Lang.T(
            $"Найдена новая версия {name}. Устанавливается обновление, пожалуйста подождите",
            $"New version {name} found. Installing the update, please wait",
            $"Neue Version {name} gefunden. Das Update wird installiert, bitte warten").Replace("  ", " ");
        string after = Lang.T("Программа перезапустится сама.", "The program will restart by itself.",
            "Das Programm startet danach von selbst neu.");
        Show(wait, after, 0);
        try
        {
            // Progress<T> created here posts each report back to the UI thread, so Show can touch
            // the controls.
            var progress = new Progress<double>(p =>
                Show(wait, Lang.T("Загрузка", "Downloading", "Download") + $" {p * 100:0}%. {after}", p));
            string dir = await Updater.DownloadAsync(entry, progress: progress);
            Show(wait, Lang.T("Установка… ", "Installing… ", "Installation… ") + after);
            Log.Write($"Обновление: версия {name} скачана и проверена, устанавливаю и перезапускаю");
            // Only schedules the install; files are replaced after this process exits, which is
            // why Shutdown follows.
            Updater.ApplyAfterExit(dir, relaunch: true, Lang.Current);
            await Task.Delay(800);
            desktop.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Write($"Обновление не удалось: {ex.Message}. Работаю на текущей версии");
            Show(Lang.T("Не удалось обновить: ", "Update failed: ", "Update fehlgeschlagen: ") + ex.Message,
                Lang.T("Открываю текущую версию…", "Opening the current version…", "Die aktuelle Version wird geöffnet…"));
            await Task.Delay(2500);
            SwitchTo(desktop, openMain);
        }
    }

    // открывает основное окно вместо окна обновления
    void SwitchTo(IClassicDesktopStyleApplicationLifetime desktop, Func<Window> openMain)
    {
        // The new main window is assigned before Close so the lifetime never sees the update
        // window as its last main window.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var win = openMain();
            desktop.MainWindow = win;
            win.Show();
            Close();
        });
    }
}

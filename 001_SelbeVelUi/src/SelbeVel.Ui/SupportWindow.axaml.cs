using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using SelbeVel.Core;

namespace SelbeVel.Ui;

/// <summary>
/// Окно «Сообщить о проблеме»: пользователь описывает, что случилось, и
/// одной кнопкой отправляет сообщение вместе с журналами. Журналы не
/// показываются: человек о них не спрашивает и сам не решит, какие
/// файлы прислать. Если отправить не удалось, готовый ZIP сохраняется
/// в файл и просят прислать его в Telegram вручную.
/// </summary>
public partial class SupportWindow : Window
{
    private readonly string _program;
    private readonly string _version;
    private readonly Func<JsonNode?> _state;
    private readonly string _token;
    private bool _sent;

    /// <summary>Конструктор для предпросмотра в дизайнере.</summary>
    public SupportWindow() : this("auto", "", () => null, "") { }

    public SupportWindow(string program, string version, Func<JsonNode?> state, string token)
    {
        _program = program;
        _version = version;
        _state = state;
        _token = token;
        InitializeComponent();
        Title = Lang.T("Поддержка", "Support", "Support");

        Cancel.Click += (_, _) => Close();
        Send.Click += async (_, _) => await SendAsync();
        // Курсор — в поле описания: это самое нужное действие, а не кнопки.
        Opened += (_, _) => Problem.Focus();
    }

    private void Show(string text, string kind)
    {
        Status.Text = text;
        // Any other kind, such as "", clears both classes and gives the neutral style.
        StatusBox.Classes.Set("ok", kind == "ok");
        StatusBox.Classes.Set("warn", kind == "warn");
        StatusBox.IsVisible = true;
    }

    /// <summary>
    /// Собирает журналы (это локальное чтение, быстрое), отсылает заявку и
    /// показывает результат. Если заявку уже отправили, окно просто закрывается.
    /// </summary>
    private async Task SendAsync()
    {
        // After a successful send the button reads "Done", so a second click only closes the
        // window and never sends the report again.
        if (_sent) { Close(); return; }

        string text = Problem.Text?.Trim() ?? "";
        // Null or whitespace-only input trims to an empty string. Anything under three characters,
        // such as "ok", is rejected before logs are collected.
        if (text.Length < 3)
        {
            Show(Lang.T("Напиши хотя бы пару слов о проблеме.",
                        "Please write a few words about the problem.",
                        "Bitte beschreiben Sie das Problem kurz."), "warn");
            return;
        }

        // Disabled for the whole send so a double click cannot start two reports. Every path below
        // re-enables it.
        Send.IsEnabled = false;
        Show(Lang.T("Отправляю…", "Sending…", "Wird gesendet…"), "");

        byte[] zip;
        try
        {
            // Сначала всё считывается из окна, чтобы фоновый поток не обращался к элементам управления.
            string contact = Contact.Text ?? "";
            string lang = Lang.Current;
            // Called on the UI thread. It may return null, as the designer constructor's delegate
            // does.
            JsonNode? state = _state();
            zip = await Task.Run(() => BugReport.Build(_program, _version, lang, text, contact, state));
        }
        catch (Exception ex)
        {
            Log.Write("Заявка в поддержку не собрана: " + ex.Message);
            Show(Lang.T("Не удалось собрать журналы: ", "Could not collect the logs: ", "Protokolle konnten nicht gesammelt werden: ") + ex.Message, "warn");
            // Nothing was built, so there is no copy to save; re-enabling lets the user retry.
            Send.IsEnabled = true;
            return;
        }

        try
        {
            string number = await BugReport.SendAsync(zip, _token);
            Log.Write("Заявка в поддержку отправлена: №" + number);
            _sent = true;
            // The fields are locked because the report has already gone out and later edits would
            // not reach it.
            Problem.IsEnabled = Contact.IsEnabled = false;
            Show(Lang.T("Отправлено, номер заявки " + number + ". Мы посмотрим и свяжемся с тобой.",
                        "Sent, report number " + number + ". We will look into it and get back to you.",
                        "Gesendet, Nummer " + number + ". Wir sehen es uns an und melden uns."), "ok");
            // Заявка ушла — «Закрыть» больше не нужна, «Отправить» становится «Готово» и закрывает окно.
            Cancel.IsVisible = false;
            Send.IsEnabled = true;
            Send.Content = Lang.T("Готово", "Done", "Fertig");
        }
        catch (Exception ex)
        {
            // Интернета нет или сервер не ответил.
            // Заявка не пропадает: её копия сохраняется в файл, пользователь присылает его
            // вручную — так письмо о проблеме не теряется в самый нужный момент.
            Log.Write("Заявка в поддержку не отправлена: " + ex.Message);
            string saved;
            try { saved = BugReport.SaveCopy(zip); }
            catch (Exception) { saved = ""; }
            Show(Lang.T("Не удалось отправить: ", "Could not send: ", "Senden fehlgeschlagen: ") + ex.Message + ". " +
                 (saved != "" ? Lang.T("Заявка сохранена в файл " + saved + " — пришли его нам в Telegram.",
                                       "The report is saved as " + saved + "; please send it to us on Telegram.",
                                       "Der Bericht ist als " + saved + " gespeichert; bitte schicken Sie ihn uns per Telegram.") : ""), "warn");
            Send.IsEnabled = true;
        }
    }
}

/*
 * Holds the state of a step-by-step self-install wizard for binding to an Avalonia view. A single
 * Step value decides which page is visible, the page counter text, the Next button label and
 * whether Next or Back is allowed. Checkbox and text fields on each page feed CanNext, and each
 * one raises a change notification so the button re-evaluates as the user fills them in. The
 * commands only raise events such as NextRequested or PauseAnswered. Step changes only through its
 * setter, which ShowError uses and which outside code can also call.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelbeVel.Core;
using SelbeVel.Ui;
using Material.Icons;
using System;
using System.Collections.ObjectModel;

namespace SelbeVel.Self.ViewModels;

public sealed partial class SelfViewModel : ObservableObject
{
    /// <summary>
    /// Reads Lang.Current each time it is read, but only Relabel raises a change for it, so the
    /// shown language code refreshes only after Relabel runs.
    /// </summary>
    public string LangCode { get { return Lang.Current.ToUpperInvariant(); } }

    /// <summary>
    /// Denominator of the step counter in StepText; the numerator is the integer value of Step
    /// itself.
    /// </summary>
    private const int NumberedSteps = 5;

    [ObservableProperty] private string _version = "";

    public bool IsWelcome { get { return Step == SelfStep.Welcome; } }
    public bool IsTerms { get { return Step == SelfStep.Terms; } }
    public bool IsKey { get { return Step == SelfStep.Key; } }
    public bool IsPrepare { get { return Step == SelfStep.Prepare; } }
    public bool IsBind { get { return Step == SelfStep.Bind; } }
    public bool IsReady { get { return Step == SelfStep.Ready; } }
    public bool IsInstall { get { return Step == SelfStep.Install; } }
    public bool IsDone { get { return Step == SelfStep.Done; } }
    public bool IsWifi { get { return Step == SelfStep.Wifi; } }
    public bool IsError { get { return Step == SelfStep.Error; } }

    public bool IsOngoing
    {
        get
        {
            // Relies on the declared order of SelfStep: any step whose value lies between Terms
            // and Install inclusive counts as ongoing, so adding an enum member inside that range
            // changes this result.
            return Step >= SelfStep.Terms && Step <= SelfStep.Install;
        }
    }

    public bool IsFinished { get { return Step == SelfStep.Done || Step == SelfStep.Wifi; } }

    public string StepText
    {
        get
        {
            switch (Step)
            {
                case SelfStep.Welcome: return Lang.T("Начало", "Start", "Start");
                case SelfStep.Install:
                    return Lang.T("Установка", "Installing", "Installation");
                case SelfStep.Done:
                case SelfStep.Wifi: return Lang.T("Готово", "Done", "Fertig");
                case SelfStep.Error: return Lang.T("Ошибка", "Error", "Fehler");
                // Covers every step not listed above, which among the shown steps are Terms, Key,
                // Prepare, Bind and Ready; a step whose integer value is 3 reads as step 3 of 5 in
                // the current language.
                default:
                    return Lang.T(
                        "Шаг " + (int)Step + " из " + NumberedSteps,
                        "Step " + (int)Step + " of " + NumberedSteps,
                        "Schritt " + (int)Step + " von " + NumberedSteps);
            }
        }
    }

    /// <summary>
    /// Also depends on enum order: navigation shows for Ready and every step declared before it,
    /// and hides from Install onward.
    /// </summary>
    public bool ShowNav { get { return Step <= SelfStep.Ready; } }
    /// <summary>
    /// Going back is offered only on the three middle input pages; Bind and Ready have no Back.
    /// </summary>
    public bool CanBack { get { return Step == SelfStep.Terms || Step == SelfStep.Key || Step == SelfStep.Prepare; } }
    public bool ShowFinish { get { return Step == SelfStep.Wifi || Step == SelfStep.Error; } }

    public string NextText
    {
        get
        {
            switch (Step)
            {
                case SelfStep.Welcome:
                    return Lang.T("Продолжить", "Continue", "Weiter");
                case SelfStep.Terms:
                    return Lang.T("Принимаю", "I accept", "Ich akzeptiere");
                case SelfStep.Bind: return Lang.T("Привязать", "Bind", "Binden");
                case SelfStep.Ready:
                    return Lang.T("Начать установку", "Start the install", "Installation starten");
                default: return Lang.T("Далее", "Next", "Weiter");
            }
        }
    }

    public bool CanNext
    {
        get
        {
            // While Busy is set, Next is disabled on every page, whatever the checkboxes say.
            if (Busy) return false;
            switch (Step)
            {
                case SelfStep.Welcome: return true;
                case SelfStep.Terms:
                    return TermsReadToEnd && OwnCar && RisksUnderstood && ResponsibilityAccepted;
                case SelfStep.Key: return KeyLooksValid;
                case SelfStep.Prepare:
                    // The charger condition passes either with a charger connected or with its
                    // absence explicitly accepted; the two flags clear each other in their change
                    // handlers.
                    return IgnitionOn && (ChargerConnected || NoChargerAccepted)
                        && LaptopOk && CableConnected;
                case SelfStep.Bind:
                    // HasCar starts true, so only the Bind checkbox blocks this page unless HasCar
                    // is later set to false.
                    return HasCar && BindUnderstood;
                case SelfStep.Ready: return true;
                // Install, Done, Wifi and Error never allow Next from here.
                default: return false;
            }
        }
    }

    public bool HasMessage { get { return Message.Length > 0; } }
    /// <summary>
    /// Valid exactly when License.NormalizeKey returns a non-null value for the current text.
    /// </summary>
    public bool KeyLooksValid { get { return License.NormalizeKey(KeyText) != null; } }
    public bool HasKeyError { get { return KeyError.Length > 0; } }

    /// <summary>
    /// Falls back to the raw text trimmed and upper-cased when normalisation fails, so this is
    /// never null as long as KeyText is not null.
    /// </summary>
    public string NormalizedKey { get { return License.NormalizeKey(KeyText) ?? KeyText.Trim().ToUpperInvariant(); } }
    /// <summary>
    /// Shows only the last four characters after an ellipsis, for example ABCDEFGH becomes …EFGH; a
    /// value shorter than four characters is returned unchanged.
    /// </summary>
    public string VinTail { get { return Vin.Length >= 4 ? ("…" + Vin.Substring(Vin.Length - 4)) : Vin; } }

    /// <summary>
    /// Every property that reads Step is listed here; a new Step-derived property must be added to
    /// this list or the view will not refresh it when the page changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsWelcome), nameof(IsTerms), nameof(IsKey), nameof(IsPrepare),
        nameof(IsBind), nameof(IsReady), nameof(IsInstall), nameof(IsDone),
        nameof(IsWifi), nameof(IsError), nameof(StepText), nameof(CanNext),
        nameof(CanBack), nameof(ShowNav), nameof(NextText), nameof(Installing),
        nameof(IsOngoing), nameof(IsFinished), nameof(ShowFinish))]
    private SelfStep _step = SelfStep.Welcome;

    /// <summary>
    /// Eight fixed rows numbered 1 to 8; their Text is filled and refreshed through InstallText in
    /// Relabel.
    /// </summary>
    public ObservableCollection<InstallStep> InstallSteps { get; } = new ObservableCollection<InstallStep>
    {
        new InstallStep(1), new InstallStep(2), new InstallStep(3), new InstallStep(4),
        new InstallStep(5), new InstallStep(6), new InstallStep(7), new InstallStep(8)
    };

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _busy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string _message = "";

    /// <summary>
    /// Numbers 1 to 7 have their own labels; 8 and any other number fall to the default label.
    /// </summary>
    public static string InstallText(int n)
    {
        switch (n)
        {
            case 1:
                return Lang.T("Проверка связи с машиной", "Checking the car link", "Fahrzeugverbindung wird geprüft");
            case 2:
                return Lang.T("Открываем сервисный доступ", "Opening the service access", "Servicezugang wird geöffnet");
            case 3:
                return Lang.T("Подготовка головного устройства", "Preparing the head unit", "Headunit wird vorbereitet");
            case 4:
                return Lang.T("Проверка кодирования", "Checking the coding", "Codierung wird geprüft");
            case 5:
                return Lang.T("Установка Store", "Installing the Store", "Store wird installiert");
            case 6: return Lang.T("Проверка", "Check", "Prüfung");
            case 7:
                return Lang.T("Перезагрузка головного устройства", "Restarting the head unit",
                    "Headunit wird neu gestartet");
            default:
                return Lang.T("Закрываем сервисный доступ", "Closing the service access", "Servicezugang wird geschlossen");
        }
    }
    public bool Installing { get { return Step == SelfStep.Install; } }
    /// <summary>
    /// True when no confirmation tick is required, or once it has been ticked.
    /// </summary>
    public bool PauseCanGo { get { return !PauseNeedsTick || PauseTicked; } }

    public event Action<bool> PauseAnswered;

    /// <summary>
    /// Go is ignored while a required tick is missing, so subscribers receive true only when
    /// PauseCanGo holds.
    /// </summary>
    [RelayCommand]
    private void PauseGo() { if (PauseCanGo) PauseAnswered?.Invoke(true); }

    /// <summary>
    /// Stop always answers false, with no tick check.
    /// </summary>
    [RelayCommand]
    private void PauseStop() { PauseAnswered?.Invoke(false); }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNext))]
    private bool _termsReadToEnd;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _ownCar;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _risksUnderstood;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _responsibilityAccepted;

    /// <summary>Версия текста условий.</summary>
    public const string TermsVersion = "2026-11-05";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyLooksValid), nameof(CanNext))]
    private string _keyText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKeyError))]
    private string _keyError = "";

    /// <summary>
    /// Any edit to the key clears the previous error, so a stale message does not stay under new
    /// input.
    /// </summary>
    partial void OnKeyTextChanged(string value)
    {
        KeyError = "";
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _ignitionOn;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _cableConnected;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _chargerConnected;

    partial void OnChargerConnectedChanged(bool value)
    {
        // Only a true value clears the other flag; setting false does nothing, which keeps the two
        // handlers from bouncing between each other.
        if (value) NoChargerAccepted = false;
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _noChargerAccepted;

    partial void OnNoChargerAcceptedChanged(bool value)
    {
        // Mirror of the charger handler: accepting no charger unticks charger connected.
        if (value) ChargerConnected = false;
    }

    /// <summary>
    /// Starts true, so the laptop check blocks Prepare only if it is set to false.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _laptopOk = true;
    [ObservableProperty] private string _laptopText = "";
    [ObservableProperty] private bool _laptopWarn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNext))]
    private bool _hasCar = true;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanNext))] private bool _bindUnderstood;

    [ObservableProperty] private string _carTitle = "";
    [ObservableProperty] private string _huText = "";
    [ObservableProperty] private string _vin = "";
    [ObservableProperty] private string _variantDetail = "";

    partial void OnVinChanged(string value)
    {
        // VinTail is computed without a backing field, so its change has to be raised by hand
        // whenever Vin changes.
        OnPropertyChanged(nameof(VinTail));
    }

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _elapsedText = "";
    [ObservableProperty] private string _remainingText = "";
    [ObservableProperty] private string _linkText = "";

    [ObservableProperty] private bool _waitingReboot;
    [ObservableProperty] private bool _slowStep;
    [ObservableProperty] private bool _flashed;

    [ObservableProperty] private bool _pauseVisible;
    [ObservableProperty] private string _pauseTitle = "";
    [ObservableProperty] private string _pauseText = "";
    [ObservableProperty] private string _pauseGoText = "";
    [ObservableProperty] private string _pauseStopText = "";

    public ObservableCollection<string> PauseLines { get; } = new ObservableCollection<string>();
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PauseCanGo))] private bool _pauseNeedsTick;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PauseCanGo))] private bool _pauseTicked;
    [ObservableProperty] private string _pauseTickText = "";

    [ObservableProperty] private string _errorTitle = "";
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private string _errorStep = "";
    [ObservableProperty] private bool _errorKeepConnected;
    [ObservableProperty] private bool _errorCanReport = true;
    [ObservableProperty] private MaterialIconKind _errorIcon = MaterialIconKind.AlertCircleOutline;

    [ObservableProperty] private bool _demo = true;

    /// <summary>
    /// Fills every error field, and optional ones fall back to their defaults rather than keeping
    /// earlier values.
    /// </summary>
    public void ShowError(string title, string text, string step = "", bool keepConnected = false,
        bool canReport = true, MaterialIconKind icon = MaterialIconKind.AlertCircleOutline)
    {
        ErrorTitle = title;
        ErrorText = text;
        ErrorStep = step;
        ErrorKeepConnected = keepConnected;
        ErrorCanReport = canReport;
        ErrorIcon = icon;
        // Step is assigned last, so the error details are already in place when IsError and
        // ShowFinish change.
        Step = SelfStep.Error;
    }

    /// <summary>
    /// The view model does not act on these requests itself; each command below only invokes its
    /// event if a handler is attached.
    /// </summary>
    public event Action NextRequested;
    public event Action BackRequested;
    public event Action SupportRequested;
    public event Action LogRequested;
    public event Action WifiRequested;
    public event Action FinishRequested;
    public event Action<string> LanguageRequested;

    [RelayCommand]
    private void Next() { NextRequested?.Invoke(); }

    [RelayCommand]
    private void Back() { BackRequested?.Invoke(); }

    [RelayCommand]
    private void Support() { SupportRequested?.Invoke(); }

    [RelayCommand]
    private void Log() { LogRequested?.Invoke(); }

    [RelayCommand]
    private void Wifi() { WifiRequested?.Invoke(); }

    [RelayCommand]
    private void Finish() { FinishRequested?.Invoke(); }

    [RelayCommand]
    private void Language(string lang) { LanguageRequested?.Invoke(lang); }

    /// <summary>
    /// Rewrites the install row labels and raises changes for the computed texts that read Lang on
    /// demand, since none of them notify by themselves when the language changes.
    /// </summary>
    public void Relabel()
    {
        foreach (InstallStep step in InstallSteps)
            step.Text = InstallText(step.Number);
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(NextText));
        OnPropertyChanged(nameof(LangCode));
    }
}

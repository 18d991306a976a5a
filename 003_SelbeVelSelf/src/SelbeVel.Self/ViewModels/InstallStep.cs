using CommunityToolkit.Mvvm.ComponentModel;

namespace SelbeVel.Self.ViewModels;

/// <summary>One row of the setup checklist. Text defaults to the
/// descriptor for the step's number.</summary>
public sealed partial class InstallStep : ObservableObject
{
    [ObservableProperty] private string _text;
    [ObservableProperty] private string _detail;
    [ObservableProperty] private bool _done;
    [ObservableProperty] private bool _active;

    public InstallStep(int number)
    {
        Number = number;
        // Sets the backing field, not the generated property, so no change notification fires
        // while constructing.
        _text = SelfViewModel.InstallText(number);
        // Starts empty rather than null.
        _detail = "";
    }

    public int Number { get; }
}

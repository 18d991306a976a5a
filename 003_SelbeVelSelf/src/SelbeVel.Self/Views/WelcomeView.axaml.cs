using Avalonia.Controls;

namespace SelbeVel.Self.Views;

/// <summary>Welcome pane — hero banner, feature cards and what the install needs.</summary>
public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        // Builds the controls declared in the paired XAML; without it the view renders empty.
        InitializeComponent();
    }
}

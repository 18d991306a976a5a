/*
 * Avalonia user control code-behind whose only logic is loading its layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SelbeVel.Self.Views;

public partial class WifiView : UserControl
{
    public WifiView()
    {
        // Builds this control's children from its paired XAML markup.
        InitializeComponent();
    }
}

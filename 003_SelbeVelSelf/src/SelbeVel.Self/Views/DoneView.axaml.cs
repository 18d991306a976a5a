/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class DoneView : UserControl
{
    public DoneView()
    {
        InitializeComponent();
    }
}

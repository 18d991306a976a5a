/*
 * Avalonia user control whose constructor builds its content from the paired markup layout.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class ErrorView : UserControl
{
    public ErrorView()
    {
        InitializeComponent();
    }
}

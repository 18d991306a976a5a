/*
 * Avalonia user control whose layout is defined entirely in markup.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class ProgressView : UserControl
{
    public ProgressView()
    {
        // Builds the child controls declared in the matching AXAML file.
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class KeyView : UserControl
{
    public KeyView()
    {
        // Must run before anything reads named child controls.
        InitializeComponent();
    }
}

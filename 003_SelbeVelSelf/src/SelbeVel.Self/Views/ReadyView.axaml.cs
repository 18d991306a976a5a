/*
 * Avalonia user control whose constructor loads its markup-defined layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class ReadyView : UserControl
{
    public ReadyView()
    {
        InitializeComponent();
    }
}

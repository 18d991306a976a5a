/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class BindView : UserControl
{
    public BindView() => InitializeComponent();
}

using Avalonia.Controls;

namespace SelbeVel.Self.Views;

public partial class PrepareView : UserControl
{
    public PrepareView()
    {
        InitializeComponent();
    }
}

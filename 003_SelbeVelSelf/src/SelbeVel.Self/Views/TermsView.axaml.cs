/*
 * Sets the view model's TermsReadToEnd flag once the scroll viewer is within eight pixels of the
 * bottom.
 */
using Avalonia.Controls;
using SelbeVel.Self.ViewModels;

namespace SelbeVel.Self.Views;

public partial class TermsView : UserControl
{
    public TermsView()
    {
        InitializeComponent();
        Scroll.ScrollChanged += (_, _) => CheckEnd();
        // Layout passes also check, so terms short enough to need no scrolling count as read.
        Scroll.LayoutUpdated += (_, _) => CheckEnd();
    }

    private void CheckEnd()
    {
        if (DataContext is not SelfViewModel vm || vm.TermsReadToEnd) return;
        // Zero extent means no layout yet.
        if (Scroll.Extent.Height <= 0) return;
        if (Scroll.Offset.Y + Scroll.Viewport.Height >= Scroll.Extent.Height - 8)
            vm.TermsReadToEnd = true;
    }
}

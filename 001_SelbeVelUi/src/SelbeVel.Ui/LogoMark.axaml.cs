/*
 * Defines an Avalonia user control whose constructor loads its content from paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SelbeVel.Ui;

public partial class LogoMark : UserControl
{
    public LogoMark()
    {
        InitializeComponent();
    }
}

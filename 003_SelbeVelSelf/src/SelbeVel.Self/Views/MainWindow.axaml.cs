using Avalonia.Controls;
using SelbeVel.Ui;

namespace SelbeVel.Self.Views;

/// <summary>The SelbeVel window - it fits the screen.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the fit sees the XAML-loaded window.
        WindowFit.ToScreen(this, 0.9);
    }
}

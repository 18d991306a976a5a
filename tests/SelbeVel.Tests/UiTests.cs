using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using SelbeVel.Core;
using SelbeVel.Ui;

namespace SelbeVel.Tests;

/// <summary>SelbeVel.Ui: язык, список проверок, размер окна, окна выбора языка и поддержки.</summary>
public class UiTests
{
    [Fact]
    public void Lang_SaveSavedSet_AndTrFallbacks()
    {
        Assert.Null(Lang.Saved("ui-test"));
        Lang.Save("ui-test", "de");
        Assert.Equal(("de", "de"), (Lang.Saved("ui-test"), Lang.Current));
        Assert.Equal("Ja", Lang.T("Да", "Yes", "Ja"));
        Assert.Equal("Yes", new TrExtension { Ru = "Да", En = "Yes" }.ProvideValue(null!));
        Lang.Set("xx");
        Assert.Equal("ru", Lang.Current);
        Assert.Equal("Да", new TrExtension { Ru = "Да" }.ProvideValue(null!));
        Assert.Contains(Lang.FromSystem(), Lang.All);
    }

    [AvaloniaFact]
    public void CheckList_ShowsIconAndColourByStatus()
    {
        var list = new CheckList { Items = new[] { new CheckItem("a", "A", true), new CheckItem("b", "B", false, "нет"), new CheckItem("c", "C", null) } };
        var w = new Window { Content = list };
        w.Show();
        var icons = list.GetVisualDescendants().OfType<MaterialIcon>().ToList();
        Assert.Equal([MaterialIconKind.Check, MaterialIconKind.Close, MaterialIconKind.ExclamationThick], icons.Select(i => i.Kind));
        Assert.Equal([Palette.Ok, Palette.Bad, Palette.Warn], icons.Select(i => i.Foreground));
        Assert.NotEqual(Palette.Ok, Palette.Bad);
        Assert.Equal(["A", "B — нет", "C"], list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public void WindowFit_ShrinksAndCentresAnOversizedWindow()
    {
        var w = new Window { Width = 5000, Height = 4000 };
        WindowFit.ToScreen(w, 0.5);
        w.Show();
        var area = w.Screens.ScreenFromWindow(w)!.WorkingArea;
        Assert.Equal(area.Width * 0.5, w.Width, 1);
        Assert.Equal(area.Height * 0.5, w.Height, 1);
        Assert.Equal(area.X + area.Width / 4, w.Position.X);
        var small = new Window { Width = 300, Height = 200 };
        WindowFit.ToScreen(small);
        small.Show();
        Assert.Equal((300, 200), (small.Width, small.Height));
    }

    [AvaloniaFact]
    public void LanguageWindow_FirstStartSaves_LaterStartsSkip()
    {
        File.Delete(Path.Combine(Paths.UserDir(), "language-lw-test.txt"));
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        int next = 0;
        LanguageWindow.Start(desktop, "lw-test", "SelbeVel", () => next++);
        var w = Assert.IsType<LanguageWindow>(desktop.MainWindow);
        w.Show();
        Assert.Equal(0, next);
        var de = w.FindControl<Button>("De")!;
        Assert.Equal(Lang.FromSystem() == "de", de.Classes.Contains("accent"));
        de.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal((1, "de"), (next, Lang.Saved("lw-test")));

        var again = new ClassicDesktopStyleApplicationLifetime();
        LanguageWindow.Start(again, "lw-test", "SelbeVel", () => next++);
        Assert.Equal(2, next);
        Assert.Null(again.MainWindow);
        Lang.Set("ru");
    }
}

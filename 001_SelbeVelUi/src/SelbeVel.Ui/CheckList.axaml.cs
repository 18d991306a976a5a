/*
 * Supplies a user control with a bindable Items sequence, along with one-way converters that turn
 * a CheckStatus into an icon, a status brush and a text brush. The brushes come from Palette,
 * which looks them up by key in the application's resources. Each converter is used through its
 * shared Instance field.
 */
using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using SelbeVel.Core;

namespace SelbeVel.Ui;

public partial class CheckList : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsProperty =
        AvaloniaProperty.Register<CheckList, IEnumerable?>(nameof(Items));

    public IEnumerable? Items { get => GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    public CheckList() => InitializeComponent();
}

public static class Palette
{
    /// <summary>
    /// Falls back to gray when there is no current application or the resource is missing or is not
    /// a brush.
    /// </summary>
    public static IBrush Get(string key) =>
        Application.Current?.TryGetResource(key, null, out var r) == true && r is IBrush b ? b : Brushes.Gray;
    /// <summary>
    /// Every access repeats the lookup, so a replaced resource is picked up.
    /// </summary>
    public static IBrush Ok => Get("Ok");
    public static IBrush Warn => Get("Warn");
    public static IBrush Bad => Get("Bad");
    public static IBrush Accent => Get("AccentHi");
    public static IBrush Muted => Get("Muted");
    public static IBrush Faint => Get("Faint");
    public static IBrush Text => Get("Text");
}

public sealed class CheckIconConverter : IValueConverter
{
    public static readonly CheckIconConverter Instance = new();
    /// <summary>
    /// Ok maps to Check and Bad to Close; any other value, null included, maps to the exclamation
    /// icon.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is CheckStatus.Ok ? MaterialIconKind.Check
        : value is CheckStatus.Bad ? MaterialIconKind.Close
        : MaterialIconKind.ExclamationThick;
    /// <summary>
    /// Binding back is unsupported, so only one-way bindings work.
    /// </summary>
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class CheckBrushConverter : IValueConverter
{
    public static readonly CheckBrushConverter Instance = new();
    /// <summary>
    /// Same mapping as the icon converter: any status other than Ok or Bad, or null, gets Warn.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is CheckStatus.Ok ? Palette.Ok
        : value is CheckStatus.Bad ? Palette.Bad
        : Palette.Warn;
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class CheckTextBrushConverter : IValueConverter
{
    public static readonly CheckTextBrushConverter Instance = new();
    /// <summary>
    /// Only Ok keeps full text color; any other value is muted.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is CheckStatus.Ok ? Palette.Text : Palette.Muted;
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

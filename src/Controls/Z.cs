/*
 * Holds attached properties that any element can carry: four brushes that default to null, a
 * Circle size that defaults to 38, an IsActive flag that defaults to false and a Placeholder
 * string that defaults to empty. Each Get and Set pair only reads or writes the value on the given
 * object. The metadata has no layout or render flags, so whatever reads these values, such as a
 * style or template, decides what they do.
 */
using System.Windows;
using System.Windows.Media;

namespace StalkerLauncher.Controls;

public static class Z
{
    /// <summary>
    /// Registered with Z as its owner, so in XAML it is set on an element as Z.CircleBrush. The
    /// other properties follow the same pattern.
    /// </summary>
    public static readonly DependencyProperty CircleBrushProperty = DependencyProperty.RegisterAttached(
        "CircleBrush", typeof(Brush), typeof(Z), new FrameworkPropertyMetadata(null));
    public static Brush? GetCircleBrush(DependencyObject o) => (Brush?)o.GetValue(CircleBrushProperty);
    public static void SetCircleBrush(DependencyObject o, Brush? v) => o.SetValue(CircleBrushProperty, v);

    public static readonly DependencyProperty ArrowBrushProperty = DependencyProperty.RegisterAttached(
        "ArrowBrush", typeof(Brush), typeof(Z), new FrameworkPropertyMetadata(null));
    public static Brush? GetArrowBrush(DependencyObject o) => (Brush?)o.GetValue(ArrowBrushProperty);
    public static void SetArrowBrush(DependencyObject o, Brush? v) => o.SetValue(ArrowBrushProperty, v);

    public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.RegisterAttached(
        "HoverBackground", typeof(Brush), typeof(Z), new FrameworkPropertyMetadata(null));
    public static Brush? GetHoverBackground(DependencyObject o) => (Brush?)o.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject o, Brush? v) => o.SetValue(HoverBackgroundProperty, v);

    public static readonly DependencyProperty HoverRingProperty = DependencyProperty.RegisterAttached(
        "HoverRing", typeof(Brush), typeof(Z), new FrameworkPropertyMetadata(null));
    public static Brush? GetHoverRing(DependencyObject o) => (Brush?)o.GetValue(HoverRingProperty);
    public static void SetHoverRing(DependencyObject o, Brush? v) => o.SetValue(HoverRingProperty, v);

    /// <summary>
    /// This one is a double, unlike the brushes, so it has a non-null default that applies wherever
    /// it is not set.
    /// </summary>
    public static readonly DependencyProperty CircleProperty = DependencyProperty.RegisterAttached(
        "Circle", typeof(double), typeof(Z), new FrameworkPropertyMetadata(38.0));
    public static double GetCircle(DependencyObject o) => (double)o.GetValue(CircleProperty);
    public static void SetCircle(DependencyObject o, double v) => o.SetValue(CircleProperty, v);

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
        "IsActive", typeof(bool), typeof(Z), new FrameworkPropertyMetadata(false));
    public static bool GetIsActive(DependencyObject o) => (bool)o.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject o, bool v) => o.SetValue(IsActiveProperty, v);

    /// <summary>
    /// The default is an empty string rather than null, so a placeholder that was never set reads
    /// as empty text.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(string), typeof(Z), new FrameworkPropertyMetadata(string.Empty));
    public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string? v) => o.SetValue(PlaceholderProperty, v);
}

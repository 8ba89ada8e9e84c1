/*
 * Draws four L-shaped brackets, one in each corner, as filled rectangles in Brush. Length,
 * Thickness and Inset set each arm's length, the arms' width and the distance from the edges. All
 * four properties are registered with AffectsRender, so changing any of them redraws the element.
 * Hit testing is off, so clicks go to whatever lies beneath.
 */
using System.Windows;
using System.Windows.Media;

namespace StalkerLauncher.Controls;

public sealed class ViewfinderCorners : FrameworkElement
{
    public static readonly DependencyProperty LengthProperty = DependencyProperty.Register(
        nameof(Length), typeof(double), typeof(ViewfinderCorners),
        new FrameworkPropertyMetadata(30.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(ViewfinderCorners),
        new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty InsetProperty = DependencyProperty.Register(
        nameof(Inset), typeof(double), typeof(ViewfinderCorners),
        new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(
        nameof(Brush), typeof(Brush), typeof(ViewfinderCorners),
        new FrameworkPropertyMetadata(Brushes.Goldenrod, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Length { get => (double)GetValue(LengthProperty); set => SetValue(LengthProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public double Inset { get => (double)GetValue(InsetProperty); set => SetValue(InsetProperty, value); }
    public Brush Brush { get => (Brush)GetValue(BrushProperty); set => SetValue(BrushProperty, value); }

    public ViewfinderCorners()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        double inset = Inset;
        double length = Length;
        double th = Thickness;

        // Draws one bracket with its outer corner at (x, y). A positive dx or dy grows each arm
        // right or down from that point; a negative one shifts the rectangle back so that it ends
        // at the point. For example, with width 200, inset 16 and length 30, the top-right call
        // anchors at x 184, and its horizontal arm spans 154 to 184.
        void Corner(double x, double y, double dx, double dy)
        {
            // horizontal segment
            dc.DrawRectangle(Brush, null, new Rect(dx > 0 ? x : x - length, dy > 0 ? y : y - th, length, th));
            // vertical segment
            dc.DrawRectangle(Brush, null, new Rect(dx > 0 ? x : x - th, dy > 0 ? y : y - length, th, length));
        }

        // Draws nothing unless opposite brackets fit without overlapping. With inset 16 and length
        // 30, both width and height must be at least 92.
        if (w < 2 * (inset + length) || h < 2 * (inset + length))
        {
            return;
        }

        Corner(inset, inset, 1, 1);
        Corner(w - inset, inset, -1, 1);
        Corner(inset, h - inset, 1, -1);
        Corner(w - inset, h - inset, -1, -1);
    }
}

/*
 * Renders a themed stroked icon. Setting ResourceKey builds a 24×24 Canvas holding one rounded
 * Path, whose geometry is looked up by that key. The Viewbox then scales it uniformly into the
 * 20×20 control. Foreground overrides the stroke; without it, the stroke follows the
 * IconForeground resource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Almefen.Desktop.Controls;

/// <summary>Stretches a stroked path-only icon taken from a resource key.</summary>
public sealed class Icon : Viewbox {
	public static readonly DependencyProperty ResourceKeyProperty = DependencyProperty.Register(
		nameof(ResourceKey), typeof(string), typeof(Icon), new(null, OnKeyChanged));
	public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
		nameof(Foreground), typeof(Brush), typeof(Icon), new(null, OnColorChanged));

	public string? ResourceKey { get => (string?)GetValue(ResourceKeyProperty); set => SetValue(ResourceKeyProperty, value); }
	public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

	private static void OnColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
		// This only acts once OnKeyChanged has built the canvas. Before that, the brush is picked
		// up when the path is created.
		if (((Icon)sender).Child is Canvas { Children.Count: > 0 } canvas && canvas.Children[0] is Path path) {
			if (args.NewValue is Brush brush)
				path.Stroke = brush;
			else
				path.SetResourceReference(Shape.StrokeProperty, "IconForeground");
		}
	}

	public Icon() {
		Width = 20; Height = 20; IsHitTestVisible = false; Stretch = Stretch.Uniform;
	}

	private static void OnKeyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
		var icon = (Icon)sender;
		// Null, empty or whitespace keys remove the icon instead of resolving a resource.
		if (string.IsNullOrWhiteSpace(args.NewValue as string)) {
			icon.Child = null; return;
		}
		var path = new Path { StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
		if (icon.Foreground != null)
			path.Stroke = icon.Foreground;
		else
			path.SetResourceReference(Shape.StrokeProperty, "IconForeground");
		// This is a resource reference rather than a one-time lookup, so the geometry updates if
		// the resource under that key is replaced.
		path.SetResourceReference(Path.DataProperty, (string)args.NewValue!);
		// The 24-unit canvas fixes the coordinate space that the path data is drawn in, and the
		// Viewbox scales it to Width and Height.
		var canvas = new Canvas { Width = 24, Height = 24 };
		canvas.Children.Add(path);
		icon.Child = canvas;
	}
}

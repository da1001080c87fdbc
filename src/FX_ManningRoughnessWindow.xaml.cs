/*
 * Edits the Manning roughness of a channel as zones along x, drawn over the channel cross-section
 * on a canvas. Edit converts the profile to a FemProfile and shows a message instead if that fails
 * or the outline has fewer than two points; otherwise it opens the dialog and returns the edited
 * roughness only on OK. Dragging on the canvas selects a snapped x range, mirrored into the From
 * and To boxes. Apply stores that range with an n through SetRange, and Remove clears a range
 * through ClearRange. After each change RefreshZones and Redraw rebuild the zone list and the
 * whole canvas. The updatingN and updatingTextboxes flags stop text set by code from being handled
 * as user input.
 */
namespace ChannelProfileConfig
{
	using ChannelProfileConfig.Fem;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Effects;
	using System.Windows.Shapes;

	/// <summary>
	/// Defines the Manning roughness n of a channel as zones along x.
	/// With no zone, the default n applies to the whole channel.
	/// </summary>
	public partial class FX_ManningRoughnessWindow : Window
	{
		/// <summary>
		/// Pixel layout of the canvas: the colored n band starts at BandTop and is BandHeight tall,
		/// and the profile plot runs from PlotTop down to PlotBottom above the canvas bottom,
		/// leaving room for the ruler and hover text.
		/// </summary>
		private const double PlotLeft = 20;
		private const double PlotRight = 20;
		private const double BandTop = 4;
		private const double BandHeight = 20;
		private const double PlotTop = 32;
		private const double PlotBottom = 46;
		/// <summary>
		/// Snap radius in screen pixels, and also how far outside the plot a press may land and
		/// still start a drag.
		/// </summary>
		private const double SnapPixels = 8;
		/// <summary>
		/// n preselected when the dialog opens; it equals a preset value, so MaterialItem selects
		/// that preset instead of custom n.
		/// </summary>
		private const double InitialMaterialN = 0.045;

		/// <summary>
		/// Set only by button_ok_Clicked after validation, to the working roughness object.
		/// </summary>
		public ManningRoughness Result { get; private set; }

		/// <summary>
		/// Profile outline in display units: FemPoint coordinates divided by the unit scale.
		/// </summary>
		private readonly List<Point> outline = new List<Point>();
		/// <summary>
		/// Horizontal outline edges lying on the sludge level, each stored as its two endpoints in
		/// display units.
		/// </summary>
		private readonly List<Point[]> sludgeSurface = new List<Point[]>();
		private readonly string Unit;
		private readonly bool closedOutline;
		private readonly double sensorX;
		/// <summary>
		/// Data bounds of the plot, widened by margins; CanvasX, CanvasY and DataX map through
		/// them.
		/// </summary>
		private double xMin, xMax, yMin, yMax;
		/// <summary>
		/// Working copy made from the caller's roughness with Clone; every edit in the dialog acts
		/// on it.
		/// </summary>
		private readonly ManningRoughness roughness;
		private bool dragging, updatingTextboxes;
		/// <summary>
		/// NaN in selectionFrom or selectionTo means no selection, and Redraw then draws none.
		/// </summary>
		private double dragStart, selectionFrom = double.NaN, selectionTo = double.NaN;
		/// <summary>
		/// Created anew by each Redraw, and null until the first one; the text-changed handlers use
		/// null as a sign that the constructor is not done yet.
		/// </summary>
		private TextBlock textblock_hover;
		private ComboBoxItem customNItem;

		/// <summary>
		/// Entries with NaN become disabled bold group headers; the others carry their n in the
		/// item Tag.
		/// </summary>
		private static readonly KeyValuePair<string, double>[] Presets =
		{
			new KeyValuePair<string, double>("Pipes and lined channels", double.NaN),
			new KeyValuePair<string, double>("Concrete, rough (unfinished, shotcrete)", 0.017),
			new KeyValuePair<string, double>("Concrete, smooth", 0.013),
			new KeyValuePair<string, double>("Corrugated metal pipe", 0.024),
			new KeyValuePair<string, double>("Plastic pipe (PVC, smooth HDPE)", 0.010),
			new KeyValuePair<string, double>("Earth and excavated channels", double.NaN),
			new KeyValuePair<string, double>("Earth, clean", 0.018),
			new KeyValuePair<string, double>("Earth with short grass and weeds", 0.027),
			new KeyValuePair<string, double>("Grass", 0.035),
			new KeyValuePair<string, double>("Gravel", 0.025),
			new KeyValuePair<string, double>("Rock or riprap", 0.040),
			new KeyValuePair<string, double>("Natural streams", double.NaN),
			new KeyValuePair<string, double>("Dense vegetation, brush", 0.100),
			new KeyValuePair<string, double>("Mountain stream, cobbles and boulders", 0.050),
			new KeyValuePair<string, double>("Natural stream, clean", 0.030),
			new KeyValuePair<string, double>("Natural stream, stones and weeds", 0.045),
			new KeyValuePair<string, double>("Weedy stream, brush on banks", 0.070),
			new KeyValuePair<string, double>("Custom", double.NaN),
		};

		/// <returns>The new roughness (the caller should store it), or null if the user cancelled.</returns>
		public static ManningRoughness Edit(Window owner, ChannelProfile profile, string unit, double xOffset, double yOffset, ManningRoughness roughness, string family = "FX")
		{
			// The owner is blurred while the dialog or message is up; the finally block restores
			// its effect on every return path.
			Effect ownerEffect = owner.Effect;
			owner.Effect = new BlurEffect();
			try
			{
				if (!FX_FemKFactorEstimationWindow.TryCreateFemProfile(profile, unit, xOffset, yOffset, out FemProfile fem, out string message, family) || FemGeometry.Outline(fem, 1024).Count < 2)
				{
					// The main window's effect is put back after the message, unless it is the
					// owner, which the finally block restores.
					Window window = Application.Current.MainWindow;
					Effect windowEffect = window.Effect;
					MessageBoxWindow.Show(string.Empty, message.Length > 0 ? message : "Warning: k-factors cannot be estimated before the channel geometry is defined!");
					if (window != owner)
						window.Effect = windowEffect;
					return null;
				}
				// A null roughness starts from a new ManningRoughness; the constructor edits a
				// Clone of it, so Cancel returns null and the caller's object is left as it was.
				FX_ManningRoughnessWindow dialog = new FX_ManningRoughnessWindow(fem, unit, roughness ?? new ManningRoughness()) { Owner = Application.Current.MainWindow };
				return dialog.ShowDialog() == true ? dialog.Result : null;
			}
			finally
			{
				owner.Effect = ownerEffect;
				owner.Activate();
			}
		}

		private FX_ManningRoughnessWindow(FemProfile profile, string unit, ManningRoughness initial)
		{
			InitializeComponent();
			Unit = unit;
			roughness = initial.Clone();
			// Divides FemPoint coordinates by UnitScale(unit) to get the display units used for
			// every plotted value.
			double scale = FX_FemKFactorEstimationWindow.UnitScale(unit);
			List<FemPoint> source = FemGeometry.Outline(profile, 1024);
			foreach (FemPoint p in source)
				outline.Add(new Point(p.X / scale, p.Y / scale));
			// Only a culvert outline is closed, so only then does Redraw draw the segment from the
			// last point back to the first.
			closedOutline = profile.Shape == ProfileShape.Culvert;
			sensorX = profile.SensorX / scale;
			if (profile.HasSludge)
			{
				FemRect bounds = FemGeometry.Bounds(source);
				// Sludge level is the outline's lowest y plus the sludge depth; epsilon scales
				// with it, e.g. sludgeY 2.0 gives 2e-9, and any |sludgeY| below 1 gives 1e-9.
				double sludgeY = bounds.MinY + profile.Sludge;
				double epsilon = 1e-9 * Math.Max(1, Math.Abs(sludgeY));
				// Clipping the outline below its top and above the sludge level leaves a polygon
				// whose edges at the sludge level form the sludge surface; edges with equal x on
				// both ends are skipped.
				List<FemPoint> wetted = FemGeometry.ClipAbove(FemGeometry.ClipBelow(source, bounds.MaxY), sludgeY);
				for (int i = 0; i < wetted.Count; i++)
				{
					FemPoint PointA = wetted[i], PointB = wetted[(i + 1) % wetted.Count];
					if (Math.Abs(PointA.Y - sludgeY) <= epsilon && Math.Abs(PointB.Y - sludgeY) <= epsilon && PointA.X != PointB.X)
						sludgeSurface.Add(new Point[] { new Point(PointA.X / scale, PointA.Y / scale), new Point(PointB.X / scale, PointB.Y / scale) });
				}
			}
			// The sensor x is included in the bounds so its marker always lies inside the plot.
			xMin = Math.Min(outline.Min(p => p.X), sensorX);
			xMax = Math.Max(outline.Max(p => p.X), sensorX);
			yMin = outline.Min(p => p.Y);
			yMax = outline.Max(p => p.Y);
			// Adds 2% of the width and 4% of the height as margins, with a 1e-9 floor against a
			// zero range; e.g. x from 0 to 5 becomes -0.1 to 5.1.
			double horizontalMargin = 0.02 * Math.Max(xMax - xMin, 1e-9), verticalMargin = 0.04 * Math.Max(yMax - yMin, 1e-9);
			xMin -= horizontalMargin; xMax += horizontalMargin; yMin -= verticalMargin; yMax += verticalMargin;
			textblock_from.Text = string.Format("From [{0}]:", unit);
			textblock_to.Text = string.Format("To [{0}]:", unit);
			foreach (KeyValuePair<string, double> material in Presets)
			{
				if (double.IsNaN(material.Value))
					combobox_material.Items.Add(new ComboBoxItem { Content = material.Key, IsEnabled = false, FontWeight = FontWeights.Bold, Padding = new Thickness(3, 3, 3, 2), Background = (Brush)Resources["GroupHeaderBrush"] });
				else
					combobox_material.Items.Add(new ComboBoxItem { Content = material.Key, Tag = material.Value });
			}
			// Item without a Tag: selecting it clears textbox_n and makes it editable.
			customNItem = new ComboBoxItem { Content = "Custom n" };
			combobox_material.Items.Add(customNItem);
			// updatingN keeps combobox_material_SelectionChanged from writing textbox_n while the
			// initial selection is made.
			updatingN = true;
			textbox_n.Text = ManningRoughness.FormatN(InitialMaterialN);
			combobox_material.SelectedItem = MaterialItem(InitialMaterialN);
			updatingN = false;
			textbox_defaultN.Text = ManningRoughness.FormatN(roughness.defaultN);
			textbox_sludgeN.Text = ManningRoughness.FormatN(roughness.sludgeN);
			// The sludge n row shows only with sludge, and button_ok_Clicked checks sludge n only
			// when it is visible.
			panel_sludgeN.Visibility = textbox_sludgeN.Visibility = profile.HasSludge ? Visibility.Visible : Visibility.Collapsed;
			RefreshZones();
			Redraw();
		}

		private double PlotWidth => canvas_profile.Width - PlotLeft - PlotRight;
		private double PlotHeight => canvas_profile.Height - PlotTop - PlotBottom;
		/// <summary>
		/// Linear map from data x to canvas x; e.g. xMin 0, xMax 10 and PlotWidth 400 put x = 2.5
		/// at 20 + 100 = 120.
		/// </summary>
		private double CanvasX(double x) => PlotLeft + (x - xMin) / (xMax - xMin) * PlotWidth;
		/// <summary>
		/// Canvas y grows downward, so yMax maps to PlotTop and larger data y is drawn higher.
		/// </summary>
		private double CanvasY(double y) => PlotTop + (yMax - y) / (yMax - yMin) * PlotHeight;
		/// <summary>
		/// Inverse of CanvasX, used for mouse positions.
		/// </summary>
		private double DataX(double canvasX) => xMin + (canvasX - PlotLeft) / PlotWidth * (xMax - xMin);

		private static readonly KeyValuePair<double, System.Windows.Media.Color>[] ColorStops =
		{
			new KeyValuePair<double, System.Windows.Media.Color>(0.010, Color.FromRgb(0x6D, 0xA1, 0xFA)),
			new KeyValuePair<double, System.Windows.Media.Color>(0.025, Color.FromRgb(0x7F, 0xD3, 0xA6)),
			new KeyValuePair<double, System.Windows.Media.Color>(0.045, Color.FromRgb(0xE8, 0xC3, 0x5A)),
			new KeyValuePair<double, System.Windows.Media.Color>(0.080, Color.FromRgb(0xE0, 0x6A, 0x4F)),
		};

		/// <summary>
		/// Colors n by interpolating between stops on a log scale, clamping to the first and last
		/// stop; e.g. n = 0.0158, about sqrt(0.010 × 0.025), gives t ≈ 0.5, halfway between the
		/// first two colors.
		/// </summary>
		private static Color NColor(double n)
		{
			if (n <= ColorStops[0].Key) return ColorStops[0].Value;
			for (int i = 1; i < ColorStops.Length; i++)
				if (n <= ColorStops[i].Key)
				{
					double t = Math.Log(n / ColorStops[i - 1].Key) / Math.Log(ColorStops[i].Key / ColorStops[i - 1].Key);
					Color a = ColorStops[i - 1].Value, b = ColorStops[i].Value;
					return Color.FromRgb((byte)(a.R + t * (b.R - a.R)), (byte)(a.G + t * (b.G - a.G)), (byte)(a.B + t * (b.B - a.B)));
				}
			return ColorStops[ColorStops.Length - 1].Value;
		}

		/// <summary>
		/// Brush with the given alpha, frozen after creation.
		/// </summary>
		private static Brush Solid(Color color, byte alpha = 0xFF)
		{
			SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
			brush.Freeze();
			return brush;
		}

		private void Add(UIElement element, double left, double top)
		{
			Canvas.SetLeft(element, left);
			Canvas.SetTop(element, top);
			canvas_profile.Children.Add(element);
		}

		private void AddLine(Point a, Point b, Brush stroke, double thickness, DoubleCollection dashes = null)
		{
			canvas_profile.Children.Add(new Line { X1 = CanvasX(a.X), Y1 = CanvasY(a.Y), X2 = CanvasX(b.X), Y2 = CanvasY(b.Y), Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dashes, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
		}

		/// <summary>
		/// Clips a data range to the plot in canvas pixels; returns false when nothing of it is
		/// visible.
		/// </summary>
		private bool Span(double from, double to, out double left, out double width)
		{
			double leftEdge = Math.Max(PlotLeft, CanvasX(from)), rightEdge = Math.Min(PlotLeft + PlotWidth, CanvasX(to));
			left = leftEdge;
			width = rightEdge - left;
			return width > 0;
		}

		/// <summary>
		/// Rebuilds the canvas from scratch in draw order (later items on top): default band, zone
		/// tints and bands, selection, sensor, outline, sludge, ruler, hover text.
		/// </summary>
		private void Redraw()
		{
			canvas_profile.Children.Clear();
			border_defaultN.Background = Solid(NColor(roughness.defaultN));
			Add(new Rectangle { Width = PlotWidth, Height = BandHeight, Fill = Solid(NColor(roughness.defaultN), 0x96) }, PlotLeft, BandTop);
			foreach (RoughnessZone zone in roughness.zones)
				if (Span(zone.from, zone.to, out double left, out double width))
				{
					Color color = NColor(zone.n);
					Add(new Rectangle { Width = width, Height = PlotHeight, Fill = Solid(color, 38) }, left, PlotTop);
					Add(new Rectangle { Width = width, Height = BandHeight, Fill = Solid(color), Stroke = Brushes.White, StrokeThickness = .5 }, left, BandTop);
					// n labels appear only on band pieces at least 38 pixels wide.
					if (width >= 38)
						Add(new TextBlock { Text = ManningRoughness.FormatN(zone.n), Width = width, TextAlignment = TextAlignment.Center, Foreground = Brushes.Black, FontSize = 11 }, left, BandTop + 3);
				}
			// Selection box covers both band and plot; its width is at least 1 pixel, so a click
			// selection of zero width stays visible.
			if (!double.IsNaN(selectionFrom) && !double.IsNaN(selectionTo) && Span(selectionFrom, selectionTo, out double sel, out double selWidth))
				Add(new Rectangle { Width = Math.Max(selWidth, 1), Height = PlotTop - BandTop + PlotHeight, Fill = Solid(Colors.White, 0x30), Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } }, sel, BandTop);
			Brush gray = Solid(Colors.White, 0x96);
			AddLine(new Point(sensorX, yMax), new Point(sensorX, yMin), gray, 1, new DoubleCollection { 4, 3 });
			Polygon triangle = new Polygon { Points = new PointCollection { new Point(-5, 0), new Point(5, 0), new Point(0, 7) }, Fill = gray };
			triangle.ToolTip = "Sensor (x offset)";
			Add(triangle, CanvasX(sensorX), PlotTop);
			// An open outline has Count - 1 segments; a closed one adds the segment that wraps
			// back to the first point.
			int count = closedOutline ? outline.Count : outline.Count - 1;
			for (int i = 0; i < count; i++)
			{
				Point a = outline[i], b = outline[(i + 1) % outline.Count];
				// Each segment takes the n at its midpoint x, so a segment crossing a zone
				// boundary gets one color.
				AddLine(a, b, Solid(NColor(roughness.NAt((a.X + b.X) / 2))), 3);
			}
			foreach (Point[] edge in sludgeSurface)
				AddLine(edge[0], edge[1], Brushes.RosyBrown, 3, new DoubleCollection { 2, 1 });
			double rulerY = PlotTop + PlotHeight + 6;
			canvas_profile.Children.Add(new Line { X1 = PlotLeft, X2 = PlotLeft + PlotWidth, Y1 = rulerY, Y2 = rulerY, Stroke = Brushes.White });
			// Tick step is a sixth of the range rounded up to 1, 2, 5 or 10 times a power of ten;
			// e.g. a range of 7.3 gives 1.217, magnitude 1 and step 2.
			double span = (xMax - xMin) / 6, magnitude = Math.Pow(10, Math.Floor(Math.Log10(span)));
			double step = magnitude; foreach (double m in new double[] { 1, 2, 5, 10 }) if (m * magnitude >= span) { step = m * magnitude; break; }
			for (double t = Math.Ceiling(xMin / step) * step; t <= xMax; t += step)
			{
				double tx = CanvasX(t);
				canvas_profile.Children.Add(new Line { X1 = tx, X2 = tx, Y1 = rulerY, Y2 = rulerY + 4, Stroke = Brushes.White });
				// A tick within 1e-9 steps of zero is printed as 0, as t is built by repeated
				// addition.
				Add(new TextBlock { Text = FX_ChannelProfilePage_ViewModel.FormatAxisValue(Math.Abs(t) < step * 1e-9 ? 0 : t, Unit), Width = 70, TextAlignment = TextAlignment.Center, Foreground = Brushes.White, FontSize = 11 }, tx - 35, rulerY + 5);
			}
			Add(new TextBlock { Text = "x [" + Unit + "]", Foreground = Brushes.White, FontSize = 11 }, PlotLeft + PlotWidth - 30, rulerY + 22);
			textblock_hover = new TextBlock { Foreground = Brushes.White, FontSize = 11 };
			Add(textblock_hover, PlotLeft, rulerY + 22);
		}

		/// <summary>
		/// Rebuilds the zone list; each row selects its zone on click, and its Remove button clears
		/// that zone's range.
		/// </summary>
		private void RefreshZones()
		{
			stackpanel_zones.Children.Clear();
			if (roughness.zones.Count == 0)
			{
				stackpanel_zones.Children.Add(new TextBlock { Text = "No zones: the default n applies to the whole channel.", Foreground = Brushes.White, FontSize = 11, TextWrapping = TextWrapping.Wrap });
				return;
			}
			foreach (RoughnessZone zone in roughness.zones)
			{
				// Each row's handlers use this per-iteration copy of the zone.
				RoughnessZone captured = zone;
				DockPanel row = new DockPanel { Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, Cursor = Cursors.Hand };
				Button remove = new Button { Style = (Style)Resources["roughnessButton"], Width = 70, Content = "Remove" };
				remove.Click += (sender, e) => { roughness.ClearRange(captured.from, captured.to); RefreshZones(); Redraw(); };
				DockPanel.SetDock(remove, Dock.Right);
				row.Children.Add(remove);
				row.Children.Add(new Border { Width = 12, Height = 12, Margin = new Thickness(0, 0, 6, 0), Background = Solid(NColor(captured.n)), BorderBrush = Brushes.White, BorderThickness = new Thickness(.5) });
				row.Children.Add(new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
					Text = FX_ChannelProfilePage_ViewModel.FormatAxisValue(captured.from, Unit) + " – " + FX_ChannelProfilePage_ViewModel.FormatAxisValue(captured.to, Unit) + " " + Unit + ":  " + ManningRoughness.FormatN(captured.n) });
				row.MouseLeftButtonDown += (sender, e) => SelectZone(captured);
				stackpanel_zones.Children.Add(row);
			}
		}

		/// <summary>
		/// Set while code changes textbox_n or the material selection, so
		/// combobox_material_SelectionChanged leaves textbox_n as set.
		/// </summary>
		private bool updatingN;

		// Selecting a zone loads its range and n for editing: a matching preset is selected, otherwise custom n.
		private void SelectZone(RoughnessZone zone)
		{
			SetSelection(zone.from, zone.to);
			updatingN = true;
			textbox_n.Text = ManningRoughness.FormatN(zone.n);
			// A zone saved with custom n reselects the custom item even if its n equals a preset.
			combobox_material.SelectedItem = zone.custom ? customNItem : MaterialItem(zone.n);
			updatingN = false;
		}

		/// <summary>
		/// Returns the first item whose Tag is within 1e-9 of n; header items have no Tag, and with
		/// no match the custom n item is returned.
		/// </summary>
		private ComboBoxItem MaterialItem(double n)
		{
			foreach (var item in combobox_material.Items) if (item is ComboBoxItem entry && entry.Tag is double en && Math.Abs(en - n) < 1e-9) return entry;
			return customNItem;
		}

		private void combobox_material_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Returns while textbox_n is still null during window construction.
			if (textbox_n == null) return;
			ComboBoxItem item = combobox_material.SelectedItem as ComboBoxItem;
			// n can be typed only with custom n; the reference link shows only then.
			textbox_n.IsEnabled = item == customNItem;
			textblock_reference.Visibility = item == customNItem ? Visibility.Visible : Visibility.Collapsed;
			if (updatingN) return;
			updatingN = true;
			textbox_n.Text = item?.Tag is double n ? ManningRoughness.FormatN(n) : "";
			updatingN = false;
		}

		private void hyperlink_reference_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// UseShellExecute opens the address with its default handler; if that throws, the
			// address is shown to the user.
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
			catch (Exception error) { Console.WriteLine("Opening " + e.Uri + " failed: " + error.Message); ShowMessage(string.Format("The browser could not be opened. Open this address in a browser:\n\n{0}", e.Uri.AbsoluteUri)); }
			e.Handled = true;
		}

		/// <summary>
		/// Formatted values are written under updatingTextboxes so textbox_range_TextChanged does
		/// not parse them back; NaN empties the box.
		/// </summary>
		private void SetSelection(double from, double to)
		{
			selectionFrom = from;
			selectionTo = to;
			updatingTextboxes = true;
			textbox_from.Text = double.IsNaN(from) ? "" : FX_ChannelProfilePage_ViewModel.FormatAxisValue(from, Unit);
			textbox_to.Text = double.IsNaN(to) ? "" : FX_ChannelProfilePage_ViewModel.FormatAxisValue(to, Unit);
			updatingTextboxes = false;
			Redraw();
		}

		// While dragging, magnetize to the wall extents and existing zone boundaries so surface transitions land exactly.
		private double Snap(double canvasX)
		{
			// Finds the candidate nearest the pointer in canvas pixels, but only closer than
			// SnapPixels; e.g. one 5 pixels away wins over one 7 pixels away.
			double x = DataX(canvasX), best = double.NaN;
			double nearest = outline.Min(p => p.X), farthest = outline.Max(p => p.X), bestDistance = SnapPixels;
			// Candidates are the outline's x extents and both ends of every zone.
			foreach (double candidate in new[] { nearest, farthest }.Concat(roughness.zones.SelectMany(z => new[] { z.from, z.to })))
			{
				double distance = Math.Abs(CanvasX(candidate) - canvasX);
				if (distance < bestDistance) { bestDistance = distance; best = candidate; }
			}
			// With no candidate in range, x is clamped to the outline's x extent.
			return double.IsNaN(best) ? Math.Max(nearest, Math.Min(farthest, x)) : best;
		}

		private void canvas_profile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(canvas_profile);
			// Presses more than SnapPixels outside the plot are ignored; those within it still start a
			// drag and snap or clamp inside.
			if (p.X < PlotLeft - SnapPixels || p.X > PlotLeft + PlotWidth + SnapPixels)
				return;
			dragging = true;
			dragStart = Snap(p.X);
			// Capturing the mouse keeps move and up events coming while the pointer leaves the
			// canvas during a drag.
			canvas_profile.CaptureMouse();
			SetSelection(dragStart, dragStart);
		}

		private void canvas_profile_MouseMove(object sender, MouseEventArgs e)
		{
			Point p = e.GetPosition(canvas_profile);
			if (dragging)
			{
				double x = Snap(p.X);
				// Min and Max keep from below to when dragging leftward.
				SetSelection(Math.Min(dragStart, x), Math.Max(dragStart, x));
			}
			if (textblock_hover != null)
				textblock_hover.Text = p.X >= PlotLeft && p.X <= PlotLeft + PlotWidth ? "x = " + FX_ChannelProfilePage_ViewModel.FormatAxisValue(DataX(p.X), Unit) + " " + Unit : "";
		}

		private void canvas_profile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!dragging)
				return;
			dragging = false;
			canvas_profile.ReleaseMouseCapture();
			// Movement under 3 pixels counts as a click; a longer drag keeps its selection.
			if (Math.Abs(CanvasX(selectionTo) - CanvasX(selectionFrom)) < 3)
			{
				// A simple click inspects the zone under the pointer: its range and n become editable.
				double x = DataX(e.GetPosition(canvas_profile).X);
				RoughnessZone hit = roughness.zones.FirstOrDefault(z => x >= z.from && x <= z.to);
				if (hit != null)
				{
					SelectZone(hit);
					return;
				}
				// A click on no zone clears the selection.
				SetSelection(double.NaN, double.NaN);
			}
		}

		private void canvas_profile_MouseLeave(object sender, MouseEventArgs e)
		{
			if (textblock_hover != null) textblock_hover.Text = "";
		}

		private void textbox_range_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Ignores text set by SetSelection and changes before the first Redraw.
			if (updatingTextboxes || textblock_hover == null) return;
			// Non-short-circuit & runs both parses, so from and to are both assigned; invalid text
			// clears the selection.
			bool ok = RegexFloatMatch.IsFloat(textbox_from.Text, out double from) & RegexFloatMatch.IsFloat(textbox_to.Text, out double to);
			selectionFrom = ok ? Math.Min(from, to) : double.NaN;
			selectionTo = ok ? Math.Max(from, to) : double.NaN;
			Redraw();
		}

		// Default and sludge n update the plot live.
		private void textbox_n_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (textblock_hover == null) return;
			// Only a parsable n accepted by ValidN changes the model; other text is ignored here
			// and caught by button_ok_Clicked.
			if (sender == textbox_defaultN && RegexFloatMatch.IsFloat(textbox_defaultN.Text, out double def) && ManningEstimator.ValidN(def))
				roughness.defaultN = def;
			else if (sender == textbox_sludgeN && RegexFloatMatch.IsFloat(textbox_sludgeN.Text, out double sludgeN) && ManningEstimator.ValidN(sludgeN))
				roughness.sludgeN = sludgeN;
			else return;
			Redraw();
		}

		private bool TryReadRange(out double from, out double to)
		{
			// to needs a value because || may skip its parse.
			to = 0;
			// Requires From strictly less than To; an empty range is refused.
			if (!RegexFloatMatch.IsFloat(textbox_from.Text, out from) || !RegexFloatMatch.IsFloat(textbox_to.Text, out to) || to <= from)
			{ ShowMessage("Select a range with From smaller than To, and a Manning n between 0.008 and 0.15."); return false; }
			return true;
		}

		private void button_apply_Clicked(object sender, RoutedEventArgs e)
		{
			if (!TryReadRange(out double from, out double to))
				return;
			if (!RegexFloatMatch.IsFloat(textbox_n.Text, out double n) || !ManningEstimator.ValidN(n))
			{ ShowMessage("Select a range with From smaller than To, and a Manning n between 0.008 and 0.15."); return; }
			// The zone is marked custom when the custom n item is selected, which SelectZone uses
			// to restore that choice.
			roughness.SetRange(from, to, n, combobox_material.SelectedItem == customNItem);
			RefreshZones();
			Redraw();
		}

		private void button_ok_Clicked(object sender, RoutedEventArgs e)
		{
			// Default n, and sludge n when its box is visible, must parse and pass ValidN before
			// the working roughness becomes Result.
			if (!RegexFloatMatch.IsFloat(textbox_defaultN.Text, out double def) || !ManningEstimator.ValidN(def) || textbox_sludgeN.Visibility == Visibility.Visible && (!RegexFloatMatch.IsFloat(textbox_sludgeN.Text, out double sludgeN) || !ManningEstimator.ValidN(sludgeN)))
			{ ShowMessage("Manning n must be between 0.008 and 0.15."); return; }
			Result = roughness;
			DialogResult = true;
		}

		private void button_cancel_Clicked(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		/// <summary>
		/// Blurs this dialog while the message is shown, then clears the blur and brings the dialog
		/// back to the front.
		/// </summary>
		private void ShowMessage(string message)
		{
			Window owner = Application.Current.MainWindow;
			Effect ownerEffect = owner.Effect;
			Effect = new BlurEffect();
			MessageBoxWindow.Show(string.Empty, message, MessageBoxWindow.MessageBoxButton.OK);
			owner.Effect = ownerEffect;
			Effect = null;
			Activate();
		}
	}
}

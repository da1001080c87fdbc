/*
 * Draws a channel cross-section and a k-factor chart onto the canvases of a ChannelProfilePage,
 * and positions the sensor marker, the offset arrows and the axis labels around them. The shape
 * methods (DrawShape12, DrawEllipse, DrawCombo, DrawStraightLines) each write the plotted range
 * into the page's xLow, xHigh, yLow and yHigh and label the axes. They then map points from
 * channel units into canvas pixels and add lines, fills and markers. Last, when the offset boxes
 * are filled and xLow is zero, they call DrawSensor. Those four range fields are shared state:
 * DrawPoint reads them to build marker tooltips, so they must hold the current range before any
 * profile marker is drawn. Every check writes to one warning text block, so a later message
 * replaces an earlier one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Holds no geometry of its own. The plotted range lives in the page's xLow, xHigh, yLow and
    /// yHigh fields, which the shape methods overwrite on each draw and which DrawPoint and the
    /// sensor code read back.
    /// </summary>
    public class DrawChannelProfile
    {
        ChannelProfilePage ChannelProfilePage;
        /// <summary>
        /// Taken from the page once, at construction. DrawSensor reads the shape number through the
        /// page instead, so it always sees the page's current profile.
        /// </summary>
        ChannelProfile ChannelProfile;
        /// <summary>
        /// Width and height of the profile canvas, read once in the constructor. The four
        /// coordinate helpers use them, so a later resize of that canvas is not picked up here.
        /// </summary>
        double CW;
        double CH;
        System.Windows.Media.SolidColorBrush WarningBrush;
        System.Windows.Media.SolidColorBrush NormalBrush;
        System.Windows.Media.SolidColorBrush IntersectionBrush;
        /// <summary>
        /// Initialised when the object is created, before the constructor body runs, by casting the
        /// application's current main window.
        /// </summary>
        MainWindow mw = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Reads the canvas size and builds the brushes once. The profile canvas needs an explicit
        /// Width and Height: left unset, both are NaN in WPF, and every mapping through CW or CH
        /// then yields NaN.
        /// </summary>
        public DrawChannelProfile(ChannelProfilePage channelProfilePage)
        {
            this.ChannelProfilePage = channelProfilePage;
            this.ChannelProfile = channelProfilePage.ChannelProfile;
            CW = ChannelProfilePage.canvas_profileLine.Width;
            CH = ChannelProfilePage.canvas_profileLine.Height;
            // Opaque pure red, put on both sensor rectangles whenever a position check fails.
            WarningBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(Convert.ToByte(255), Convert.ToByte(255),
                        Convert.ToByte(0), Convert.ToByte(0)));
            // Opaque colour from fixed RGB components, used for the sensor rectangles while the
            // position is accepted.
            NormalBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(Convert.ToByte(255), Convert.ToByte(80),
                        Convert.ToByte(92), Convert.ToByte(114)));
            // This is the shared Brushes.SkyBlue instance. ClearCanvas compares Path fills by
            // reference, so a water fill is removed only if it holds this very object.
            IntersectionBrush = System.Windows.Media.Brushes.SkyBlue;
        }
        /// <summary>
        /// Maps a channel X linearly onto 0..CW. Example: CW 600, range 0 to 10, x 2.5 gives 600 *
        /// 2.5 / 10 = 150. Equal xMin and xMax divide by zero.
        /// </summary>
        private double xToCanvasProfileLineCoordinateSystem(double x, double xMin, double xMax)
        {
            double xCanvas = CW * (x - xMin) / (xMax - xMin);

            return xCanvas;
        }
        /// <summary>
        /// Maps a channel Y onto 0..CH with the axis flipped, because canvas Y grows downward: yMax
        /// lands at 0 and yMin at CH. Example: CH 400, range 0 to 8, y 6 gives 400 * (6 - 8) / (0 -
        /// 8) = 100.
        /// </summary>
        private double yToCanvasProfileLineCoordinateSystem(double y, double yMin, double yMax)
        {
            double yCanvas = CH * (y - yMax) / (yMin - yMax);

            return yCanvas;
        }
        /// <summary>
        /// Inverse of the X mapping. With CW 600 and range 0 to 10, pixel 150 returns 2.5.
        /// </summary>
        private double xToGlobalCoordinateSystem(double xCanvas, double xMin, double xMax)
        {
            double x = xCanvas / CW * (xMax - xMin) + xMin;

            return x;
        }
        /// <summary>
        /// Inverse of the Y mapping, flip included. With CH 400 and range 0 to 8, pixel 100 returns
        /// 6.
        /// </summary>
        private double yToGlobalCoordinateSystem(double yCanvas, double yMin, double yMax)
        {
            double y = yCanvas / CH * (yMin - yMax) + yMax;

            return y;
        }
        /// <summary>
        /// Removes elements, going backwards so the indices still to visit stay in place. Point
        /// markers are always removed. Polygons, lines and water-fill paths are removed only when
        /// clearIntersections is set. The cast to FrameworkElement assumes every
        /// child of the canvas is one.
        /// </summary>
        public void ClearCanvas(System.Windows.Controls.Canvas canvas, bool clearIntersections)
        {
            int nCanvas = canvas.Children.Count;
            for (int i = nCanvas - 1; i >= 0; i--)
            {
                FrameworkElement frameworkElement = (FrameworkElement)(canvas.Children[i]);
                // The type test is exact, so subclasses of these shapes stay on the canvas.
                // Markers from DrawPoint are plain Ellipse elements, so every call clears them.
                if (frameworkElement.GetType() == typeof(Ellipse) ||
                    frameworkElement.GetType() == typeof(EllipseGeometry) ||
                    frameworkElement.GetType() == typeof(CombinedGeometry))
                {
                    canvas.Children.RemoveAt(i);
                }
                // An element removed just above is an Ellipse and matches none of the types below,
                // so index i is never removed twice.
                if (clearIntersections)
                {
                    if (frameworkElement.GetType() == typeof(Polygon) ||
                        frameworkElement.GetType() == typeof(Line))
                    {
                        canvas.Children.RemoveAt(i);
                    }
                    else if (frameworkElement.GetType() == typeof(Path) ||
                        (frameworkElement.GetType() == typeof(Path)))
                    {
                        Path path = (Path)(frameworkElement);

                        // Only paths filled with one of these brush instances go: the sky-blue
                        // water fill from DrawEllipse and the transparent arc from DrawCombo. A
                        // Path with a null fill or any other brush stays.
                        if (path.Fill == IntersectionBrush ||
                            path.Fill == System.Windows.Media.Brushes.Transparent ||
                            path.Fill == System.Windows.Media.Brushes.SkyBlue)
                        {
                            canvas.Children.RemoveAt(i);
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Adds one marker with a tooltip, centred on canvas point (x, y), to the profile canvas or
        /// the k-factor canvas; any other canvas gets nothing. point_number is zero-based and shown
        /// one-based. Nothing is drawn when x or y is infinite, which the coordinate maps can yield
        /// for a zero-width range.
        /// </summary>
        public void DrawPoint(double x, double y, System.Windows.Media.SolidColorBrush brush, System.Windows.Controls.Canvas canvas, int point_number)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.Fill = brush;
            ellipse.Width = 20;
            ellipse.Height = 20;

            // The stops switch from green to transparent at half the radius, so the visible dot is
            // 10 pixels across inside a 20-pixel hit area. This gradient replaces the fill set
            // from brush above, so every marker looks the same.
            RadialGradientBrush radialGradientBrush = new RadialGradientBrush();
            radialGradientBrush.GradientOrigin = new System.Windows.Point(.5, .5);
            radialGradientBrush.Center = new System.Windows.Point(.5, .5);
            radialGradientBrush.RadiusX = .5;
            radialGradientBrush.RadiusY = .5;
            radialGradientBrush.GradientStops.Add(new GradientStop(Colors.Green, 0));
            radialGradientBrush.GradientStops.Add(new GradientStop(Colors.Green, .5));
            radialGradientBrush.GradientStops.Add(new GradientStop(Colors.Transparent, .5));
            radialGradientBrush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            ellipse.Fill = radialGradientBrush;

            if (double.IsInfinity(x) == false && double.IsInfinity(y) == false)
            {
                // Takes the text of the second child of the first StackPanel inside the first
                // element of wrappanel_channelGeometry. The cast chain throws if that layout
                // differs. Only whether the text is empty matters below.
                string xOffset = ((TextBox)((StackPanel)((WrapPanel)((ContentControl)(ChannelProfilePage.wrappanel_channelGeometry.Children[0]))
                .Content).Children[0]).Children[1]).Text;

                if (canvas == ChannelProfilePage.canvas_profileLine)
                {
                    // A marker is drawn when the coordinates table has more children than its
                    // fixed fields, or when that text box holds text. So points can get markers
                    // while the table holds only its fixed fields.
                    if (ChannelProfilePage.stackpanel_coordinates.Children.Count > ChannelProfilePage.FixedTableFieldsNum || xOffset != "")
                    {
                        PointCollection pointCollection = new PointCollection();
                        System.Windows.Point point = new System.Windows.Point(x, y);
                        pointCollection.Add(point);
                        System.Windows.Point p1 = new System.Windows.Point(ChannelProfilePage.xLow, ChannelProfilePage.yLow);
                        System.Windows.Point p2 = new System.Windows.Point(ChannelProfilePage.xHigh, ChannelProfilePage.yHigh);
                        // Converts the pixel position back to channel units through the page's
                        // current xLow/yLow and xHigh/yHigh. Those fields must hold the range the
                        // point was mapped with, or the tooltip shows values for another range.
                        PointCollection pcs = Intersection.FromCanvasCoordinateSystem(ChannelProfilePage.canvas_profileLine, pointCollection, p1, p2);
                        double xPoint = pcs[0].X;
                        double yPoint = pcs[0].Y;

                        ToolTip toolTip = new ToolTip();
                        toolTip.PlacementTarget = ellipse;
                        TextBlock textblock = new TextBlock();
                        // Example: point_number 0 at channel point (0, 3) reads P1(0, 3).
                        textblock.Text = "P" + (point_number + 1).ToString()
                            + "(" + xPoint.ToString() + ", " + yPoint.ToString() + ")";
                        toolTip.Content = textblock;
                        ToolTipService.SetInitialShowDelay(ellipse, 0);
                        ToolTipService.SetPlacement(ellipse, System.Windows.Controls.Primitives.PlacementMode.Mouse);
                        ellipse.ToolTip = toolTip;

                        // Shifts the marker by half its 20-pixel size so the ellipse is centred on
                        // (x, y).
                        double left = x - 10;
                        double top = y - 10;
                        Canvas.SetLeft(ellipse, left);
                        Canvas.SetTop(ellipse, top);

                        canvas.Children.Add(ellipse);
                    }
                }
                else if (canvas == ChannelProfilePage.canvas_kFactor)
                {
                    if (ChannelProfilePage.stackpanel_kFactor.Children.Count > ChannelProfilePage.FixedTableFieldsNum)
                    {
                        // Reads row point_number + 1, matching GetPointCollection, which starts
                        // reading at index 1. Row 0 of the k-factor table is never used here.
                        StackPanel panel = (StackPanel)(ChannelProfilePage.stackpanel_kFactor.Children[point_number + 1]);
                        TextBox textbox1 = (TextBox)panel.Children[0];
                        TextBox textbox2 = (TextBox)panel.Children[1];


                        ToolTip toolTip = new ToolTip();
                        toolTip.PlacementTarget = ellipse;
                        TextBlock textblock = new TextBlock();
                        // Shows the raw text of the first box, then the second. GetPointCollection
                        // takes Y from the first box and X from the second on this canvas, so the
                        // label reads (Y, X) in chart terms.
                        textblock.Text = "K" + (point_number + 1).ToString() + "(" + textbox1.Text + ", " + textbox2.Text + ")";
                        toolTip.Content = textblock;
                        ToolTipService.SetInitialShowDelay(ellipse, 0);
                        ToolTipService.SetPlacement(ellipse, System.Windows.Controls.Primitives.PlacementMode.Mouse);
                        ellipse.ToolTip = toolTip;

                        double left = x - 10;
                        double top = y - 10;
                        Canvas.SetLeft(ellipse, left);
                        Canvas.SetTop(ellipse, top);

                        canvas.Children.Add(ellipse);
                    }
                }
            }          
        }
        /// <summary>
        /// Positions the sensor canvas and the offset arrow for a sensor at (xOffset, yOffset) in
        /// channel units, and turns it red with a warning when it is out of place. Returns true
        /// only when both the height check and the horizontal check pass. When xMin is not zero or
        /// nPoints is below 2, nothing moves and false is returned.
        /// </summary>
        public bool DrawSensor(double xMin, double xMax, double xOffset,
            double yMin, double yMax, double yOffset,
            int nPoints)
        {
            double topValue = 0;

            bool checkY = false;
            bool checkX = false;

            if (CheckxMin(xMin) && (nPoints > 1))
            {
                // For every shape except number 3, the sensor must sit at or above yMax. For shape
                // 3 it must lie between yMin and yMax inclusive.
                if (ChannelProfilePage.ChannelProfile.shapeNumber != 3)
                {
                    if (yOffset < yMax)
                    {
                        ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                        ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;

                        // Example: canvas height 400, range 0 to 8, yOffset 6, sensor canvas
                        // height 40: 400 * (6 - 8) / (0 - 8) + 20 + 5 = 125. The sensor is drawn
                        // down inside the channel at its mapped height.
                        topValue = ChannelProfilePage.canvas_profileLine.Height * (yOffset - yMax) 
                            / (yMin - yMax) + ChannelProfilePage.canvas_sensor.Height / 2 + 5;
                        ChannelProfilePage.textblock_warning.Text = "The sensor should be positioned higher than the highest point of the channel.";
                        checkY = false;
                    }
                    else
                    {
                        ChannelProfilePage.rectangle_sensor1.Fill = NormalBrush;
                        ChannelProfilePage.rectangle_sensor2.Fill = NormalBrush;
                        ChannelProfilePage.textblock_warning.Text = "";
                        // An accepted sensor above the channel is pinned to top 0 rather than
                        // scaled.
                        topValue = 0;
                        checkY = true;
                    }
                }
                else
                {
                    if (yOffset > yMax)
                    {
                        ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                        ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                        topValue = 0;
                        ChannelProfilePage.textblock_warning.Text = "The sensor should be positioned lower than the highest point of the channel.";
                        checkY = false;
                    }
                    else
                    {
                        if (yOffset < yMin)
                        {
                            ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                            ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                            // Below the channel bottom, the sensor is parked past the bottom of
                            // the profile canvas, by half its own height plus 10 pixels.
                            topValue = ChannelProfilePage.canvas_profileLine.Height + ChannelProfilePage.canvas_sensor.Height / 2 + 10;
                            ChannelProfilePage.textblock_warning.Text = "Sensor yOffset is out of channel bounds";
                            checkY = false;
                        }
                        else
                        {
                            ChannelProfilePage.rectangle_sensor1.Fill = NormalBrush;
                            ChannelProfilePage.rectangle_sensor2.Fill = NormalBrush;
                            topValue = ChannelProfilePage.canvas_profileLine.Height * (yOffset - yMax)
                                / (yMin - yMax) + ChannelProfilePage.canvas_sensor.Height / 2 + 5;
                            ChannelProfilePage.textblock_warning.Text = "";
                            checkY = true;
                        }
                    }
                }

                // The top is set before the horizontal branches, so it applies even when the X
                // check fails.
                Canvas.SetTop(ChannelProfilePage.canvas_sensor, topValue);

                // The X branches write the warning text again, so an X warning replaces any height
                // warning set above.
                if (xOffset <= xMin)
                {
                    // Colors
                    ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                    ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                    ChannelProfilePage.textblock_warning.Text = "Warning: Sensor xOffset outside of channel bounds.";

                    // Sensor
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, -ChannelProfilePage.canvas_sensor.Width);

                    // Arrow and text
                    ChannelProfilePage.line_xOffset.Width = 0;
                    ChannelProfilePage.line_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    ChannelProfilePage.line_xOffsetDashed.X2 = ChannelProfilePage.canvas_sensorXOffset.Width;
                    // канвас прерывистой линии
                    ChannelProfilePage.canvas_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    Canvas.SetLeft(ChannelProfilePage.canvas_xOffsetDashed, 0);
                    // The sensor and the arrow are both moved left by their own widths, out past
                    // the left edge, and the dashed line spans the whole offset strip.
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, -ChannelProfilePage.path_rightArrow.Width);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Hidden;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Hidden;

                    checkX = false;
                }
                else if (xOffset >= xMax)
                {
                    // Colors
                    ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                    ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                    ChannelProfilePage.textblock_warning.Text = "Warning: Sensor xOffset outside of channel bounds.";

                    // Sensor
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, ChannelProfilePage.canvas_sensorXOffset.Width);

                    // Arrow and text
                    ChannelProfilePage.line_xOffsetDashed.Width = 0;
                    ChannelProfilePage.canvas_xOffsetDashed.Width = 0;
                    // The sensor sits just past the right edge of the strip, the solid line spans
                    // the whole strip and the dashed part collapses to zero width.
                    ChannelProfilePage.line_xOffset.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, ChannelProfilePage.canvas_sensorXOffset.Width - ChannelProfilePage.path_rightArrow.Width);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffset, ChannelProfilePage.line_xOffset.Width / 2);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffsetUnit2, ChannelProfilePage.line_xOffset.Width / 2 + ChannelProfilePage.textblock_xOffset.Width + 5);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Visible;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Visible;

                    checkX = false;
                }
                else
                {
                    // Normal colours come back only when the height check passed, so a height
                    // warning stays visible while X is in range.
                    if (checkY)
                    {
                        // Color
                        ChannelProfilePage.rectangle_sensor1.Fill = NormalBrush;
                        ChannelProfilePage.rectangle_sensor2.Fill = NormalBrush;
                        ChannelProfilePage.textblock_warning.Text = "";
                    }

                    // Example: profile canvas 600 wide, range 0 to 10, xOffset 4: left is 240, and
                    // the sensor's centre is placed at 240. The dashed part starts at 240 plus
                    // half the sensor width and runs to the end of canvas_sensorXOffset.
                    double left = ChannelProfilePage.canvas_profileLine.Width * (xOffset - xMin) / (xMax - xMin);
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, left - ChannelProfilePage.canvas_sensor.Width / 2);

                    Canvas.SetTop(ChannelProfilePage.canvas_sensor, topValue);

                    ChannelProfilePage.line_xOffset.Width = left;
                    double dashedLeft = ChannelProfilePage.line_xOffset.Width + ChannelProfilePage.canvas_sensor.Width / 2;
                    Canvas.SetLeft(ChannelProfilePage.canvas_xOffsetDashed, dashedLeft);
                    ChannelProfilePage.canvas_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width - dashedLeft;
                    // line in a dashed canvas
                    ChannelProfilePage.line_xOffsetDashed.Width = ChannelProfilePage.canvas_xOffsetDashed.Width;
                    ChannelProfilePage.line_xOffsetDashed.X2 = ChannelProfilePage.canvas_xOffsetDashed.Width;
                    // The arrow head ends where the solid line ends, at the sensor's centre.
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, ChannelProfilePage.line_xOffset.Width - ChannelProfilePage.path_rightArrow.Width);
                    // The value label is centred on the solid line and shifted left by half the
                    // sensor width. The unit label follows it after a 5-pixel gap.
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffset, ChannelProfilePage.line_xOffset.Width / 2
                        - ChannelProfilePage.canvas_sensor.Width / 2);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffsetUnit2, ChannelProfilePage.line_xOffset.Width / 2
                        + ChannelProfilePage.textblock_xOffset.Width + 5
                        - ChannelProfilePage.canvas_sensor.Width / 2);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Visible;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Visible;

                    checkX = true;
                }
            }

            return checkX && checkY;
        }
        /// <summary>
        /// Adds a green horizontal line at canvas row level, from x1 to x2. It is skipped when
        /// either end is NaN or both ends coincide, so no zero-length line is added. DrawEllipse
        /// uses it to mark a level clamped to the top or bottom edge.
        /// </summary>
        private void DrawLevelLine(double x1, double x2, double level, double realLevel)
        {
            if (double.IsNaN(x1) == false && double.IsNaN(x2) == false && x1 != x2)
            {
                Line line = new Line();
                line.X1 = x1;
                line.X2 = x2;
                line.Y1 = level;
                line.Y2 = level;
                line.StrokeThickness = 1;
                line.Stroke = System.Windows.Media.Brushes.Green;
                ChannelProfilePage.canvas_profileLine.Children.Add(line);
            }
        }
        /// <summary>
        /// Draws a trapezoid with top width d1, bottom width d2 and depth h, bottom at Y 0 and top
        /// at Y h. The wider edge sets the X range and the narrower one is centred on it. Example:
        /// d1 4, d2 2, h 3 gives corners (0,3), (1,0), (3,0), (4,3) and an X range of 0 to 4.
        /// </summary>
        public void DrawShape12(double d1, double d2, double h, double level)
        {    
            // Clears markers and earlier outlines, then empties the main path, because this shape
            // is drawn only with separate Line elements.
            ClearCanvas(ChannelProfilePage.canvas_profileLine, true);
            ChannelProfilePage.path_profileLine.Data = null;
            // The range fields are set before any DrawPoint call, since the tooltips convert back
            // through them.
            ChannelProfilePage.xLow = 0;
            ChannelProfilePage.yLow = 0;
            ChannelProfilePage.yHigh = h;
            // The clamp uses this shape's range. The clamped level is then not used for drawing in
            // this method.
            if (level < ChannelProfilePage.yLow)
            {
                level = ChannelProfilePage.yLow;
                ChannelProfilePage.textblock_warning.Text = "Warning: water level below yMin.";
            }
            else if (level > ChannelProfilePage.yHigh)
            {
                level = ChannelProfilePage.yHigh;
                ChannelProfilePage.textblock_warning.Text = "Warning: water level above yMax.";
            }
            else
            {
                ChannelProfilePage.textblock_warning.Text = "";
            }

            Point leftTop = new Point();
            Point top1 = new Point();
            Point top2 = new Point();
            Point rightTop = new Point();

            if (d1 >= d2)
            {
                leftTop.X = 0;
                leftTop.Y = h;
                top1.X = d1 / 2 - d2 / 2;
                top1.Y = 0;
                top2.X = d1 / 2 + d2 / 2;
                top2.Y = 0;
                rightTop.X = d1;
                rightTop.Y = h;

                ChannelProfilePage.xHigh = d1;
            }
            else
            {
                leftTop.X = d2 / 2 - d1 / 2;
                leftTop.Y = h;
                top1.X = 0;
                top1.Y = 0;
                top2.X = d2;
                top2.Y = 0;
                rightTop.X = d2 / 2 + d1 / 2;
                rightTop.Y = h;

                ChannelProfilePage.xHigh = d2;
            }

            // The labels use the same range the corners are mapped with, so ticks and corners
            // agree.
            SetXAxis(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, System.Windows.Media.Brushes.White);
            SetYAxis(ChannelProfilePage.yLow, ChannelProfilePage.yHigh, System.Windows.Media.Brushes.White);

            PointCollection pointCollection = new PointCollection();
            pointCollection.Add(leftTop);
            pointCollection.Add(top1);
            pointCollection.Add(top2);
            pointCollection.Add(rightTop);

            // With the example above on a 600 by 400 canvas, (1,0) becomes (150,400) and (0,3)
            // becomes (0,0).
            leftTop.X = xToCanvasProfileLineCoordinateSystem(leftTop.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
            top1.X = xToCanvasProfileLineCoordinateSystem(top1.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
            top2.X = xToCanvasProfileLineCoordinateSystem(top2.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
            rightTop.X = xToCanvasProfileLineCoordinateSystem(rightTop.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);

            leftTop.Y = yToCanvasProfileLineCoordinateSystem(leftTop.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
            top1.Y = yToCanvasProfileLineCoordinateSystem(top1.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
            top2.Y = yToCanvasProfileLineCoordinateSystem(top2.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
            rightTop.Y = yToCanvasProfileLineCoordinateSystem(rightTop.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);

            PointCollection pointCollection1 = new PointCollection();
            pointCollection1.Add(leftTop);
            pointCollection1.Add(top1);
            pointCollection1.Add(top2);
            pointCollection1.Add(rightTop);

            // Markers are numbered 0 to 3, shown as P1 to P4, in the order: left top, the two
            // bottom corners, right top.
            DrawPoint(leftTop.X, leftTop.Y, Brushes.Green, ChannelProfilePage.canvas_profileLine, 0);
            DrawPoint(top1.X, top1.Y, Brushes.Green, ChannelProfilePage.canvas_profileLine, 1);
            DrawPoint(top2.X, top2.Y, Brushes.Green, ChannelProfilePage.canvas_profileLine, 2);
            DrawPoint(rightTop.X, rightTop.Y, Brushes.Green, ChannelProfilePage.canvas_profileLine, 3);

            // Three segments join the four corners in order. The top edge between the outer
            // corners stays open.
            for (int i = 0; i < pointCollection1.Count - 1; i++)
            {
                Line line = new Line();
                line.Stroke = System.Windows.Media.Brushes.White;
                line.X1 = pointCollection1[i].X;
                line.Y1 = pointCollection1[i].Y;
                line.X2 = pointCollection1[i + 1].X;
                line.Y2 = pointCollection1[i + 1].Y;
                ChannelProfilePage.canvas_profileLine.Children.Add(line);
            }

            // canvas_xOffset

            double left = 0;
            double top = 0;

            // IsFloat assigns left and top through its out parameters from the two offset boxes.
            RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_xOffset.Text, out left);
            RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_yOffset.Text, out top);

            // Order matters. With an empty offset box only the "position not set" warning appears
            // and the sensor stays where it was. A full pass clears the warning text, including
            // any level warning set above.
            if ((CheckIfOffsetFilled() && CheckxMin(ChannelProfilePage.xLow) && 
                DrawSensor(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, left, 
                ChannelProfilePage.yLow, ChannelProfilePage.yHigh, top,
                4)) == true)
            {
                ChannelProfilePage.textblock_warning.Text = "";
            }
        }
        /// <summary>
        /// Draws a circular profile over the range 0 to 2 * radius on both axes and fills the water
        /// below level in sky blue. Nothing happens at all, not even clearing, unless both offset
        /// boxes hold text.
        /// </summary>
        public void DrawEllipse(double radius, double level)
        {
            if (ChannelProfilePage.textbox_xOffset.Text != "" && ChannelProfilePage.textbox_yOffset.Text != "")
            {
                ClearCanvas(ChannelProfilePage.canvas_profileLine, true);
                ChannelProfilePage.path_profileLine.Data = null;
                // The circle is sized from the canvas height only: centre (H/2, H/2) and radius
                // H/2. Its pixel size depends neither on radius nor on canvas width.
                double center = ChannelProfilePage.canvas_profileLine.Height / 2;
                EllipseGeometry ellipseGeometry = new EllipseGeometry(new Point(center, center), center, center);

                ChannelProfilePage.xHigh = 2 * radius;
                ChannelProfilePage.xLow = 0;
                ChannelProfilePage.yHigh = 2 * radius;
                ChannelProfilePage.yLow = 0;

                SetXAxis(0, 2 * radius, System.Windows.Media.Brushes.White);
                SetYAxis(0, 2 * radius, System.Windows.Media.Brushes.White);

                // These locals shadow the fields and hold the canvas size as it is now.
                double CH = ChannelProfilePage.canvas_profileLine.Height;
                double CW = ChannelProfilePage.canvas_profileLine.Width;

                double realLevel = 0;
                // A level outside the range is clamped for the fill. A green line then marks the
                // clamp, along the top edge (row 0) or the bottom edge (row = canvas height).
                if (level > ChannelProfilePage.yHigh)
                {
                    realLevel = ChannelProfilePage.yHigh;
                    DrawLevelLine(0, ChannelProfilePage.canvas_profileLine.Width, 0, level);
                    ChannelProfilePage.textblock_warning.Text = "Warning: water level above yMax.";
                }
                else if (level < ChannelProfilePage.yLow)
                {
                    realLevel = ChannelProfilePage.yLow;
                    DrawLevelLine(0, ChannelProfilePage.canvas_profileLine.Width, ChannelProfilePage.canvas_profileLine.Height, level);
                    ChannelProfilePage.textblock_warning.Text = "Warning: water level below yMin.";
                }
                else
                {
                    realLevel = level;
                    ChannelProfilePage.textblock_warning.Text = "";
                }

                // Pixel row of the water surface. Example: radius 1 (range 0 to 2), level 0.5,
                // canvas height 400 gives 400 - 400 * 0.5 / 2 = 300.
                double topValue = CH - CH * (realLevel - ChannelProfilePage.yLow) / (ChannelProfilePage.yHigh - ChannelProfilePage.yLow);
                PointCollection pointCollection = new PointCollection();
                Point p0 = new Point();
                Point p1 = new Point();
                p0.X = 0;
                p0.Y = topValue;
                p1.X = CW;
                p1.Y = CH;
                pointCollection.Add(p0);
                pointCollection.Add(p1);

                // The rectangle from the surface row down to the bottom-right corner is
                // intersected with the circle, which leaves only the wet part of the circle.
                RectangleGeometry rectangleGeometry = new RectangleGeometry(new Rect(pointCollection[0], pointCollection[1]));
                CombinedGeometry combinedGeometry = new CombinedGeometry(GeometryCombineMode.Intersect, ellipseGeometry, rectangleGeometry);
                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();

                // This must be the IntersectionBrush instance itself, so ClearCanvas recognises
                // the path and removes it on the next clearing call.
                SolidColorBrush intersectionBrush = IntersectionBrush;
                path.Data = combinedGeometry;
                path.Fill = intersectionBrush;
                path.Stroke = intersectionBrush;
                path.StrokeThickness = 0.5;
                ChannelProfilePage.canvas_profileLine.Children.Add(path);

                // The page's own path draws the outline and replaces whatever geometry it held.
                ChannelProfilePage.path_profileLine.Data = ellipseGeometry;
                ChannelProfilePage.path_profileLine.Stroke = System.Windows.Media.Brushes.White;

                // canvas_xOffset

                double left = 0;
                double top = 0;

                RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_xOffset.Text, out left);
                RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_yOffset.Text, out top);

                // pointCollection holds two points, which passes DrawSensor's nPoints > 1 test.
                // The offset boxes are known to be non-empty here because of the guard at the top.
                if ((CheckxMin(ChannelProfilePage.xLow) && 
                    DrawSensor(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, left, 
                    ChannelProfilePage.yLow, ChannelProfilePage.yHigh, top, 
                    pointCollection.Count)) == true)
                {
                    ChannelProfilePage.textblock_warning.Text = "";
                }
            }
        }
        /// <summary>
        /// Returns a white line between two canvas points, or null when either X is NaN. The Y
        /// values are not checked.
        /// </summary>
        public Line GetLine(System.Windows.Point p1, System.Windows.Point p2)
        {
            if (double.IsNaN(p1.X) == false && double.IsNaN(p2.X) == false)
            {
                Line line = new Line() 
                { 
                    Stroke = System.Windows.Media.Brushes.White,
                    X1 = p1.X,
                    Y1 = p1.Y,
                    X2 = p2.X,
                    Y2 = p2.Y
                };
                return line;
            }
            return null;
        }
        /// <summary>
        /// Draws a trapezoid on top over a circular bottom. The trapezoid has width d1 at height h1
        /// + h2 and width d2 at height h2; the circle has radius r and is centred at height r.
        /// Before the adjustment below, the X range is the largest of d1, d2 and 2r, everything is
        /// centred on the circle, and the Y range is 0 to h1 + h2. It does nothing unless both
        /// offset boxes hold text.
        /// </summary>
        public void DrawCombo(double r, double d1, double d2, double h1, double h2, double level)
        {
            if (ChannelProfilePage.textbox_xOffset.Text != "" && ChannelProfilePage.textbox_yOffset.Text != "")
            {
                ClearCanvas(ChannelProfilePage.canvas_profileLine, true);
                ChannelProfilePage.path_profileLine.Data = null;

                Point leftTop = new Point(), top1 = new Point(), top2 = new Point(), rightTop = new Point(), center = new Point();

                ChannelProfilePage.xLow = 0;
                ChannelProfilePage.yLow = 0;

                // Если нижняя часть трапецеидальная --->

                if (d1 >= d2)
                {
                    // Если верхняя часть трапецеидальная --->
                    if (d1 >= 2 * r)
                    {
                        leftTop.X = 0;
                        leftTop.Y = h1 + h2;
                        top1.X = d1 / 2 - d2 / 2;
                        top1.Y = h2;
                        top2.X = d1 / 2 + d2 / 2;
                        top2.Y = h2;
                        rightTop.X = d1;
                        rightTop.Y = h1 + h2;

                        center.X = d1 / 2;
                        center.Y = r;

                        ChannelProfilePage.xHigh = d1;
                        ChannelProfilePage.yHigh = h1 + h2;
                    }
                    // Если верхняя часть полуцилиндрическая --->
                    else
                    {
                        leftTop.X = r - d1 / 2;
                        leftTop.Y = h1 + h2;
                        top1.X = r - d2 / 2;
                        top1.Y = h2;
                        top2.X = r + d2 / 2;
                        top2.Y = h2;
                        rightTop.X = r + d1 / 2;
                        rightTop.Y = h1 + h2;

                        center.X = r;
                        center.Y = r;

                        ChannelProfilePage.xHigh = 2 * r;
                        ChannelProfilePage.yHigh = h1 + h2;
                    }
                }
                // Если нижняя часть полуцилиндрическая --->
                else
                {
                    // Если верхняя часть трапецеидальная --->
                    if (d2 >= 2 * r)
                    {
                        leftTop.X = d2 / 2 - d1 / 2;
                        leftTop.Y = h1 + h2;
                        top1.X = 0;
                        top1.Y = h2;
                        top2.X = d2;
                        top2.Y = h2;
                        rightTop.X = d2 / 2 + d1 / 2;
                        rightTop.Y = h1 + h2;

                        center.X = d2 / 2;
                        center.Y = r;

                        ChannelProfilePage.xHigh = d2;
                        ChannelProfilePage.yHigh = h1 + h2;
                    }
                    // Если верхняя часть полуцилиндрическая --->
                    else
                    {
                        leftTop.X = r - d1 / 2;
                        leftTop.Y = h1 + h2;
                        top1.X = r - d2 / 2;
                        top1.Y = h2;
                        top2.X = r + d2 / 2;
                        top2.Y = h2;
                        rightTop.X = r + d1 / 2;
                        rightTop.Y = h1 + h2;

                        center.X = r;
                        center.Y = r;

                        ChannelProfilePage.xHigh = 2 * r;
                        ChannelProfilePage.yHigh = h1 + h2;
                    }
                }

                // Solves x^2 + b x + c = 0 for where the circle (x - cx)^2 + (y - cy)^2 = r^2
                // meets the line y = h2. Clamping the discriminant at 0 makes a line that misses
                // the circle give two roots equal to cx. Example: r 2, centre (2,2), h2 1: c = 1,
                // d = 12, roots 3.73 and 0.27.
                double a = 1;
                double b = -2 * center.X;
                double c = center.X * center.X - r * r + (h2 - center.Y) * (h2 - center.Y);
                double d = Math.Max(0, b * b - 4 * a * c);
                double x1 = (-b + Math.Sqrt(d)) / (2 * a);
                double x2 = (-b - Math.Sqrt(d)) / (2 * a);

                // Если данной конфигурации канала нет на картинке --->

                if (h2 < r && d1 < 2 * r && d2 < 2 * r)
                {
                    // Reached when the junction lies below the circle's centre and both trapezoid
                    // widths are narrower than the circle. Everything shifts left by the smaller
                    // root and the X range shrinks by twice that, so it spans the chord at h2.
                    // Example: roots 0.27 and 3.73 with range 0 to 4 become 0 and 3.46, with range
                    // 0 to 3.46.
                    double leftmostX = 0;
                    if (x1 < x2)
                    {
                        leftmostX = x1;
                    }
                    else
                    {
                        leftmostX = x2;
                    }
                    leftTop.X -= leftmostX;
                    top1.X -= leftmostX;
                    top2.X -= leftmostX;
                    rightTop.X -= leftmostX;
                    center.X -= leftmostX;
                    x1 -= leftmostX;
                    x2 -= leftmostX;
                    ChannelProfilePage.xHigh -= 2 * leftmostX;
                }

                // The axes are labelled after the shift, so they show the adjusted range.
                SetXAxis(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, System.Windows.Media.Brushes.White);
                SetYAxis(ChannelProfilePage.yLow, ChannelProfilePage.yHigh, System.Windows.Media.Brushes.White);

                PointCollection pointCollection = new PointCollection();
                pointCollection.Add(leftTop);
                pointCollection.Add(top1);
                pointCollection.Add(top2);
                pointCollection.Add(rightTop);

                leftTop.X = xToCanvasProfileLineCoordinateSystem(leftTop.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                top1.X = xToCanvasProfileLineCoordinateSystem(top1.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                top2.X = xToCanvasProfileLineCoordinateSystem(top2.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                rightTop.X = xToCanvasProfileLineCoordinateSystem(rightTop.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                center.X = xToCanvasProfileLineCoordinateSystem(center.X, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                // Because xLow and yLow are 0, mapping r gives the radius in X pixels. CH minus
                // centerBottomPoint, used below, is the radius in Y pixels, CH * r / yHigh.
                double leftLeftPoint = xToCanvasProfileLineCoordinateSystem(r, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                double leftIntersectPoint = xToCanvasProfileLineCoordinateSystem(x1, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);
                double rightIntersectPoint = xToCanvasProfileLineCoordinateSystem(x2, ChannelProfilePage.xLow, ChannelProfilePage.xHigh);

                leftTop.Y = yToCanvasProfileLineCoordinateSystem(leftTop.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                top1.Y = yToCanvasProfileLineCoordinateSystem(top1.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                top2.Y = yToCanvasProfileLineCoordinateSystem(top2.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                rightTop.Y = yToCanvasProfileLineCoordinateSystem(rightTop.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                center.Y = yToCanvasProfileLineCoordinateSystem(center.Y, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                double centerBottomPoint = yToCanvasProfileLineCoordinateSystem(r, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                // Pixel row of the junction at height h2. The horizontal segments and the arc clip
                // both use it.
                double waterLevelPoint = yToCanvasProfileLineCoordinateSystem(h2, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);
                double realLevel = yToCanvasProfileLineCoordinateSystem(level, ChannelProfilePage.yLow, ChannelProfilePage.yHigh);

                PointCollection pointCollection1 = new PointCollection();
                pointCollection1.Add(leftTop);
                pointCollection1.Add(top1);
                pointCollection1.Add(top2);
                pointCollection1.Add(rightTop);

                // Only the two slanted sides are drawn as full lines. At h2, the horizontal
                // segments below and the arc take the place of a bottom edge.
                Line line1 = GetLine(pointCollection1[0], pointCollection1[1]);
                ChannelProfilePage.canvas_profileLine.Children.Add(line1);
                Line line2 = GetLine(pointCollection1[2], pointCollection1[3]);
                ChannelProfilePage.canvas_profileLine.Children.Add(line2);

                // Horizontal segment at junction height from top1 to the root x2, drawn unless
                // that root is NaN.
                System.Windows.Point p1 = new System.Windows.Point(rightIntersectPoint, waterLevelPoint);
                // Если левый пузырь есть на графике --->
                if (double.IsNaN(rightIntersectPoint) == false)
                {
                    Line line3 = GetLine(pointCollection1[1], p1);
                    ChannelProfilePage.canvas_profileLine.Children.Add(line3);
                }

                // Если правый пузырь есть на графике --->
                System.Windows.Point p2 = new System.Windows.Point(leftIntersectPoint, waterLevelPoint);
                // The same for top2 and the other root x1.
                if (double.IsNaN(leftIntersectPoint) == false)
                {
                    Line line5 = GetLine(pointCollection1[2], p2);
                    ChannelProfilePage.canvas_profileLine.Children.Add(line5);
                }

                // Арки

                System.Windows.Size size = new System.Windows.Size();
                size.Width = CW;

                // The clip keeps only the part of the ellipse below the junction row, so just the
                // lower arc shows. Its transparent fill lets ClearCanvas remove it on the next
                // clearing call.
                RectangleGeometry rectangleGeometry = new RectangleGeometry(new Rect(new System.Windows.Point(0, waterLevelPoint), new System.Windows.Point(CW, CH)));
                // The X and Y radii are in pixels and differ whenever the two ranges map to
                // different scales, so the arc can appear as an ellipse on screen.
                EllipseGeometry ellipseGeometry = new EllipseGeometry(center, leftLeftPoint, CH - centerBottomPoint);

                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
                path.Data = ellipseGeometry;
                path.Clip = rectangleGeometry;
                path.Fill = System.Windows.Media.Brushes.Transparent;
                path.Stroke = System.Windows.Media.Brushes.White;
                path.StrokeThickness = 0.5;
                ChannelProfilePage.canvas_profileLine.Children.Add(path);

                // canvas_xOffset

                double left = 0;
                double top = 0;

                RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_xOffset.Text, out left);
                RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_yOffset.Text, out top);

                // 6 is passed as the point count, which only has to exceed 1 for DrawSensor to go
                // on.
                if ((CheckIfOffsetFilled() && CheckxMin(ChannelProfilePage.xLow) && 
                    DrawSensor(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, left,
                    ChannelProfilePage.yLow, ChannelProfilePage.yHigh, top,
                    6)) == true)
                {
                    ChannelProfilePage.textblock_warning.Text = "";
                }
            }
        }
        /// <summary>
        /// Draws a polyline profile from points in channel units into path_profileLine, one figure
        /// per segment, and adds markers and the sensor. This method does not clear the canvas, so
        /// markers from earlier draws stay unless the canvas was cleared before.
        /// </summary>
        public void DrawStraightLines(PointCollection pointCollection,
            double level, bool pointsNotSorted)
        {
            // The range comes from per-axis extremes, so the min and max points need not be actual
            // vertices.
            System.Windows.Point minPoint = FindMinPoint(pointCollection);
            System.Windows.Point maxPoint = FindMaxPoint(pointCollection);

            ChannelProfilePage.xLow = minPoint.X;
            ChannelProfilePage.xHigh = maxPoint.X;
            ChannelProfilePage.yLow = minPoint.Y;
            ChannelProfilePage.yHigh = maxPoint.Y;
            // Writes the xMin warning when xLow is not 0.
            CheckxMin(ChannelProfilePage.xLow);
            SetXAxis(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, System.Windows.Media.Brushes.White);
            SetYAxis(ChannelProfilePage.yLow, ChannelProfilePage.yHigh, System.Windows.Media.Brushes.White);

            double left = 0;
            double top = 0;

            RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_xOffset.Text, out left);
            RegexFloatMatch.IsFloat(ChannelProfilePage.textbox_yOffset.Text, out top);

            // Two steps give the final pixels: flip Y against the canvas height, then stretch the
            // extremes onto the canvas edges. Example: height 400, Y values 1, 3, 5 flip to 399,
            // 397, 395 and stretch to 400, 200, 0, so the highest channel point ends at the top.
            pointCollection = ToCanvasCoordinateSystem(pointCollection, ChannelProfilePage.canvas_profileLine);
            System.Windows.Point canvasMinPoint = FindMinPoint(pointCollection); 
            System.Windows.Point canvasMaxPoint = FindMaxPoint(pointCollection);
            
            pointCollection = StretchToCanvas(pointCollection, canvasMinPoint, canvasMaxPoint);
            
            double topValue = 0;
            
            ChannelProfilePage.path_profileLine.Data = null;
            
            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathFigure = new PathFigure();
            SolidColorBrush brush = Brushes.Green;
            
            System.Windows.Point p1 = new System.Windows.Point();
            System.Windows.Point p2 = new System.Windows.Point();
            System.Windows.Point intersection1 = new System.Windows.Point();
            System.Windows.Point intersection2 = new System.Windows.Point();
            
            // With a single point, the marker goes to the left edge halfway down, whatever the
            // point's coordinates, and the geometry is a zero-length segment.
            if (pointCollection.Count == 1)
            {
                double waterLevel, xMiddle, yMiddle;
                
                waterLevel = ChannelProfilePage.yHigh;
                xMiddle = ChannelProfilePage.yHigh / 2;
                yMiddle = ChannelProfilePage.yHigh;
                level = ChannelProfilePage.yHigh / 2;
                ChannelProfilePage.textblock_x0.Text = ChannelProfilePage.xLow.ToString("0.0");
                
                p1 = pointCollection[0];
                p2 = pointCollection[0];
                DrawPoint(0, ChannelProfilePage.canvas_profileLine.Height / 2, brush, ChannelProfilePage.canvas_profileLine, 0);
                
                pathFigure = new PathFigure();
                pathFigure.StartPoint = p1;
                pathFigure.Segments.Add(new LineSegment() { Point = p2 });
                pathGeometry.Figures.Add(pathFigure);
            }
            else
            {
                // Each segment becomes its own figure: a cubic Bezier whose control points sit on
                // its end points, which renders as a straight line.
                for (int i = 0; i < pointCollection.Count - 1; i++)
                {
                    p1 = pointCollection[i];
                    p2 = pointCollection[i + 1];
                    pathFigure = new PathFigure();
                    pathFigure.StartPoint = p1;
                    pathFigure.Segments.Add(new BezierSegment() { Point1 = p1, Point2 = p2, Point3 = p2 });
                    System.Windows.Point[] ps = new System.Windows.Point[] { p1, p1, p2, p2 };

                    // The water level at the sensor's X goes through the same flip and stretch,
                    // with the profile's pixel extremes, so topValue is the pixel row of level on
                    // this canvas. With the example above, level 3 gives row 200.
                    System.Windows.Point waterLevel = new System.Windows.Point();
                    waterLevel.Y = level;
                    waterLevel.X = left;

                    PointCollection pointCollection1 = new PointCollection();
                    pointCollection1.Add(waterLevel);
                    pointCollection1 = ToCanvasCoordinateSystem(pointCollection1, ChannelProfilePage.canvas_profileLine);
                    pointCollection1 = StretchToCanvas(pointCollection1, canvasMinPoint, canvasMaxPoint);
                    waterLevel = pointCollection1[0];
                    topValue = waterLevel.Y;

                    Intersection.GetIntersectionPoint(ps, topValue, out intersection1, out intersection2);

                    PathGeometry pathGeometry1 = new PathGeometry();
                    pathGeometry1.Figures.Add(pathFigure);

                    System.Windows.Point[] p = new System.Windows.Point[] { p1, p2, intersection1, intersection2 };

                    // Both ends get a marker on every pass, so each interior vertex receives two
                    // stacked markers with the same number.
                    DrawPoint(pointCollection[i].X, pointCollection[i].Y, brush, ChannelProfilePage.canvas_profileLine, i);
                    DrawPoint(pointCollection[i + 1].X, pointCollection[i + 1].Y, brush, ChannelProfilePage.canvas_profileLine, i + 1);

                    // pathGeometry gathers every figure so far. The assignment below runs on each
                    // pass, and the last pass leaves the whole polyline in place.
                    pathGeometry.Figures.Add(pathFigure);

                    // Every segment reads four fixed indices, so a profile of fewer than 4 points
                    // keeps the plain geometry.
                    if (pointsNotSorted && pointCollection.Count >= 4)
                    {
                        // Subtracts from the outline the border of two triangles, each widened by
                        // a 2-pixel pen. One runs from the top-left canvas corner through the
                        // first two points, the other from the top-right corner through points 3
                        // and 4.
                        System.Windows.Point m1 = pointCollection[0];
                        System.Windows.Point m2 = pointCollection[1];
                        System.Windows.Point m3 = pointCollection[2];
                        System.Windows.Point m4 = pointCollection[3];
                        System.Windows.Point o1 = new System.Windows.Point(0, 0);
                        System.Windows.Point o2 = new System.Windows.Point(ChannelProfilePage.canvas_profileLine.Width, 0);
                        Polygon polygon1 = new Polygon();
                        Polygon polygon2 = new Polygon();
                        PointCollection polygonPointCollection1 = new PointCollection();
                        PointCollection polygonPointCollection2 = new PointCollection();
                        polygonPointCollection1.Add(o1);
                        polygonPointCollection1.Add(m1);
                        polygonPointCollection1.Add(m2);
                        polygonPointCollection1.Add(o1);
                        polygonPointCollection2.Add(o2);
                        polygonPointCollection2.Add(m3);
                        polygonPointCollection2.Add(m4);
                        polygonPointCollection2.Add(o2);
                        polygon1.Points = polygonPointCollection1;
                        polygon2.Points = polygonPointCollection2;
                        polygon1.Fill = Brushes.Red;
                        polygon2.Fill = Brushes.Red;
                        Pen pen = new Pen(Brushes.White, 2);
                        PathGeometry pathGeometry2 = polygon1.RenderedGeometry.GetWidenedPathGeometry(pen);
                        PathGeometry pathGeometry3 = polygon2.RenderedGeometry.GetWidenedPathGeometry(pen);
                        CombinedGeometry combinedGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, pathGeometry, pathGeometry2);
                        combinedGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, combinedGeometry, pathGeometry3);
                        ChannelProfilePage.path_profileLine.Data = combinedGeometry;

                    }
                    else
                    {
                        ChannelProfilePage.path_profileLine.Data = pathGeometry;

                    }
                }
            }
            
            // Covers the cases where the loop never set Data: a single point, or an empty
            // collection, which gets an empty geometry.
            ChannelProfilePage.path_profileLine.Data ??= pathGeometry;

            // pointCollection.Count is the pixel point count, so a single-point profile fails
            // DrawSensor's nPoints > 1 test and the sensor does not move.
            if (CheckIfOffsetFilled() && CheckxMin(ChannelProfilePage.xLow) && 
                DrawSensor(ChannelProfilePage.xLow, ChannelProfilePage.xHigh, left,
                ChannelProfilePage.yLow, ChannelProfilePage.yHigh, top,
                pointCollection.Count) == true)
            {
                ChannelProfilePage.textblock_warning.Text = "";
            }
        }
        /// <summary>
        /// Returns a new collection in which each Y becomes canvas height minus Y and X is
        /// unchanged. No scaling happens here; StretchToCanvas does that. Point is a struct, so the
        /// input collection is not altered.
        /// </summary>
        private System.Windows.Media.PointCollection ToCanvasCoordinateSystem(System.Windows.Media.PointCollection pointCollection, System.Windows.Controls.Canvas canvas)
        {
            System.Windows.Media.PointCollection pointCollectionNew = new PointCollection();

            for (int i = 0; i < pointCollection.Count; i++)
            {
                System.Windows.Point point = pointCollection[i];
                point.Y = canvas.Height - point.Y;
                pointCollectionNew.Add(point);
            }


            return pointCollectionNew;
        }
        /// <summary>
        /// Maps X from minPoint.X..maxPoint.X onto 0..canvas width, and Y from
        /// minPoint.Y..maxPoint.Y onto 0..canvas height, without a flip. A value equal to an
        /// extreme is set directly, which also stops a zero-width range (all X or all Y equal) from
        /// dividing by zero: each such coordinate goes to 0.
        /// </summary>
        private System.Windows.Media.PointCollection StretchToCanvas(
            System.Windows.Media.PointCollection pointCollection,
            System.Windows.Point minPoint,
            System.Windows.Point maxPoint)
        {
            System.Windows.Media.PointCollection pointCollectionNew = new PointCollection();

            double canvasWidth = ChannelProfilePage.canvas_profileLine.Width;
            double canvasHeight = ChannelProfilePage.canvas_profileLine.Height;

            for (int i = 0; i < pointCollection.Count; i++)
            {
                System.Windows.Point point = pointCollection[i];
                if (point.X == minPoint.X)
                {
                    point.X = 0;
                }
                else if (point.X == maxPoint.X)
                {
                    point.X = canvasWidth;
                }
                else
                {
                    point.X = canvasWidth * (point.X - minPoint.X) / (maxPoint.X - minPoint.X);
                }

                if (point.Y == minPoint.Y)
                {
                    point.Y = 0;
                }
                else if (point.Y == maxPoint.Y)
                {
                    point.Y = canvasHeight;
                }
                else
                {
                    point.Y = canvasHeight * (point.Y - minPoint.Y) / (maxPoint.Y - minPoint.Y);
                }

                pointCollectionNew.Add(point);
            }



            return pointCollectionNew;
        }
        /// <summary>
        /// Rebuilds the k-factor chart. It reads the table, maps rows to pixels and puts a marker
        /// on each point. It joins neighbours with straight figures and extends the line vertically
        /// from the first and last points to the chart's edges.
        /// </summary>
        public void DrawLines(System.Windows.Controls.StackPanel panel)
        {
            // clearIntersection is true, so earlier lines and polygons on the k-factor canvas go
            // along with the markers.
            System.Windows.Media.PointCollection pointCollection =
                GetPointCollection(ChannelProfilePage.stackpanel_kFactor, ChannelProfilePage.canvas_kFactor, true);

            pointCollection = kFactorCanvasPointCollection(pointCollection);

            PathGeometry pathGeometry = new PathGeometry();

            for (int i = 0; i < pointCollection.Count; i++)
            {
                DrawPoint(pointCollection[i].X, pointCollection[i].Y, System.Windows.Media.Brushes.Green, ChannelProfilePage.canvas_kFactor, i);
            }
            for (int i = 0; i < pointCollection.Count - 1; i++)
            {
                System.Windows.Point point = pointCollection[i];
                System.Windows.Point point1 = pointCollection[i + 1];

                PathFigure pathFigure = new PathFigure();
                pathFigure.StartPoint = point;
                pathFigure.Segments.Add(new LineSegment() { Point = point1 });

                pathGeometry.Figures.Add(pathFigure);
            }

            if (pointCollection.Count > 0)
            {
                // extrapolating the line downwards on the canvas_kFactor
                if (pointCollection[0].Y > 0)
                {
                    // Canvas row 0, where yHigh is drawn, is the top edge. When the first point is
                    // not on it, a vertical segment runs from it to row 0 at the same X.
                    System.Windows.Point p1 = pointCollection[0];
                    System.Windows.Point p2 = new System.Windows.Point(0, 0);
                    p2.Y = 0;
                    p2.X = p1.X;

                    PathFigure pathFigure = new PathFigure();
                    pathFigure.StartPoint = p1;
                    pathFigure.Segments.Add(new LineSegment() { Point = p2 });

                    pathGeometry.Figures.Add(pathFigure);

                }
                // extrapolating the line upwards on the canvas_kFactor
                if (pointCollection[pointCollection.Count - 1].Y < ChannelProfilePage.canvas_kFactor.Height)
                {
                    // Likewise, a vertical segment runs from the last point to the bottom row,
                    // where yLow is drawn.
                    System.Windows.Point p1 = pointCollection[pointCollection.Count - 1];
                    System.Windows.Point p2 = new System.Windows.Point(0, ChannelProfilePage.canvas_kFactor.Height);
                    p2.Y = ChannelProfilePage.canvas_kFactor.Height;
                    p2.X = p1.X;

                    PathFigure pathFigure = new PathFigure();
                    pathFigure.StartPoint = p1;
                    pathFigure.Segments.Add(new LineSegment() { Point = p2 });

                    pathGeometry.Figures.Add(pathFigure);
                }

                // The path is updated only when there is at least one point. With an empty table,
                // the previous chart geometry remains.
                ChannelProfilePage.path_kFactor.Data = pathGeometry;
                ChannelProfilePage.path_kFactor.StrokeThickness = 2;
                ChannelProfilePage.path_kFactor.Stroke = System.Windows.Media.Brushes.Green; 
            }
        }
        /// <summary>
        /// Clears the target canvas first: markers always, other shapes as clearIntersection says.
        /// Then it reads rows 1 to Count - 4 of the panel; for example, 7 children read indices 1,
        /// 2 and 3. Reading stops at the first row with an empty box or a visible delete button, so
        /// only the leading complete rows come back.
        /// </summary>
        public System.Windows.Media.PointCollection GetPointCollection(System.Windows.Controls.StackPanel panel,
            System.Windows.Controls.Canvas canvas,
            bool clearIntersection)
        {
            ClearCanvas(canvas, clearIntersection);

            System.Windows.Media.PointCollection points = new System.Windows.Media.PointCollection();

            int nPoints = panel.Children.Count - 4;

            double canvasWidth = canvas.Width;
            double canvasHeight = canvas.Height;

            
            for (int i = 1; i < nPoints + 1; i++)
            {
                StackPanel thisPanel = (StackPanel)(panel.Children[i]);
                TextBox textbox1 = (TextBox)thisPanel.Children[0];
                TextBox textbox2 = (TextBox)thisPanel.Children[1];
                Button deleteButton = (Button)thisPanel.Children[2];

                double x, y;

                // The profile table keeps X in the first box and Y in the second. For any other
                // canvas the columns are swapped, so the first box becomes Y.
                if (canvas == ChannelProfilePage.canvas_profileLine)
                {
                    if (textbox1.Text != "" && textbox2.Text != "" && deleteButton.Visibility != Visibility.Visible)
                    {
                        RegexFloatMatch.IsFloat(textbox1.Text, out x);
                        RegexFloatMatch.IsFloat(textbox2.Text, out y);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    if (textbox1.Text != "" && textbox2.Text != "" && deleteButton.Visibility != Visibility.Visible)
                    {
                        RegexFloatMatch.IsFloat(textbox2.Text, out x);
                        RegexFloatMatch.IsFloat(textbox1.Text, out y);
                    }
                    else
                    {
                        break;
                    }
                }

                Point point = new System.Windows.Point(x, y);
                
                points.Add(point);
            }

            return points;
        }
        /// <summary>
        /// Maps k-factor points to pixels. X is scaled so that 1.5 lands on the right edge: width
        /// 300 and X 0.75 give 150. Y runs from yLow at the bottom to yHigh at the top: height 300,
        /// range 0 to 10 and Y 4 give 300 - 120 = 180.
        /// </summary>
        public System.Windows.Media.PointCollection kFactorCanvasPointCollection(System.Windows.Media.PointCollection pointCollection)
        {
            System.Windows.Media.PointCollection pointCollectionNew = new PointCollection();
            int nPoints = pointCollection.Count;
            double yHigh, yLow;
            // The Y range is parsed back from the axis label text, which SetYAxis writes with one
            // decimal. The labels must be set first, and the equality tests below compare against
            // those rounded values.
            RegexFloatMatch.IsFloat(ChannelProfilePage.textblock_yLow.Text, out yLow);
            RegexFloatMatch.IsFloat(ChannelProfilePage.textblock_yHigh.Text, out yHigh);

            for (int i = 0; i < pointCollection.Count; i++)
            {
                System.Windows.Point point = new System.Windows.Point();
                point.X = pointCollection[i].X * ChannelProfilePage.canvas_kFactor.Width / 1.5;

                // Exact matches with the label values are pinned to the edges. Every other value
                // is interpolated and flipped.
                if (pointCollection[i].Y == yHigh)
                {
                    point.Y = 0;
                }
                else if (pointCollection[i].Y == yLow)
                {
                    point.Y = ChannelProfilePage.canvas_kFactor.Height;
                }
                else
                {
                    point.Y = ChannelProfilePage.canvas_kFactor.Height * (pointCollection[i].Y - yLow) / (yHigh - yLow);
                    point.Y = ChannelProfilePage.canvas_kFactor.Height - point.Y;
                }



                pointCollectionNew.Add(point);
            }

            return pointCollectionNew;
        }
        /// <summary>
        /// Writes five Y labels from min to max and colours them. A zero-height range is widened by
        /// half its absolute value each way, so 4 and 4 become 2 and 6. A range at 0 becomes -5 to
        /// 5. Only the labels change, not the page's yLow and yHigh.
        /// </summary>
        public void SetYAxis(double min, double max, System.Windows.Media.SolidColorBrush brush)
        {
            if (min == max)
            {
                min = min - Math.Abs(min / 2);
                max = max + Math.Abs(max / 2);
                if (min == 0)
                {
                    min = -5;
                    max = 5;
                }
            }
            // Quarter steps. Example: 0 to 8 gives 0.0, 2.0, 4.0, 6.0, 8.0.
            double step = (max - min) / 4;

            ChannelProfilePage.textblock_yLow.Text = min.ToString("0.0");
            ChannelProfilePage.textblock_yHigh.Text = max.ToString("0.0");

            double y1, y2, y3;
            y1 = min + step;
            y2 = min + 2 * step;
            y3 = min + 3 * step;

            ChannelProfilePage.textblock_y1.Text = y1.ToString("0.0");
            ChannelProfilePage.textblock_y2.Text = y2.ToString("0.0");
            ChannelProfilePage.textblock_y3.Text = y3.ToString("0.0");

            ChannelProfilePage.textblock_yLow.Foreground = brush;
            ChannelProfilePage.textblock_y1.Foreground = brush;
            ChannelProfilePage.textblock_y2.Foreground = brush;
            ChannelProfilePage.textblock_y3.Foreground = brush;
            ChannelProfilePage.textblock_yHigh.Foreground = brush;
        }
        /// <summary>
        /// Writes ten X labels in ninth steps from min to max; 0 to 4.5 gives 0.0, 0.5 and so on up
        /// to 4.5. The first label is always white. When min equals max, only that label shows; the
        /// other nine turn transparent and keep their old text.
        /// </summary>
        public void SetXAxis(double min, double max, System.Windows.Media.SolidColorBrush brush)
        {
            double step = (max - min) / 9;

            ChannelProfilePage.textblock_x0.Text = min.ToString("0.0");
            ChannelProfilePage.textblock_x0.Foreground = System.Windows.Media.Brushes.White;

            if (min != max)
            {
                ChannelProfilePage.textblock_x9.Text = max.ToString("0.0");

                double x1 = min + step;
                double x2 = min + 2 * step;
                double x3 = min + 3 * step;
                double x4 = min + 4 * step;
                double x5 = min + 5 * step;
                double x6 = min + 6 * step;
                double x7 = min + 7 * step;
                double x8 = min + 8 * step;

                ChannelProfilePage.textblock_x1.Text = x1.ToString("0.0");
                ChannelProfilePage.textblock_x2.Text = x2.ToString("0.0");
                ChannelProfilePage.textblock_x3.Text = x3.ToString("0.0");
                ChannelProfilePage.textblock_x4.Text = x4.ToString("0.0");
                ChannelProfilePage.textblock_x5.Text = x5.ToString("0.0");
                ChannelProfilePage.textblock_x6.Text = x6.ToString("0.0");
                ChannelProfilePage.textblock_x7.Text = x7.ToString("0.0");
                ChannelProfilePage.textblock_x8.Text = x8.ToString("0.0");

                ChannelProfilePage.textblock_x1.Foreground = brush;
                ChannelProfilePage.textblock_x2.Foreground = brush;
                ChannelProfilePage.textblock_x3.Foreground = brush;
                ChannelProfilePage.textblock_x4.Foreground = brush;
                ChannelProfilePage.textblock_x5.Foreground = brush;
                ChannelProfilePage.textblock_x6.Foreground = brush;
                ChannelProfilePage.textblock_x7.Foreground = brush;
                ChannelProfilePage.textblock_x8.Foreground = brush;
                ChannelProfilePage.textblock_x9.Foreground = brush;
            }
            else
            {
                ChannelProfilePage.textblock_x1.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x2.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x3.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x4.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x5.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x6.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x7.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x8.Foreground = System.Windows.Media.Brushes.Transparent;
                ChannelProfilePage.textblock_x9.Foreground = System.Windows.Media.Brushes.Transparent;
            }
        }
        /// <summary>
        /// Resets the X axis to one white "0.0" label and hides every other X and Y label by making
        /// its text transparent. Label texts other than x0 are left as they were.
        /// </summary>
        public void ClearAxes()
        {
            ChannelProfilePage.textblock_x0.Text = "0.0";
            ChannelProfilePage.textblock_x0.Foreground = System.Windows.Media.Brushes.White;

            ChannelProfilePage.textblock_x1.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x2.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x3.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x4.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x5.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x6.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x7.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x8.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_x9.Foreground = System.Windows.Media.Brushes.Transparent;

            ChannelProfilePage.textblock_yLow.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_y1.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_y2.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_y3.Foreground = System.Windows.Media.Brushes.Transparent;
            ChannelProfilePage.textblock_yHigh.Foreground = System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// Returns the largest X and the largest Y, each found on its own, so the result is usually
        /// not one of the points. Both start from -2000000, which is what an empty collection
        /// returns.
        /// </summary>
        private Point FindMaxPoint(System.Windows.Media.PointCollection pointCollection)
        {
            System.Windows.Point maxPoint = new System.Windows.Point();

            maxPoint.X = -1 * 2000000;
            maxPoint.Y = -1 * 2000000;

            foreach (System.Windows.Point point in pointCollection)
            {
                if (point.X >= maxPoint.X)
                {
                    maxPoint.X = point.X;
                }
                if (point.Y >= maxPoint.Y)
                {
                    maxPoint.Y = point.Y;
                }
            }
            return maxPoint;
        }
        /// <summary>
        /// Mirror of FindMaxPoint: smallest X and smallest Y on their own, starting from 2000000,
        /// which an empty collection returns unchanged.
        /// </summary>
        private Point FindMinPoint(System.Windows.Media.PointCollection pointCollection)
        {
            System.Windows.Point minPoint = new System.Windows.Point();

            minPoint.X = 2000000;
            minPoint.Y = 2000000;

            foreach (System.Windows.Point point in pointCollection)
            {
                if (point.X <= minPoint.X)
                {
                    minPoint.X = point.X;
                }
                if (point.Y <= minPoint.Y)
                {
                    minPoint.Y = point.Y;
                }
            }

            return minPoint;
        }
        /// <summary>
        /// Redraws only the markers of the profile canvas, or the whole k-factor chart, from the
        /// current tables. Nothing happens while a table holds no more children than its fixed
        /// fields.
        /// </summary>
        public void Redraw(System.Windows.Controls.Canvas canvas, bool clearIntersection)
        {
            if (canvas == ChannelProfilePage.canvas_profileLine)
            {
                if (ChannelProfilePage.stackpanel_coordinates.Children.Count > ChannelProfilePage.FixedTableFieldsNum)
                {
                    PointCollection pointCollection = GetPointCollection(ChannelProfilePage.stackpanel_coordinates, canvas,
                        clearIntersection);

                    // Uses the same flip and stretch as DrawStraightLines, so these markers line
                    // up with that polyline.
                    pointCollection = ToCanvasCoordinateSystem(pointCollection, canvas);

                    System.Windows.Point canvasMinPoint = FindMinPoint(pointCollection);
                    System.Windows.Point canvasMaxPoint = FindMaxPoint(pointCollection);

                    pointCollection = StretchToCanvas(pointCollection, canvasMinPoint, canvasMaxPoint);

                    for (int i = 0; i < pointCollection.Count; i++)
                    {
                        DrawPoint(pointCollection[i].X, pointCollection[i].Y, System.Windows.Media.Brushes.Green,
                            ChannelProfilePage.canvas_profileLine, i);
                    }
                }
            }
            else
            {
                if (ChannelProfilePage.stackpanel_kFactor.Children.Count > ChannelProfilePage.FixedTableFieldsNum)
                {
                    PointCollection pointCollection = GetPointCollection(ChannelProfilePage.stackpanel_kFactor, canvas,
                        clearIntersection);
                    
                    // DrawLines reads the table again, clears the canvas and draws the line with
                    // its own markers. The loop then adds markers at the points mapped from this
                    // earlier read.
                    pointCollection = kFactorCanvasPointCollection(pointCollection);
                    ClearCanvas(ChannelProfilePage.canvas_kFactor, clearIntersection);
                    DrawLines(ChannelProfilePage.stackpanel_kFactor);
                    for (int i = 0; i < pointCollection.Count; i++)
                    {
                        DrawPoint(pointCollection[i].X, pointCollection[i].Y, System.Windows.Media.Brushes.Green, canvas, i);
                    }
                }
            }
        }
        /// <summary>
        /// The horizontal part of DrawSensor on its own: moves the sensor and the arrow for
        /// xOffset, and returns true when xOffset lies strictly between xMin and xMax. Here the
        /// in-range case always restores normal colours and clears the warning, and the sensor's
        /// top is never touched. Returns false without changes when xMin is not 0 or nPoints is
        /// below 2.
        /// </summary>
        public bool CheckSensorXOffset(double xMin, double xMax, double xOffset, int nPoints)
        {
            if (CheckxMin(xMin) && (nPoints > 1))
            {
    
                if (xOffset <= xMin)
                {
                    // Colors
                    ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                    ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                    ChannelProfilePage.textblock_warning.Text = "Warning: Sensor xOffset outside of channel bounds.";

                    // Sensor
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, -ChannelProfilePage.canvas_sensor.Width);

                    // Arrow and text
                    ChannelProfilePage.line_xOffset.Width = 0;
                    ChannelProfilePage.line_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    ChannelProfilePage.line_xOffsetDashed.X2 = ChannelProfilePage.canvas_sensorXOffset.Width;
                    // канвас прерывистой линии
                    ChannelProfilePage.canvas_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    Canvas.SetLeft(ChannelProfilePage.canvas_xOffsetDashed, 0);
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, -ChannelProfilePage.path_rightArrow.Width);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Hidden;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Hidden;

                    return false;
                }
                else if (xOffset >= xMax)
                {
                    // Colors
                    ChannelProfilePage.rectangle_sensor1.Fill = WarningBrush;
                    ChannelProfilePage.rectangle_sensor2.Fill = WarningBrush;
                    ChannelProfilePage.textblock_warning.Text = "Warning: Sensor xOffset outside of channel bounds.";

                    // Sensor
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, ChannelProfilePage.canvas_sensorXOffset.Width);

                    // Arrow and text
                    ChannelProfilePage.line_xOffsetDashed.Width = 0;
                    ChannelProfilePage.canvas_xOffsetDashed.Width = 0;
                    ChannelProfilePage.line_xOffset.Width = ChannelProfilePage.canvas_sensorXOffset.Width;
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, ChannelProfilePage.canvas_sensorXOffset.Width - ChannelProfilePage.path_rightArrow.Width);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffset, ChannelProfilePage.line_xOffset.Width / 2);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffsetUnit2, ChannelProfilePage.line_xOffset.Width / 2 + ChannelProfilePage.textblock_xOffset.Width + 5);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Visible;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Visible;

                    return false;
                }
                else
                {
                    // Color
                    ChannelProfilePage.rectangle_sensor1.Fill = NormalBrush;
                    ChannelProfilePage.rectangle_sensor2.Fill = NormalBrush;
                    ChannelProfilePage.textblock_warning.Text = "";

                    double left = ChannelProfilePage.canvas_profileLine.Width * (xOffset - xMin) / (xMax - xMin);
                    Canvas.SetLeft(ChannelProfilePage.canvas_sensor, left - ChannelProfilePage.canvas_sensor.Width / 2);

                    ChannelProfilePage.line_xOffset.Width = left;
                    double dashedLeft = ChannelProfilePage.line_xOffset.Width + ChannelProfilePage.canvas_sensor.Width / 2;
                    Canvas.SetLeft(ChannelProfilePage.canvas_xOffsetDashed, dashedLeft);
                    ChannelProfilePage.canvas_xOffsetDashed.Width = ChannelProfilePage.canvas_sensorXOffset.Width - dashedLeft;
                    // line in a dashed canvas
                    ChannelProfilePage.line_xOffsetDashed.Width = ChannelProfilePage.canvas_xOffsetDashed.Width;
                    ChannelProfilePage.line_xOffsetDashed.X2 = ChannelProfilePage.canvas_xOffsetDashed.Width;
                    Canvas.SetLeft(ChannelProfilePage.path_rightArrow, ChannelProfilePage.line_xOffset.Width - ChannelProfilePage.path_rightArrow.Width);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffset, ChannelProfilePage.line_xOffset.Width / 2 - ChannelProfilePage.canvas_sensor.Width / 2);
                    Canvas.SetLeft(ChannelProfilePage.textblock_xOffsetUnit2, ChannelProfilePage.line_xOffset.Width / 2 + ChannelProfilePage.textblock_xOffset.Width + 5 - ChannelProfilePage.canvas_sensor.Width / 2);

                    ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Visible;
                    ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Visible;

                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when both offset boxes hold any text; the text is not parsed here. On false it
        /// writes the "position not set" warning.
        /// </summary>
        private bool CheckIfOffsetFilled()
        {
            if(ChannelProfilePage.textbox_xOffset.Text == "" || ChannelProfilePage.textbox_yOffset.Text == "")
            {
                ChannelProfilePage.textblock_warning.Text = "Warning: Sensor position not set.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Lays out the sensor and the offset arrow across canvas_sensorXOffset with normal colours
        /// and no bounds checks. The sensor's left edge, not its centre, goes to the mapped X, and
        /// the mapping uses the offset strip's width. Example: strip 600 wide, range 0 to 10,
        /// xOffset 4 gives left 240.
        /// </summary>
        public void InitXOffsetCanvas(double xOffset, double xMin, double xMax)
        {
            // Color
            ChannelProfilePage.rectangle_sensor1.Fill = NormalBrush;
            ChannelProfilePage.rectangle_sensor2.Fill = NormalBrush;
            ChannelProfilePage.textblock_warning.Text = "";

            double left = ChannelProfilePage.canvas_sensorXOffset.Width * (xOffset - xMin) / (xMax - xMin);
            Canvas.SetLeft(ChannelProfilePage.canvas_sensor, left);

            ChannelProfilePage.line_xOffset.Width = left;
            // The strip width left over after the sensor, the solid line and the arrow, plus a
            // fixed 23 pixels. It is clamped at 0, so a sensor far enough right gets no dashed
            // line.
            double dashedLineWidth = ChannelProfilePage.canvas_sensorXOffset.Width - ChannelProfilePage.canvas_sensor.Width
                - ChannelProfilePage.line_xOffset.Width - ChannelProfilePage.path_rightArrow.Width + 23;
            
            if (dashedLineWidth < 0)
            {
                dashedLineWidth = 0;
            }
            // The dashed line is then right-aligned inside canvas_xOffsetDashed: its left is set
            // to that canvas's width minus the line's width.
            ChannelProfilePage.line_xOffsetDashed.Width = dashedLineWidth;
            // дополнительная канвас для прерывистой линии
            Canvas.SetLeft(ChannelProfilePage.line_xOffsetDashed, 
                ChannelProfilePage.canvas_xOffsetDashed.Width    
                - ChannelProfilePage.line_xOffsetDashed.Width
                );
            Canvas.SetLeft(ChannelProfilePage.path_rightArrow, ChannelProfilePage.line_xOffset.Width - ChannelProfilePage.path_rightArrow.Width);
            
            Canvas.SetLeft(ChannelProfilePage.textblock_xOffset, ChannelProfilePage.line_xOffset.Width / 2);
            Canvas.SetLeft(ChannelProfilePage.textblock_xOffsetUnit2, ChannelProfilePage.line_xOffset.Width / 2 + ChannelProfilePage.textblock_xOffset.Width + 5);

            ChannelProfilePage.textblock_xOffset.Visibility = Visibility.Visible;
            ChannelProfilePage.textblock_xOffsetUnit2.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// True only for exactly 0; any other value writes the xMin warning. A true result leaves
        /// the warning text alone, so an older message survives.
        /// </summary>
        public bool CheckxMin(double xMin)
        {
            if (xMin != 0)
            {
                ChannelProfilePage.textblock_warning.Text = "Warning: xMin should be equal to zero!";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sizes the vertical distance line, its dashed extension, end mark, arrow and label from
        /// the page's yLow and yHigh, using fixed pixel values. The cases are tried in order: yLow
        /// exactly 0, yLow above 0, yHigh below 0, and otherwise a range that crosses 0.
        /// </summary>
        public void SetYOffsetCanvas()
        {
            double lineHeight;
            if (ChannelProfilePage.yLow == 0)
            {
                lineHeight = 645;
                ChannelProfilePage.line_distance.Height = lineHeight;
                ChannelProfilePage.line_distanceDashed.Height = 705;
                Canvas.SetTop(ChannelProfilePage.path_distanceEndLine, 705);
                Canvas.SetTop(ChannelProfilePage.path_distanceArrow, 695);
                // The label's top uses half its ActualWidth, which stays 0 until WPF has measured
                // and laid out the text block.
                Canvas.SetTop(ChannelProfilePage.textblock_distance, 352 + ChannelProfilePage.textblock_distance.ActualWidth / 2);
            }
            else if (ChannelProfilePage.yLow > 0)
            {
                lineHeight = 585;
                ChannelProfilePage.line_distance.Height = lineHeight;
                ChannelProfilePage.line_distanceDashed.Height = 705;
                Canvas.SetTop(ChannelProfilePage.path_distanceEndLine, 705);
                Canvas.SetTop(ChannelProfilePage.path_distanceArrow, 695);
                Canvas.SetTop(ChannelProfilePage.textblock_distance, 352 + ChannelProfilePage.textblock_distance.ActualWidth / 2);
            }
            else if (ChannelProfilePage.yHigh < 0)
            {
                lineHeight = 0;
                ChannelProfilePage.line_distance.Height = lineHeight;
                ChannelProfilePage.line_distanceDashed.Height = lineHeight + 30;
                Canvas.SetTop(ChannelProfilePage.path_distanceEndLine, lineHeight + 30);
                Canvas.SetTop(ChannelProfilePage.path_distanceArrow, lineHeight + 30 - 10);
                Canvas.SetTop(ChannelProfilePage.textblock_distance, (lineHeight + 30) / 2 + ChannelProfilePage.textblock_distance.ActualWidth / 2);
                
            }
            else
            {
                // The solid line gets the share of 645 pixels taken by the part of the range above
                // 0: 645 * yHigh / (yHigh - yLow). Example: yLow -2, yHigh 6 gives 645 * 6 / 8 =
                // 483.75, and the dashed line is 60 pixels longer.
                lineHeight = -645 * ChannelProfilePage.yHigh / (ChannelProfilePage.yLow - ChannelProfilePage.yHigh);
                ChannelProfilePage.line_distance.Height = lineHeight;
                ChannelProfilePage.line_distanceDashed.Height = lineHeight + 60;
                Canvas.SetTop(ChannelProfilePage.path_distanceEndLine, lineHeight + 60);
                Canvas.SetTop(ChannelProfilePage.path_distanceArrow, lineHeight + 60 - 10);
                Canvas.SetTop(ChannelProfilePage.textblock_distance, (lineHeight + 60) / 2 + ChannelProfilePage.textblock_distance.ActualWidth / 2);
            }


        }
    }
}

/*
 * Finds where a water level meets a channel profile built from straight and cubic Bezier segments,
 * and draws the wet part as WPF shapes on a canvas. It also computes the wetted area, either from
 * those shapes or from formulas. GetIntersectionPoint, CalculateYOffset and FindYIntersect share
 * one method: expand a Bezier coordinate into a cubic in t, take the first real root strictly
 * inside (0,1), and evaluate the other coordinate there. DrawIntersection appends polygons, lines
 * and clipped paths to the canvas it is given. CalculateIntersectionArea later reads the Polygon
 * children of a canvas back into world units through FromCanvasCoordinateSystem.
 * CircleAndLineIntersection and CombinedGeometryArea compute areas for a circular bottom and for a
 * circle with a trapezoid on top.
 */
namespace ChannelProfileConfig
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using MathNet.Numerics.RootFinding;

    public static class Intersection
    {

        /// <summary>
        /// Chooses the branch DrawIntersection takes. triagnle is used when the level crosses the
        /// segment or touches one of its endpoints. rectangle is used when there is no crossing.
        /// none draws nothing.
        /// </summary>
        private enum ShapeEnum
        {

            triagnle = 0,
            rectangle = 1,
            none = 2
        }

        /// <summary>
        /// Intersects the straight line through the two points with the horizontal line y = level.
        /// Only startPoint.Y and the two X values feed the slope, and endPoint.Y is read once for
        /// it. Example: start (0,0), end (2,4) gives slope 2, and level 2 gives x = (2 − 0 + 2·0)/2
        /// = 1.
        /// </summary>
        public static void IntersectionOfTwoLines(Point startPoint, Point endPoint, double level, out Point intersectionPoint)
        {
            intersectionPoint = new Point();
            // The result always lies on the level, so only X has to be solved.
            intersectionPoint.Y = level;
            double x1 = startPoint.X, y1 = startPoint.Y;
            double x2 = endPoint.X;

            double slope = (endPoint.Y - y1) / (x2 - x1);
            // A zero slope means the segment is parallel to the level, so there is no single
            // crossing. X is set to NaN to mark that.
            if (slope == 0)
            {
                intersectionPoint.X = double.NaN;
            }
            else
            {
                // This is y − y1 = slope·(x − x1) solved for x with y = level.
                intersectionPoint.X = (level - y1 + slope * x1) / slope;
            }
        }

        public static void FillIntersection(Point startPoint, Point endPoint, Point intersectionPoint, double level, SolidColorBrush IntersectionBrush)
        {
            Rectangle rect = new Rectangle();
            Polygon poly = new Polygon();
            // A NaN X is the no-crossing mark set by IntersectionOfTwoLines.
            if (double.IsNaN(intersectionPoint.X))
            {
                // Canvas Y grows downward. A level smaller than startPoint.Y lies above the
                // segment on screen, so the rectangle spans from the level down to the segment.
                if (level < startPoint.Y)
                {
                    rect.Height = startPoint.Y - level;
                    rect.Width = Math.Abs(endPoint.X - startPoint.X);
                    Canvas.SetTop(rect, level);
                    // Left is the smaller of the two X values, and Width is their absolute
                    // difference, so the rectangle covers the segment in either direction.
                    if (startPoint.X <= endPoint.X)
                    {
                        Canvas.SetLeft(rect, startPoint.X);
                    }
                    else
                    {
                        Canvas.SetLeft(rect, endPoint.X);
                    }
                    rect.Fill = IntersectionBrush;
                }
            }
            else
            {
                PointCollection pointColl = new PointCollection();
            }
        }

        /// <summary>
        /// Solves Y(t) = level for the cubic Bezier with control points points[0..3] and returns
        /// the X of that crossing, with Y set to level. It also returns the curve point at t = 0.5.
        /// When no root lies strictly inside (0,1), the intersection X is NaN.
        /// </summary>
        public static void GetIntersectionPoint(Point[] points, double level, out Point intersectionPoint, out Point middlePoint)
        {
            double p0Y = points[0].Y, p1Y = points[1].Y, p2Y = points[2].Y, p3Y = points[3].Y;
            double p0X = points[0].X, p1X = points[1].X, p2X = points[2].X, p3X = points[3].X;
            // These are the power-basis coefficients of (1−t)³P0 + 3(1−t)²tP1 + 3(1−t)t²P2 + t³P3
            // minus the level. Example: control Y values 0, 0, 3, 3 give a = −6, b = 9, c = 0.
            // With level 1.5, d = −1.5, and t = 0.5 solves −6t³ + 9t² − 1.5 = 0.
            double a = -p0Y + 3 * p1Y - 3 * p2Y + p3Y;
            double b = 3 * p0Y - 6 * p1Y + 3 * p2Y;
            double c = -3 * p0Y + 3 * p1Y;
            double d = p0Y - level;
            // Dividing b, c and d by a turns a·t³+b·t²+c·t+d into monic form; RealRoots takes its
            // coefficients lowest power first (constant, linear, quadratic). When a is zero, as
            // for a symmetric curve whose control Y values make the cubic term cancel, the
            // lower-degree equation is solved instead.
            var result = a != 0 ? Cubic.RealRoots(d / a, c / a, b / a) : QuadraticRealRoots(b, c, d);
            double t = 0;
            // The first root strictly inside (0,1) wins, checked in the order Item1, Item2, Item3.
            // NaN roots fail both comparisons. Roots of exactly 0 or 1 are excluded, so a level
            // that passes exactly through P0 or P3 yields NaN.
            if (result.Item1 < 1 && result.Item1 > 0)
            {
                t = result.Item1;
            }
            else if (result.Item2 < 1 && result.Item2 > 0)
            {
                t = result.Item2;
            }
            else if (result.Item3 < 1 && result.Item3 > 0)
            {
                t = result.Item3;
            }
            else
            {
                t = double.NaN;
            }

            // These are the Bernstein weights at t. A NaN t makes the X coordinate NaN as well.
            double mt = 1 - t, mt2 = mt * mt, mt3 = mt2 * mt;
            double t2 = t * t, t3 = t2 * t;
            double x = mt3 * p0X + 3 * mt2 * t * p1X + 3 * mt * t2 * p2X + t3 * p3X;
            intersectionPoint = new Point();
            intersectionPoint.X = x;
            intersectionPoint.Y = level;

            // At t = 0.5 the weights are 1/8, 3/8, 3/8 and 1/8. With control Y values 0, 0, 3, 3
            // this gives yMiddle = (0 + 0 + 9 + 3)/8 = 1.5.
            t = 0.5;
            mt = 1 - t; mt2 = mt * mt; mt3 = mt2 * mt;
            t2 = t * t; t3 = t2 * t;
            double xMiddle = mt3 * p0X + 3 * mt2 * t * p1X + 3 * mt * t2 * p2X + t3 * p3X;
            double yMiddle = mt3 * p0Y + 3 * mt2 * t * p1Y + 3 * mt * t2 * p2Y + t3 * p3Y;
            middlePoint = new Point();
            middlePoint.X = xMiddle;
            middlePoint.Y = yMiddle;
        }

        /// <summary>
        /// Real roots of b·t² + c·t + d = 0 in the form RealRoots gives, for a curve whose cubic
        /// term is zero; a missing root is NaN, and b = 0 leaves the linear root.
        /// </summary>
        private static (double, double, double) QuadraticRealRoots(double b, double c, double d)
        {
            // With no quadratic term the equation is c·t + d = 0.
            if (b == 0)
            {
                return (-d / c, double.NaN, double.NaN);
            }
            // A negative discriminant makes the square root NaN, and both roots then fail the
            // (0,1) check in the callers. Example: b = 1, c = −1, d = 0.21 gives a root term of
            // 0.4 and the roots 0.7 and 0.3.
            double root = Math.Sqrt(c * c - 4 * b * d);
            return ((-c + root) / (2 * b), (-c - root) / (2 * b), double.NaN);
        }

        /// <summary>
        /// Shades the water below the level for one profile segment. segmentPoints holds at least
        /// four points; only the first four are read. A NaN p2.X marks a
        /// level with no crossing, and p2.Y then decides the case. Every shape is appended to
        /// canvasProfileLine.Children, so the caller must clear earlier shapes or they pile up.
        /// </summary>
        public static void DrawIntersection(Point[] segmentPoints, double level, Canvas canvasProfileLine, Canvas canvasLevelMark, Geometry geometry, SolidColorBrush IntersectionBrush)
        {
            // This stays none only when the no-crossing branch finds both endpoints above the
            // level.
            ShapeEnum shapeEnum = ShapeEnum.none;
            // The level is filled with IntersectionBrush. tlToColor strokes the level line, and
            // toFillColor fills the cut-out paths.
            SolidColorBrush fillColor = IntersectionBrush;
            SolidColorBrush tlToColor = new SolidColorBrush(Color.FromArgb(255, 0, 200, 0));
            SolidColorBrush toFillColor = new SolidColorBrush(Color.FromArgb(255, 21, 38, 67));
            // p2 is the crossing with the level; its X is NaN when there is none. p0, p1 and p3
            // are the other points the shapes are built from. Because Point is a struct, changes
            // to p2 below do not reach the array.
            Point p0 = segmentPoints[0]; Point p1 = segmentPoints[1]; Point p2 = segmentPoints[2]; Point p3 = segmentPoints[3];

            RectangleGeometry rg = new RectangleGeometry();
            double height;
            Polygon poly = new Polygon();
            System.Windows.Shapes.Line line = new System.Windows.Shapes.Line();
            bool SinglePoint = false;

            // With no crossing the default is a rectangle. If p2.Y equals an endpoint's Y, the
            // level touches that endpoint, and p2 is moved onto it to draw a triangle. The p1 test
            // runs second, so p1 wins when both match.
            if (double.IsNaN(p2.X))
            { 
                shapeEnum = ShapeEnum.rectangle;
                if (p2.Y == p0.Y)
                {
                    shapeEnum = ShapeEnum.triagnle;
                    p2.X = p0.X;
                    SinglePoint = true;
                }
                if (p2.Y == p1.Y)
                {
                    shapeEnum = ShapeEnum.triagnle;
                    p2.X = p1.X;
                    SinglePoint = true;
                }
                // Smaller Y is higher on a WPF canvas. With both endpoints above the level, the
                // segment is dry and the earlier choice is overridden.
                if (p1.Y < level && p0.Y < level)
                {
                    shapeEnum = ShapeEnum.none;
                }
            }
            else
            {
                shapeEnum = ShapeEnum.triagnle;
            }
            if (shapeEnum == ShapeEnum.triagnle)
            {
                Point fromPoint = new Point();
                PointCollection pColl = new PointCollection();
                Point toPoint = new Point();
                Point lastPoint = new Point();
                // fromPoint is whichever of p0 and p1 lies lower on the canvas (larger Y). On a
                // tie p0 is used.
                if (p1.Y > p0.Y)
                {
                    fromPoint = p1;
                }
                else
                {
                    fromPoint = p0;
                }

                // toPoint is the lower of p2 and p3, with ties going to p2. height is its distance
                // above the canvas bottom and is checked before the curved clip is built.
                if (p2.Y >= p3.Y)
                {
                    height = canvasProfileLine.Height - p2.Y;
                    toPoint = p2;
                }
                else
                {
                    // When p3 lies below the crossing, extra pieces fill the space under the level
                    // between them. The first is the right triangle p2, p3, (p3.X, p2.Y), whose
                    // vertical leg runs from point 1 to point 2. That layout is one of the
                    // triangle layouts CalculateIntersectionArea measures.
                    height = canvasProfileLine.Height - p3.Y;
                    toPoint = p3;
                    Polygon poly2 = new Polygon();
                    Point pp0 = new Point();
                    Point pp1 = new Point();
                    Point pp2 = new Point();
                    PointCollection pc = new PointCollection();
                    pp0 = p2;
                    pp1 = p3;
                    pp2.X = p3.X;
                    pp2.Y = p2.Y;
                    pc.Add(pp0);
                    pc.Add(pp1);
                    pc.Add(pp2);
                    poly2.Points = pc;
                    poly2.Fill = fillColor;
                    poly2.Stroke = Brushes.Transparent;
                    poly2.StrokeThickness = 2;
                    canvasProfileLine.Children.Add(poly2);
                    // When the level only touches an endpoint, a 2-wide outline of that triangle
                    // is subtracted from the passed geometry. The rest of the geometry is filled
                    // with toFillColor.
                    if (SinglePoint)
                    {
                        Pen myPen = new Pen(System.Windows.Media.Brushes.White, 2);
                        // The geometry is built from the points, because the polygon's
                        // RenderedGeometry stays empty until layout.
                        PathGeometry widened = new PathGeometry(new[] { new PathFigure(pp0, new[] { new PolyLineSegment(new[] { pp1, pp2 }, true) }, true) }).GetWidenedPathGeometry(myPen);
                        CombinedGeometry combinedGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, geometry, widened);
                        Path cutedArea = new Path();
                        cutedArea.Data = combinedGeometry;
                        cutedArea.Fill = toFillColor;
                        cutedArea.Stroke = Brushes.Transparent;
                        cutedArea.StrokeThickness = 0;
                        canvasProfileLine.Children.Add(cutedArea);
                    }
                    // This rectangle has corners p3, (p3.X, p2.Y), (fromPoint.X, p2.Y) and
                    // (fromPoint.X, p3.Y). Points 0 and 2 are opposite, as
                    // CalculateIntersectionArea's rectangle rule requires. Its width is
                    // |fromPoint.X − p3.X| and its height is |p3.Y − p2.Y|.
                    Polygon poly1 = new Polygon();
                    Point pP0 = new Point();
                    Point pP1 = new Point();
                    Point pP2 = new Point();
                    Point pP3 = new Point();
                    PointCollection pCol = new PointCollection();
                    pP0 = p3;
                    pP1.X = p3.X;
                    pP1.Y = p2.Y;
                    pP2.X = fromPoint.X;
                    pP2.Y = p2.Y;
                    pP3.X = fromPoint.X;
                    pP3.Y = p3.Y;
                    pCol.Add(pP0);
                    pCol.Add(pP1);
                    pCol.Add(pP2);
                    pCol.Add(pP3);
                    poly1.Points = pCol;
                    poly1.Fill = fillColor;
                    poly1.Stroke = fillColor;
                    poly1.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly1);
                }

                // The main triangle is fromPoint, toPoint, (fromPoint.X, toPoint.Y). Its right
                // angle is at the third point, and the vertical leg runs from point 0 to point 2,
                // so the area code measures it as half of width times height.
                lastPoint.X = fromPoint.X;
                lastPoint.Y = toPoint.Y;
                pColl.Add(fromPoint);
                pColl.Add(toPoint);
                pColl.Add(lastPoint);
                poly.Points = pColl;
                poly.Fill = fillColor;
                poly.Stroke = fillColor;
                poly.StrokeThickness = 1;
                canvasProfileLine.Children.Add(poly);
                // The level line runs horizontally from the crossing to the X of fromPoint, along
                // the crossing's Y.
                line.X1 = p2.X;
                line.Y1 = p2.Y;
                line.X2 = lastPoint.X;
                line.Y2 = p2.Y;
                line.Stroke = tlToColor;
                line.StrokeThickness = 1;
                canvasProfileLine.Children.Add(line);
                canvasLevelMark.Visibility = System.Windows.Visibility.Visible;
                // Top = level − Height + 10 puts the mark's bottom edge 10 units below the level
                // line. The flat-segment case uses −10 instead.
                Canvas.SetTop(canvasLevelMark, level - canvasLevelMark.Height + 10);

                // The negated test also catches a NaN height. A zero-width rectangle makes the
                // intersection below empty, so no curved fill is drawn.
                if (!(height > 0))
                {
                    rg.Rect = new Rect(0, level, 0, level);
                }
                else
                {
                    // This is the bounding box of fromPoint and toPoint with non-negative sides.
                    // Example: from (10,50) and to (30,40) give X 10, width 20, Y 40, height 10.
                    double X; double width; double Y; double height_;
                    if (fromPoint.X < toPoint.X)
                    {
                        X = fromPoint.X;
                        width = toPoint.X - X;
                    }
                    else
                    {
                        X = toPoint.X;
                        width = fromPoint.X - X;
                    }

                    if (fromPoint.Y < toPoint.Y)
                    {
                        Y = fromPoint.Y;
                        height_ = toPoint.Y - Y;
                    }
                    else
                    {
                        Y = toPoint.Y;
                        height_ = fromPoint.Y - Y;
                    }
                    rg.Rect = new Rect(X, Y, width, height_);
                }
                // The box itself is added as an invisible Path. Since it is not a Polygon,
                // CalculateIntersectionArea skips it.
                Path p = new Path();
                p.Fill = Brushes.Transparent;
                p.Stroke = Brushes.Transparent;
                p.StrokeThickness = 0.5;
                p.Data = rg;
                canvasProfileLine.Children.Add(p);
                // The passed geometry clipped to the box is filled, so the wet area follows the
                // curve where the straight polygons do not. Being a Path, it is not counted in the
                // polygon area.
                CombinedGeometry crg = new CombinedGeometry(GeometryCombineMode.Intersect, geometry, rg);
                Path s = new Path();
                s.Data = crg;
                s.Fill = fillColor;
                s.Stroke = fillColor;
                s.StrokeThickness = 0.5;

                canvasProfileLine.Children.Add(s);
            }
            else if (shapeEnum == ShapeEnum.rectangle)
            {
                // For a flat segment the wet part is the rectangle between the segment and the
                // level. Its corners run p0, p1, (p1.X, level), (p0.X, level), so points 0 and 2
                // are opposite corners for the area code.
                if (p0.Y == p1.Y)
                {
                    Polygon poly2 = new Polygon();
                    Point pp0 = new Point();
                    Point pp1 = new Point();
                    Point pp2 = new Point();
                    Point pp3 = new Point();
                    PointCollection pc = new PointCollection();
                    pp0 = p0;
                    pp1 = p1;
                    pp2.X = p1.X;
                    pp2.Y = level;
                    pp3.X = p0.X;
                    pp3.Y = level;
                    pc.Add(pp0);
                    pc.Add(pp1);
                    pc.Add(pp2);
                    pc.Add(pp3);
                    poly2.Points = pc;
                    poly2.Fill = fillColor;
                    poly2.Stroke = fillColor;
                    poly2.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly2);
                    line.X1 = pp2.X;
                    line.Y1 = pp2.Y;
                    line.X2 = pp3.X;
                    line.Y2 = pp3.Y;
                    line.Stroke = tlToColor;
                    line.StrokeThickness = 1;
                    canvasProfileLine.Children.Add(line);
                    canvasLevelMark.Visibility = System.Windows.Visibility.Visible;
                    Canvas.SetTop(canvasLevelMark, level - canvasLevelMark.Height - 10);
                }
                else
                {
                    // For a sloped segment with no crossing, poly0 fills from the level down to
                    // the higher endpoint (smaller Y) across the segment's X span. Example: p0
                    // (0,80), p1 (20,60) and level 40 give corners (0,40), (20,40), (20,60),
                    // (0,60), with dp0 = p0 and dp1 = p1.
                    Polygon poly0 = new Polygon();
                    Point pp0 = new Point();//p0
                    Point pp1 = new Point();//p1
                    Point pp2 = new Point();//onLevel
                    Point pp3 = new Point();//onLevel
                    PointCollection pc0 = new PointCollection();
                    Point dp0 = new Point();//big pY 
                    Point dp1 = new Point();//small
                    pp0.X = p0.X;
                    pp0.Y = level;
                    pp1.X = p1.X;
                    pp1.Y = level;
                    pp2.X = p1.X;
                    pp3.X = p0.X;
                    if (p0.Y > p1.Y)
                    {
                        pp2.Y = p1.Y;
                        pp3.Y = p1.Y;
                        dp0 = p0;
                        dp1 = p1;
                    }
                    else
                    {
                        pp2.Y = p0.Y;
                        pp3.Y = p0.Y;
                        dp0 = p1;
                        dp1 = p0;
                    }
                    pc0.Add(pp0);
                    pc0.Add(pp1);
                    pc0.Add(pp2);
                    pc0.Add(pp3);
                    poly0.Points = pc0;
                    poly0.Fill = fillColor;
                    poly0.Stroke = fillColor;
                    poly0.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly0);
                    line.X1 = pp0.X;
                    line.Y1 = pp0.Y;
                    line.X2 = pp1.X;
                    line.Y2 = pp1.Y;
                    line.Stroke = tlToColor;
                    line.StrokeThickness = 1;
                    canvasProfileLine.Children.Add(line);
                    canvasLevelMark.Visibility = System.Windows.Visibility.Visible;
                    Canvas.SetTop(canvasLevelMark, level - canvasLevelMark.Height + 10);

                    // This triangle is dp0, p3, (dp0.X, p3.Y), with its vertical leg at the lower
                    // endpoint's X.
                    Polygon poly1 = new Polygon();
                    PointCollection pc1 = new PointCollection();
                    Point pt2 = new Point();
                    Point pt3 = new Point();
                    Point p7 = new Point();
                    pt2 = dp0;
                    pt3 = p3;
                    p7.X = pt2.X;
                    p7.Y = pt3.Y;
                    pc1.Add(pt2);
                    pc1.Add(pt3);
                    pc1.Add(p7);
                    poly1.Points = pc1;
                    poly1.Fill = fillColor;
                    poly1.Stroke = fillColor;
                    poly1.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly1);

                    // After the reassignments below, p4 is dp0 and p6 is p3. Only these two are
                    // read for the clip box further on.
                    Point p4 = new Point();
                    Point p5 = new Point();
                    Point p6 = new Point();
                    p4 = pt2;
                    p5 = p7;
                    p6 = pt3; ;
                    Point p8 = new Point();
                    p8.X = pt3.X;
                    p8.Y = pt2.Y;
                    p4 = dp0;
                    p6 = p3;
                    p5.X = p4.X;
                    p5.Y = p6.Y;
                    p8.X = p6.X;
                    p8.Y = p4.Y;
                    // This rectangle spans from p3 to (dp0.X, dp1.Y), with those two points as
                    // points 0 and 2 of the collection.
                    Polygon poly2 = new Polygon();
                    PointCollection pc2 = new PointCollection();
                    Point pc20 = new Point();
                    Point pc21 = new Point();
                    Point pc22 = new Point();
                    Point pc23 = new Point();
                    pc20 = p3;
                    pc21.X = p3.X;
                    pc21.Y = dp1.Y;
                    pc22.X = dp0.X;
                    pc22.Y = dp1.Y;
                    pc23.X = dp0.X;
                    pc23.Y = p3.Y;
                    pc2.Add(pc20);
                    pc2.Add(pc21);
                    pc2.Add(pc22);
                    pc2.Add(pc23);
                    poly2.Points = pc2;
                    poly2.Fill = fillColor;
                    poly2.Stroke = fillColor;
                    poly2.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly2);

                    // This triangle is p3, dp1, (p3.X, dp1.Y). Its stroke is transparent, so only
                    // its fill shows.
                    Polygon poly3 = new Polygon();
                    PointCollection pc3 = new PointCollection();
                    Point pc30 = new Point();
                    Point pc31 = new Point();
                    Point pc32 = new Point();
                    pc30 = p3;
                    pc31 = dp1;
                    pc32.X = p3.X;
                    pc32.Y = dp1.Y;
                    pc3.Add(pc30);
                    pc3.Add(pc31);
                    pc3.Add(pc32);
                    poly3.Points = pc3;
                    poly3.Fill = fillColor;
                    poly3.Stroke = Brushes.Transparent;
                    poly3.StrokeThickness = 0.5;
                    canvasProfileLine.Children.Add(poly3);

                    // The triangle itself is cut out, built from its points, because the polygon's
                    // RenderedGeometry stays empty until layout.
                    PathGeometry triangle = new PathGeometry(new[] { new PathFigure(pc30, new[] { new PolyLineSegment(new[] { pc31, pc32 }, true) }, true) });
                    CombinedGeometry combinedGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, geometry, triangle);
                    Path cutedArea = new Path();
                    cutedArea.Data = combinedGeometry;
                    cutedArea.Fill = toFillColor;
                    cutedArea.Stroke = Brushes.Transparent;
                    cutedArea.StrokeThickness = 0;
                    canvasProfileLine.Children.Add(cutedArea);

                    // This is the box between dp0 and p3, ordered so X ≤ xEnd and Y ≤ yEnd. The
                    // passed geometry clipped to it is filled as the curved part.
                    double X = 0; double Y = 0; double yEnd = 0; double xEnd = 0;
                    if (p4.X < p6.X)
                    {
                        X = p4.X;
                        xEnd = p6.X;
                    }
                    else
                    {
                        X = p6.X;
                        xEnd = p4.X;
                    }

                    if (p4.Y < p6.Y)
                    {
                        Y = p4.Y;
                        yEnd = p6.Y;
                    }
                    else
                    {
                        Y = p6.Y;
                        yEnd = p4.Y;
                    }

                    double rectHeight = Math.Abs(Y - yEnd);
                    double rectWidth = Math.Abs(X - xEnd);

                    RectangleGeometry rg1 = new RectangleGeometry();
                    rg1.Rect = new Rect(X, Y, rectWidth, rectHeight);
                    CombinedGeometry crg = new CombinedGeometry(GeometryCombineMode.Intersect, geometry, rg1);
                    Path s = new Path();
                    s.Data = crg;
                    s.Fill = fillColor;
                    s.Stroke = fillColor;
                    s.StrokeThickness = 0;
                    canvasProfileLine.Children.Add(s);
                }

            }
        }

        /// <summary>
        /// Adds up the areas of the visible Polygon children, converted to world units. Three-point
        /// polygons are taken as right triangles with one vertical leg, and any other count as
        /// axis-aligned rectangles with opposite corners at points 0 and 2. Paths such as the
        /// curved clips are not counted. Polygons with fewer than three points would throw.
        /// </summary>
        public static void CalculateIntersectionArea(Canvas canvas, Point minPoint, Point maxPoint, out double intersectionArea)
        {
            intersectionArea = 0;

            // Each child is cast to FrameworkElement by the foreach.
            foreach (FrameworkElement element in canvas.Children)
            {
                // The exact type test means only plain Polygon instances count, and Hidden or
                // Collapsed ones are skipped.
                if (element.GetType() == typeof(Polygon) && element.Visibility == System.Windows.Visibility.Visible)
                {
                    Polygon polyArea = (Polygon)element;
                    double height; double width;
                    double triShapeArea = 0;
                    PointCollection pointeCollection = polyArea.Points;
                    // The conversion flips Y, but only absolute differences are taken, so that
                    // does not change the sign of any area.
                    pointeCollection = FromCanvasCoordinateSystem(canvas, pointeCollection, minPoint, maxPoint);
                    if (pointeCollection.Count == 3)
                    {
                        // Here the vertical leg runs from point 0 to point 1, so the base runs
                        // from point 0 to point 2. Example: (0,0), (0,3), (4,3) gives width 4,
                        // height 3 and area 6.
                        if (pointeCollection[0].X == pointeCollection[1].X)
                        {
                            width = Math.Abs(pointeCollection[0].X - pointeCollection[2].X);
                            height = Math.Abs(pointeCollection[0].Y - pointeCollection[1].Y);
                        }
                        else
                        {
                            // The vertical leg runs to point 2 from point 0 or from point 1.
                            width = Math.Abs(pointeCollection[0].X - pointeCollection[1].X);
                            height = Math.Abs((pointeCollection[0].X == pointeCollection[2].X ? pointeCollection[0].Y : pointeCollection[1].Y) - pointeCollection[2].Y);
                        }
                        triShapeArea = (width * height) / 2;
                    }
                    else
                    {

                        // Points 0 and 2 are opposite corners. Example: (0,0), (5,0), (5,2), (0,2)
                        // gives width 5 times height 2, which is 10.
                        width = Math.Abs(pointeCollection[2].X - pointeCollection[0].X);
                        height = Math.Abs(pointeCollection[0].Y - pointeCollection[2].Y);
                        triShapeArea = (width * height);
                    }
                    intersectionArea = intersectionArea + triShapeArea;
                }
            }
        }

        /// <summary>
        /// Maps canvas points linearly into world coordinates. X runs from 0..Width onto
        /// minPoint.X..maxPoint.X, and Y runs from 0..Height onto maxPoint.Y..minPoint.Y, because
        /// canvas Y points down. Example: a 200×100 canvas with min (0,0) and max (10,5) maps
        /// (100,20) to (5,4). Width and Height are the set sizes, not ActualWidth; when unset they
        /// are NaN.
        /// </summary>
        public static PointCollection FromCanvasCoordinateSystem(Canvas canvas, PointCollection pointCollection, Point minPoint, Point maxPoint)
        {
            double containerHeight = canvas.Height;
            double containerWidth = canvas.Width;
            PointCollection points = new PointCollection();
            foreach (Point p in pointCollection)
            {
                double x = p.X;
                double y = p.Y;
                double x_loc = (x * (maxPoint.X - minPoint.X)) / containerWidth + minPoint.X;
                double y_loc = maxPoint.Y - y * (maxPoint.Y - minPoint.Y) / containerHeight;
                Point point1 = new Point();
                point1.X = x_loc;
                point1.Y = y_loc;
                points.Add(point1);
            }
            return points;
        }

        /// <summary>
        /// Joins p1 and p2 with a cubic Bezier whose control points sit at a quarter and three
        /// quarters of the X span, at the Y of the nearer end, so the curve leaves and enters
        /// horizontally. It then finds the Y where the curve reaches xOffset. Example: p1 (0,0), p2
        /// (4,2) and xOffset 2 give t = 0.5 and yIntersect = (0 + 0 + 6 + 2)/8 = 1.
        /// </summary>
        public static void FindYIntersect(Point p1, Point p2, double xOffset, out double yIntersect)
        {
            Point control1 = new Point();
            control1.X = (p2.X - p1.X) / 4 + p1.X;
            control1.Y = p1.Y;
            Point control2 = new Point();
            control2.X = 3 * (p2.X - p1.X) / 4 + p1.X;
            control2.Y = p2.Y;
            double p0X = p1.X, p1X = control1.X, p2X = control2.X, p3X = p2.X;
            double p0Y = p1.Y, p1Y = control1.Y, p2Y = control2.Y, p3Y = p2.Y;
            // With D = p2.X − p1.X these reduce to aa = −D/2, bb = 3D/4 and cc = 3D/4. The
            // division below therefore needs p1.X and p2.X to differ.
            double aa = -p0X + 3 * p1X - 3 * p2X + p3X;
            double bb = 3 * p0X - 6 * p1X + 3 * p2X;
            double cc = -3 * p0X + 3 * p1X;
            double dd = p0X - xOffset;

            bb = bb / aa;
            cc = cc / aa;
            var result = Cubic.RealRoots(dd / aa, cc, bb);
            double tt = 0;
            // As in GetIntersectionPoint, the first root strictly inside (0,1) is used, or NaN
            // when there is none.
            if (result.Item1 < 1 && result.Item1 > 0)
            {
                tt = result.Item1;
            }
            else if (result.Item2 < 1 && result.Item2 > 0)
            {
                tt = result.Item2;
            }
            else if (result.Item3 < 1 && result.Item3 > 0)
            {
                tt = result.Item3;
            }
            else
            {
                tt = double.NaN;
            }
            double mtt = 1 - tt, mt2 = mtt * mtt, mt3 = mt2 * mtt;
            double tt2 = tt * tt, tt3 = tt2 * tt;
            yIntersect = mt3 * p0Y + 3 * mt2 * tt * p1Y + 3 * mtt * tt2 * p2Y + tt3 * p3Y;
        }

        /// <summary>
        /// Solves X(t) = xOffset on the Bezier with control points points[0..3] and evaluates Y at
        /// that t. A zero cubic term falls back to QuadraticRealRoots, as in GetIntersectionPoint.
        /// yValue is taken from tPointY, so it is in the same coordinates as points. When no root
        /// lies in (0,1) it is NaN.
        /// </summary>
        public static void CalculateYOffset(Point[] points, Point minPoint, Point maxPoint, Canvas canvas, double xOffset, out double yValue)
        {
            double p0X = points[0].X, p1X = points[1].X, p2X = points[2].X, p3X = points[3].X;
            double p0Y = points[0].Y, p1Y = points[1].Y, p2Y = points[2].Y, p3Y = points[3].Y;
            double a = -p0X + 3 * p1X - 3 * p2X + p3X;
            double b = 3 * p0X - 6 * p1X + 3 * p2X;
            double c = -3 * p0X + 3 * p1X;
            double d = p0X - xOffset;
            var result = a != 0 ? Cubic.RealRoots(d / a, c / a, b / a) : QuadraticRealRoots(b, c, d);
            double t = 0;
            if (result.Item1 < 1 && result.Item1 > 0)
            {
                t = result.Item1;
            }
            else if (result.Item2 < 1 && result.Item2 > 0)
            {
                t = result.Item2;
            }
            else if (result.Item3 < 1 && result.Item3 > 0)
            {
                t = result.Item3;
            }
            else
            {
                t = double.NaN;
            }
            double oldXValue = xOffset;
            double mt = 1 - t, mt2 = mt * mt, mt3 = mt2 * mt;
            double t2 = t * t, t3 = t2 * t;
            Point tPointY = new Point();
            tPointY.X = oldXValue;
            tPointY.Y = mt3 * p0Y + 3 * mt2 * t * p1Y + 3 * mt * t2 * p2Y + t3 * p3Y;
            PointCollection pc = new PointCollection();
            pc.Add(tPointY);

            pc = FromCanvasCoordinateSystem(canvas, pc, minPoint, maxPoint);
            yValue = tPointY.Y;
        }

        /// <summary>
        /// Gives the wetted area of a circle of radius R whose bottom is at 0, for a water depth of
        /// level. d1 and d2 come from x² − 2Rx + (R − level)² = 0, so they are R ± √(2R·level −
        /// level²): the chord ends with the circle's centre at x = R. A depth outside 0..2R gives
        /// NaN roots and no segment, so the area is 0 below the bottom and the full circle above
        /// the top.
        /// </summary>
        public static void CircleAndLineIntersection(double R, double level, Canvas canvas, double xLow, double xHigh, double yLow, double yHigh, bool drawLevelLine, out double Area)
        {
            double A = 1;
            double B = -2 * R;
            double C = (R - level) * (R - level);

            // For the −2R linear term these are R ± √(R² − (R − level)²). Example: R = 2 and level
            // 1 give 2 ± √3.
            double d1 = (-B + Math.Sqrt((B * B) - 4 * A * C)) / (2 * A);
            double d2 = (-B - Math.Sqrt((B * B) - 4 * A * C)) / (2 * A);
            double circleArea = R * R * Math.PI;
            double straightArea = 0;

            if (!double.IsNaN(d1) && !double.IsNaN(d2))
            {
                if (drawLevelLine)
                {
                    // The level is mapped from yLow..yHigh onto Height..0, and the chord ends are
                    // mapped from xLow..xHigh onto 0..Width. Example: a 100-high canvas with yLow
                    // 0, yHigh 4 and level 1 puts the line at Y 75.
                    double levelLineY = canvas.Height - canvas.Height * (level - yLow) / (yHigh - yLow);
                    double lineX1 = canvas.Width * (d1 - xLow) / (xHigh - xLow);
                    double lineX2 = canvas.Width * (d2 - xLow) / (xHigh - xLow);
                    System.Windows.Shapes.Line l1 = new System.Windows.Shapes.Line();
                    l1.X1 = lineX1;
                    l1.Y1 = levelLineY;
                    l1.X2 = lineX2;
                    l1.Y2 = levelLineY;
                    SolidColorBrush tlToColor = new SolidColorBrush(Color.FromArgb(255, 0, 200, 0));
                    l1.Stroke = tlToColor;
                    l1.StrokeThickness = 1;
                    canvas.Children.Add(l1);
                }
                // height is the distance from the centre to the chord, and triArea is the triangle
                // from the centre to both chord ends. Example: R = 2, level 1 gives chord 2√3 ≈
                // 3.464, height 1 and triArea ≈ 1.732.
                double chord = Math.Abs(d1 - d2);
                double height = Math.Abs(R - level);
                double triArea = height * chord / 2;
                // fi is half the central angle in degrees of the smaller segment, the one on the
                // far side of the chord from the centre: the water below R, the dry part above.
                // Example: R = 1, level = 1 gives chord 2 and height 0, so fi = 90, the sector is
                // half the circle and the area is π/2.
                double fi = Math.Atan(chord / (2 * height)) * 180 / Math.PI;
                // The segment is the sector covering 2·fi degrees minus that triangle. Continuing
                // R = 2, level 1: fi = 60, the sector is 4π/3 ≈ 4.189, and the segment is ≈ 2.457.
                straightArea = R * R * Math.PI * 2 * fi / 360 - triArea;
            }

            // Below the centre the segment is the water. Above it the segment is the dry cap, so
            // it is subtracted from the full circle.
            Area = level < R ? straightArea : circleArea - straightArea;
            // d1 = d2 = R only for level 0 or 2R, where the level just touches the circle. Such a
            // level equal to yLow gives an area of 0.
            if (d1 == d2 && level == yLow)
            {
                Area = 0;
            }
        }

        public static void AreaShape2(PointCollection pointcollection, double level, double d1, double d2, out double area)
        {
            area = level * (pointcollection[3].X - pointcollection[1].X);
            if (d1 != d2)
            {
                Point point1 = new Point();
                Point point2 = new Point();
                point1.Y = level;
                point2.Y = level;
                double slope = (pointcollection[1].Y - pointcollection[0].Y) / (pointcollection[1].X - pointcollection[0].X);
                double slope1 = (pointcollection[3].Y - pointcollection[2].Y) / (pointcollection[3].X - pointcollection[2].X);
                point1.X = (level - pointcollection[0].Y + slope * pointcollection[0].X) / slope;
                point2.X = (level - pointcollection[2].Y + slope1 * pointcollection[2].X) / slope1;
                double rectWidth = 0;
                if (d1 != d2)
                {
                    rectWidth = level * Math.Abs(point1.X - point2.X);
                }
                double angleArea = level * Math.Abs(point1.X - pointcollection[1].X);
                // The level-times-offset term is added when the first crossing lies left of point
                // 1 and subtracted otherwise.
                if (point1.X < pointcollection[1].X)
                {
                    area = rectWidth + angleArea;
                }
                else
                {
                    area = rectWidth - angleArea;
                }
            }
        }

        /// <summary>
        /// The curved bottom holds up to height h2. Above it a rectangle of width d2 and two side
        /// triangles of base (d1 − d2)/2 and height h1 are added, each widening from h2, so up to
        /// h2 + h1 only their part below the level counts. Example: d1 = 4, d2 = 2, h1 = 1 give
        /// triangles of 0.5 each at h2 + h1.
        /// </summary>
        public static void CombinedGeometryArea(double R, double level, double h1, double h2, double d1, double d2, double x1, double x2, Canvas canvas, double xLow, double xHigh, double yLow, double yHigh, out double Area)
        {
            // Up to h2 only the curved bottom holds water.
            if (level < h2)
            {
                CircleAndLineIntersection(R, level, canvas, xLow, xHigh, yLow, yHigh, false, out Area);
            }
            else
            {
                double circleArea;
                // The circle is filled up to h2, and everything above h2 is added to it.
                CircleAndLineIntersection(R, h2, canvas, xLow, xHigh, yLow, yHigh, false, out circleArea);
                // Above h2 + h1 the triangles stay at full size, and only this d2-wide rectangle
                // keeps growing with the level.
                double rectangleArea = (level - h2) * d2;
                // Below h2 + h1 the wet part of each triangle is a similar one, scaled by share.
                double share = level - h2 < h1 ? (level - h2) / h1 : 1;
                // Example: R = 1, h2 = 1, d2 = 2, d1 = 4, h1 = 1 and level 1.5 give π/2 ≈ 1.571
                // for the circle, 1 for the rectangle and share 0.5. Each triangle is then 0.125,
                // for a total of about 2.821.
                double triangleArea = (d1 / 2 - d2 / 2) * h1 / 2 * share * share;
                Area = circleArea + rectangleArea + 2 * triangleArea;
            }
        }
    }
}

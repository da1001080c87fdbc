/*
 * Estimates k-factors for a channel cross-section and shows them as a table and a heat map. The
 * constructor turns the profile's shape number and parameters into a polyline, a circle or both,
 * lays a regular x/y mesh over the region up to the level, and evaluates per-material polynomials
 * of normalized depth and normalized width at the mesh nodes. The two components are averaged into
 * one velocity grid stored column by column (index = xIndex * yMesh.Length + yIndex). FillTable
 * reduces that grid to one ratio per level, and GenerateBitMap paints it with a legend. R, h1, h2,
 * d1, d2, xCenter, yCenter, the mesh bounds and YOffset are fields the constructor sets and the
 * helpers read, so the helpers must run after those assignments; accepting copies the remaining
 * table rows back to the profile page.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;

namespace ChannelProfileConfig
{ 
    public partial class kFactorEstimationWindow : Window
    {
        /// <summary>
        /// The application's main window, cast to MainWindow. It becomes this window's Owner, gets
        /// and loses a blur effect around the warning dialog and on close, and supplies the unit
        /// label and level formatting for the table.
        /// </summary>
        MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

        /// <summary>
        /// The page that opened this window. The constructor asks it for the outline of shapes 1
        /// and 2, and accepting rewrites its k-factor table.
        /// </summary>
        private ChannelProfilePage ChannelProfilePage;
        private ChannelProfile ChannelProfile;
        private double Level;
        /// <summary>
        /// Mesh bounds. For polyline shapes the x range comes from the level crossings and yMin
        /// from the minY argument; for shape 3 both ranges run from 0 to 2R. GenerateBitMap and
        /// GetLevelsForKFactors read them after the constructor sets them.
        /// </summary>
        private double xMin, xMax, yMin, yMax;
        private double SurfaceVelocity;
        /// <summary>
        /// Mesh spacing: the range divided by the xPoints or yPoints argument, so each mesh
        /// normally holds one more node than that count.
        /// </summary>
        private double StepX, StepY;
        private int SelectedMaterialIndex;
        /// <summary>
        /// Ascending node coordinates from GetMesh. Every velocity array is laid out column by
        /// column: the node at x index i and y index j is at i * yMesh.Length + j.
        /// </summary>
        private double[] xMesh, yMesh;

        /// <summary>
        /// Color entries, each prefixed with '#', read in order by CreateGradientBrush; the first
        /// entry is used for the lowest velocities.
        /// </summary>
        private string brushes = "#132543#142849#162c4f#172f55#19325c#1b3662#1c3968#1e3d6f#1f4075#21447c#234783#254b89#274f90#295297#2b569e#2d59a1#305ba5#325ea8#3461ac#3764af#3966b3#3b69b7#3e6cba#406fbe#4271c1#4474c5#4777c8#497acc#4b7dcf#4e80d3#5082d6#5385da#5588dd#588be1#5a8ee5#5d91e8#5f93ec#6296ef#6499f3#679cf6#699ffa#6da1fa#70a3fa#73a5fa#77a7fa#7aa9f9#7eacf9#81aef9#84b0f9#88b2f9#8bb4f9#8eb6f8#92b8f8#95baf8#9abdf8#9fc0f8#a3c3f9#a8c6f9#adc9f9#b1ccf9#b6cff9#bbd2f9#bfd5fa#c4d8fa#c9dbfa#cddefa";
        /// <summary>
        /// Parsed from the string above. GradientBrush[i] colors velocities in [Intensities[i],
        /// Intensities[i+1]), and both the heat map and the legend use it.
        /// </summary>
        private SolidColorBrush[] GradientBrush;
        /// <summary>
        /// Lower velocity bound of each brush, starting at 0.35 and rising by 0.01 per entry.
        /// </summary>
        private double[] Intensities;
        /// <summary>
        /// Shape values copied from ChannelProfile.parameters for shapes 3 and above. xCenter and
        /// yCenter are the circle center handed to the circle helpers, and YOffset is the height
        /// above which the velocity helpers write zero.
        /// </summary>
        private double R, h1, h2, d1, d2, xCenter, yCenter, YOffset;
        /// <summary>
        /// Tolerance for treating two coordinates as equal. It is used to drop duplicate crossings
        /// and to reject zero-height spans before dividing by them.
        /// </summary>
        private const double GeometryEpsilon = 1e-9;

        /// <summary>
        /// Set by FillTable when a scaled k-factor exceeds 2; the constructor checks it after Show
        /// to warn the user and cap the values.
        /// </summary>
        private bool radarPositionNotOptimal = false;
        /// <summary>
        /// Table cells whose value exceeded 2; ApplyKFactorCap rewrites them to 2.000.
        /// </summary>
        private readonly List<TextBlock> kFactorTextBlocksToCap = new List<TextBlock>();

        /// <summary>
        /// Does all computation before Show. xPoints and yPoints set the mesh resolution, nKFactor
        /// the number of table levels, minY the mesh bottom for polyline shapes, yOffset the height
        /// above which velocities are zero, and xOffset the center of the window that FillTable
        /// averages over.
        /// </summary>
        public kFactorEstimationWindow(ChannelProfilePage channelProfilePage, ChannelProfile channelProfile, double level, double surfaceVelocity, int selectedMaterialIndex, int xPoints, int yPoints, int nKFactor, double minY, double yOffset, double xOffset)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);

            // Ties this window to the main window taken from the application.
            Owner = mw;

            this.ChannelProfilePage = channelProfilePage;
            this.ChannelProfile = channelProfile;
            this.Level = level;
            this.SurfaceVelocity = surfaceVelocity;
            this.SelectedMaterialIndex = selectedMaterialIndex;
            this.YOffset = yOffset;

            // Brushes and intensities must exist before GenerateBitMap runs at the end of the
            // constructor.
            CreateGradientBrush();

            // Shapes 3 and above take R from parameters[0]. Shapes 4 to 9 also fill h1, h2, d1 and
            // d2, and shapes 4 and 5 substitute R or 2R for the values they do not store. Shape 3
            // leaves those four at zero.
            if (this.ChannelProfile.shapeNumber >= 3)
            {
                R = this.ChannelProfile.parameters[0];
                if (this.ChannelProfile.shapeNumber == 4)
                {
                    h1 = this.ChannelProfile.parameters[1];
                    h2 = R;
                    d1 = 2 * R;
                    d2 = d1;
                }
                else if (this.ChannelProfile.shapeNumber == 5)
                {
                    h1 = this.ChannelProfile.parameters[1];
                    h2 = R;
                    d1 = this.ChannelProfile.parameters[2];
                    d2 = 2 * R;
                }
                else if (this.ChannelProfile.shapeNumber == 6 || this.ChannelProfile.shapeNumber == 8)
                {
                    h1 = this.ChannelProfile.parameters[1];
                    h2 = this.ChannelProfile.parameters[2];
                    d1 = this.ChannelProfile.parameters[3];
                    d2 = d1;
                }
                else if (this.ChannelProfile.shapeNumber == 7 || this.ChannelProfile.shapeNumber == 9)
                {
                    h1 = this.ChannelProfile.parameters[1];
                    h2 = this.ChannelProfile.parameters[2];
                    d1 = this.ChannelProfile.parameters[3];
                    d2 = this.ChannelProfile.parameters[4];
                }
            }

            // pointCollection holds the outline as a polyline ordered from one top end, down, to
            // the other top end. Shape 3 leaves it empty and uses only the circle.
            PointCollection pointCollection = new PointCollection();
            PointCollection pointCollection2 = new PointCollection();
            if (this.ChannelProfile.shapeNumber == 0)
            {
                // Shape 0 uses the stored coordinate arrays as the outline; shapes 1 and 2 get
                // theirs from the page.
                pointCollection = GetPointCollection(this.ChannelProfile.xCoordinates, this.ChannelProfile.yCoordinates);
            }
            else if (this.ChannelProfile.shapeNumber == 1 || this.ChannelProfile.shapeNumber == 2)
            {
                pointCollection = this.ChannelProfilePage.GetShape12pointCollection(this.ChannelProfile);
            }
            else if (this.ChannelProfile.shapeNumber > 3)
            {
                // Shapes above 3 get a four-point outline: two points at height h1 + h2 and two at
                // h2, centered on the widest of d1, d2 and 2R, which also becomes xMax. Example:
                // d1 = 4, d2 = 2, R = 1 gives (0, h1+h2), (1, h2), (3, h2), (4, h1+h2) with
                // xCenter = 2.
                Point p1 = new Point();
                Point p2 = new Point();
                Point p3 = new Point();
                Point p4 = new Point();

                if (d1 >= d2)
                {
                    if (d1 >= 2 * R)
                    {
                        p1.X = 0;
                        p1.Y = h1 + h2;
                        p2.X = d1 / 2 - d2 / 2;
                        p2.Y = h2;
                        p3.X = d1 / 2 + d2 / 2;
                        p3.Y = h2;
                        p4.X = d1;
                        p4.Y = h1 + h2;
                        xCenter = d1 / 2;
                        yCenter = R;
                        xMax = d1;
                        yMax = h1 + h2;
                    }
                    else
                    {
                        // 2R is the widest span, so both widths are centered on R.
                        p1.X = R - d1 / 2;
                        p1.Y = h1 + h2;
                        p2.X = R - d2 / 2;
                        p2.Y = h2;
                        p3.X = R + d2 / 2;
                        p3.Y = h2;
                        p4.X = R + d1 / 2;
                        p4.Y = h1 + h2;
                        xCenter = R;
                        yCenter = R;
                        xMax = 2 * R;
                        yMax = h1 + h2;
                    }
                }
                else
                {
                    // d2 is wider than d1, so d2 or 2R sets the span, with the same placement as
                    // above.
                    if (d2 >= 2 * R)
                    {
                        p1.X = d2 / 2 - d1 / 2;
                        p1.Y = h1 + h2;
                        p2.X = 0;
                        p2.Y = h2;
                        p3.X = d2;
                        p3.Y = h2;
                        p4.X = d2 / 2 + d1 / 2;
                        p4.Y = h1 + h2;
                        xCenter = d2 / 2;
                        yCenter = R;
                        xMax = d2;
                        yMax = h1 + h2;
                    }
                    else
                    {
                        p1.X = R - d1 / 2;
                        p1.Y = h1 + h2;
                        p2.X = R - d2 / 2;
                        p2.Y = h2;
                        p3.X = R + d2 / 2;
                        p3.Y = h2;
                        p4.X = R + d1 / 2;
                        p4.Y = h1 + h2;
                        xCenter = R;
                        yCenter = R;
                        xMax = 2 * R;
                        yMax = h1 + h2;
                    }
                }
                pointCollection.Add(p1);
                pointCollection.Add(p2);
                pointCollection.Add(p3);
                pointCollection.Add(p4);
            }

            // These start empty so the combination step below can use whichever arrays the shape
            // produced.
            double[] heightVelocity = new double[0];
            double[] widthVelocity = new double[0];
            double[] circleHeightVelocity = new double[0];
            double[] circleWidthVelocity = new double[0];
            if (this.ChannelProfile.shapeNumber != 3)
            {
                // Both ends are brought to the same height, the higher of the two: the lower end
                // keeps its X and takes the other end's Y. A horizontal level can then meet both
                // sides.
                Point invertedP = new Point();
                // 2o grafo - cambio direccion
                if (pointCollection[0].Y < pointCollection[pointCollection.Count - 1].Y)
                {
                    invertedP.X = pointCollection[0].X;
                    invertedP.Y = pointCollection[pointCollection.Count - 1].Y;
                    pointCollection.RemoveAt(0);
                    pointCollection.Insert(0, invertedP);
                }
                else if (pointCollection[0].Y > pointCollection[pointCollection.Count - 1].Y)
                {
                    invertedP.X = pointCollection[pointCollection.Count-1].X;
                    invertedP.Y = pointCollection[0].Y;
                    pointCollection.RemoveAt(pointCollection.Count - 1);
                    pointCollection.Add(invertedP);
                }

                // Ends above yOffset are pulled down to yOffset. Only the first end is tested
                // because both are now level. Example: ends at 5 with yOffset 4 become ends at 4.
                if (pointCollection[0].Y > yOffset)
                {
                    invertedP.X = pointCollection[0].X;
                    invertedP.Y = yOffset;
                    pointCollection.RemoveAt(0);
                    pointCollection.Insert(0, invertedP);

                    invertedP.X = pointCollection[pointCollection.Count - 1].X;
                    invertedP.Y = yOffset;
                    pointCollection.RemoveAt(pointCollection.Count - 1);
                    pointCollection.Add(invertedP);
                }

                // 3o crear xMesh e yMesh
                int numberOfIntersectionPoints = pointCollection.Count;
                // The loop scans inward from both ends at once: i walks segments from the first
                // point, and the mirrored index walks them from the last. On each side, the first
                // segment whose start lies at or below hLevel gives the crossing of its line with
                // hLevel. A NaN from a flat segment, or an infinite result, leaves the search open
                // for the next segment.
                bool intersectionWithLeftSideFound = false, intersectionWithRightSideFound = false;
                Point p_left = new Point();
                Point p_right = new Point();
                for (int i = 0; i < numberOfIntersectionPoints; i++)
                {
                    // The level used for the crossings never exceeds yOffset.
                    double hLevel = level;
                    if (level > yOffset)
                    {
                        hLevel = yOffset;
                    }
                    double hPointLeft = hLevel - pointCollection[i].Y; ;
                    double hPointRight = hLevel - pointCollection[numberOfIntersectionPoints - i - 1].Y;
                    if (!(intersectionWithLeftSideFound) && hPointLeft >= 0)
                    {
                        p_left = GetIntersectionPointWithHorizontalLine(pointCollection[i].X, pointCollection[i + 1].X, pointCollection[i].Y, pointCollection[i + 1].Y, hLevel);
                        if (!(double.IsInfinity(p_left.X)) && !(double.IsNaN(p_left.X)))
                        {
                            intersectionWithLeftSideFound = true;
                        }

                    }
                    // The right side uses the segment from index Count - i - 1 toward its inner
                    // neighbor.
                    if (!(intersectionWithRightSideFound) && hPointRight >= 0)
                    {
                        p_right = GetIntersectionPointWithHorizontalLine(pointCollection[numberOfIntersectionPoints - i - 1].X, pointCollection[numberOfIntersectionPoints - i - 2].X, pointCollection[numberOfIntersectionPoints - i - 1].Y, pointCollection[numberOfIntersectionPoints - i - 2].Y, hLevel);
                        if (!(double.IsInfinity(p_right.X)) && !(double.IsNaN(p_right.X)))
                        {
                            intersectionWithRightSideFound = true;
                        }
                    }
                }
                // For shapes 0 to 2 the crossings give the horizontal span, ordered so that xMin <
                // xMax. yMax becomes the lower crossing height, which is hLevel.
                if (this.ChannelProfile.shapeNumber < 3)
                {
                    if (p_left.X < p_right.X)
                    {
                        xMin = p_left.X;
                        xMax = p_right.X;
                    }
                    else
                    {
                        xMax = p_left.X;
                        xMin = p_right.X;
                    }
                    // Shape 2 widens the span when the second point lies left of the first, or the
                    // second-to-last point lies right of the last.
                    if (this.ChannelProfile.shapeNumber == 2)
                    {
                        if (pointCollection[1].X < pointCollection[0].X)
                        {
                            xMin = pointCollection[1].X;
                        }
                        if (pointCollection[pointCollection.Count - 1].X < pointCollection[pointCollection.Count - 2].X)
                        {
                            xMax = pointCollection[pointCollection.Count - 2].X;
                        }
                    }
                    if (p_left.Y <= p_right.Y)
                    {
                        yMax = p_left.Y;
                    }
                    else
                    {
                        yMax = p_right.Y;
                    }
                }
                // Every non-circular shape starts its mesh at minY.
                yMin = minY;

                // pointCollection2 refers to the same collection, not a copy, so replacing its
                // ends below also changes pointCollection.
                pointCollection2 = pointCollection;
                // For shapes 0 to 2 the ends are replaced by the hLevel crossings, left first, so
                // the outline stops at hLevel.
                if (this.ChannelProfile.shapeNumber < 3)
                {
                    if (p_left.X < p_right.X)
                    {
                        pointCollection2[0] = p_left;
                        pointCollection2[pointCollection2.Count - 1] = p_right;
                    }
                    else
                    {
                        pointCollection2[0] = p_right;
                        pointCollection2[pointCollection2.Count - 1] = p_left;
                    }
                }

                // When the level is above yOffset, the mesh still extends up to the level; the
                // helpers give nodes above yOffset zero velocity.
                if (yOffset < level)
                {
                    yMax = level;
                }

                // Example: xMin = 0, xMax = 2 and xPoints = 4 give StepX = 0.5 and nodes 0, 0.5,
                // 1, 1.5, 2.
                StepX = (xMax - xMin) / xPoints;
                StepY = (yMax - yMin) / yPoints;
                xMesh = GetMesh(xMin, xMax, StepX);
                yMesh = GetMesh(yMin, yMax, StepY);
                heightVelocity = new double[xMesh.Length * yMesh.Length];
                widthVelocity = new double[xMesh.Length * yMesh.Length];

                // The depth component comes from vertical crossings of the trimmed outline, and
                // the width component from horizontal crossings.
                heightVelocity = GetHeightVelocity(pointCollection2, xMesh, yMesh, selectedMaterialIndex);
                widthVelocity = GetWidthVelocity(pointCollection2, xMesh, yMesh, selectedMaterialIndex);
            }

            // Shapes 3 and above also get circle components, with yCenter = R.
            if (this.ChannelProfile.shapeNumber > 2)
            {
                yCenter = R;
                // Shape 3 uses a square mesh from 0 to 2R on both axes.
                if (this.ChannelProfile.shapeNumber == 3)
                {
                    xCenter = R;
                    xMax = 2 * this.ChannelProfile.parameters[0];
                    yMax = 2 * this.ChannelProfile.parameters[0];
                    xMin = 0;
                    yMin = 0;
                    StepX = (xMax - xMin) / xPoints;
                    StepY = (yMax - yMin) / yPoints;
                    xMesh = GetMesh(xMin, xMax, StepX);
                    yMesh = GetMesh(yMin, yMax, StepY);
                }
                else
                {
                    // xCenter follows the widest of 2R, d1 and d2, matching the outline placement
                    // above. When the strict comparisons all fail because widths are equal, the
                    // value set during the outline step stays.
                    if ((2 * R > d1) && (2 * R > d2))
                    {
                        xCenter = R;
                    }
                    else if ((2 * R > d1) && (2 * R < d2))
                    {
                        xCenter = d2 / 2;
                    }
                    else if ((2 * R > d2) && (2 * R < d1))
                    {
                        xCenter = d1 / 2;
                    }
                }
                circleHeightVelocity = new double[xMesh.Length * yMesh.Length];
                circleWidthVelocity = new double[xMesh.Length * yMesh.Length];

                // Circle depth and width components over the same mesh; nodes outside the circle
                // or above YOffset get zero.
                circleHeightVelocity = GetCircleHeightVelocity(this.ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
                circleWidthVelocity = GetCircleWidthVelocity(this.ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
            }

            double[] heightVelocity3 = new double[xMesh.Length * yMesh.Length];
            double[] widthVelocity3 = new double[xMesh.Length * yMesh.Length];

            // Shapes 0 to 2 use the polyline components and shape 3 the circle ones; higher shapes
            // combine the two.
            if (this.ChannelProfile.shapeNumber < 3)
            {
                heightVelocity3 = heightVelocity;
                widthVelocity3 = widthVelocity;
            }
            else if (this.ChannelProfile.shapeNumber == 3)
            {
                heightVelocity3 = circleHeightVelocity;
                widthVelocity3 = circleWidthVelocity;
            }
            else
            {
                // For combined shapes, width comes from the circle at or below h2 and from the
                // polyline above it.
                for (int i = 0; i < xMesh.Length; i++)
                {
                    for (int j = 0; j < yMesh.Length; j++)
                    {
                        if (yMesh[j] <= h2)
                        {
                            heightVelocity3[i * yMesh.Length + j] = 0;
                            widthVelocity3[i * yMesh.Length + j] = circleWidthVelocity[i * yMesh.Length + j];
                        }
                        else
                        {
                            heightVelocity3[i * yMesh.Length + j] = 0;
                            widthVelocity3[i * yMesh.Length + j] = widthVelocity[i * yMesh.Length + j];
                        }
                    }
                }
                // Depth for combined shapes treats the circle and the outline as one column per x
                // node.
                heightVelocity3 = GetComboHeightVelocity(pointCollection2, this.ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
            }

            // Level heights at the centers of nKFactor equal bands of the mesh's y range.
            double[] levels = GetLevelsForKFactors(yMesh, nKFactor);

            // Each node's velocity is the mean of its depth and width components.
            double[] velocity = GetAverageVelocityPerPoint(heightVelocity3, widthVelocity3);
            double[] averageVelocityPerRow = GetAverageVelocityPerRow(velocity);

            // FillTable must run before the check below because it sets radarPositionNotOptimal.
            // Both drawing steps read the mesh bounds set above.
            FillTable(levels, xMesh, yMesh, velocity, yOffset, xOffset);
            GenerateBitMap(xMesh, yMesh, velocity);

            // The window is shown before the warning so the dialog appears over it.
            Show();

            // This window is disabled while the dialog is open. Once the dialog closes, every cell
            // over 2 is rewritten to 2.000, and that text is what accepting copies to the page.
            if (radarPositionNotOptimal)
            {
                this.IsEnabled = false;
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Warning: One or more k-factor values exceeded the value of 2 and will be capped to 2. The radar position for this channel profile is not optimal - it is recommended to position the radar above the deepest point of the channel.", MessageBoxWindow.MessageBoxButton.OK);
                mw.Effect = new BlurEffect();
                this.IsEnabled = true;
                mw.Activate();        // restore focus to main window
                this.Activate();      // keep this window in front
                ApplyKFactorCap();
            }
        }

        /// <summary>
        /// Rewrites each flagged cell to 2.000 and then empties the list, so a second call changes
        /// nothing.
        /// </summary>
        private void ApplyKFactorCap()
        {
            foreach (var tb in kFactorTextBlocksToCap)
            {
                tb.Text = 2.0.ToString("0.000");
            }

            kFactorTextBlocksToCap.Clear();
        }

        #region METHODS


        /// <summary>
        /// Splitting on '#' yields an empty first element because the string starts with '#', so
        /// split entry i + 1 becomes brush i and both arrays are one shorter than the split.
        /// Intensities rise by 0.01 from 0.35: brush 0 starts at 0.35 and brush 5 at 0.40.
        /// </summary>
        private void CreateGradientBrush()
        {
            string[] brushesArray = brushes.Split(new string[] { "#" }, StringSplitOptions.None);
            double q = 0.35;
            GradientBrush = new SolidColorBrush[brushesArray.Length - 1];
            Intensities = new double[brushesArray.Length - 1];
            for (int i = 0; i < brushesArray.Length - 1; i++)
            {
                SolidColorBrush myBrush = (SolidColorBrush)(new BrushConverter().ConvertFrom("#" + brushesArray[i + 1]));
                GradientBrush[i] = myBrush;
                Intensities[i] = q;
                q = q + 0.01;
            }
        }

        /// <summary>
        /// Pairs x[i] with y[i] in order; y must be at least as long as x.
        /// </summary>
        private PointCollection GetPointCollection(double[] x, double[] y)
        {
            PointCollection myPointCollection = new PointCollection();

            for (int i = 0; i < x.Length; i++)
            {
                Point point = new Point();
                point.X = x[i];
                point.Y = y[i];

                myPointCollection.Add(point);
            }
            return myPointCollection;
        }

        /// <summary>
        /// Builds ascending nodes from min in steps of step, rounds the node count up so the whole
        /// range is covered, and clamps the last node to max. Example: min 0, max 1, step 0.25
        /// gives 5 nodes ending at 1. Step 0.3 gives ceil(4.33) = 5 nodes 0, 0.3, 0.6, 0.9, 1.2,
        /// with the last clamped to 1.
        /// </summary>
        private double[] GetMesh(double min, double max, double step)
        {
            double d = Math.Ceiling(((max - min) / step) + 1);
            int xPoints = Convert.ToInt32(Math.Ceiling(((max - min) / step) + 1));
            double c;
            if (Convert.ToInt32(d) != xPoints)
            {
                c = xPoints * step - max;
            }
            else
            {
                c = 0;
            }
            double[] mesh = new double[xPoints];
            for (int i = 0; i < d; i++)
            {
                mesh[i] = min + i * step - c / 2;
            }

            if (mesh[mesh.Length - 1] > max)
            {
                mesh[mesh.Length - 1] = max;
            }
            return mesh;
        }

        /// <summary>
        /// Evaluates the infinite line through (x1, y1) and (x2, y2) at x, so callers must check
        /// that x lies between x1 and x2. A vertical segment returns NaN for both coordinates.
        /// Example: (0, 0) to (2, 4) at x = 1 gives (1, 2).
        /// </summary>
        private Point GetIntersectionPointWithVerticalLine(double x1, double x2, double y1, double y2, double x)
        {
            Point intersectionPoint = new Point();
            if (x2 - x1 == 0)
            {
                intersectionPoint.X = double.NaN;
                intersectionPoint.Y = double.NaN;
                return intersectionPoint;
            }
            double y = ((y2 - y1) / (x2 - x1)) * (x - x1) + y1;
            intersectionPoint.X = x;
            intersectionPoint.Y = y;
            return intersectionPoint;
        }

        /// <summary>
        /// Horizontal counterpart: a flat segment returns NaN; otherwise x is interpolated along
        /// the segment's line, not clipped to the segment. Example: (0, 0) to (2, 4) at y = 2 gives
        /// (1, 2).
        /// </summary>
        private Point GetIntersectionPointWithHorizontalLine(double x1, double x2, double y1, double y2, double y)
        {
            Point intersectionPoint = new Point();
            if (y2 - y1 == 0)
            {
                intersectionPoint.X = double.NaN;
                intersectionPoint.Y = double.NaN;
                return intersectionPoint;
            }
            double x = ((x2 - x1) / (y2 - y1)) * (y - y1) + x1;
            intersectionPoint.X = x;
            intersectionPoint.Y = y;
            return intersectionPoint;
        }

        /// <summary>
        /// Solves (x - xCenter)² + (y - yCenter)² = R² for x with the quadratic formula and returns
        /// the two roots in ascending order. When the line misses the circle the discriminant is
        /// negative, Math.Sqrt returns NaN and both results are NaN; the comparison with NaN then
        /// skips the swap. Example: R = 1, center (1, 1), y = 1 gives b = -2, c = 0 and roots 0 and
        /// 2.
        /// </summary>
        private double[] GetCircleAndHorizontalLineIntersection(double R, double xCenter, double yCenter, double y)
        {
            double[] x = new double[2];
            double a = 1;
            double b = -2 * xCenter;
            double c = (y - yCenter) * (y - yCenter) - R * R + xCenter * xCenter;
            x[0] = (-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            x[1] = (-b - Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            if (x[0] > x[1])
            {
                double tempDouble = x[0];
                x[0] = x[1];
                x[1] = tempDouble;
            }
            return x;
        }

        /// <summary>
        /// Vertical counterpart: returns the two y values where the circle crosses x, ascending. It
        /// returns NaN for both when x lies outside the circle, and two equal values at a tangent.
        /// </summary>
        private double[] GetCircleAndVerticalLineIntersection(double R, double xCenter, double yCenter, double x)
        {
            double[] y = new double[2];
            double a = 1;
            double b = -2 * yCenter;
            double c = (x - xCenter) * (x - xCenter) - R * R + yCenter * yCenter;
            y[0] = (-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            y[1] = (-b - Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            if (y[0] > y[1])
            {
                double tempDouble = y[0];
                y[0] = y[1];
                y[1] = tempDouble;
            }
            return y;
        }

        /// <summary>
        /// A quartic in h with fixed coefficients for material indexes 0 to 2; any other index
        /// returns 0. Callers pass h normalized from 0 at the bottom of the span to 1 at the top,
        /// so h = 0 yields the constant term.
        /// </summary>
        private double GetMaterialHeightVelocity(double h, int materialIndex)
        {
            double v = 0;
            double h2 = h * h;
            double h3 = h * h2;
            double h4 = h * h3;

            switch (materialIndex)
            {
                case 0:
                    v = -3.2965 * h4 + 7.5868 * h3 - 6.5695 * h2 + 2.8134 * h + 0.4143;
                    break;
                case 1:
                    v = -2.7652 * h4 + 5.5214 * h3 - 4.2645 * h2 + 2.1375 * h + 0.3167;
                    break;
                case 2:
                    v = -2.6958 * h4 + 5.2034 * h3 - 4.0270 * h2 + 2.2759 * h + 0.1879;
                    break;
            }
            return v;
        }

        /// <summary>
        /// Width counterpart, with w normalized from 0 at the left edge to 1 at the right edge;
        /// unknown indexes return 0.
        /// </summary>
        private double GetMaterialWidthVelocity(double w, int materialIndex)
        {
            double v = 0;
            double w2 = w * w;
            double w3 = w * w2;
            double w4 = w * w3;

            switch (materialIndex)
            {
                case 0:
                    v = -1.4064 * w4 + 2.8129 * w3 - 2.9095 * w2 + 1.5030 * w + 0.7100;
                    break;
                case 1:
                    v = -1.0401 * w4 + 2.0803 * w3 - 2.6925 * w2 + 1.6523 * w + 0.6510;
                    break;
                case 2:
                    v = -0.1089 * w4 + 0.2178 * w3 - 1.9123 * w2 + 1.8034 * w + 0.5614;
                    break;
            }
            return v;
        }

        /// <summary>
        /// For each x node, finds where the vertical line crosses the outline and keeps at most two
        /// crossings with distinct heights. Each y node between the lower and upper crossing is
        /// mapped to 0..1 and passed to the material polynomial. Nodes outside the span or above
        /// the threshold stay zero. Example: crossings at 0 and 2 with y = 0.5 give h = 0.25.
        /// </summary>
        private double[] GetHeightVelocity(PointCollection pointCollection, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] heightVelocity = new double[xMesh.Length * yMesh.Length];
            double lowerThreshold;
            // Nodes above the lower of YOffset and the top mesh row get no depth velocity.
            if ((YOffset) < yMesh[yMesh.Length - 1])
            {
                lowerThreshold = YOffset;
            }
            else
            {
                lowerThreshold = yMesh[yMesh.Length - 1];
            }

            for (int i = 0; i < xMesh.Length; i++)
            {
                double[] y_x = new double[2];
                double[] x_x = new double[2];
                y_x[0] = double.NaN;
                y_x[1] = double.NaN;

                int numberOfIntersectionPoints = 0, numberOfIntersectionPointsTEMP = 0;
                Point p1 = new Point();
                Point p2 = new Point();
                Point pIntersect = new Point();

                // The loop stops once two distinct heights are stored.
                // numberOfIntersectionPointsTEMP counts every crossing, including a repeat at a
                // shared vertex that the epsilon check drops, so it can exceed the stored count.
                for (int j = 0; j < pointCollection.Count - 1 && numberOfIntersectionPoints < y_x.Length; j++)
                {

                    p1 = pointCollection[j];
                    p2 = pointCollection[j + 1];
                    pIntersect = GetIntersectionPointWithVerticalLine(p1.X, p2.X, p1.Y, p2.Y, xMesh[i]);

                    // A crossing is kept only when x lies within the segment's x range, whichever
                    // direction the segment runs. A NaN from a vertical segment fails every
                    // comparison.
                    if (p1.X <= p2.X && p1.X <= pIntersect.X && p2.X >= pIntersect.X || p2.X <= p1.X && p2.X <= pIntersect.X && p1.X >= pIntersect.X)
                    {
                        numberOfIntersectionPointsTEMP++;
                        if (!(numberOfIntersectionPoints > 0 && Math.Abs(y_x[numberOfIntersectionPoints - 1] - pIntersect.Y) < GeometryEpsilon))
                        {
                            y_x[numberOfIntersectionPoints] = pIntersect.Y;
                            x_x[numberOfIntersectionPoints] = pIntersect.X;
                            numberOfIntersectionPoints++;
                        }
                    }
                }

                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > lowerThreshold)
                    {
                        heightVelocity[i * yMesh.Length + j] = 0;
                    }
                    else if (double.IsNaN(y_x[0]) && !double.IsNaN(y_x[1]) || !double.IsNaN(y_x[0]) && double.IsNaN(y_x[1]))
                    {
                        double h0 = 0, h1 = 0;
                        if (!double.IsNaN(y_x[0]))
                        {
                            h0 = y_x[0];
                        }
                        else
                        {
                            h0 = y_x[1];
                        }

                        h1 = numberOfIntersectionPointsTEMP >= 2 ? h0 : lowerThreshold;

                        if (Math.Abs(h1 - h0) < GeometryEpsilon || yMesh[j] < h0 || yMesh[j] > h1)
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - h0) / (h1 - h0);
                            heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                    else
                    {
                        // With two crossings the span lies between them; when both sit at zero
                        // height, the top is raised to lowerThreshold.
                        double h0 = Math.Min(y_x[0], y_x[1]);
                        double h1 = Math.Max(y_x[0], y_x[1]);
                        if (Math.Abs(h1) < GeometryEpsilon && Math.Abs(h1 - h0) < GeometryEpsilon)
                        {
                            h1 = lowerThreshold;
                        }

                        if (Math.Abs(h1 - h0) < GeometryEpsilon || yMesh[j] < h0 || yMesh[j] > h1)
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - h0) / (h1 - h0);
                            heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                }
            }
            return heightVelocity;
        }

        /// <summary>
        /// For each y row, collects the crossings of the horizontal line with every segment, in
        /// outline order, and pairs them as 0-1, 2-3 and so on. Nodes from the first to the second
        /// crossing of a pair get the width polynomial of their normalized position. Rows above
        /// YOffset and nodes outside every pair stay zero. Example: crossings at x = 1 and x = 5
        /// with a node at x = 2 give w = 0.25.
        /// </summary>
        private double[] GetWidthVelocity(PointCollection pointCollection, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] widthVelocity = new double[xMesh.Length * yMesh.Length];
            for (int i = 0; i < yMesh.Length; i++)
            {

                PointCollection intersectionPoints = new PointCollection();
                for (int j = 0; j < pointCollection.Count - 1; j++)
                {

                    Point p1 = pointCollection[j];
                    Point p2 = pointCollection[j + 1];
                    Point pIntersect = GetIntersectionPointWithHorizontalLine(p1.X, p2.X, p1.Y, p2.Y, yMesh[i]);

                    if (!double.IsNaN(pIntersect.X) && !double.IsNaN(pIntersect.Y) && !double.IsInfinity(pIntersect.X) && !double.IsInfinity(pIntersect.Y))
                    {
                        // A crossing counts only when its height lies within the segment's y
                        // range; flat segments were already dropped as NaN.
                        if (p1.Y <= p2.Y && p1.Y <= pIntersect.Y && p2.Y >= pIntersect.Y || p2.Y <= p1.Y && p2.Y <= pIntersect.Y && p1.Y >= pIntersect.Y)
                        {
                            intersectionPoints.Add(pIntersect);
                        }
                    }
                }

                for (int j = 0; j < intersectionPoints.Count - 1; j++)
                {
                    Point p1 = intersectionPoints[j];
                    Point p2 = intersectionPoints[j + 1];
                    for (int k = 0; k < xMesh.Length; k++)
                    {
                        if (yMesh[i] > YOffset)
                        {
                            widthVelocity[k * yMesh.Length + i] = 0;
                            continue;
                        }

                        // Only an even j starts a pair. A pair whose left point lies right of its
                        // right point covers no node.
                        if ((j % 2) == 0 && p1.X != p2.X && xMesh[k] >= p1.X && xMesh[k] <= p2.X)
                        {
                            double w = (xMesh[k] - p1.X) / (p2.X - p1.X);
                            widthVelocity[k * yMesh.Length + i] = GetMaterialWidthVelocity(w, materialIndex);
                        }
                    }
                }
            }

            return widthVelocity;
        }

        /// <summary>
        /// For each row, the chord of the circle at that height gives the span. A row that misses
        /// the circle yields NaN ends, so every comparison with them fails and the row stays zero;
        /// a tangent row with equal ends also stays zero.
        /// </summary>
        private double[] GetCircleWidthVelocity(double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] widthVelocity = new double[xMesh.Length * yMesh.Length];
            for (int i = 0; i < yMesh.Length; i++)
            {
                double[] xIntersectionPoints = GetCircleAndHorizontalLineIntersection(parameters[0], xCenter, yCenter, yMesh[i]);
                for (int j = 0; j < xMesh.Length; j++)
                {
                    if (yMesh[i] > YOffset)
                    {
                        widthVelocity[j * yMesh.Length + i] = 0;
                        continue;
                    }

                    if (xMesh[j] >= xIntersectionPoints[0] && xMesh[j] <= xIntersectionPoints[1] && xIntersectionPoints[0] != xIntersectionPoints[1])
                    {
                        double w = (xMesh[j] - xIntersectionPoints[0]) / (xIntersectionPoints[1] - xIntersectionPoints[0]);
                        widthVelocity[j * yMesh.Length + i] = GetMaterialWidthVelocity(w, materialIndex);
                    }
                    else
                    {
                        widthVelocity[j * yMesh.Length + i] = 0;
                    }
                }
            }
            return widthVelocity;
        }

        /// <summary>
        /// For each column, the circle's vertical chord gives the span, normalized from its lower
        /// end to its upper end for the depth polynomial. Columns outside the circle and nodes
        /// above YOffset get zero. Example: a chord from 0 to 2 with y = 1.5 gives h = 0.75.
        /// </summary>
        private double[] GetCircleHeightVelocity(double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] heightVelocity = new double[xMesh.Length * yMesh.Length];
            for (int i = 0; i < xMesh.Length; i++)
            {
                double[] yIntersectionPoints = GetCircleAndVerticalLineIntersection(parameters[0], xCenter, yCenter, xMesh[i]);
                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > YOffset)
                    {
                        heightVelocity[i * yMesh.Length + j] = 0;
                        continue;
                    }

                    if (yMesh[j] >= yIntersectionPoints[0] && yMesh[j] <= yIntersectionPoints[1] && yIntersectionPoints[0] != yIntersectionPoints[1])
                    {
                        double h = (yMesh[j] - yIntersectionPoints[0]) / (yIntersectionPoints[1] - yIntersectionPoints[0]);
                        heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                    }
                    else
                    {
                        heightVelocity[i * yMesh.Length + j] = 0;
                    }
                }
            }
            return heightVelocity;
        }

        /// <summary>
        /// Depth velocity for shapes that combine a circle and an outline. For each column, y_x2
        /// holds the circle chord and y_x up to two distinct outline crossings, and the column's
        /// span is built from whichever exist; the circle's top is capped at h2. When the outline
        /// span starts where the capped circle span ends, both are treated as one span from the
        /// circle bottom to the outline top; otherwise each is normalized on its own. hLast, the
        /// top mesh row, is the open top when an outline crossing has no partner.
        /// </summary>
        private double[] GetComboHeightVelocity(PointCollection pointCollection, double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] heightVelocity = new double[xMesh.Length * yMesh.Length];
            double hLast = yMesh[yMesh.Length - 1];
            for (int i = 0; i < xMesh.Length; i++)
            {
                double[] y_x2 = GetCircleAndVerticalLineIntersection(parameters[0], xCenter, yCenter, xMesh[i]);
                double[] y_x = new double[2];
                y_x[0] = double.NaN;
                y_x[1] = double.NaN;
                double[] x_x = new double[2];
                x_x[0] = ChannelProfilePage.xLow;
                x_x[1] = ChannelProfilePage.xHigh;

                int i_x = 0, numberOfIntersectionPointsTEMP = 0;
                Point p1 = new Point();
                Point p2 = new Point();
                Point pIntersect = new Point();

                for (int j = 0; j < pointCollection.Count - 1 && i_x < y_x.Length; j++)
                {
                    p1 = pointCollection[j];
                    p2 = pointCollection[j + 1];
                    pIntersect = GetIntersectionPointWithVerticalLine(p1.X, p2.X, p1.Y, p2.Y, xMesh[i]);

                    if (p1.X <= p2.X && p1.X <= pIntersect.X && p2.X >= pIntersect.X || p2.X <= p1.X && p2.X <= pIntersect.X && p1.X >= pIntersect.X)
                    {
                        numberOfIntersectionPointsTEMP++;
                        if (!(i_x > 0 && Math.Abs(y_x[i_x - 1] - pIntersect.Y) < GeometryEpsilon))
                        {
                            y_x[i_x] = pIntersect.Y;
                            x_x[i_x] = pIntersect.X;
                            i_x++;
                        }
                    }
                }
                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > YOffset)
                    {
                        heightVelocity[i * yMesh.Length + j] = 0;
                        continue;
                    }

                    // Circle missed, so only outline crossings count. With d1 >= d2 the first
                    // stored crossing is the bottom and the span runs up to hLast unless duplicate
                    // hits were counted. Otherwise two crossings give their span, and a
                    // zero-height span at h2 is opened up to hLast.
                    if (double.IsNaN(y_x2[0]) && double.IsNaN(y_x2[1]))
                    {
                        double h0 = 0, h1 = 0;

                        if (d1 >= d2)
                        {
                            if (!double.IsNaN(y_x[0]))
                            {
                                h0 = y_x[0];
                            }
                            else
                            {
                                h0 = y_x[1];
                            }

                            h1 = numberOfIntersectionPointsTEMP >= 2 ? h0 : hLast;
                        }
                        else
                        {
                            if (!double.IsNaN(y_x[0]) && !double.IsNaN(y_x[1]))
                            {
                                h0 = Math.Min(y_x[0], y_x[1]);
                                h1 = Math.Max(y_x[0], y_x[1]);

                                if (Math.Abs(h1 - h2) < GeometryEpsilon && Math.Abs(h0 - h1) < GeometryEpsilon)
                                {
                                    h1 = hLast;
                                }
                            }
                            else
                            {
                                h0 = double.IsNaN(y_x[0]) ? y_x[1] : y_x[0];
                                h1 = numberOfIntersectionPointsTEMP >= 2 ? h0 : hLast;
                            }
                        }

                        if (Math.Abs(h1 - h0) < GeometryEpsilon || yMesh[j] > h1 || yMesh[j] < h0)
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - h0) / (h1 - h0);
                            heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }

                    else if (double.IsNaN(y_x[0]) && double.IsNaN(y_x[1]))
                    {
                        double h0 = 0, h1 = 0;
                        h0 = Math.Min(y_x2[0], y_x2[1]);
                        h1 = Math.Max(y_x2[0], y_x2[1]);
                        if (h1 > h2)
                        {
                            h1 = h2;
                        }

                        if (Math.Abs(h1 - h0) < GeometryEpsilon || yMesh[j] > h1 || yMesh[j] < h0)
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - h0) / (h1 - h0);
                            heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }

                    else if (double.IsNaN(y_x[0]) && !double.IsNaN(y_x[1]) || !double.IsNaN(y_x[0]) && double.IsNaN(y_x[1]))
                    {
                        double h0_ASE = 0;
                        double h1_ASE = 0;
                        double h0_PEB = 0;
                        double h1_PEB = 0;

                        if (!double.IsNaN(y_x[0]))
                        {
                            h0_ASE = y_x[0];
                        }
                        else
                        {
                            h0_ASE = y_x[1];
                        }

                        h1_ASE = numberOfIntersectionPointsTEMP >= 2 ? h0_ASE : hLast;
                        h0_PEB = Math.Min(y_x2[0], y_x2[1]);
                        h1_PEB = Math.Max(y_x2[0], y_x2[1]);

                        if (h1_PEB > h2)
                        {
                            h1_PEB = h2;
                        }

                        // Touching spans merge into one. Example: a circle span from 0 to 1 with
                        // h2 = 1 and an outline span from 1 to 3 give, at y = 2, h = (2 - 0) / (3
                        // - 0) ≈ 0.667.
                        if (Math.Abs(h1_PEB - h0_ASE) < GeometryEpsilon)
                        {

                            if (Math.Abs(h1_ASE - h0_PEB) < GeometryEpsilon || yMesh[j] < h0_PEB || yMesh[j] > h1_ASE)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_PEB) / (h1_ASE - h0_PEB);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else if (yMesh[j] >= h0_ASE && yMesh[j] <= h1_ASE)
                        {
                            if (Math.Abs(h1_ASE - h0_ASE) < GeometryEpsilon)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_ASE) / (h1_ASE - h0_ASE);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else if (yMesh[j] >= h0_PEB && yMesh[j] <= h1_PEB)
                        {
                            if (Math.Abs(h1_PEB - h0_PEB) < GeometryEpsilon)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_PEB) / (h1_PEB - h0_PEB);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                    }

                    else if (!double.IsNaN(y_x[0]) && !double.IsNaN(y_x[1]))
                    {
                        double h0_ASE = 0;
                        double h1_ASE = 0;
                        double h0_PEB = 0;
                        double h1_PEB = 0;

                        h0_ASE = Math.Min(y_x[0], y_x[1]);
                        h1_ASE = Math.Max(y_x[0], y_x[1]);

                        if (Math.Abs(h1_ASE - h2) < GeometryEpsilon && Math.Abs(h0_ASE - h1_ASE) < GeometryEpsilon)
                        {
                            h1_ASE = hLast;
                        }

                        h0_PEB = Math.Min(y_x2[0], y_x2[1]);
                        h1_PEB = Math.Max(y_x2[0], y_x2[1]);

                        if (h1_PEB > h2)
                        {
                            h1_PEB = h2;
                        }

                        if (Math.Abs(h1_PEB - h0_ASE) < GeometryEpsilon)
                        {

                            if (Math.Abs(h1_ASE - h0_PEB) < GeometryEpsilon || yMesh[j] < h0_PEB || yMesh[j] > h1_ASE)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_PEB) / (h1_ASE - h0_PEB);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }

                        }
                        else if (yMesh[j] >= h0_ASE && yMesh[j] <= h1_ASE)
                        {
                            if (Math.Abs(h1_ASE - h0_ASE) < GeometryEpsilon)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_ASE) / (h1_ASE - h0_ASE);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }

                        }
                        else if (yMesh[j] >= h0_PEB && yMesh[j] <= h1_PEB)
                        {
                            if (Math.Abs(h1_PEB - h0_PEB) < GeometryEpsilon)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - h0_PEB) / (h1_PEB - h0_PEB);
                                heightVelocity[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else
                        {
                            heightVelocity[i * yMesh.Length + j] = 0;
                        }
                    }
                }
            }
            return heightVelocity;
        }

        /// <summary>
        /// Node-by-node mean of the two components. Both arrays share the column-major layout, and
        /// the result takes heightVelocity's length.
        /// </summary>
        private double[] GetAverageVelocityPerPoint(double[] heightVelocity, double[] widthVelocity)
        {
            double[] velocity = new double[heightVelocity.Length];
            for (int i = 0; i < heightVelocity.Length; i++)
            {
                velocity[i] = (heightVelocity[i] + widthVelocity[i]) / 2;
            }
            return velocity;
        }

        /// <summary>
        /// Sums each row over all x columns and divides by the column count, so zero nodes outside
        /// the channel lower the mean.
        /// </summary>
        private double[] GetAverageVelocityPerRow(double[] velocity)
        {
            double[] averageVelocity = new double[yMesh.Length];
            double numberOfVelPoints = 0;

            for (int i = 0; i < yMesh.Length; i++)
            {
                for (int j = 0; j < xMesh.Length; j++)
                {
                    averageVelocity[i] += velocity[j * yMesh.Length + i];

                    if (velocity[j * yMesh.Length + i] > 0)
                    {
                        numberOfVelPoints++;
                    }
                }
                averageVelocity[i] /= xMesh.Length;
            }
            return averageVelocity;
        }

        /// <summary>
        /// Paints each mesh node as a block of pixels colored through GetBrushIndex, flipping rows
        /// so that higher y is drawn higher. The bitmap is then wrapped in a WPF Image scaled to
        /// fit canvas_heatMap. velocityMin collects the smallest positive velocity, starting from
        /// 1, for the legend's low label.
        /// </summary>
        private void GenerateBitMap(double[] xMesh, double[] yMesh, double[] velocity)
        {
            double canvasHeight = canvas_heatMap.Height;
            double canvasWidth = canvas_heatMap.Width;
            int stepX = 0;
            int stepY = 0;
            double intervalRatio = 1;
            double xInterval = xMax - xMin;
            double yInterval = yMax - yMin;
            double velocityMin = 1;
            // stepY is the pixel width of each x column and stepX the pixel height of each y row.
            // The axis with the larger range takes its block size from the canvas, and the other
            // axis is scaled by the range ratio. A block rounded below one pixel is set to 1 and
            // its partner enlarged. Example: canvas width 400, 101 x nodes and ratio 0.5 give
            // stepY = 4 and stepX = 2.
            if (xInterval > yInterval)
            {
                intervalRatio = ((double)yInterval) / ((double)xInterval);
                stepY = Convert.ToInt32(canvasWidth / xMesh.Length);
                if (stepY < 1)
                {
                    stepY = 1;
                }

                stepX = Convert.ToInt32(intervalRatio * stepY);
                if (stepX < 1)
                {
                    stepX = 1;
                    stepY = Convert.ToInt32(stepX / intervalRatio);
                }
            }
            else if (xInterval <= yInterval)
            {
                intervalRatio = ((double)xInterval) / ((double)yInterval);
                stepX = Convert.ToInt32(canvasHeight / yMesh.Length);
                if (stepX < 1)
                {
                    stepX = 1;
                }

                stepY = Convert.ToInt32(intervalRatio * stepX);
                if (stepY < 1)
                {
                    stepY = 1;
                    stepX = Convert.ToInt32(stepY / intervalRatio);
                }
            }

            using Bitmap bmp = new Bitmap((stepY * xMesh.Length) + stepY + 1, (stepX * yMesh.Length) + stepX + 1);
            // The bitmap has one extra block plus one pixel on each axis because the row flip
            // below puts y index 0 at yMesh.Length * stepX. The fill gives pixels no node covers
            // the background color.
            using (Graphics gB = Graphics.FromImage(bmp))
            {
                using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 19, 37, 67));
                gB.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
            }

            // One extra slot, fully transparent, matches index GradientBrush.Length, which
            // GetBrushIndex returns for values at or above the last intensity.
            int[] color = new int[GradientBrush.Length + 1];
            for (int i = 0; i < GradientBrush.Length; i++)
            {
                Color c = (GradientBrush[i]).Color;
                color[i] = (System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B)).ToArgb();
            }
            color[GradientBrush.Length] = System.Drawing.Color.FromArgb(0, 0, 0, 0).ToArgb();

            // Locking as 32-bit ARGB lets each pixel be one int; stride is the bytes per row
            // divided by four.
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int stride = data.Stride >> 2;
            int[] pixelBuffer = new int[stride * bmp.Height];

            // Copy entire frame to pixel buffer.
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixelBuffer, 0, pixelBuffer.Length);
            // The velocity index i * yMesh.Length + j matches the layout the velocity helpers
            // write.
            for (int i = 0; i < xMesh.Length; i++)
            {
                for (int j = 0; j < yMesh.Length; j++)
                {
                    double v = velocity[i * yMesh.Length + j];
                    // Velocities above 1 are clamped to 1 before the color lookup.
                    if (v <= velocityMin && v > 0)
                    {
                        velocityMin = v;
                    }
                    if (v > 1)
                    {
                        v = 1;
                    }

                    int index_of_color = color[GetBrushIndex(v)];
                    int xPix = (i * stepY);
                    // Row flip example: with yMesh.Length = 3 and stepX = 10, j = 0 fills rows 30
                    // to 39 and j = 2 fills rows 10 to 19.
                    int yPix = (yMesh.Length - j) * stepX;
                    for (int k = 0; k < stepX; k++)
                    {
                        int index_row = (yPix + k) * stride + xPix;
                        for (int l = 0; l < stepY; l++)
                        {
                            pixelBuffer[index_row + l] = index_of_color;
                        }
                    }
                }
            }
            // The painted buffer is written back before unlocking, and the conversion below reads
            // the unlocked bitmap.
            System.Runtime.InteropServices.Marshal.Copy(pixelBuffer, 0, data.Scan0, pixelBuffer.Length);

            bmp.UnlockBits(data);

            Image image = new Image();
            image.Source = BitmapToImageSource(bmp);
            // The size leaves out the extra block. The image is then scaled by the smaller of the
            // width and height ratios, so it fits the canvas and keeps its aspect.
            image.Width = stepY * xMesh.Length + 1;
            image.Height = stepX * yMesh.Length + 1;
            canvas_heatMap.Children.Add(image);

            DrawLegend(velocityMin);

            double ratio1 = canvasWidth / image.Width;
            double ratio2 = canvasHeight / image.Height;
            if (ratio1 <= ratio2)
            {
                image.Width = image.Width * ratio1;
                image.Height = image.Height * ratio1;
            }
            else
            {
                image.Width = image.Width * ratio2;
                image.Height = image.Height * ratio2;
            }
            double height = image.Height;
            double width = image.Width;
            double xLeft = canvasWidth / 2 - width / 2;
            double yTop = canvasHeight / 2 - height / 2;
            // Moves canvas_heatMap itself by the offset that would center the scaled image in a
            // box of the canvas's size.
            Canvas.SetLeft(canvas_heatMap, xLeft);
            Canvas.SetTop(canvas_heatMap, yTop);
        }

        /// <summary>
        /// Saves the bitmap as BMP into memory and loads it with OnLoad, which reads the whole
        /// stream during EndInit, so the image keeps its pixels after the using block disposes the
        /// stream.
        /// </summary>
        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        /// <summary>
        /// Stacks one 4-pixel-high swatch per brush, brush 0 at the bottom, centered in
        /// canvas_legend. The borders draw only the outer outline: side edges on every swatch, the
        /// bottom edge on the first and the top edge on the last. The top label is fixed at 1.00,
        /// and the bottom label shows min prefixed with ≤.
        /// </summary>
        private void DrawLegend(double min)
        {
            double h = 4;
            double w = 20;
            double totalHeight = h * GradientBrush.Length;
            double yHighText = 0;
            double yLowText = 0;
            for (int i = 0; i < GradientBrush.Length; i++)
            {
                System.Windows.Shapes.Rectangle rectangle = new System.Windows.Shapes.Rectangle();
                rectangle.Height = h;
                rectangle.Width = w;
                rectangle.Fill = GradientBrush[i];
                rectangle.StrokeThickness = 2;
                rectangle.Stroke = GradientBrush[i];

                Border bor = new Border();
                bor.BorderBrush = Brushes.White;
                if (i == 0)
                {
                    bor.BorderThickness = new Thickness(1, 0, 1, 1);
                    yLowText = canvas_legend.Height / 2 - totalHeight / 2 + (GradientBrush.Length - 1 - i) * h;
                }
                else if (i == GradientBrush.Length - 1)
                {
                    bor.BorderThickness = new Thickness(1, 1, 1, 0);
                    yHighText = canvas_legend.Height / 2 - totalHeight / 2 + (GradientBrush.Length - 1 - i) * h;
                }
                else
                {
                    bor.BorderThickness = new Thickness(1, 0, 1, 0);
                }

                bor.Child = rectangle;
                canvas_legend.Children.Add(bor);

                Canvas.SetLeft(bor, canvas_legend.Width / 2 - w / 2);
                Canvas.SetTop(bor, canvas_legend.Height / 2 - totalHeight / 2 + (GradientBrush.Length - 1 - i) * h);
            }
            textblock_vHigh.Text = "1.00";
            textblock_vLow.Text = "≤" + min.ToString("0.00", System.Globalization.CultureInfo.DefaultThreadCurrentCulture);
            Canvas.SetTop(textblock_vHigh, yHighText - textblock_vHigh.Height);
            Canvas.SetTop(textblock_vLow, yLowText + textblock_vLow.Height - 10);
        }

        /// <summary>
        /// Returns the brush whose band contains value. A value below the first intensity returns
        /// 0, so zero velocities get brush 0; [Intensities[i], Intensities[i+1]) returns i;
        /// anything at or above the last intensity returns GradientBrush.Length, the transparent
        /// slot in GenerateBitMap. Example: 0.405 returns 5.
        /// </summary>
        private int GetBrushIndex(double value)
        {
            if (value < Intensities[0])
            {
                return 0;
            }

            for (int i = 0; i < Intensities.Length - 1; i++)
            {
                if (value >= Intensities[i] && value < Intensities[i + 1])
                {
                    return i;
                }
            }
            return GradientBrush.Length;
        }

        /// <summary>
        /// Closes the window, clears the main window's blur, then copies the remaining table rows
        /// to the page; the panel is still referenced after Close.
        /// </summary>
        private void button_accept_Clicked(object sender, RoutedEventArgs e)
        {
            this.Close();
            mw.Effect = null;
            FillProfilePageKFactorTable(stackpanel_kFactors);
            mw.Activate();
        }

        /// <summary>
        /// Splits yMin..yMax into nKFactor equal bands and returns each band's center in ascending
        /// order; nKFactor 0 returns an empty array. Example: yMin 0, yMax 1, nKFactor 4 give
        /// 0.125, 0.375, 0.625, 0.875.
        /// </summary>
        private double[] GetLevelsForKFactors(double[] yMesh, int nKFactor)
        {
            double dif = (yMax - yMin) / nKFactor;
            double a = Math.Abs(yMax - (nKFactor - 1) * dif);
            double b = Math.Abs(yMin - dif);

            double c = (a + b) / 2;
            c = dif / 2;
            c = c + yMin;

            double[] levels = new double[nKFactor];
            for (int i = 0; i < nKFactor; i++)
            {
                levels[i] = c;
                c = c + dif;
            }
            return levels;
        }

        /// <summary>
        /// Matches each level, in ascending order, to the pair of adjacent mesh rows below yOffset
        /// that bracket it, and uses the nearer row. The k-factor is the row's mean velocity over
        /// all columns divided by the mean over a window of columns around XOffset. The window's
        /// half-width is h times the tangent of the fixed constant, where h is the depth of the
        /// level below yOffset. Levels never bracketed keep 0.
        /// </summary>
        private void FillTable(double[] levels, double[] xMesh, double[] yMesh, double[] velocity, double yOffset, double XOffset)
        {
            textblock_levels.Text = "Level [" + mw.SelectedUnit + "]";
            int count = 0;
            int levelsLength = levels.Length;
            double[] kFactorsTable = new double[levelsLength];

            double d = XOffset;
            for (int i = 0; i < yMesh.Length - 1; i++)
            {
                // count advances only on a match, so the levels must ascend like the mesh.
                if (yMesh[i] < yOffset)
                {
                    if (count < levels.Length)
                    {
                        if (yMesh[i] <= levels[count] && yMesh[i + 1] >= levels[count])
                        {
                            int index;
                            double velMean = 0;
                            double velChannel = 0;
                            double velWidth = 0;
                            double W5 = xMax;
                            double W5p = xMax;
                            int w5Index = 0, w5pIndex = 0;
                            // Ties go to the lower row.
                            if (Math.Abs(yMesh[i] - levels[count]) <= Math.Abs(yMesh[i + 1] - levels[count]))
                            {
                                index = i;
                            }
                            else
                            {
                                index = i + 1;
                            }
                            double h = yOffset - levels[count];
                            // The window edges around XOffset move apart as the level lies deeper
                            // below yOffset.
                            double w5 = d - h * Math.Tan(0.10471966666666666);
                            double w5_p = d + h * Math.Tan(0.10471966666666666);

                            for (int j = 0; j < xMesh.Length; j++)
                            {
                                velMean = velMean + velocity[j * yMesh.Length + index];

                                // The <= lets a later column at the same distance win.
                                if (Math.Abs(w5 - xMesh[j]) <= W5)
                                {
                                    W5 = Math.Abs(w5 - xMesh[j]);
                                    w5Index = j;
                                }
                                if (Math.Abs(w5_p - xMesh[j]) <= W5p)
                                {
                                    W5p = Math.Abs(w5_p - xMesh[j]);
                                    w5pIndex = j;
                                }
                            }

                            // A window collapsed to one node uses that node's velocity with a
                            // divisor of 1.
                            if (w5Index == w5pIndex)
                            {
                                velWidth = velocity[w5Index * yMesh.Length + index];
                                velChannel = 1;
                            }
                            else
                            {
                                // The window sum runs from the left edge column to the right
                                // edge column, both included.
                                for (int j = w5Index; j <= w5pIndex; j++)
                                {
                                    velWidth = velWidth + velocity[j * yMesh.Length + index];
                                    velChannel++;
                                }
                            }

                            // A zero window sum is replaced by 1 so the division below stays
                            // finite.
                            if (velWidth == 0)
                            {
                                velWidth = 1;
                            }

                            velMean = velMean / xMesh.Length;
                            velWidth = velWidth / velChannel;
                            // Example: a row mean of 0.6 and a window mean of 0.8 give 0.75.
                            kFactorsTable[count] = (velMean / velWidth);
                            count++;
                        }
                    }
                }
            }

            // Rows are added top level first, reading both arrays from the end. The stored ratio
            // is multiplied by the fixed factors 0.925 and 1.023 before display; values over 2 are
            // shown as computed and flagged for ApplyKFactorCap.
            for (int i = 0; i < kFactorsTable.Length; i++)
            {
                StackPanel kFactorSP = new StackPanel();
                kFactorSP.Orientation = System.Windows.Controls.Orientation.Horizontal;

                Border bor_level = new Border();
                Border bor_kFactor = new Border();
                bor_level.Style = this.Resources["myBorder"] as System.Windows.Style;
                bor_kFactor.Style = this.Resources["myBorder"] as System.Windows.Style;

                // This local shadows the XAML header textblock_levels set at the start of the
                // method.
                TextBlock textblock_levels = new TextBlock();
                TextBlock textblock_kFactors = new TextBlock();
                textblock_levels.Text = mw.formatLevelStringForChannelProfile(levels[levelsLength - 1 - i]);
                double kFactorVal = kFactorsTable[levelsLength - 1 - i] * 0.925 * 1.023;
                if (kFactorVal > 2.0)
                {
                    radarPositionNotOptimal = true;
                    kFactorTextBlocksToCap.Add(textblock_kFactors);
                }
                textblock_kFactors.Text = kFactorVal.ToString("0.000");
                textblock_levels.Style = this.Resources["myTextblock"] as System.Windows.Style;
                textblock_kFactors.Style = this.Resources["myTextblock"] as System.Windows.Style;

                bor_level.Child = textblock_levels;
                bor_kFactor.Child = textblock_kFactors;

                kFactorSP.Children.Add(bor_level);
                kFactorSP.Children.Add(bor_kFactor);

                // Each row gets a Delete button whose handler removes the row's StackPanel from
                // stackpanel_kFactors.
                Button bttn = new Button();
                bttn.Width = 75;
                bttn.Content = "Delete";
                bttn.Style = this.Resources["myButton"] as System.Windows.Style;
                bttn.Click += button_delete_Clicked;
                kFactorSP.Children.Add(bttn);

                stackpanel_kFactors.Children.Add(kFactorSP);
            }
        }

        /// <summary>
        /// Empties the page's table, then parses each row's level text and k-factor text from the
        /// first and second Border of the row StackPanel, in panel order, and hands both arrays to
        /// the page. The casts require the row layout that FillTable builds, and deleted rows are
        /// simply absent.
        /// </summary>
        private void FillProfilePageKFactorTable(StackPanel panel)
        {
            ChannelProfilePage.EmptyTable(this.ChannelProfilePage.stackpanel_kFactor);
            int panelCount = panel.Children.Count;
            double[] currentLevels = new double[panelCount];
            double[] currentKFactors = new double[panelCount];

            for (int i = 0; i < panelCount; i++)
            {
                StackPanel stck1 = (StackPanel)panel.Children[i];
                Border bor1 = (Border)stck1.Children[0];
                Border bor2 = (Border)stck1.Children[1];
                TextBlock txt1 = (TextBlock)bor1.Child;
                TextBlock txt2 = (TextBlock)bor2.Child;

                double kFactorVal = 0;
                double levelVal = 0;
                // The parse results are not checked; each value is whatever
                // RegexFloatMatch.IsFloat writes to its out argument.
                RegexFloatMatch.IsFloat(txt1.Text, out levelVal);
                RegexFloatMatch.IsFloat(txt2.Text, out kFactorVal);

                currentLevels[i] = levelVal;
                currentKFactors[i] = kFactorVal;
            }
            ChannelProfilePage.CreateAndFillTables((currentLevels, currentKFactors), this.ChannelProfilePage.stackpanel_kFactor);
        }

        /// <summary>
        /// Finds the button's parent row in stackpanel_kFactors by reference and removes it. Only
        /// the displayed table changes until Accept copies it.
        /// </summary>
        private void button_delete_Clicked(object sender, RoutedEventArgs e)
        {
            Button bt = sender as Button;
            if (bt != null)
            {
                StackPanel bdr = (StackPanel)bt.Parent;
                for (int i = 0; i < stackpanel_kFactors.Children.Count; i++)
                {
                    if (stackpanel_kFactors.Children[i] == bdr)
                    {
                        stackpanel_kFactors.Children.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Closes without touching the page's table and clears the main window's blur.
        /// </summary>
        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            this.Close();
            mw.Effect = null;
            mw.Activate();
        }

        #endregion METHODS
    }
}

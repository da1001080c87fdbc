/*
 * Estimates discharge k-factors for a channel profile. It models a relative velocity field over a
 * rectangular mesh of the wetted cross-section, then, for each level, compares the mean across the
 * full width with the mean inside a narrow cone below the sensor. The constructor copies its
 * inputs into fields and calls Estimate, which builds the outline for the shape number, sets the
 * mesh bounds from the water line, sensor height and sludge, samples vertical and horizontal
 * polynomial profiles at every node and averages them. Fields such as xMin, yMax, Rx, h2, YOffset
 * and SludgeLevel are set during Estimate and read by the helper methods, so the helpers give
 * meaningful results only after those steps. FillTable turns the field into rows of level and
 * k-factor, GenerateBitMap draws a heat map with a legend, and the accept button copies the
 * remaining rows into the page's view model.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for kFactorEstimationWindow.xaml
    /// </summary>
    public partial class FX_kFactorEstimationWindow : Window
    {
        /// <summary>
        /// Page whose view model supplies Ry, the shape 1 and 2 outlines, the unit, the x range and
        /// the k-factor list that the accept button fills.
        /// </summary>
        private FX_ChannelProfilePage FX_ChannelProfilePage;
        /// <summary>
        /// Profile description: shapeNumber selects the geometry branch, parameters holds its
        /// dimensions, and xCoordinates/yCoordinates hold the free-form outline used for shape 0.
        /// </summary>
        private ChannelProfile ChannelProfile;
        /// <summary>
        /// Main window. It is blurred while message boxes are shown and reactivated when this
        /// window finishes; the cast throws if the application's main window is of another type.
        /// </summary>
        MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

        /// <summary>
        /// Water level in the profile's y units; for every shape except 3, the water line is cut at
        /// the lower of this and YOffset.
        /// </summary>
        private double Level;

        /// <summary>
        /// Horizontal extent of the mesh. Single shapes take it from the water-line edges, compound
        /// shapes 4 to 9 set only xMax so xMin keeps its initial zero, and shape 3 uses 0 to 2Rx.
        /// </summary>
        private double xMin;
        private double xMax;

        /// <summary>
        /// Vertical extent of the mesh; yMin starts at the caller's minimum and is raised by the
        /// sludge depth.
        /// </summary>
        private double yMin;
        private double yMax;

        private double SurfaceVelocity;

        /// <summary>
        /// Mesh spacing is the range divided by the requested point count, so each axis normally
        /// gets points + 1 nodes.
        /// </summary>
        private double StepX;
        private double StepY;

        /// <summary>
        /// Material index 0, 1 or 2 selecting polynomial coefficients; any other value makes both
        /// velocity polynomials return 0.
        /// </summary>
        private int SelectedMaterialIndex;

        /// <summary>
        /// Node coordinates. Every velocity array is flattened column by column: the value at
        /// column i and row j lives at i * yMesh.Length + j.
        /// </summary>
        private double[] xMesh;
        private double[] yMesh;

        /// <summary>
        /// Legend colours and their lower intensity bounds, parallel arrays built by
        /// CreateGradientBrush and searched by GetBrushIndex.
        /// </summary>
        private SolidColorBrush[] GradientBrush;
        private double[] Intensities;

        /// <summary>
        /// Colour codes, each introduced by '#', listed in order of rising intensity;
        /// CreateGradientBrush splits on '#' and parses each code with BrushConverter.
        /// </summary>
        private string brushes = "#132543#142849#162c4f#172f55#19325c#1b3662#1c3968#1e3d6f#1f4075#21447c#234783#254b89#274f90#295297#2b569e#2d59a1#305ba5#325ea8#3461ac#3764af#3966b3#3b69b7#3e6cba#406fbe#4271c1#4474c5#4777c8#497acc#4b7dcf#4e80d3#5082d6#5385da#5588dd#588be1#5a8ee5#5d91e8#5f93ec#6296ef#6499f3#679cf6#699ffa#6da1fa#70a3fa#73a5fa#77a7fa#7aa9f9#7eacf9#81aef9#84b0f9#88b2f9#8bb4f9#8eb6f8#92b8f8#95baf8#9abdf8#9fc0f8#a3c3f9#a8c6f9#adc9f9#b1ccf9#b6cff9#bbd2f9#bfd5fa#c4d8fa#c9dbfa#cddefa";
        

        /// <summary>
        /// Ellipse radii for shapes 3 and up: Rx comes from parameters[0], Ry from the page's view
        /// model.
        /// </summary>
        private double Rx;
        private double Ry;
        /// <summary>
        /// Compound-shape geometry: the upper polygon spans heights h2 to h1 + h2, d1 is its width
        /// at h1 + h2 and d2 its width at h2, where it meets the ellipse.
        /// </summary>
        private double h1;
        private double h2;
        private double d1;
        private double d2;
        /// <summary>
        /// Ellipse centre used by the ellipse helpers; yCenter is set to Ry for shapes 3 and up, so
        /// the ellipse spans heights 0 to 2Ry.
        /// </summary>
        private double xCenter;
        private double yCenter;
        /// <summary>
        /// Sensor position: YOffset is its height, above which every velocity is zero, and XOffset
        /// is the column where FillTable centres the beam cone.
        /// </summary>
        private double YOffset;
        private double XOffset;
        /// <summary>
        /// Tolerance for treating two heights as equal when dropping repeated crossings and joining
        /// spans.
        /// </summary>
        private const double GeometryEpsilon = 1e-9;

        /// <summary>
        /// Sludge thickness, zero when the profile has no sludge.
        /// </summary>
        private double SludgeDepth;
        /// <summary>
        /// Lowest height that still carries flow. Negative infinity means no sludge, so Bed returns
        /// the geometric bed unchanged.
        /// </summary>
        private double SludgeLevel = double.NegativeInfinity;
        /// <summary>
        /// Set by FillTable when any adjusted k-factor exceeds 2; Estimate then warns and caps
        /// those cells.
        /// </summary>
        private bool radarPositionNotOptimal;
        /// <summary>
        /// k-factor text blocks whose values exceeded 2, rewritten to 2.000 by ApplyKFactorCap
        /// after the warning.
        /// </summary>
        private readonly List<TextBlock> kFactorTextBlocksToCap = new List<TextBlock>();

        /// <summary>
        /// Copies the inputs and runs the whole estimation at once. xPoints and yPoints set the
        /// mesh resolution, nKFactor the number of table rows, and minY the lowest mesh height
        /// before sludge is added. The window becomes visible only if Estimate reaches its Show
        /// call.
        /// </summary>
        public FX_kFactorEstimationWindow(FX_ChannelProfilePage channelProfilePage, ChannelProfile channelProfile, double level, double surfaceVelocity, int selectedMaterialIndex, int xPoints, int yPoints, int nKFactor, double minY, double yOffset, double xOffset)
        {
            InitializeComponent();


            MainWindowBlocker.Block(this);
            // Owning the window by the main window keeps it above that window and minimised with
            // it.
            Owner = mw;

            FX_ChannelProfilePage = channelProfilePage;
            ChannelProfile = channelProfile;

            Level = level;

            SurfaceVelocity = surfaceVelocity;

            SelectedMaterialIndex = selectedMaterialIndex;

            YOffset = yOffset;
            XOffset = xOffset;

            yMin = minY;
            SludgeDepth = channelProfile.hasSludge ? channelProfile.sludgeDepth : 0;

            // Colours must exist before Estimate runs, because GenerateBitMap and DrawLegend read
            // GradientBrush and Intensities.
            CreateGradientBrush();

            Estimate(xPoints, yPoints, nKFactor, selectedMaterialIndex);
        }

        /// <summary>
        /// Runs the pipeline: geometry, mesh, velocity field, table, heat map and display. Any
        /// failed check shows a message box and returns before Show, so the window is never
        /// displayed in that case. Shape numbers: 0 is a free outline, 1 and 2 are outlines from
        /// the view model, 3 is a lone ellipse, and 4 to 9 are an ellipse beneath a four-point
        /// polygon.
        /// </summary>
        private void Estimate(int xPoints, int yPoints, int nKFactor, int selectedMaterialIndex)
        {
            // Sludge lifts the floor of the mesh. For example, minY 0 and sludge 0.2 give yMin 0.2
            // and SludgeLevel 0.2, which Bed later uses as the lowest wetted height.
            if (SludgeDepth > 0)
            {
                yMin += SludgeDepth;
                // Store intended sludge level, because the yMin may be changed
                SludgeLevel = yMin;
            }

            // Shapes 3 and up: Rx is parameters[0], and each case picks the view-model index for
            // Ry and the source of h1, h2, d1 and d2.
            if (ChannelProfile.shapeNumber >= 3)
            {
                Rx = ChannelProfile.parameters[0];

                switch (ChannelProfile.shapeNumber)
                {
                    case 3:
                        // Case 3 sets only Ry; the polygon fields are not assigned because the
                        // lone ellipse does not read them.
                        Ry = FX_ChannelProfilePage.VM.GetRy(2);
                        break;

                    // Shape 4: vertical walls as wide as the ellipse, with h2 = Ry so the walls
                    // start at the ellipse's mid-height.
                    case 4:
                        Ry = FX_ChannelProfilePage.VM.GetRy(3);

                        h1 = ChannelProfile.parameters[1];
                        h2 = Ry;
                        d1 = 2 * Rx;
                        d2 = d1;
                        break;

                    // Shape 5: width d1 at the top from parameters[2], width at h2 equal to the
                    // ellipse width.
                    case 5:
                        Ry = FX_ChannelProfilePage.VM.GetRy(4);

                        h1 = ChannelProfile.parameters[1];
                        h2 = Ry;
                        d1 = ChannelProfile.parameters[2];
                        d2 = 2 * Rx;
                        break;

                    // Shapes 6 and 8 use one width for both d1 and d2; shapes 7 and 9 read them
                    // separately.
                    case 6:
                    case 8:
                        Ry = FX_ChannelProfilePage.VM.GetRy(5);

                        h1 = ChannelProfile.parameters[1];
                        h2 = ChannelProfile.parameters[2];
                        d1 = ChannelProfile.parameters[3];
                        d2 = d1;
                        break;

                    case 7:
                    case 9:
                        Ry = FX_ChannelProfilePage.VM.GetRy(6);

                        h1 = ChannelProfile.parameters[1];
                        h2 = ChannelProfile.parameters[2];
                        d1 = ChannelProfile.parameters[3];
                        d2 = ChannelProfile.parameters[4];
                        break;
                }
            }

            // pc is the profile outline; offsetChannelPC is later pointed at the same collection.
            PointCollection pc = new PointCollection();
            PointCollection offsetChannelPC = new PointCollection();

            // Shape 3 adds nothing here, because its outline is the ellipse alone, which is
            // handled further down.
            if (ChannelProfile.shapeNumber == 0)
            {
                pc = GetPointCollection(ChannelProfile.xCoordinates, ChannelProfile.yCoordinates);
            }
            else if (ChannelProfile.shapeNumber == 1 || ChannelProfile.shapeNumber == 2)
            {
                // Shape 1 passes parameters[1] for both of the last two arguments; shape 2 passes
                // parameters[1] and parameters[2].
                if (ChannelProfile.shapeNumber == 1)
                {
                    pc = FX_ChannelProfilePage.VM.GetShape12PointCollection(ChannelProfile.parameters[0], ChannelProfile.parameters[1], ChannelProfile.parameters[1]);
                }
                else
                {
                    pc = FX_ChannelProfilePage.VM.GetShape12PointCollection(ChannelProfile.parameters[0], ChannelProfile.parameters[1], ChannelProfile.parameters[2]);
                }
            }
            else if (ChannelProfile.shapeNumber > 3)
            {
                // Four-point upper polygon for shapes 4 to 9, laid out so the widest of d1, d2 and
                // 2Rx starts at x = 0. Example: Rx 1, d1 3, d2 2, h1 0.5, h2 1 takes the first
                // branch and gives (0,1.5), (0.5,1), (2.5,1), (3,1.5), with xCenter 1.5 and xMax
                // 3.
                Point bottomLeft = new Point();
                Point middleLeft = new Point();
                Point middleRight = new Point();
                Point bottomRight = new Point();

                // bottom width bigger
                if (d1 >= d2)
                {
                    // circle bigger
                    if (d1 >= 2 * Rx)
                    {
                        // d1 is the widest, so its ends go to x = 0 and d1 and the d2 corners are
                        // centred between them.
                        bottomLeft.X = 0;
                        bottomLeft.Y = h1 + h2;

                        middleLeft.X = (d1 / 2) - (d2 / 2);
                        middleLeft.Y = h2;

                        middleRight.X = (d1 / 2) + (d2 / 2);
                        middleRight.Y = h2;

                        bottomRight.X = d1;
                        bottomRight.Y = h1 + h2;

                        // Optimalize numerical integration
                        xCenter = d1 / 2;
                        // yCenter is replaced by Ry at the start of the ellipse section for every
                        // shape above 2, so only xCenter, xMax and yMax from this block reach the
                        // integration.
                        yCenter = Rx;
                        xMax = d1;
                        yMax = h1 + h2;
                    }
                    // deep parabola bigger
                    else
                    {
                        // The ellipse is wider than d1, so the polygon is centred on x = Rx, with
                        // ends at Rx ± d1/2 and corners at Rx ± d2/2.
                        bottomLeft.X = Rx - (d1 / 2);
                        bottomLeft.Y = h1 + h2;

                        middleLeft.X = Rx - (d2 / 2);
                        middleLeft.Y = h2;

                        middleRight.X = Rx + (d2 / 2);
                        middleRight.Y = h2;

                        bottomRight.X = Rx + (d1 / 2);
                        bottomRight.Y = h1 + h2;

                        // Optimalize numerical integration
                        xCenter = Rx;
                        yCenter = Rx;
                        xMax = 2 * Rx;
                        yMax = h1 + h2;
                    }
                }
                // top width bigger
                else
                {
                    // circle bigger
                    if (d2 >= 2 * Rx)
                    {
                        // d2 is the widest, so the corners at h2 go to x = 0 and d2 and the ends
                        // at h1 + h2 are centred inside them.
                        bottomLeft.X = (d2 / 2) - (d1 / 2);
                        bottomLeft.Y = h1 + h2;

                        middleLeft.X = 0;
                        middleLeft.Y = h2;

                        middleRight.X = d2;
                        middleRight.Y = h2;

                        bottomRight.X = (d2 / 2) + (d1 / 2);
                        bottomRight.Y = h1 + h2;

                        // Optimalize numerical integration
                        xCenter = d2 / 2;
                        yCenter = Rx;
                        xMax = d2;
                        yMax = h1 + h2;
                    }
                    // deep parabola bigger
                    else
                    {
                        // Same layout as the ellipse-wider case for d1 ≥ d2.
                        bottomLeft.X = Rx - (d1 / 2);
                        bottomLeft.Y = h1 + h2;

                        middleLeft.X = Rx - (d2 / 2);
                        middleLeft.Y = h2;

                        middleRight.X = Rx + (d2 / 2);
                        middleRight.Y = h2;

                        bottomRight.X = Rx + (d1 / 2);
                        bottomRight.Y = h1 + h2;

                        // Optimalize numerical integration
                        xCenter = Rx;
                        yCenter = Rx;
                        xMax = 2 * Rx;
                        yMax = h1 + h2;
                    }
                }

                // The outline runs left end, left corner at h2, right corner at h2, right end; the
                // water-line search below walks it from each end.
                pc.Add(bottomLeft);
                pc.Add(middleLeft);
                pc.Add(middleRight);
                pc.Add(bottomRight);
            }

            double[] heightVelocityShape;
            double[] widthVelocityShape;

            double[] ellipseHeightVelocityShape;
            double[] ellipseWidthVelocityShape;

            // Empty defaults keep these arrays valid for shape 3, which skips the polygon step.
            heightVelocityShape = new double[0];
            widthVelocityShape = new double[0];

            ellipseHeightVelocityShape = new double[0];
            ellipseWidthVelocityShape = new double[0];

            // Polygon work for every shape except the lone ellipse.
            if (ChannelProfile.shapeNumber != 3)
            {
                Point tempP = new Point();
                // Sets both end heights to the higher of the two so the outline's ends sit at a
                // common height; ends at 1.2 and 1.5 both become 1.5.
                if (pc[0].Y < pc[pc.Count - 1].Y)
                {
                    tempP.X = pc[0].X;
                    tempP.Y = pc[pc.Count - 1].Y;
                    pc.RemoveAt(0);
                    pc.Insert(0, tempP);
                }
                else if (pc[0].Y > pc[pc.Count - 1].Y)
                {
                    tempP.X = pc[pc.Count - 1].X;
                    tempP.Y = pc[0].Y;

                    pc.RemoveAt(pc.Count - 1);
                    pc.Add(tempP);
                }
                // Nasty fix for original data. It is possible that the original not 2020 profile has it's left side higher than the y offset if not cut
                if (pc[0].Y > YOffset)
                {
                    tempP.X = pc[0].X;
                    tempP.Y = YOffset;

                    pc.RemoveAt(0);
                    pc.Insert(0, tempP);

                    tempP.X = pc[pc.Count - 1].X;
                    tempP.Y = YOffset;
                    pc.RemoveAt(pc.Count - 1);
                    pc.Add(tempP);
                }

                // Searches for the water line from both ends at once. From each side it takes the
                // first point at or below the cut level and intersects the line through that point
                // and its inner neighbour with the horizontal cut level.
                int points = pc.Count;
                bool leftPoint = false;
                bool rightPoint = false;

                Point l = new Point();
                Point r = new Point();

                for (int i = 0; i < points; i++)
                {
                    // The water line never lies above the sensor.
                    double cutLevel = Level;
                    if (Level > YOffset)
                    {
                        cutLevel = YOffset;
                    }

                    double hWater = cutLevel - pc[i].Y;
                    double hWaterReverse = cutLevel - pc[points - i - 1].Y;

                    // Each side stops searching once found, so later points cannot move its edge.
                    if (!leftPoint)
                    {
                        if (hWater >= 0 && i + 1 < points)
                        {
                            // The intersection uses the whole line through the segment, so it can
                            // land outside the segment. Example: points (0,1) and (1,0) with cut
                            // level 1.5 give x = -0.5, extending the wall up to the water.
                            l = GetIntersectionPointWithHorizontalLine(pc[i].X, pc[i + 1].X, pc[i].Y, pc[i + 1].Y, cutLevel);
                            // A horizontal segment gives NaN, and the search moves on to the next
                            // point.
                            if (!double.IsInfinity(l.X) && !double.IsNaN(l.X))
                            {
                                leftPoint = true;
                            }
                        }
                    }

                    if (!rightPoint)
                    {
                        if (hWaterReverse >= 0 && points - i - 2 >= 0)
                        {
                            r = GetIntersectionPointWithHorizontalLine(pc[points - i - 1].X, pc[points - i - 2].X, pc[points - i - 1].Y, pc[points - i - 2].Y, cutLevel);
                            if (!double.IsInfinity(r.X) && !double.IsNaN(r.X))
                            {
                                rightPoint = true;
                            }
                        }
                    }
                }

                // Without both edges the wetted width is unknown, so the method returns without
                // showing the window.
                if (!leftPoint || !rightPoint)
                {
                    // The main window is blurred while the modal message is open and restored
                    // afterwards.
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "Warning: discharge parameters cannot be estimated using the current sensor position. Please check the sensor x offset and y offset values.", MessageBoxWindow.MessageBoxButton.OK);
                    mw.Effect = null;
                    mw.Activate();
                    return;
                }

                // Single shapes take their x range from the two water-line edges, in whichever
                // order they lie.
                if (ChannelProfile.shapeNumber < 3)
                {
                    if (l.X < r.X)
                    {
                        xMin = l.X;
                        xMax = r.X;
                    }
                    else
                    {
                        xMax = l.X;
                        xMin = r.X;
                    }

                    // For shape 2, an outline whose second point lies left of the first, or whose
                    // second-to-last point lies right of the last, widens the range to include
                    // that point.
                    if (ChannelProfile.shapeNumber == 2)
                    {
                        if (pc[1].X < pc[0].X)
                        {
                            xMin = pc[1].X;
                        }

                        if (pc[pc.Count - 1].X < pc[pc.Count - 2].X)
                        {
                            xMax = pc[pc.Count - 2].X;
                        }
                    }


                    // Both edges lie at the cut level, so yMax becomes that level.
                    if (l.Y <= r.Y)
                    {
                        yMax = l.Y;
                    }
                    else
                    {
                        yMax = r.Y;
                    }
                }

                // Stretch the intersection points closer to the level if inaccurate because there is no point higher then the current level
                offsetChannelPC = pc;
                // offsetChannelPC is the same object as pc, so replacing its ends here changes pc
                // too; the ends move to the water-line edges, left edge first.
                if (ChannelProfile.shapeNumber < 3)
                {
                    if (l.X < r.X)
                    {
                        offsetChannelPC[0] = l;
                        offsetChannelPC[offsetChannelPC.Count - 1] = r;
                    }
                    else
                    {
                        offsetChannelPC[0] = r;
                        offsetChannelPC[offsetChannelPC.Count - 1] = l;
                    }
                }

                // With the water above the sensor the mesh still reaches the water level, but the
                // velocity helpers zero every row above YOffset.
                if (YOffset < Level)
                {
                    yMax = Level;
                }
                // Sludge at or above the top leaves no wetted height.
                if (yMin >= yMax)
                {
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "Sludge cannot fill the entire channel.", MessageBoxWindow.MessageBoxButton.OK);
                    mw.Effect = null;
                    mw.Activate();
                    return;
                }
                // Example: xMin 0, xMax 3 and xPoints 30 give StepX 0.1 and 31 columns.
                StepX = (xMax - xMin) / (xPoints);
                StepY = (yMax - yMin) / (yPoints);

                xMesh = GetMesh(xMin, xMax, StepX);
                yMesh = GetMesh(yMin, yMax, StepY);

                heightVelocityShape = new double[xMesh.Length * yMesh.Length];
                widthVelocityShape = new double[xMesh.Length * yMesh.Length];

                // Both profiles are sampled on the same mesh and later averaged cell by cell.
                heightVelocityShape = GetHeightVelocity(offsetChannelPC, xMesh, yMesh, selectedMaterialIndex);
                widthVelocityShape = GetWidthVelocity(offsetChannelPC, xMesh, yMesh, selectedMaterialIndex);
            }

            // Ellipse section for shapes 3 to 9.
            if (ChannelProfile.shapeNumber > 2)
            {
                yCenter = Ry;

                // The lone ellipse gets its own mesh over its bounding box; minY and Level are not
                // used for it, so only YOffset limits the wetted rows.
                if (ChannelProfile.shapeNumber == 3)
                {
                    xCenter = Rx;
                    xMax = 2 * Rx;
                    yMax = 2 * Ry;

                    xMin = 0;
                    yMin = 0;

                    if (SludgeDepth > 0)
                    {
                        yMin = SludgeDepth;
                        SludgeLevel = yMin;
                    }

                    if (yMin >= yMax)
                    {
                        mw.Effect = new BlurEffect();
                        MessageBoxWindow.Show("", "Sludge cannot fill the entire channel.", MessageBoxWindow.MessageBoxButton.OK);
                        mw.Effect = null;
                        mw.Activate();
                        return;
                    }

                    StepX = (xMax - xMin) / (xPoints);
                    StepY = (yMax - yMin) / (yPoints);

                    xMesh = GetMesh(xMin, xMax, StepX);
                    yMesh = GetMesh(yMin, yMax, StepY);
                }
                else
                {
                    // Recentres the ellipse under the widest part. When 2Rx equals d1 or d2, no
                    // condition holds and xCenter keeps the value from the polygon branch; for
                    // shape 4, where d1 = d2 = 2Rx, that value is d1 / 2 = Rx.
                    if ((2 * Rx) > d1 && (2 * Rx) > d2)
                    {
                        xCenter = Rx;
                    }
                    else if ((2 * Rx) > d1 && (2 * Rx) < d2)
                    {
                        xCenter = d2 / 2.0;
                    }
                    else if ((2 * Rx) > d2 && (2 * Rx) < d1)
                    {
                        xCenter = d1 / 2.0;
                    }
                }

                ellipseHeightVelocityShape = new double[xMesh.Length * yMesh.Length];
                ellipseWidthVelocityShape = new double[xMesh.Length * yMesh.Length];

                // Full ellipse profiles for every node; rows above YOffset and nodes outside the
                // ellipse are zero.
                ellipseHeightVelocityShape = GetCircleHeightVelocity(ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
                ellipseWidthVelocityShape = GetCircleWidthVelocity(ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
            }

            double[] heightVelocity;
            double[] widthVelocity;

            heightVelocity = new double[xMesh.Length * yMesh.Length];
            widthVelocity = new double[xMesh.Length * yMesh.Length];

            // Single shape
            if (this.ChannelProfile.shapeNumber < 3)
            {
                // Single polygon shapes use their own two profiles directly.
                heightVelocity = heightVelocityShape;
                widthVelocity = widthVelocityShape;
            }
            // Compound shape
            else
            {
                // Circle
                if (ChannelProfile.shapeNumber == 3)
                {
                    heightVelocity = ellipseHeightVelocityShape;
                    widthVelocity = ellipseWidthVelocityShape;
                }
                else
                {
                    // Compound shapes take the width profile from the ellipse at or below h2 and
                    // from the polygon above it. The height profile zeroed here is then replaced
                    // by GetComboHeightVelocity, which spans both parts.
                    for (int i = 0; i < xMesh.Length; i++)
                    {
                        for (int j = 0; j < yMesh.Length; j++)
                        {
                            if (yMesh[j] <= h2)
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                                widthVelocity[i * yMesh.Length + j] = ellipseWidthVelocityShape[i * yMesh.Length + j];
                            }
                            else
                            {
                                heightVelocity[i * yMesh.Length + j] = 0;
                                widthVelocity[i * yMesh.Length + j] = widthVelocityShape[i * yMesh.Length + j];
                            }
                        }
                    }

                    heightVelocity = GetComboHeightVelocity(offsetChannelPC, ChannelProfile.parameters, xCenter, yCenter, xMesh, yMesh, selectedMaterialIndex);
                }
            }

            // Levels are the midpoints of nKFactor equal bands between yMin and yMax.
            double[] levels = GetLevelsForKFactors(yMesh, nKFactor);

            // averageVelocityPerPoint feeds both the table and the heat map.
            double[] averageVelocityPerPoint = GetAverageVelocityPerPoint(heightVelocity, widthVelocity);
            double[] averageVelocityPerRow = GetAverageVelocityPerRow(averageVelocityPerPoint);

            FillTable(levels, xMesh, yMesh, averageVelocityPerPoint, YOffset, XOffset);

            GenerateBitMap(xMesh, yMesh, averageVelocityPerPoint);

            // The window is shown before the warning so the table is visible behind the message.
            Show();

            // The window is disabled while the warning is open, then re-enabled and activated;
            // only after that are the flagged cells rewritten to 2.000.
            if (radarPositionNotOptimal)
            {
                IsEnabled = false;
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Warning: One or more k-factor values exceeded the value of 2 and will be capped to 2. The radar position for this channel profile is not optimal - it is recommended to position the radar above the deepest point of the channel.", MessageBoxWindow.MessageBoxButton.OK);
                mw.Effect = new BlurEffect();
                IsEnabled = true;
                mw.Activate();
                Activate();
                ApplyKFactorCap();
            }
        }

        /// <summary>
        /// Rewrites each flagged k-factor cell to 2.000 and empties the list, so a second call
        /// changes nothing.
        /// </summary>
        private void ApplyKFactorCap()
        {
            foreach (TextBlock tb in kFactorTextBlocksToCap)
            {
                tb.Text = 2.ToString("0.000");
            }
            kFactorTextBlocksToCap.Clear();
        }

        /// <summary>
        /// Raises a bed height to the sludge level. Example: bed 0.1 with sludge level 0.3 returns
        /// 0.3, so nodes between 0.1 and 0.3 carry no velocity and the column is normalised from
        /// 0.3. With no sludge, SludgeLevel is negative infinity and the bed is returned as given.
        /// </summary>
        private double Bed(double min)
        {
            // If sludge was present before, we want to keep the same level of water/level (and definitely not velocity)
            // If the bed was cut off for whatever reason - use that instead
            return Math.Max(min, SludgeLevel);
        }

        /// <summary>
        /// Builds parallel colour and intensity arrays. Splitting on '#' leaves an empty first
        /// item, so there is one entry per colour code, and entry i gets the lower bound 0.35 +
        /// 0.01·i (0.35, 0.36, 0.37, …).
        /// </summary>
        private void CreateGradientBrush()
        {
            string[] items = brushes.Split(new string[] { "#" }, StringSplitOptions.None);

            double brushIntensity = 0.35;

            GradientBrush = new SolidColorBrush[items.Length - 1];
            Intensities = new double[items.Length - 1];
            for (int i = 0; i < items.Length - 1; i++)
            {
                BrushConverter bc = new BrushConverter();
                SolidColorBrush brush = (SolidColorBrush)bc.ConvertFrom("#" + items[i + 1]);
                GradientBrush[i] = brush;
                Intensities[i] = brushIntensity;
                brushIntensity += 0.01;
            }
        }

        /// <summary>
        /// Pairs xCoordinates and yCoordinates by index into an outline; y must be at least as long
        /// as x.
        /// </summary>
        private PointCollection GetPointCollection(double[] x, double[] y)
        {
            PointCollection pc = new PointCollection();

            for (int i = 0; i < x.Length; i++)
            {
                Point point = new Point();
                point.X = x[i];
                point.Y = y[i];
                pc.Add(point);
            }

            return pc;
        }

        /// <summary>
        /// Returns evenly spaced nodes from min towards max. The count is ceil((max - min) / step +
        /// 1); for example, min 0, max 1 and step 0.25 give 0, 0.25, 0.5, 0.75, 1. Both counts come
        /// from the same expression, so startingPoint is 0 and node i is min + i·step. A zero step
        /// makes the count non-finite, and Convert.ToInt32 throws.
        /// </summary>
        private double[] GetMesh(double min, double max, double step)
        {
            double tmpNumberOfPoints = Math.Ceiling(((max - min) / step) + 1);
            int numberOfPoints = Convert.ToInt32(Math.Ceiling(((max - min) / step) + 1));
            double startingPoint;
            if (Convert.ToInt32(tmpNumberOfPoints) != numberOfPoints)
            {
                startingPoint = numberOfPoints * step - max;
            }
            else
            {
                startingPoint = 0;
            }

            double[] mesh = new double[numberOfPoints];

            for (int i = 0; i < tmpNumberOfPoints; i++)
            {
                mesh[i] = min + (i * step) - (startingPoint / 2);
            }

            // Ensure boundary values do not exceed the calculated ranges
            if (mesh[mesh.Length - 1] > max)
            {
                mesh[mesh.Length - 1] = max;
            }
            return mesh;
        }

        // x is constant
        private Point GetIntersectionPointWithVerticalLine(double x1, double x2, double y1, double y2, double x)
        {
            // Evaluates the line through (x1, y1) and (x2, y2) at the given x. The point can lie
            // outside the segment, so callers check the x range themselves. A segment with x1 = x2
            // gives NaN.
            Point point = new Point();

            // Vertical lines (neighbouring points with the same y coordinate) will fail
            if (x2 - x1 == 0)
            {
                point.X = double.NaN;
                point.Y = double.NaN;

                return point;
            }
            else
            {
                double y = ((y2 - y1) / (x2 - x1)) * (x - x1) + y1;
                point.X = x;
                point.Y = y;

                return point;
            }
        }

        // y is constant
        private Point GetIntersectionPointWithHorizontalLine(double x1, double x2, double y1, double y2, double y)
        {
            // Solves the same line for x at height y. A horizontal segment (y1 = y2) gives NaN,
            // and the result can lie outside the segment. Example: (0,0)-(2,1) at y 0.5 gives x 1.
            Point point = new Point();

            if (y2 - y1 == 0)
            {
                point.X = double.NaN;
                point.Y = double.NaN;

                return point;
            }
            else
            {
                double x = ((x2 - x1) / (y2 - y1)) * (y - y1) + x1;
                point.X = x;
                point.Y = y;

                return point;
            }
        }

        /// <summary>
        /// Returns the lower and upper heights where the ellipse meets the vertical line at x.
        /// Example: Rx 1, Ry 0.5, centre (1, 0.5) and x 1.5 give ratio 0.75 and heights of about
        /// 0.067 and 0.933. Non-positive radii, or an x outside the ellipse, give two NaNs.
        /// </summary>
        private double[] GetEllipseAndVerticalLineIntersection(double Rx, double Ry, double xCenter, double yCenter, double x)
        {
            double[] intersection = new double[2];

            if (Rx <= 0 || Ry <= 0)
            {
                intersection[0] = double.NaN;
                intersection[1] = double.NaN;

                return intersection;
            }
            else
            {
                double xCenterDelta = x - xCenter;

                // Ellipse equation: (x - cx)^2 / Rx^2 + (y - cy)^2 / Ry^2 = 1
                // So: (y - cy)^2 = Ry^2 * (1 - (x-cx)^2 / Rx^2)
                double ratio = 1.0 - (xCenterDelta * xCenterDelta) / (Rx * Rx);
                if (ratio < 0)
                {
                    intersection[0] = double.NaN;
                    intersection[1] = double.NaN;
                    return intersection;
                }

                double yOffset = Ry * Math.Sqrt(ratio);
                intersection[0] = yCenter - yOffset;
                intersection[1] = yCenter + yOffset;

                return intersection;
            }
        }
        /// <summary>
        /// Horizontal counterpart: the left and right x where the ellipse meets height y, or two
        /// NaNs when y is outside it or a radius is not positive.
        /// </summary>
        private double[] GetEllipseAndHorizontalLineIntersection(double Rx, double Ry, double xCenter, double yCenter, double y)
        {
            double[] intersection = new double[2];

            if (Rx <= 0 || Ry <= 0)
            {
                intersection[0] = double.NaN;
                intersection[1] = double.NaN;

                return intersection;
            }
            else
            {
                double yCenterDelta = y - yCenter;

                // Ellipse equation: (x - cx)^2 / Rx^2 + (y - cy)^2 / Ry^2 = 1
                // So: (x - cx)^2 = Rx^2 * (1 - (y-cy)^2 / Ry^2)
                double ratio = 1.0 - (yCenterDelta * yCenterDelta) / (Ry * Ry);
                if (ratio < 0)
                {
                    intersection[0] = double.NaN;
                    intersection[1] = double.NaN;
                    return intersection;
                }

                double xOffset = Rx * Math.Sqrt(ratio);
                intersection[0] = xCenter - xOffset;
                intersection[1] = xCenter + xOffset;

                return intersection;
            }
        }
        /// <summary>
        /// Solves x² - 2·cx·x + ((y - cy)² - R² + cx²) = 0, which is the circle (x - cx)² + (y -
        /// cy)² = R² at height y, and returns the roots in ascending order. A line that misses the
        /// circle makes the discriminant negative, Math.Sqrt gives NaN, and both entries are NaN.
        /// </summary>
        private double[] GetCircleAndHorizontalLineIntersection(double Rx, double xCenter, double yCenter, double y)
        {
            double[] intersection = new double[2];

            double a = 1;
            double b = -2 * xCenter;
            double c = ((y - yCenter) * (y - yCenter)) - (Rx * Rx) + (xCenter * xCenter);

            intersection[0] = (-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            intersection[1] = (-b - Math.Sqrt(b * b - 4 * a * c)) / (2 * a);

            if (intersection[0] > intersection[1])
            {
                double tmp = intersection[0];
                intersection[0] = intersection[1];
                intersection[1] = tmp;
            }

            return intersection;
        }
        /// <summary>
        /// Same as the method above with x and y exchanged: the ascending heights where the circle
        /// meets the vertical line at x.
        /// </summary>
        private double[] GetCircleAndVerticalLineIntersection(double Rx, double xCenter, double yCenter, double x)
        {
            double[] intersection = new double[2];

            double a = 1;
            double b = -2 * yCenter;
            double c = ((x - xCenter) * (x - xCenter)) - (Rx * Rx) + (yCenter * yCenter);

            intersection[0] = (-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
            intersection[1] = (-b - Math.Sqrt(b * b - 4 * a * c)) / (2 * a);

            if (intersection[0] > intersection[1])
            {
                double tmp = intersection[0];
                intersection[0] = intersection[1];
                intersection[1] = tmp;
            }

            return intersection;
        }

        /// <summary>
        /// Vertical velocity factor as a quartic in the normalised height h, which is 0 at the bed
        /// and 1 at the top of the column. For material 0 it gives 0.4143 at h 0 and about 0.9485
        /// at h 1. Any index other than 0, 1 or 2 returns 0.
        /// </summary>
        private double GetMaterialHeightVelocity(double h, int materialIndex)
        {
            double result = 0;

            // The local h2 hides the field of the same name inside this method.
            double h2 = h * h;
            double h3 = h * h2;
            double h4 = h * h3;

            switch (materialIndex)
            {
                case 0:
                    result = (-3.2965 * h4) + (7.5868 * h3) - (6.5695 * h2) + (2.8134 * h) + (0.4143);
                    break;
                case 1:
                    result = (-2.7652 * h4) + (5.5214 * h3) - (4.2645 * h2) + (2.1375 * h) + (0.3167);
                    break;
                case 2:
                    result = (-2.6958 * h4) + (5.2034 * h3) - (4.027 * h2) + (2.2759 * h) + (0.1879);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Horizontal velocity factor as a quartic in the normalised position w across a wetted
        /// span. For material 0 it gives 0.71 at both w 0 and w 1 and about 0.998 at w 0.5. Unknown
        /// indices return 0.
        /// </summary>
        private double GetMaterialWidthVelocity(double w, int materialIndex)
        {
            double result = 0;

            double w2 = w * w;
            double w3 = w * w2;
            double w4 = w * w3;

            switch (materialIndex)
            {
                case 0:
                    result = (-1.4064 * w4) + (2.8129 * w3) - (2.9095 * w2) + (1.5030 * w) + (0.7100);
                    break;
                case 1:
                    result = (-1.0401 * w4) + (2.0803 * w3) - (2.6925 * w2) + (1.652300 * w) + 0.651000;
                    break;
                case 2:
                    result = (-0.1089 * w4) + (0.2178 * w3) - (1.9123 * w2) + (1.8034 * w) + 0.561400;
                    break;
            }

            return result;
        }

        /// <summary>
        /// For each mesh column, finds where the outline crosses the vertical line and gives each
        /// node the height factor of its position between the bed and the top of the water column.
        /// </summary>
        private double[] GetHeightVelocity(PointCollection pointCollection, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] res = new double[xMesh.Length * yMesh.Length];
            double cutHeight = 0;

            // The column top is the sensor height when the mesh reaches above it, otherwise the
            // top mesh row; nodes above it are zero.
            if (YOffset < yMesh[yMesh.Length - 1])
            {
                cutHeight = YOffset;
            }
            else
            {
                cutHeight = yMesh[yMesh.Length - 1];
            }

            for (int i = 0; i < xMesh.Length; i++)
            {
                double[] ys = new double[2];
                double[] xs = new double[2];

                ys[0] = double.NaN;
                ys[1] = double.NaN;

                // filled counts stored distinct heights, at most two. crossings counts every hit,
                // including a vertex shared by two segments, which is found twice.
                int filled = 0;
                int crossings = 0;

                Point p0 = new Point();
                Point p1 = new Point();
                Point intersection = new Point();

                // The loop stops once two distinct heights are stored.
                for (int j = 0; j < pointCollection.Count - 1 && filled < ys.Length; j++)
                {
                    p0 = pointCollection[j];
                    p1 = pointCollection[j + 1];
                    intersection = GetIntersectionPointWithVerticalLine(p0.X, p1.X, p0.Y, p1.Y, xMesh[i]);

                    // The point is accepted only if it lies within the segment's x range,
                    // inclusive.
                    if (((p0.X <= p1.X && p0.X <= intersection.X && p1.X >= intersection.X) ||
                        (p1.X <= p0.X && p1.X <= intersection.X && p0.X >= intersection.X)))
                    {
                        crossings++;

                        // A repeated height, such as a shared vertex, is counted but not stored.
                        if (filled > 0 && Math.Abs(ys[filled - 1] - intersection.Y) < GeometryEpsilon)
                        {
                            continue;
                        }

                        ys[filled] = intersection.Y;
                        xs[filled] = intersection.X;

                        filled++;
                    }
                }

                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > cutHeight)
                    {
                        res[i * yMesh.Length + j] = 0;
                        continue;
                    }

                    // Exactly one stored height marks the bed. If only one segment was hit, the
                    // column runs up to cutHeight; if two hits shared that height (the line
                    // touched a vertex), the span is empty and the column stays zero.
                    if (double.IsNaN(ys[0]) && !double.IsNaN(ys[1]) ||
                         !double.IsNaN(ys[0]) && double.IsNaN(ys[1]))
                    {
                        double ymin = 0;
                        double ymax = 0;

                        if (!double.IsNaN(ys[0]))
                        {
                            ymin = ys[0];
                        }
                        else
                        {
                            ymin = ys[1];
                        }

                        ymax = crossings >= 2 ? ymin : cutHeight;
                        if (Math.Abs(ymax - ymin) < GeometryEpsilon || yMesh[j] < Bed(ymin) || yMesh[j] > ymax)
                        {
                            res[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            // Example: bed 0.2, top 1.2 and node 0.7 give h 0.5.
                            double h = (yMesh[j] - Bed(ymin)) / (ymax - Bed(ymin));
                            res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                    else
                    {
                        // Two stored heights bound the column below and above; when both lie at
                        // zero, the top is taken as cutHeight.
                        double ymin = Math.Min(ys[0], ys[1]);
                        double ymax = Math.Max(ys[0], ys[1]);
                        if (Math.Abs(ymax) < GeometryEpsilon && Math.Abs(ymax - ymin) < GeometryEpsilon)
                        {
                            ymax = cutHeight;
                        }

                        // Nodes below the sludge-raised bed or above the top get zero, as do nodes
                        // in an empty span.
                        if (Math.Abs(ymax - ymin) < GeometryEpsilon || yMesh[j] < Bed(ymin) || yMesh[j] > ymax)
                        {
                            res[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - Bed(ymin)) / (ymax - Bed(ymin));
                            res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// For each mesh row, collects the outline's crossings at that height in outline order and
        /// treats crossings 0–1, 2–3 and so on as wetted spans. Each node inside a span gets the
        /// width factor of its relative position. A span counts only when its first crossing lies
        /// left of its second; nodes outside every span keep zero.
        /// </summary>
        private double[] GetWidthVelocity(PointCollection pointCollection, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] res = new double[xMesh.Length * yMesh.Length];

            for (int i = 0; i < yMesh.Length; i++)
            {
                PointCollection intersections = new PointCollection();

                for (int j = 0; j < pointCollection.Count - 1; j++)
                {
                    Point p0 = pointCollection[j];
                    Point p1 = pointCollection[j + 1];

                    Point intersection = GetIntersectionPointWithHorizontalLine(p0.X, p1.X, p0.Y, p1.Y, yMesh[i]);
                    if (!double.IsNaN(intersection.X) && !double.IsNaN(intersection.Y) &&
                        !double.IsInfinity(intersection.X) && !double.IsInfinity(intersection.Y))
                    {
                        // Keeps only points within the segment's y range, inclusive, so a row
                        // through a vertex gets that point once from each segment sharing it.
                        if ((p0.Y <= p1.Y && p0.Y <= intersection.Y && p1.Y >= intersection.Y) ||
                            (p1.Y <= p0.Y && p1.Y <= intersection.Y && p0.Y >= intersection.Y))
                        {
                            intersections.Add(intersection);
                        }
                    }
                }
                for (int j = 0; j < intersections.Count - 1; j++)
                {
                    Point p0 = intersections[j];
                    Point p1 = intersections[j + 1];

                    for (int k = 0; k < xMesh.Length; k++)
                    {
                        // Rows above the sensor are zeroed. This check runs only when the row has
                        // at least two crossings; other rows already hold zero.
                        if (yMesh[i] > YOffset)
                        {
                            res[k * yMesh.Length + i] = 0;
                        }
                        else
                        {
                            if (j % 2 == 0 && p0.X != p1.X)
                            {
                                if (xMesh[k] >= p0.X && xMesh[k] <= p1.X)
                                {
                                    // Example: a span from x 1 to 3 and a node at 2 give w 0.5.
                                    double w = (xMesh[k] - p0.X) / (p1.X - p0.X);
                                    res[k * yMesh.Length + i] = GetMaterialWidthVelocity(w, materialIndex);
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Width factor inside the ellipse given by the Rx and Ry fields: each row uses its
        /// horizontal chord as the span. Rows above YOffset and nodes outside the chord are zero.
        /// </summary>
        private double[] GetCircleWidthVelocity(double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] res = new double[xMesh.Length * yMesh.Length];

            for (int i = 0; i < yMesh.Length; i++)
            {
                double[] intersection = GetEllipseAndHorizontalLineIntersection(Rx, Ry, xCenter, yCenter, yMesh[i]);

                for (int j = 0; j < xMesh.Length; j++)
                {
                    if (yMesh[i] > YOffset)
                    {
                        res[j * yMesh.Length + i] = 0;
                        continue;
                    }

                    // NaN chord ends fail both comparisons, so rows that miss the ellipse fall
                    // through to zero.
                    if (xMesh[j] >= intersection[0] && xMesh[j] <= intersection[1])
                    {
                        // A zero-length chord on a tangent row gives zero rather than dividing by
                        // zero.
                        if (intersection[0] != intersection[1])
                        {
                            double w = (xMesh[j] - intersection[0]) / (intersection[1] - intersection[0]);
                            res[j * yMesh.Length + i] = GetMaterialWidthVelocity(w, materialIndex);
                        }
                        else
                        {
                            res[j * yMesh.Length + i] = 0;
                        }
                    }
                    else
                    {
                        res[j * yMesh.Length + i] = 0;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Height factor inside the ellipse: each column's vertical chord is its water column, with
        /// the lower end raised to the sludge level by Bed. For a column that misses the ellipse,
        /// the chord ends are NaN, every comparison fails, and the node is zero.
        /// </summary>
        private double[] GetCircleHeightVelocity(double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] res = new double[xMesh.Length * yMesh.Length];

            for (int i = 0; i < xMesh.Length; i++)
            {
                double[] intersection = GetEllipseAndVerticalLineIntersection(Rx, Ry, xCenter, yCenter, xMesh[i]);

                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > YOffset)
                    {
                        res[i * yMesh.Length + j] = 0;
                        continue;
                    }

                    if (yMesh[j] >= Bed(intersection[0]) && yMesh[j] <= intersection[1])
                    {
                        if (intersection[0] != intersection[1])
                        {
                            double h = (yMesh[j] - Bed(intersection[0])) / (intersection[1] - Bed(intersection[0]));
                            res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                        else
                        {
                            res[i * yMesh.Length + j] = 0;
                        }
                    }
                    else
                    {
                        res[i * yMesh.Length + j] = 0;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Height factor for compound shapes, joining the ellipse below h2 with the polygon above
        /// it. For each column, s is the ellipse chord and ys holds the polygon crossings found as
        /// in GetHeightVelocity. Each row then uses the polygon only, the ellipse only, or both;
        /// when both are used, touching spans are normalised as one column and separate spans each
        /// on their own.
        /// </summary>
        private double[] GetComboHeightVelocity(PointCollection pointCollection, double[] parameters, double xCenter, double yCenter, double[] xMesh, double[] yMesh, int materialIndex)
        {
            double[] res = new double[xMesh.Length * yMesh.Length];
            // The top mesh row serves as the top of the water column when the polygon gives only a
            // lower crossing.
            double max = yMesh[yMesh.Length - 1];

            for (int i = 0; i < xMesh.Length; i++)
            {
                // s holds the ellipse chord ends, or NaN when the column lies outside the ellipse.
                double[] s = GetEllipseAndVerticalLineIntersection(Rx, Ry, xCenter, yCenter, xMesh[i]);

                double[] ys = new double[2];
                double[] xs = new double[2];

                ys[0] = double.NaN;
                ys[1] = double.NaN;

                xs[0] = FX_ChannelProfilePage.VM.xMin;
                xs[1] = FX_ChannelProfilePage.VM.xMax;

                int filled = 0;
                int crossings = 0;

                Point p0 = new Point();
                Point p1 = new Point();
                Point intersection = new Point();

                for (int j = 0; j < pointCollection.Count - 1 && filled < ys.Length; j++)
                {
                    p0 = pointCollection[j];
                    p1 = pointCollection[j + 1];
                    intersection = GetIntersectionPointWithVerticalLine(p0.X, p1.X, p0.Y, p1.Y, xMesh[i]);

                    if (((p0.X <= p1.X && p0.X <= intersection.X && p1.X >= intersection.X) ||
                        (p1.X <= p0.X && p1.X <= intersection.X && p0.X >= intersection.X)))
                    {
                        crossings++;

                        if (filled > 0 && Math.Abs(ys[filled - 1] - intersection.Y) < GeometryEpsilon)
                        {
                            continue;
                        }

                        ys[filled] = intersection.Y;
                        xs[filled] = intersection.X;

                        filled++;
                    }
                }

                for (int j = 0; j < yMesh.Length; j++)
                {
                    if (yMesh[j] > YOffset)
                    {
                        res[i * yMesh.Length + j] = 0;
                        continue;
                    }

                    // The column is outside the ellipse, so only the polygon wall counts.
                    if (double.IsNaN(s[0]) && double.IsNaN(s[1]))
                    {
                        double ymin = 0;
                        double ymax = 0;

                        // Wider at the bottom
                        // Only calculate on channel profile (doesn't contain ellipse)
                        if (d1 >= d2)
                        {
                            if (!double.IsNaN(ys[0]))
                            {
                                ymin = ys[0];
                            }
                            else
                            {
                                ymin = ys[1];
                            }

                            // One crossing means the column runs from the wall up to the top row;
                            // a doubled vertex hit collapses the span to zero.
                            ymax = crossings >= 2 ? ymin : max;
                        }

                        // Wider at the top
                        // Intersection must contain channel profile
                        // Calculate between bottom and the intersection with circle/parabola
                        // Then between level and the intersection with channel profile
                        else
                        {
                            // Only upper profile (ellipse stuff is disabled) example shape 8
                            if (double.IsNaN(ys[0]) || double.IsNaN(ys[1]))
                            {
                                ymin = double.IsNaN(ys[0]) ? ys[1] : ys[0];
                                ymax = crossings >= 2 ? ymin : max;
                            }
                            else
                            {
                                ymin = Math.Min(ys[0], ys[1]);
                                ymax = Math.Max(ys[0], ys[1]);

                                // Only deeper profile exists (upper profile cut off)
                                if (Math.Abs(ymax - h2) < GeometryEpsilon && Math.Abs(ymin - ymax) < GeometryEpsilon)
                                {
                                    ymax = max;
                                }
                            }
                        }

                        if (Math.Abs(ymax - ymin) < GeometryEpsilon || yMesh[j] > ymax || yMesh[j] < Bed(ymin))
                        {
                            res[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - Bed(ymin)) / (ymax - Bed(ymin));
                            res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                    else if (double.IsNaN(ys[0]) && double.IsNaN(ys[1]))
                    {
                        // The column misses the polygon, so only the ellipse chord counts, capped
                        // at h2 where the polygon begins.
                        double ymin = 0;
                        double ymax = 0;

                        ymin = Math.Min(s[0], s[1]);
                        ymax = Math.Max(s[0], s[1]);

                        if (ymax > h2)
                        {
                            ymax = h2;
                        }

                        if (Math.Abs(ymax - ymin) < GeometryEpsilon || yMesh[j] > ymax || yMesh[j] < Bed(ymin))
                        {
                            res[i * yMesh.Length + j] = 0;
                        }
                        else
                        {
                            double h = (yMesh[j] - Bed(ymin)) / (ymax - Bed(ymin));
                            res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                        }
                    }
                    else if ((double.IsNaN(ys[0]) && !double.IsNaN(ys[1])) ||
                             (!double.IsNaN(ys[0]) && double.IsNaN(ys[1])))
                    {
                        // One polygon crossing above the ellipse: the upper span runs from that
                        // crossing to the top row, and the lower span is the chord capped at h2.
                        double yMinUpper = 0;
                        double yMaxUpper = 0;
                        double yMinLower = 0;
                        double yMaxLower = 0;

                        if (!double.IsNaN(ys[0]))
                        {
                            yMinUpper = ys[0];
                        }
                        else
                        {
                            yMinUpper = ys[1];
                        }

                        yMaxUpper = crossings >= 2 ? yMinUpper : max;


                        yMinLower = Math.Min(s[0], s[1]);
                        yMaxLower = Math.Max(s[0], s[1]);
                        if (yMaxLower > h2)
                        {
                            yMaxLower = h2;
                        }

                        // When the chord top meets the crossing, the two spans form one column
                        // normalised together. Example: a chord from 0.05 to 0.5 with h2 0.5 and a
                        // crossing at 0.5 gives one span from 0.05 to the top row.
                        if (Math.Abs(yMaxLower - yMinUpper) < GeometryEpsilon)
                        {
                            if (Math.Abs(yMaxUpper - yMinLower) < GeometryEpsilon || yMesh[j] < Bed(yMinLower) || yMesh[j] > yMaxUpper)
                            {
                                res[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - Bed(yMinLower)) / (yMaxUpper - Bed(yMinLower));
                                res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else
                        {
                            // Otherwise the spans are separate, and a node is normalised within
                            // whichever span holds it, checking the upper span first.
                            if (yMesh[j] >= Bed(yMinUpper) && yMesh[j] <= yMaxUpper)
                            {
                                if (Math.Abs(yMaxUpper - yMinUpper) < GeometryEpsilon)
                                {
                                    res[i * yMesh.Length + j] = 0;
                                }
                                else
                                {
                                    double h = (yMesh[j] - Bed(yMinUpper)) / (yMaxUpper - Bed(yMinUpper));
                                    res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                                }
                            }
                            else if (yMesh[j] >= Bed(yMinLower) && yMesh[j] <= yMaxLower)
                            {
                                if (Math.Abs(yMaxLower - yMinLower) < GeometryEpsilon)
                                {
                                    res[i * yMesh.Length + j] = 0;
                                }
                                else
                                {
                                    double h = (yMesh[j] - Bed(yMinLower)) / (yMaxLower - Bed(yMinLower));
                                    res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                                }
                            }
                            else
                            {
                                res[i * yMesh.Length + j] = 0;
                            }
                        }
                    }
                    else if (!double.IsNaN(ys[0]) && !double.IsNaN(ys[1]))
                    {
                        // Two polygon crossings: the upper span lies between them unless both sit
                        // at h2, in which case it reaches the top row.
                        double yMinUpper = 0;
                        double yMaxUpper = 0;
                        double yMinLower = 0;
                        double yMaxLower = 0;

                        yMinUpper = Math.Min(ys[0], ys[1]);
                        yMaxUpper = Math.Max(ys[0], ys[1]);

                        // Only deeper profile exists (upper profile cut off)
                        if (Math.Abs(yMaxUpper - h2) < GeometryEpsilon && Math.Abs(yMinUpper - yMaxUpper) < GeometryEpsilon)
                        {
                            yMaxUpper = max;
                        }

                        yMinLower = Math.Min(s[0], s[1]);
                        yMaxLower = Math.Max(s[0], s[1]);
                        if (yMaxLower > h2)
                        {
                            yMaxLower = h2;
                        }

                        // Same join rule as the one-crossing case: touching spans become one
                        // column from the chord bottom to the upper top.
                        if (Math.Abs(yMaxLower - yMinUpper) < GeometryEpsilon)
                        {
                            if (Math.Abs(yMaxUpper - yMinLower) < GeometryEpsilon || yMesh[j] < Bed(yMinLower) || yMesh[j] > yMaxUpper)
                            {
                                res[i * yMesh.Length + j] = 0;
                            }
                            else
                            {
                                double h = (yMesh[j] - Bed(yMinLower)) / (yMaxUpper - Bed(yMinLower));
                                res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                            }
                        }
                        else
                        {
                            if (yMesh[j] >= Bed(yMinUpper) && yMesh[j] <= yMaxUpper)
                            {
                                if (Math.Abs(yMinUpper - yMaxUpper) < GeometryEpsilon)
                                {
                                    res[i * yMesh.Length + j] = 0;
                                }
                                else
                                {
                                    double h = (yMesh[j] - Bed(yMinUpper)) / (yMaxUpper - Bed(yMinUpper));
                                    res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                                }
                            }
                            else if (yMesh[j] >= Bed(yMinLower) && yMesh[j] <= yMaxLower)
                            {
                                if (Math.Abs(yMinLower - yMaxLower) < GeometryEpsilon)
                                {
                                    res[i * yMesh.Length + j] = 0;
                                }
                                else
                                {
                                    double h = (yMesh[j] - Bed(yMinLower)) / (yMaxLower - Bed(yMinLower));
                                    res[i * yMesh.Length + j] = GetMaterialHeightVelocity(h, materialIndex);
                                }
                            }
                            else
                            {

                                res[i * yMesh.Length + j] = 0;
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// For each node, the mean of the height and width factors; both arrays share the flattened
        /// column-by-column layout.
        /// </summary>
        private double[] GetAverageVelocityPerPoint(double[] heightVelocity, double[] widthVelocity)
        {
            double[] res = new double[heightVelocity.Length];

            for (int i = 0; i < heightVelocity.Length; i++)
            {
                res[i] = (heightVelocity[i] + widthVelocity[i]) / 2;
            }
            return res;
        }

        /// <summary>
        /// Sums each row across all columns and divides by the column count, so dry nodes pull the
        /// mean down.
        /// </summary>
        private double[] GetAverageVelocityPerRow(double[] velocity)
        {
            double[] res = new double[yMesh.Length];
            double count = 0;

            for (int i = 0; i < yMesh.Length; i++)
            {
                for (int j = 0; j < xMesh.Length; j++)
                {
                    res[i] += velocity[j * yMesh.Length + i];
                    if (velocity[j * yMesh.Length + i] > 0)
                    {
                        count++;
                    }
                }

                res[i] /= xMesh.Length;
            }

            return res;
        }

        /// <summary>
        /// Paints one rectangle of cellWidth × cellHeight pixels per node, with row j = 0 at the
        /// bottom, into a bitmap whose cell sizes keep the ratio of wetted width to height. It then
        /// adds the bitmap to canvas_heatMap, draws the legend, and scales and centres the image.
        /// </summary>
        private void GenerateBitMap(double[] xMesh, double[] yMesh, double[] velocity)
        {
            double canvasHeight = canvas_heatMap.Height;
            double canvasWidth = canvas_heatMap.Width;

            int cellHeight = 0;
            int cellWidth = 0;

            double ratio = 1;

            double w = xMax - xMin;
            double h = yMax - yMin;

            double minLegend = 1;

            // Cell sizes are whole pixels. Example: w 2, h 1, canvas width 400 and 101 columns
            // give cellWidth = round(3.96) = 4 and cellHeight = 0.5 × 4 = 2. If the derived side
            // rounds below 1, it is set to 1 and the other side is recomputed from the ratio.
            if (w > h)
            {
                // (w/cellWidth)*cellHeight = yMesh.Length
                ratio = h / w;
                cellWidth = Convert.ToInt32(canvasWidth / xMesh.Length);

                if (cellWidth < 1)
                {
                    cellWidth = 1;
                }

                cellHeight = Convert.ToInt32(ratio * cellWidth);

                if (cellHeight < 1)
                {
                    cellHeight = 1;

                    cellWidth = Convert.ToInt32(cellHeight / ratio);
                }
            }
            else if (w <= h)
            {
                // (h/cellHeight)*cellWidth = xMesh.Length
                ratio = w / h;
                cellHeight = Convert.ToInt32(canvasHeight / yMesh.Length);

                if (cellHeight < 1)
                {
                    cellHeight = 1;
                }

                cellWidth = Convert.ToInt32(ratio * cellHeight);

                if (cellWidth < 1)
                {
                    cellWidth = 1;


                    cellHeight = Convert.ToInt32(cellWidth / ratio);
                }
            }

            // Bitmap allocation
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(cellWidth * xMesh.Length + cellWidth + 1, cellHeight * yMesh.Length + cellHeight + 1);

            // The bitmap is one cell plus one pixel larger on each axis. Rows are drawn from y =
            // (yMesh.Length - j) · cellHeight, so the top band stays background and the bottom row
            // still fits.
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
            {
                using System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 19, 37, 67));
                // Every pixel starts as the background colour, and cells are painted over it.
                g.FillRectangle(backgroundBrush, 0, 0, bitmap.Width, bitmap.Height);
            }

            // The extra, fully transparent entry at the end is what GetBrushIndex returns when no
            // interval matches.
            int[] gradientColors = new int[GradientBrush.Length + 1];
            for (int i = 0; i < GradientBrush.Length; i++)
            {
                System.Windows.Media.Color color = GradientBrush[i].Color;
                gradientColors[i] = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B).ToArgb();
            }
            gradientColors[GradientBrush.Length] = System.Drawing.Color.FromArgb(0, 0, 0, 0).ToArgb();

            // Pixels are copied out as 32-bit ARGB integers, edited in the array and copied back.
            // stride / 4 is the row length in ints, and UnlockBits must come before the bitmap is
            // saved.
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int stride = data.Stride / 4;
            int[] px = new int[stride * bitmap.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);

            for (int i = 0; i < xMesh.Length; i++)
            {
                for (int j = 0; j < yMesh.Length; j++)
                {
                    double v = velocity[i * yMesh.Length + j];
                    // minLegend tracks the smallest positive value at or below 1, for the legend's
                    // low label.
                    if (v <= minLegend && v > 0)
                    {
                        minLegend = v;
                    }

                    // Values above 1 are drawn as 1.
                    if (v > 1)
                    {
                        v = 1;
                    }
                    // Dry nodes with value 0 fall below the first bound and get colour 0.
                    int color = gradientColors[GetBrushIndex(v)];
                    int x = i * cellWidth;
                    int y = ((yMesh.Length - j) * cellHeight);

                    // Fills the cell rectangle row by row in the flat pixel array.
                    for (int h1 = 0; h1 < cellHeight; h1++)
                    {
                        int offset = ((y + h1) * stride) + x;
                        for (int w1 = 0; w1 < cellWidth; w1++)
                        {
                            px[offset + w1] = color;
                        }
                    }
                }
            }

            Marshal.Copy(px, 0, data.Scan0, px.Length);
            bitmap.UnlockBits(data);

            // The image measures cellWidth·xMesh.Length + 1 by cellHeight·yMesh.Length + 1, one
            // cell smaller on each axis than the bitmap.
            Image image = new Image();
            image.Source = BitmapToImageSource(bitmap);
            image.Width = cellWidth * xMesh.Length + 1;
            image.Height = cellHeight * yMesh.Length + 1;

            canvas_heatMap.Children.Add(image);

            DrawLegend(minLegend);

            // Center the picture and legend
            double widthRatio = canvasWidth / image.Width;
            double heightRatio = canvasHeight / image.Height;

            // Scales by the smaller ratio so the whole image fits the canvas, then offsets
            // canvas_heatMap within its parent so the image sits centred in an area the size of
            // the canvas.
            if (widthRatio <= heightRatio)
            {
                image.Width *= widthRatio;
                image.Height *= widthRatio;
            }
            else
            {
                image.Width *= heightRatio;
                image.Height *= heightRatio;
            }

            double heatMapHeight = image.Height;
            double heatMapWidth = image.Width;

            double left = (canvasWidth / 2) - (heatMapWidth / 2);
            double top = (canvasHeight / 2) - (heatMapHeight / 2);

            Canvas.SetLeft(canvas_heatMap, left);
            Canvas.SetTop(canvas_heatMap, top);
        }
        
        /// <summary>
        /// Encodes the bitmap as BMP in memory and decodes it as a WPF image; OnLoad makes decoding
        /// finish during EndInit, so the stream can be disposed on return.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Stacks one swatch per colour, index 0 at the bottom, centred in canvas_legend. The local
        /// named width sets each swatch's Height (4) and the one named height sets its Width (20).
        /// With legend height 300 and n swatches, swatch i's top is 150 - 2n + 4(n - 1 - i).
        /// </summary>
        private void DrawLegend(double min)
        {
            double width = 4;
            double height = 20;
            double totalHeight = width * GradientBrush.Length;

            double topLimit = 0;
            double bottomLimit = 0;

            for (int i = 0; i < GradientBrush.Length; i++)
            {
                Rectangle legend = new Rectangle();
                legend.Height = width;
                legend.Width = height;
                legend.Fill = GradientBrush[i];
                legend.StrokeThickness = 2;
                legend.Stroke = GradientBrush[i];

                Border border = new Border();
                border.BorderBrush = System.Windows.Media.Brushes.White;

                // White side borders on every swatch, with a closing edge below the first and
                // above the last, so the stack reads as one framed bar.
                if (i == 0)
                {
                    border.BorderThickness = new Thickness(1, 0, 1, 1);
                    bottomLimit = (canvas_legend.Height / 2) - (totalHeight / 2) + ((GradientBrush.Length - 1 - i) * width);
                }
                else if (i == GradientBrush.Length - 1)
                {
                    border.BorderThickness = new Thickness(1, 1, 1, 0);
                    topLimit = (canvas_legend.Height / 2) - (totalHeight / 2) + ((GradientBrush.Length - 1 - i) * width);
                }
                else
                {
                    border.BorderThickness = new Thickness(1, 0, 1, 0);
                }

                border.Child = legend;

                canvas_legend.Children.Add(border);
                Canvas.SetLeft(border, (canvas_legend.Width / 2) - (height / 2));
                Canvas.SetTop(border, (canvas_legend.Height / 2) - (totalHeight / 2) + ((GradientBrush.Length - 1 - i) * width));
            }

            textblock_vHigh.Text = "1.00";
            // The low label shows the smallest positive value seen, prefixed with ≤.
            textblock_vLow.Text = "≤" + min.ToString("0.00", CultureInfo.DefaultThreadCurrentCulture);

            // The labels sit just above the top swatch and just below the bottom one.
            Canvas.SetTop(textblock_vHigh, topLimit - textblock_vHigh.Height);
            Canvas.SetTop(textblock_vLow, bottomLimit + textblock_vLow.Height - 10);
        }

        /// <summary>
        /// Returns the index i whose interval [Intensities[i], Intensities[i+1]) holds the value, 0
        /// for anything below the first bound, and GradientBrush.Length (the transparent entry) for
        /// anything at or above the last bound. Example: 0.357 gives 0 and 0.365 gives 1.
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
        /// Closes the window and replaces the view model's k-factor list with the rows still in the
        /// panel, in panel order, highest level first. Values are copied as the displayed text,
        /// including any capping.
        /// </summary>
        private void button_accept_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Effect = null;

            // Clearing first makes the accepted rows replace the old list rather than extend it.
            FX_ChannelProfilePage.VM.KFactors.Clear();

            for (int i = 0; i < stackpanel_kFactors.Children.Count; i++)
            {
                StackPanel sp = (StackPanel)stackpanel_kFactors.Children[i];
                // Each row panel holds the level border at index 0 and the k-factor border at
                // index 1, as FillTable builds it.
                Border b1 = (Border)sp.Children[0];
                Border b2 = (Border)sp.Children[1];
                TextBlock tb1 = (TextBlock)b1.Child;
                TextBlock tb2 = (TextBlock)b2.Child;

                FX_ChannelProfilePage_KFactorRow_ViewModel kFactorRow_VM = new FX_ChannelProfilePage_KFactorRow_ViewModel(FX_ChannelProfilePage.VM);
                kFactorRow_VM.Level = tb1.Text;
                kFactorRow_VM.KFactor = tb2.Text;
                FX_ChannelProfilePage.VM.KFactors.Add(kFactorRow_VM);
                FX_ChannelProfilePage.VM.SetKfactor(kFactorRow_VM);
            }

            mw.Activate();
        }

        /// <summary>
        /// Returns nKFactor band midpoints, with step = (yMax - yMin) / nKFactor and level i = yMin
        /// + step/2 + i·step. Example: yMin 0, yMax 1 and nKFactor 4 give 0.125, 0.375, 0.625,
        /// 0.875. Zero requested levels yield an empty array.
        /// </summary>
        private double[] GetLevelsForKFactors(double[] yMesh, int nKFactor)
        {
            // Calculate half of the step on the left and right
            double step = (yMax - yMin) / nKFactor;
            double RMin = Math.Abs(yMax - (nKFactor - 1) * step);
            double LMin = Math.Abs(yMin - step);
            double startingPoint = (RMin + LMin) / 2;

            startingPoint = step / 2;

            startingPoint += yMin;

            double[] res = new double[nKFactor];

            for (int i = 0; i < nKFactor; i++)
            {
                res[i] = startingPoint;
                startingPoint += step;
            }

            return res;
        }

        /// <summary>
        /// For each level in ascending order, picks the mesh row nearest to it and divides the
        /// row's mean velocity over all columns by the mean inside a cone that starts at XOffset
        /// and widens with depth below the sensor. The results are adjusted, listed highest level
        /// first, and flagged when above 2.
        /// </summary>
        private void FillTable(double[] levels, double[] xMesh, double[] yMesh, double[] velocity, double yOffset, double XOffset)
        {
            textblock_levels.Text = "Level [" + FX_ChannelProfilePage.VM.Unit + "]";

            int index = 0;
            int size = levels.Length;

            double[] res = new double[size];

            // Search for the aproximated row number that is in a given level range
            // Use the row index to calculate the average velocity using it's elements that are in the appropriate angle

            double x = XOffset;

            // Walks the mesh intervals once; index moves to the next level only when the current
            // level falls inside [yMesh[i], yMesh[i+1]]. Levels never reached keep 0 and show as
            // 0.000.
            for (int i = 0; i < yMesh.Length - 1; i++)
            {
                // Rows at or above the sensor height end the search.
                if (yMesh[i] >= yOffset) break;

                if (index >= levels.Length) break;

                if (yMesh[i] > levels[index] || yMesh[i + 1] < levels[index]) continue;

                int closestRow;

                // Ties go to the lower row.
                if (Math.Abs(yMesh[i] - levels[index]) <= Math.Abs(yMesh[i + 1] - levels[index]))
                {
                    closestRow = i;
                }
                else
                {
                    closestRow = (i + 1);
                }

                // h is the depth of the level below the sensor; the cone half-width is h ·
                // tan(0.10471966666666666), about 0.105·h. Example: XOffset 1.5 and h 2 select the
                // columns nearest 1.29 and 1.71.
                double h = yOffset - levels[index];

                double leftPoint = x - h * Math.Tan(0.10471966666666666);
                double rightPoint = x + h * Math.Tan(0.10471966666666666);

                double averageVelocity = 0;
                double averageVelocityAngle = 0;
                double elementCount = 0;
                // The best distances start at xMax, so a cone edge farther than xMax from every
                // column leaves its index at 0; ties go to the later column.
                double startPoint = xMax;
                double endPoint = xMax;

                int startIndex = 0;
                int endIndex = 0;

                for (int j = 0; j < xMesh.Length; j++)
                {
                    // The full-row sum includes dry nodes, so the row mean covers every column.
                    averageVelocity += velocity[j * yMesh.Length + closestRow];

                    if (Math.Abs(leftPoint - xMesh[j]) <= startPoint)
                    {
                        startPoint = Math.Abs(leftPoint - xMesh[j]);
                        startIndex = j;
                    }

                    if (Math.Abs(rightPoint - xMesh[j]) <= endPoint)
                    {
                        endPoint = Math.Abs(rightPoint - xMesh[j]);
                        endIndex = j;
                    }
                }

                // A cone narrower than one column uses that single node.
                if (startIndex == endIndex)
                {
                    averageVelocityAngle = velocity[startIndex * yMesh.Length + closestRow];
                    elementCount = 1;
                }
                else
                {
                    // Both edge columns are part of the beam average.
                    for (int j = startIndex; j <= endIndex; j++)
                    {
                        averageVelocityAngle += velocity[j * yMesh.Length + closestRow];

                        elementCount += 1;
                    }
                }

                // A zero cone sum is replaced by 1 so the division below stays finite.
                if (averageVelocityAngle == 0)
                {
                    averageVelocityAngle = 1;
                }

                averageVelocity = averageVelocity / xMesh.Length;
                averageVelocityAngle = averageVelocityAngle / elementCount;

                // Example: a row mean of 0.6 and a cone mean of 0.8 give 0.75.
                res[index] = averageVelocity / averageVelocityAngle;
                index += 1;
            }

            for (int i = 0; i < res.Length; i++)
            {
                StackPanel sp_kFactor = new StackPanel();
                sp_kFactor.Orientation = Orientation.Horizontal;

                Border border_levels = new Border();
                Border border_kFactor = new Border();

                border_levels.Style = Resources["myBorder"] as System.Windows.Style;
                border_kFactor.Style = Resources["myBorder"] as System.Windows.Style;

                TextBlock textblock_levels_ = new TextBlock();
                TextBlock textblock_kFactor_ = new TextBlock();

                // Rows are added in reverse order, so the highest level appears first.
                textblock_levels_.Text = mw.formatLevelStringForChannelProfile(levels[size - 1 - i], FX_ChannelProfilePage.VM.Unit);

                // Example: a raw value of 1.0 becomes 1.0 × 0.925 × 1.023 ≈ 0.946.
                var adjustedKFactor = res[size - 1 - i] * 0.925 * 1.023;

                // Cells above 2 keep their real value for now and are remembered for
                // ApplyKFactorCap.
                if (adjustedKFactor > 2)
                {
                    this.radarPositionNotOptimal = true;
                    this.kFactorTextBlocksToCap.Add(textblock_kFactor_);
                }

                textblock_kFactor_.Text = adjustedKFactor.ToString("0.000");

                textblock_levels_.Style = Resources["myTextblock"] as System.Windows.Style;
                textblock_kFactor_.Style = Resources["myTextblock"] as System.Windows.Style;

                border_levels.Child = textblock_levels_;
                border_kFactor.Child = textblock_kFactor_;

                // Child order matters: button_accept_Clicked reads the level from child 0 and the
                // k-factor from child 1.
                sp_kFactor.Children.Add(border_levels);
                sp_kFactor.Children.Add(border_kFactor);

                Button button_delete = new Button();
                button_delete.Width = 75;
                button_delete.Content = "Delete";
                button_delete.Style = Resources["myButton"] as Style;
                // Each row's delete button removes only its own row panel.
                button_delete.Click += button_delete_Clicked;
                sp_kFactor.Children.Add(button_delete);

                stackpanel_kFactors.Children.Add(sp_kFactor);
            }
        }

        /// <summary>
        /// Removes the row panel that holds the clicked button, so that row is absent when accept
        /// copies the table.
        /// </summary>
        private void button_delete_Clicked(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b != null)
            {
                StackPanel sp = (StackPanel)b.Parent;
                for (int i = 0; i < stackpanel_kFactors.Children.Count; i++)
                {
                    if (stackpanel_kFactors.Children[i] == sp)
                    { 
                        stackpanel_kFactors.Children.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Closes without touching the view model, clears the blur and reactivates the main window.
        /// </summary>
        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Effect = null;
            mw.Activate();
        }
    }
}

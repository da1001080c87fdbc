/*
 * Positions a sensor icon and its horizontal offset indicator on a channel-profile drawing and
 * reports whether the sensor lies inside the channel. DrawSensor maps yOffset between yMax (top)
 * and yMin (bottom) to a vertical canvas position, and xOffset between xMin and xMax to a
 * horizontal one. Both mappings are scaled by the layout properties. An out-of-range offset parks
 * the icon outside the profile, switches it to the warning brush and shows warning text. Every
 * visual property notifies bindings, so one DrawSensor call updates the whole picture.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ChannelProfileConfig {
    public class FX_ChannelProfilePage_Sensor_ViewModel : INotifyPropertyChanged
    {
        private double _sensorTop;
        private double _sensorLeft;
        private double _xOffsetLineWidth;
        private double _xOffsetDashedWidth;
        private double _xOffsetDashedLeft;
        private double _rightArrowLeft;
        private double _xOffsetTextLeft;
        private double _xOffsetUnitLeft;
        private Visibility _xOffsetTextVisibility;
        private Visibility _xOffsetUnitVisibility;
        private string _warningText;
        /// <summary>
        /// Stays transparent until DrawSensor reaches its drawing branch and assigns NormalBrush or
        /// WarningBrush.
        /// </summary>
        private Brush _sensorBrush = Brushes.Transparent;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public int ShapeNumber { get; set; }

        public double SensorTop      { get => _sensorTop;      set { _sensorTop = value;      OnPropertyChanged(nameof(SensorTop)); } }
        public double SensorLeft     { get => _sensorLeft;     set { _sensorLeft = value;     OnPropertyChanged(nameof(SensorLeft)); } }
        public Brush  SensorBrush    { get => _sensorBrush;    set { _sensorBrush = value;    OnPropertyChanged(nameof(SensorBrush)); } }
        public Brush  NormalBrush    { get; set; } = new SolidColorBrush(Color.FromRgb(113, 115, 120));
        public Brush  WarningBrush   { get; set; } = Brushes.Red;
        public double XOffsetLineWidth    { get => _xOffsetLineWidth;    set { _xOffsetLineWidth = value;    OnPropertyChanged(nameof(XOffsetLineWidth)); } }
        public double XOffsetDashedWidth  { get => _xOffsetDashedWidth;  set { _xOffsetDashedWidth = value;  OnPropertyChanged(nameof(XOffsetDashedWidth)); } }
        public double XOffsetDashedLeft   { get => _xOffsetDashedLeft;   set { _xOffsetDashedLeft = value;   OnPropertyChanged(nameof(XOffsetDashedLeft)); } }
        public double RightArrowLeft { get => _rightArrowLeft; set { _rightArrowLeft = value; OnPropertyChanged(nameof(RightArrowLeft)); } }
        public double XOffsetTextLeft     { get => _xOffsetTextLeft;     set { _xOffsetTextLeft = value;     OnPropertyChanged(nameof(XOffsetTextLeft)); } }
        public double XOffsetUnitLeft     { get => _xOffsetUnitLeft;     set { _xOffsetUnitLeft = value;     OnPropertyChanged(nameof(XOffsetUnitLeft)); } }
        /// <summary>
        /// These four tops start at 80 and 65, the same fixed values DrawSensor restores when the
        /// sensor sits above yMax.
        /// </summary>
        private double _xOffsetCanvasTop = 80;
        public double XOffsetCanvasTop { get => _xOffsetCanvasTop; set { _xOffsetCanvasTop = value; OnPropertyChanged(nameof(XOffsetCanvasTop)); } }
        private double _xOffsetDashedTop = 80;
        public double XOffsetDashedTop { get => _xOffsetDashedTop; set { _xOffsetDashedTop = value; OnPropertyChanged(nameof(XOffsetDashedTop)); } }
        private double _xOffsetTextTop = 65;
        public double XOffsetTextTop   { get => _xOffsetTextTop;   set { _xOffsetTextTop = value;   OnPropertyChanged(nameof(XOffsetTextTop)); } }
        private double _xOffsetUnitTextTop = 65;
        public double XOffsetUnitTextTop { get => _xOffsetUnitTextTop; set { _xOffsetUnitTextTop = value; OnPropertyChanged(nameof(XOffsetUnitTextTop)); } }
        public Visibility XOffsetTextVisibility { get => _xOffsetTextVisibility; set { _xOffsetTextVisibility = value; OnPropertyChanged(nameof(XOffsetTextVisibility)); } }
        public Visibility XOffsetUnitVisibility { get => _xOffsetUnitVisibility; set { _xOffsetUnitVisibility = value; OnPropertyChanged(nameof(XOffsetUnitVisibility)); } }
        public string WarningText { get => _warningText; set { _warningText = value; OnPropertyChanged(nameof(WarningText)); } }
        private Visibility _warningVisibility = Visibility.Collapsed;
        public Visibility WarningVisibility { get => _warningVisibility; set { _warningVisibility = value; OnPropertyChanged(nameof(WarningVisibility)); } }

        // Layout constants
        public double ProfileCanvasWidth      { get; set; }
        /// <summary>
        /// Layout sizes read by DrawSensor. They default to 0 and nothing here assigns them, so
        /// they must be set before drawing.
        /// </summary>
        public double ProfileCanvasHeight     { get; set; }
        public double ProfileCanvasTop        { get; set; }
        public double SensorCanvasWidth       { get; set; }
        public double SensorCanvasHeight      { get; set; }
        public double SensorCanvasHeightEmbedded { get; set; }
        public double SensorBottomHeight      { get; set; }
        public double SensorXOffsetWidth      { get; set; }

        /// <summary>
        /// Draws the sensor icon and optional X-offset indicator.
        /// Returns true when the sensor state is valid.
        /// </summary>
        public bool DrawSensor(double xMin, double xMax, double xOffset,
                               double yMin, double yMax, double yOffset,
                               int nPoints, double level)
        {
            double canvasTop = 0;
            bool yValid = false;   // sensor Y is within channel bounds
            bool xValid = false;   // sensor X  is within channel bounds
            // Computed from the raw yOffset before any branch runs. It is true whenever the sensor
            // is at or below the top of the range, and it later anchors the offset indicator to
            // the icon's bottom.
            bool flip   = (yOffset <= yMax);

            // Cleared up front so a warning from a previous call does not linger. With nPoints of
            // 1 or less nothing else runs, earlier positions stay in place and the method returns
            // false.
            WarningText       = "";
            WarningVisibility = Visibility.Collapsed;

            // Only draw when xMin is valid and the channel has enough points
            if (CheckxMin(xMin) && nPoints > 1)
            {
                // Y position
                if (ShapeNumber != 3)
                {
                    // Shapes other than 3 test the bottom first. With yMin < yMax both orderings
                    // agree; they differ only when yOffset is above yMax yet at or below yMin,
                    // which this branch flags as out of bounds and shape 3 places above the
                    // channel.
                    if (yOffset <= yMin)
                    {
                        SensorBrush = WarningBrush;
                        // Below the channel: the icon is parked below the profile height without
                        // scaling by yOffset, and yValid stays false.
                        canvasTop   = ProfileCanvasHeight + SensorCanvasHeight / 2 + 10;
                        WarningText = "Warning: Sensor yOffset is out of channel bounds.";
                        WarningVisibility = Visibility.Visible;
                    }
                    else if (yOffset <= yMax)
                    {
                        SensorBrush = NormalBrush;
                        // Linear map from yMax down to yMin across the profile height, centred on
                        // the embedded icon. Example: ProfileCanvasTop 20, ProfileCanvasHeight
                        // 200, yMax 10, yMin 0, yOffset 5 and SensorCanvasHeightEmbedded 30 give
                        // 20 + 200·(−5)/(−10) − 15 + 5 = 110. The checks before this line require
                        // yMin < yOffset ≤ yMax, so the divisor is never zero.
                        canvasTop   = ProfileCanvasTop
                                      + ProfileCanvasHeight * (yOffset - yMax) / (yMin - yMax)
                                      - SensorCanvasHeightEmbedded / 2 + 5;
                        yValid      = true;
                    }
                    else
                    {
                        SensorBrush = NormalBrush;
                        // Above the channel still counts as valid; the icon is pinned just above
                        // the profile top instead of being scaled.
                        canvasTop   = ProfileCanvasTop - SensorCanvasHeight / 2 + 5;
                        yValid      = true;
                    }
                }
                else
                {
                    if (yOffset > yMax)
                    {
                        SensorBrush = NormalBrush;
                        canvasTop   = ProfileCanvasTop - SensorCanvasHeight / 2 + 5;
                        yValid      = true;
                    }
                    else if (yOffset <= yMin)
                    {
                        SensorBrush = WarningBrush;
                        canvasTop   = ProfileCanvasHeight + SensorCanvasHeight / 2 + 10;
                        WarningText = "Warning: Sensor yOffset is out of channel bounds.";
                        WarningVisibility = Visibility.Visible;
                    }
                    else
                    {
                        SensorBrush = NormalBrush;
                        canvasTop   = ProfileCanvasTop
                                      + ProfileCanvasHeight * (yOffset - yMax) / (yMin - yMax)
                                      - SensorCanvasHeightEmbedded / 2 + 5;
                        yValid      = true;
                    }
                }

                // SensorTop is rebased from canvasTop on each call, so the −34 applied in every X
                // branch below takes effect exactly once instead of accumulating.
                SensorTop = canvasTop;

                // X position
                if (xOffset <= xMin)
                {
                    // Left of the channel: the icon sits one icon width left of the origin, the
                    // solid line has zero width and the dashed band spans the whole offset area.
                    // The labels are hidden, and their left positions keep their previous values.
                    SensorBrush       = WarningBrush;
                    WarningText       = "Warning: Sensor xOffset outside of channel bounds.";
                    WarningVisibility = Visibility.Visible;
                    SensorLeft                = -SensorCanvasWidth;
                    SensorTop                -= 34;
                    XOffsetLineWidth          = 0;
                    XOffsetDashedWidth        = SensorXOffsetWidth;
                    XOffsetDashedLeft         = 0;
                    RightArrowLeft            = -10;
                    XOffsetTextVisibility     = Visibility.Hidden;
                    XOffsetUnitVisibility     = Visibility.Hidden;
                    xValid                    = false;
                }
                else if (xOffset >= xMax)
                {
                    SensorBrush       = WarningBrush;
                    WarningText       = "Warning: Sensor xOffset outside of channel bounds.";
                    WarningVisibility = Visibility.Visible;
                    // Right of the channel: the icon sits at the far end of the offset area, the
                    // solid line spans all of it, and the labels are centred on that line.
                    SensorLeft                = SensorXOffsetWidth;
                    SensorTop                -= 34;
                    XOffsetDashedWidth        = 0;
                    XOffsetDashedLeft         = 0;
                    XOffsetLineWidth          = SensorXOffsetWidth;
                    RightArrowLeft            = SensorXOffsetWidth - 10;
                    XOffsetTextLeft           = XOffsetLineWidth / 2;
                    XOffsetUnitLeft           = XOffsetLineWidth / 2 + 70 + 5;
                    XOffsetTextVisibility     = Visibility.Visible;
                    XOffsetUnitVisibility     = Visibility.Visible;
                    xValid                    = false;
                }
                else
                {
                    // Only a valid Y may clear the warning here. If Y was out of bounds, its
                    // warning brush and text survive an in-range X.
                    if (yValid)
                    {
                        SensorBrush = NormalBrush;
                        WarningText = "";
                        WarningVisibility = Visibility.Collapsed;
                    }

                    // Pixel distance from the left edge. Example: ProfileCanvasWidth 400, xMin 0,
                    // xMax 100 and xOffset 25 give 100; with SensorCanvasWidth 40, SensorLeft
                    // becomes 100 − 20 − 12 = 68. Reaching here requires xMin < xOffset < xMax, so
                    // xMax − xMin is never zero.
                    double solidLine = ProfileCanvasWidth * (xOffset - xMin) / (xMax - xMin);
                    SensorLeft      = solidLine - SensorCanvasWidth / 2;
                    SensorTop       = canvasTop;
                    SensorLeft     -= 12;
                    SensorTop      -= 34;

                    XOffsetLineWidth   = solidLine;
                    // Circle edge: centre + radius, where radius = SensorCanvasWidth/2,
                    // so the dashed band fills from the right edge of the icon to the
                    // right arrow and nothing more.
                    double circleRight = XOffsetLineWidth + SensorCanvasWidth / 2;
                    XOffsetDashedLeft  = circleRight;
                    XOffsetDashedWidth = SensorXOffsetWidth - circleRight;
                    // Clamped so that an icon whose right edge passes SensorXOffsetWidth yields an
                    // empty band rather than a negative width. In the example above, with
                    // SensorXOffsetWidth 400, the band starts at 120 and is 280 wide.
                    XOffsetDashedWidth = System.Math.Max(0, XOffsetDashedWidth);
                    RightArrowLeft     = XOffsetLineWidth - 10;
                    // Labels are centred on half the solid line, shifted left by half the icon
                    // width, and the unit label sits 75 further right. That gives 30 and 105 in
                    // the example.
                    XOffsetTextLeft    = XOffsetLineWidth / 2 - SensorCanvasWidth / 2;
                    XOffsetUnitLeft    = XOffsetLineWidth / 2 + 70 + 5 - SensorCanvasWidth / 2;
                    XOffsetTextVisibility = Visibility.Visible;
                    XOffsetUnitVisibility = Visibility.Visible;
                    xValid             = true;
                }

                // When the sensor is at or below the top of the range, the indicator follows the
                // icon, sitting 10 and 25 pixels above its bottom edge. Otherwise the fixed tops
                // 80 and 65 are used.
                if (flip)
                {
                    double sensorBottom = SensorTop + SensorBottomHeight;
                    XOffsetCanvasTop    = sensorBottom - 10;
                    XOffsetDashedTop    = sensorBottom - 10;
                    XOffsetTextTop      = sensorBottom - 25;
                    XOffsetUnitTextTop  = sensorBottom - 25;
                }
                else
                {
                    XOffsetCanvasTop    = 80;
                    XOffsetDashedTop    = 80;
                    XOffsetTextTop      = 65;
                    XOffsetUnitTextTop  = 65;
                }
            }

            // Final overall validity
            if (xValid & yValid)
            {
                // Warnings survive only when at least one axis failed. The caller gets true only
                // when both xOffset and yOffset lie strictly inside their ranges, or yOffset is
                // above yMax.
                WarningText       = "";
                WarningVisibility = Visibility.Collapsed;
            }

            return xValid & yValid;
        }

        // xMin is always accepted.
        private bool CheckxMin(double xMin) => true;
    }
}

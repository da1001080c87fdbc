/*
 * Drives a WPF page for editing a channel profile, which is either a list of x/y coordinate rows
 * (shape 0) or a numbered standard shape described by a parameter array, together with a table of
 * level/k-factor rows, sensor offsets and an optional sludge depth. Assigning ChannelProfile runs
 * Init, which converts the stored values into the unit selected in the main window, fills the text
 * fields and rows, and draws every geometry. Edits turn a label's weight to Normal and show a Set
 * button. The matching Set method parses the text, writes it back into ChannelProfile, redraws
 * through the shared axis fields (xMin to yMaxGlobal) and may raise a banner saying the k-factors
 * are outdated. SaveConfig refuses to save while any Set button is pending.
 */
namespace ChannelProfileConfig
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using static ChannelProfileConfig.RegexFloatMatch;
    using static ChannelProfileConfig.ConfigurationToOrFromXml;
    using System.Windows.Media.Effects;
    using ChannelProfileConfig.Fem;

    public partial class FX_ChannelProfilePage_ViewModel : INotifyPropertyChanged
    {
        private string? _coordinateXText;
        private string? _coordinateYText;
        private string? _levelHeaderText;
        private string? _rx_Header;
        private string? _rx_Text;
        private string? _ry_Header;
        private string? _ry_Text;
        private string? _h1_Header;
        private string? _h1_Text;
        private string? _h2_Header;
        private string? _h2_Text;
        private string? _d1_Header;
        private string? _d1_Text;
        private string? _d2_Header;
        private string? _d2_Text;
        private Visibility _rx_Visibility;
        private Visibility _ry_Visibility;
        private Visibility _h1_Visibility;
        private Visibility _h2_Visibility;
        private Visibility _d1_Visibility;
        private Visibility _d2_Visibility;
        /// <summary>
        /// Parameter labels start bold. Typing into a field sets its label to Normal, and a
        /// successful SetShape restores Bold, so a bold label marks a value that has been
        /// committed.
        /// </summary>
        private FontWeight _rx_FontWeight = FontWeights.Bold;
        private FontWeight _ry_FontWeight = FontWeights.Bold;
        private FontWeight _h1_FontWeight = FontWeights.Bold;
        private FontWeight _h2_FontWeight = FontWeights.Bold;
        private FontWeight _d1_FontWeight = FontWeights.Bold;
        private FontWeight _d2_FontWeight = FontWeights.Bold;
        /// <summary>
        /// Starts Hidden. A change to any shape-parameter text makes it Visible, a successful
        /// SetShape collapses it, and SaveConfig refuses to save while it is Visible.
        /// </summary>
        private Visibility _setButtonVisibility = Visibility.Hidden;
        private string? _offsetXText;
        private string? _offsetYCZText;
        private string? _offsetYHZText;
        private string? _xOffsetLabelText;
        private FontWeight _offsetXFontWeight;
        private FontWeight _offsetYCZFontWeight;
        private FontWeight _offsetYHZFontWeight;
        private FontWeight _sludgeDepthFontWeight;
        /// <summary>
        /// Stays Hidden until UpdateYMaxGlobal finds the CZ offset above the highest profile point,
        /// which is when the plot range is extended upward and the offset value label is needed.
        /// </summary>
        private Visibility _yOffsetValueVisibility = Visibility.Hidden;
        private Visibility _setXOffsetVisibility = Visibility.Hidden;
        private Visibility _setYOffsetCZVisibility = Visibility.Hidden;
        private Visibility _setYOffsetHZVisibility = Visibility.Hidden;
        private string? _unitText;
        private string? _unit;
        private string? radarHeightUnit;
        private string? _xLabel;
        private string? _yLabel;
        private string? _x0;
        private string? _x1;
        private string? _x2;
        private string? _x3;
        private string? _x4;
        private string? _x5;
        private string? _x6;
        private string? _x7;
        private string? _x8;
        private string? _x9;
        private string? _y0;
        private string? _y1;
        private string? _y2;
        private string? _y3;
        private string? _y4;
        private double _y0Top;
        private double _y1Top;
        private double _y2Top;
        private double _y3Top;
        private double _y4Top;
        private double _y0LineTop;
        private double _y1LineTop;
        private double _y2LineTop;
        private double _y3LineTop;
        private double _y4LineTop;
        /// <summary>
        /// These hold the data-unit extents of the last drawn geometry. UpdateAxesValues writes
        /// them, and sensor drawing, the staff gauge, the k-factor canvas mapping and the k-factor
        /// estimation window read them. yMaxGlobal is max(yMax, ChannelProfile.yOffset), so the
        /// plot stays tall enough to show a sensor mounted above the profile.
        /// </summary>
        public double xMin = 0;
        public double xMax = 0;
        public double yMin = 0;
        public double yMax = 0;
        public double yMaxGlobal = 0;
        /// <summary>
        /// Shown by EstimateKfactors when a coordinate-defined profile has fewer than three drawn
        /// points.
        /// </summary>
        public const string MinPointsWarning = "Warning: k-factors cannot be estimated before the channel geometry is defined by at least 3 points!";
        /// <summary>
        /// Moves each y-axis label 10 px above the grid line it belongs to, so the text sits on the
        /// line rather than centred across it.
        /// </summary>
        private const double ValueTextOffset = -10;
        private string? _yOffsetValueText;
        private string? _fileName;
        private string? _sludgeDepthText;
        private bool _isChecked;
        private Visibility _textBlockWarningVisibility;
        private Visibility _fileNameVisiblity;
        private Visibility _scrollvieweGeometryVisiblity;
        private Visibility _scrollviewerCoordinatesVisiblity;
        private Visibility _scrollviewerKfactorsVisiblity;
        private Visibility _defaultKfactorVisiblity;
        /// <summary>
        /// The two flags behind KFactorsWarningText and KFactorsWarningVisibility.
        /// WarnKFactorsOutdated sets them and ClearKFactorsWarning or Init resets them.
        /// </summary>
        private bool _sensorPositionChanged;
        private bool _channelGeometryChanged;
        /// <summary>
        /// True only while OffsetPoints shifts the whole profile. While it is set, both
        /// WarnKFactorsOutdated and ClearKFactorsWarning return immediately.
        /// </summary>
        private bool _suppressKFactorsWarning;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the event only for the name given. Computed properties without setters (warning
        /// text, roughness text, first/last rows, row visibilities) must be raised by name wherever
        /// their inputs change.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Plain pass-through properties assign and notify even when the value is unchanged.
        /// </summary>
        public string? CoordinateXText { get => _coordinateXText; set { _coordinateXText = value; OnPropertyChanged(nameof(CoordinateXText)); } }
        public string? CoordinateYText { get => _coordinateYText; set { _coordinateYText = value; OnPropertyChanged(nameof(CoordinateYText)); } }
        public string? LevelHeaderText { get => _levelHeaderText; set { _levelHeaderText = value; OnPropertyChanged(nameof(LevelHeaderText)); } }
        public string? rx_Header { get => _rx_Header; set { _rx_Header = value; OnPropertyChanged(nameof(rx_Header)); } }
        /// <summary>
        /// Same pattern for every shape-parameter text. An unchanged value returns early, so Init
        /// writing the text it already holds does not unbold the label or show the Set button. A
        /// real change marks the field pending until SetShape runs.
        /// </summary>
        public string? rx_Text { 
            get => _rx_Text; 
            set 
            { 
                if (_rx_Text == value) return;
                _rx_Text = value; 
                OnPropertyChanged(nameof(rx_Text));
                rx_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
             }
        }
        public string? ry_Header { get => _ry_Header; set { _ry_Header = value; OnPropertyChanged(nameof(ry_Header)); } }
        public string? ry_Text
        {
            get => _ry_Text;
            set 
            { 
                if (_ry_Text == value) return; 
                _ry_Text = value; 
                OnPropertyChanged(nameof(ry_Text));
                ry_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
            }
        }
        public string? h1_Header { get => _h1_Header; set { _h1_Header = value; OnPropertyChanged(nameof(h1_Header)); } }
        public string? h1_Text
        {
            get => _h1_Text;
            set 
            {
                if (_h1_Text == value) return;
                _h1_Text = value; 
                OnPropertyChanged(nameof(h1_Text));
                h1_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
            }
        }
        public string? h2_Header { get => _h2_Header; set { _h2_Header = value; OnPropertyChanged(nameof(h2_Header)); } }
        public string? h2_Text
        {
            get => _h2_Text;
            set
            {
                if (_h2_Text == value) return;
                _h2_Text = value; 
                OnPropertyChanged(nameof(h2_Text));
                h2_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
            }
        }
        public string? d1_Header { get => _d1_Header; set { _d1_Header = value; OnPropertyChanged(nameof(d1_Header)); } }
        public string? d1_Text
        {
            get => _d1_Text;
            set 
            { 
                if (_d1_Text == value) return;
                _d1_Text = value; 
                OnPropertyChanged(nameof(d1_Text));
                d1_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
            }
        }
        public string? d2_Header { get => _d2_Header; set { _d2_Header = value; OnPropertyChanged(nameof(d2_Header)); } }
        public string? d2_Text
        {
            get => _d2_Text;
            set 
            {
                if ( _d2_Text == value) return;
                _d2_Text = value; 
                OnPropertyChanged(nameof(d2_Text));
                d2_FontWeight = FontWeights.Normal;
                SetButtonVisibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Bound weights for the parameter labels. Text setters set them to Normal and a successful
        /// SetShape sets all six to Bold together.
        /// </summary>
        public FontWeight rx_FontWeight { get => _rx_FontWeight; set { _rx_FontWeight = value; OnPropertyChanged(nameof(rx_FontWeight)); } }
        public FontWeight ry_FontWeight { get => _ry_FontWeight; set { _ry_FontWeight = value; OnPropertyChanged(nameof(ry_FontWeight)); } }
        public FontWeight h1_FontWeight { get => _h1_FontWeight; set { _h1_FontWeight = value; OnPropertyChanged(nameof(h1_FontWeight)); } }
        public FontWeight h2_FontWeight { get => _h2_FontWeight; set { _h2_FontWeight = value; OnPropertyChanged(nameof(h2_FontWeight)); } }
        public FontWeight d1_FontWeight { get => _d1_FontWeight; set { _d1_FontWeight = value; OnPropertyChanged(nameof(d1_FontWeight)); } }
        public FontWeight d2_FontWeight { get => _d2_FontWeight; set { _d2_FontWeight = value; OnPropertyChanged(nameof(d2_FontWeight)); } }
        public Visibility rx_Visibility { get => _rx_Visibility; set { _rx_Visibility = value; OnPropertyChanged(nameof(rx_Visibility)); } }
        public Visibility ry_Visibility { get => _ry_Visibility; set { _ry_Visibility = value; OnPropertyChanged(nameof(ry_Visibility)); } }
        public Visibility h1_Visibility { get => _h1_Visibility; set { _h1_Visibility = value; OnPropertyChanged(nameof(h1_Visibility)); } }
        public Visibility h2_Visibility { get => _h2_Visibility; set { _h2_Visibility = value; OnPropertyChanged(nameof(h2_Visibility)); } }
        public Visibility d1_Visibility { get => _d1_Visibility; set { _d1_Visibility = value; OnPropertyChanged(nameof(d1_Visibility)); } }
        public Visibility d2_Visibility { get => _d2_Visibility; set { _d2_Visibility = value; OnPropertyChanged(nameof(d2_Visibility)); } }
        public Visibility SetButtonVisibility { get => _setButtonVisibility; set { _setButtonVisibility = value; OnPropertyChanged(nameof(SetButtonVisibility)); } }
        /// <summary>
        /// Setting this text marks the x offset as pending. SetXOffset writes its reformatted text
        /// back through this setter first and then restores Bold and Hidden, so in SetXOffset those
        /// two steps must come after the text assignment.
        /// </summary>
        public string? OffsetXText { 
            get => _offsetXText;
            set 
            { 
                if (_offsetXText == value) return;
                _offsetXText = value; 
                OnPropertyChanged(nameof(OffsetXText));
                OffsetXFontWeight = FontWeights.Normal;
                SetXOffsetVisibility = Visibility.Visible;
            }
        }
        public string? XOffsetLabelText { get => _xOffsetLabelText; set { _xOffsetLabelText = value; OnPropertyChanged(nameof(XOffsetLabelText)); } }
        /// <summary>
        /// Same pending-edit pattern as the x offset. SetYOffsetCZ commits it, and OffsetPoints
        /// also rewrites it after shifting the profile.
        /// </summary>
        public string? OffsetYCZText { 
            get => _offsetYCZText;
            set
            {
                if (_offsetYCZText == value) return;
                _offsetYCZText = value;
                OnPropertyChanged(nameof(OffsetYCZText));
                OffsetYCZFontWeight = FontWeights.Normal;
                SetYOffsetCZVisibility = Visibility.Visible;
           }
        }

        /// <summary>
        /// Same pending-edit pattern. The value is never written to ChannelProfile; only
        /// UpdateStaffGaugeAndHZ reads this text to place the HZ marker.
        /// </summary>
        public string? OffsetYHZText
        {
            get => _offsetYHZText;
            set
            {
                if (_offsetYHZText == value) return;
                _offsetYHZText = value;
                OnPropertyChanged(nameof(OffsetYHZText));
                OffsetYHZFontWeight = FontWeights.Normal;
                SetYOffsetHZVisibility = Visibility.Visible;
            }
        }
        public FontWeight OffsetXFontWeight { get => _offsetXFontWeight; set { _offsetXFontWeight = value; OnPropertyChanged(nameof(OffsetXFontWeight)); } }
        public FontWeight OffsetYCZFontWeight { get => _offsetYCZFontWeight; set { _offsetYCZFontWeight = value; OnPropertyChanged(nameof(OffsetYCZFontWeight)); } }
        public FontWeight OffsetYHZFontWeight { get => _offsetYHZFontWeight; set { _offsetYHZFontWeight = value; OnPropertyChanged(nameof(OffsetYHZFontWeight)); } }
        public FontWeight SludgeDepthFontWeight { get => _sludgeDepthFontWeight; set { _sludgeDepthFontWeight = value; OnPropertyChanged(nameof(SludgeDepthFontWeight)); } }
        public Visibility YOffsetValueVisibility { get => _yOffsetValueVisibility; set { _yOffsetValueVisibility = value; OnPropertyChanged(nameof(YOffsetValueVisibility)); } }
        public string? UnitText { get => _unitText; set { _unitText = value; OnPropertyChanged(nameof(UnitText)); } }
        public string? Unit { get => _unit; set { _unit = value; OnPropertyChanged(nameof(Unit)); } }
        public string? xLabel { get => _xLabel; set { _xLabel = value; OnPropertyChanged(nameof(xLabel)); } }
        public string? yLabel { get => _yLabel; set { _yLabel = value; OnPropertyChanged(nameof(yLabel)); } }
        public string? x0 { get => _x0; set { _x0 = value; OnPropertyChanged(nameof(x0)); } }
        public string? x1 { get => _x1; set { _x1 = value; OnPropertyChanged(nameof(x1)); } }
        public string? x2 { get => _x2; set { _x2 = value; OnPropertyChanged(nameof(x2)); } }
        public string? x3 { get => _x3; set { _x3 = value; OnPropertyChanged(nameof(x3)); } }
        public string? x4 { get => _x4; set { _x4 = value; OnPropertyChanged(nameof(x4)); } }
        public string? x5 { get => _x5; set { _x5 = value; OnPropertyChanged(nameof(x5)); } }
        public string? x6 { get => _x6; set { _x6 = value; OnPropertyChanged(nameof(x6)); } }
        public string? x7 { get => _x7; set { _x7 = value; OnPropertyChanged(nameof(x7)); } }
        public string? x8 { get => _x8; set { _x8 = value; OnPropertyChanged(nameof(x8)); } }
        public string? x9 { get => _x9; set { _x9 = value; OnPropertyChanged(nameof(x9)); } }
        public string? y0 { get => _y0; set { _y0 = value; OnPropertyChanged(nameof(y0)); } }
        public string? y1 { get => _y1; set { _y1 = value; OnPropertyChanged(nameof(y1)); } }
        public string? y2 { get => _y2; set { _y2 = value; OnPropertyChanged(nameof(y2)); } }
        public string? y3 { get => _y3; set { _y3 = value; OnPropertyChanged(nameof(y3)); } }
        public string? y4 { get => _y4; set { _y4 = value; OnPropertyChanged(nameof(y4)); } }
        public double y0Top { get => _y0Top; set { _y0Top = value; OnPropertyChanged(nameof(y0Top)); } }
        public double y1Top { get => _y1Top; set { _y1Top = value; OnPropertyChanged(nameof(y1Top)); } }
        public double y2Top { get => _y2Top; set { _y2Top = value; OnPropertyChanged(nameof(y2Top)); } }
        public double y3Top { get => _y3Top; set { _y3Top = value; OnPropertyChanged(nameof(y3Top)); } }
        public double y4Top { get => _y4Top; set { _y4Top = value; OnPropertyChanged(nameof(y4Top)); } }
        public double y0LineTop { get => _y0LineTop; set { _y0LineTop = value; OnPropertyChanged(nameof(y0LineTop)); } }
        public double y1LineTop { get => _y1LineTop; set { _y1LineTop = value; OnPropertyChanged(nameof(y1LineTop)); } }
        public double y2LineTop { get => _y2LineTop; set { _y2LineTop = value; OnPropertyChanged(nameof(y2LineTop)); } }
        public double y3LineTop { get => _y3LineTop; set { _y3LineTop = value; OnPropertyChanged(nameof(y3LineTop)); } }
        public double y4LineTop { get => _y4LineTop; set { _y4LineTop = value; OnPropertyChanged(nameof(y4LineTop)); } }
       

        public string? YOffsetValueText { get => _yOffsetValueText; set { _yOffsetValueText = value; OnPropertyChanged(nameof(YOffsetValueText)); } }
        public string? FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }
        /// <summary>
        /// Unlike the other offset texts, this setter has no equality check. Every assignment,
        /// including SetSludgeDepth's own reformatting, unbolds the label and shows the Set button,
        /// so callers must reset both afterwards, as SetSludgeDepth and Init do.
        /// </summary>
        public string? SludgeDepthText
        {
            get => _sludgeDepthText;
            set
            {
                _sludgeDepthText = value; OnPropertyChanged(nameof(SludgeDepthText));
                SludgeDepthFontWeight = FontWeights.Normal;
                SetSludgeDepthButtonVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Every assignment runs the sludge checkbox handler, even when the value is the same. That
        /// handler writes hasSludge, redraws the geometry and can raise the geometry warning.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); SludgeCheckBoxStateChagned(); } }
        public Visibility TextBlockWarningVisibility { get => _textBlockWarningVisibility; set { _textBlockWarningVisibility = value; OnPropertyChanged(nameof(TextBlockWarningVisibility)); } }
        public Visibility SetXOffsetVisibility { get => _setXOffsetVisibility; set { _setXOffsetVisibility = value; OnPropertyChanged(nameof(SetXOffsetVisibility)); } }
        public Visibility SetYOffsetCZVisibility { get => _setYOffsetCZVisibility; set { _setYOffsetCZVisibility = value; OnPropertyChanged(nameof(SetYOffsetCZVisibility)); } }
        public Visibility SetYOffsetHZVisibility { get => _setYOffsetHZVisibility; set { _setYOffsetHZVisibility = value; OnPropertyChanged(nameof(SetYOffsetHZVisibility)); } }
        public Visibility FileNameVisiblity { get => _fileNameVisiblity; set { _fileNameVisiblity = value; OnPropertyChanged(nameof(FileNameVisiblity)); } }
        public Visibility ScrollvieweGeometryVisiblity { get => _scrollvieweGeometryVisiblity; set { _scrollvieweGeometryVisiblity = value; OnPropertyChanged(nameof(ScrollvieweGeometryVisiblity)); } }
        public Visibility ScrollviewerCoordinatesVisiblity { get => _scrollviewerCoordinatesVisiblity; set { _scrollviewerCoordinatesVisiblity = value; OnPropertyChanged(nameof(ScrollviewerCoordinatesVisiblity)); } }
        public Visibility ScrollviewerKfactorsVisiblity { get => _scrollviewerKfactorsVisiblity; set { _scrollviewerKfactorsVisiblity = value; OnPropertyChanged(nameof(ScrollviewerKfactorsVisiblity)); } }
        public Visibility DefaultKfactorVisibility { get => _defaultKfactorVisiblity; set { _defaultKfactorVisiblity = value; OnPropertyChanged(nameof(DefaultKfactorVisibility)); } }

        /// <summary>
        /// Builds one line per active flag, joined with a newline. With both flags set the text has
        /// two lines; with neither it is the empty string, and the banner is then also collapsed by
        /// KFactorsWarningVisibility.
        /// </summary>
        public string? KFactorsWarningText
        {
            get
            {
                var parts = new List<string>();
                if (_sensorPositionChanged) parts.Add("Warning: the sensor position has changed, adjust the discharge parameters if needed.");
                if (_channelGeometryChanged) parts.Add("Warning: the channel geometry has changed, adjust the discharge parameters if needed.");
                return string.Join("\n", parts);
            }
        }
        public Visibility KFactorsWarningVisibility => (_sensorPositionChanged || _channelGeometryChanged) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Returns early before Init has finished, while OffsetPoints suppresses warnings, or when
        /// the table has no k-factor rows. Otherwise it sets the matching flag and refreshes the
        /// banner. For point edits, the popup and the switch to the discharge-parameter view happen
        /// only the first time the geometry flag is raised; later point edits just keep the banner.
        /// Callers passing pointEdit false get the popup every time.
        /// </summary>
        private void WarnKFactorsOutdated(bool sensorPosition, bool pointEdit = false)
        {
            if (!ProfileInit || _suppressKFactorsWarning || KFactors.Count == 0) return;
            // Captured before the flag is set, so a repeated point edit can be told apart from the
            // first.
            bool wasActed = sensorPosition ? _sensorPositionChanged : _channelGeometryChanged;
            if (sensorPosition)
                _sensorPositionChanged = true;
            else
                _channelGeometryChanged = true;
            OnPropertyChanged(nameof(KFactorsWarningText));
            OnPropertyChanged(nameof(KFactorsWarningVisibility));
            if (pointEdit && wasActed)
                return;
            string message = sensorPosition ? "Warning: the sensor position has changed, adjust the discharge parameters if needed." : "Warning: the channel geometry has changed, adjust the discharge parameters if needed.";
            // The main window is blurred while the message window is shown, then unblurred and
            // reactivated; the same three-step pattern wraps every message in this class.
            mw.Effect = new BlurEffect();
            MessageBoxWindow.Show("", message);
            mw.Effect = null;
            mw.Activate();
            // Moves the user to the k-factor table so the outdated values can be adjusted straight
            // away.
            DischargeParametersClicked();
        }

        /// <summary>
        /// Called when the k-factor collection changes, when a k-factor row is set and after a
        /// successful save. It does nothing while suppressed or when neither flag is set, so it
        /// does not raise needless notifications.
        /// </summary>
        private void ClearKFactorsWarning()
        {
            if (_suppressKFactorsWarning || (!_sensorPositionChanged && !_channelGeometryChanged)) return;
            _sensorPositionChanged = false;
            _channelGeometryChanged = false;
            OnPropertyChanged(nameof(KFactorsWarningText));
            OnPropertyChanged(nameof(KFactorsWarningVisibility));
        }
        public Visibility SaveChangesVisibility { get => _saveChangesVisibility; set { _saveChangesVisibility = value; OnPropertyChanged(nameof(SaveChangesVisibility)); } }
        public Visibility DiscardChangesVisibility 
        { 
            get => _discardChangesVisibility; 
            set
            {
                _discardChangesVisibility = value;
                OnPropertyChanged(nameof(DiscardChangesVisibility));
            }
        }
        public Visibility SludgeDepthVisibility { get => _sludgeDepthVisibility; set { _sludgeDepthVisibility = value; OnPropertyChanged(nameof(SludgeDepthVisibility)); } }
        public Visibility SetSludgeDepthButtonVisibility { get => _setSludgeDepthButtonVisibility; set { _setSludgeDepthButtonVisibility = value; OnPropertyChanged(nameof(SetSludgeDepthButtonVisibility)); } }
        public object? GeometryWrappanel { get => _geometryWrappanel; set { _geometryWrappanel = value; OnPropertyChanged(nameof(GeometryWrappanel)); } }
        public object? GeometryCanvas { get => _geometryCanvas; set { _geometryCanvas = value; OnPropertyChanged(nameof(GeometryCanvas)); } }
        public Thickness ChannelGeometryBorderThickness { get => _channelGeometryBorderThickness; set { _channelGeometryBorderThickness = value; OnPropertyChanged(nameof(ChannelGeometryBorderThickness)); } }
        public Thickness DischargeParamsBorderThickness { get => _dischargeParamsBorderThickness; set { _dischargeParamsBorderThickness = value; OnPropertyChanged(nameof(DischargeParamsBorderThickness)); } }
        public Visibility VisibilityHZ { get => _visibilityHZ; set { _visibilityHZ = value; OnPropertyChanged(nameof(VisibilityHZ)); } }
        /// <summary>
        /// Selected and unselected border pairs for the two tab headers. ChannelGeometryClicked and
        /// DischargeParametersClicked swap them so that only the active tab shows its top border.
        /// </summary>
        private Thickness GeometrySelectedThickness = new Thickness(0, 1, 0, 0);
        private Thickness GeometryNotSelectedThickness = new Thickness(0, 0, 1, 1);
        private Thickness DichargeParamsSelectedThickness = new Thickness(0, 1, 0, 0);
        private Thickness DichargeParamsNotSelectedThickness = new Thickness(1, 0, 0, 1);

        /// <summary>
        /// Captured once when the view model is built. It supplies the selected unit, the
        /// unit-ratio lookup, the blur effect on dialogs and the main frame used for navigation.
        /// </summary>
        private MainWindow mw = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// A separate view model for the sensor drawing. Every DrawSensor call passes the current
        /// axis extents and offsets, so it is redrawn whenever those change.
        /// </summary>
        public FX_ChannelProfilePage_Sensor_ViewModel Sensor { get; } = new FX_ChannelProfilePage_Sensor_ViewModel();

        public ICommand SetShapeCommand { get; private set; }
        public ICommand ChannelGeometryClickedCommand { get; private set; }
        public ICommand DischargeParametersClickedCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        public ICommand DefineManuallyCommand { get; private set; }
        public ICommand SaveConfigCommand { get; private set; }
        public ICommand SetXOffsetCommand { get; private set; }
        public ICommand SetYOffsetCZCommand { get; private set; }
        public ICommand SetYOffsetHZCommand { get; private set; }
        public ICommand AddPointCommand { get; private set; }
        public ICommand ImportCsvCommand { get; private set; }
        public ICommand OffsetProfileCommand { get; private set; }
        public ICommand AddKfactorCommand { get; private set; }
        public ICommand ExpandKfactorsCommand { get; private set; }
        public ICommand EstimateKfactorsCommand { get; private set; }
        public ICommand EditRoughnessCommand { get; private set; }

        /// <summary>
        /// Reads through ChannelProfile and is null when there is no profile. The setter writes
        /// straight into ChannelProfile, so a profile must exist. It refreshes the summary text and
        /// marks the page as having unsaved changes.
        /// </summary>
        public ManningRoughness? Roughness
        {
            get => ChannelProfile?.roughness;
            set
            {
                ChannelProfile.roughness = value;
                RefreshRoughness();
                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// The summary depends on Unit and on hasSludge, so RefreshRoughness is also called when
        /// the sludge checkbox or the unit changes.
        /// </summary>
        public string RoughnessText => Roughness?.Summary(Unit!, ChannelProfile.hasSludge) ?? "";
        public Visibility RoughnessVisibility => Roughness == null ? Visibility.Collapsed : Visibility.Visible;

        private void RefreshRoughness()
        {
            OnPropertyChanged(nameof(RoughnessText));
            OnPropertyChanged(nameof(RoughnessVisibility));
        }
        public ICommand SetSlugdeHeightCommand { get; private set; }

        /// <summary>
        /// Holds every coordinate row, kept in ascending x order by FillPoints and SortCoordinates.
        /// Unless suppressed, each add or remove rewrites ChannelProfile's coordinate arrays and
        /// renumbers the rows.
        /// </summary>
        public ObservableCollection<FX_ChannelProfilePage_CoordinatesRow_ViewModel> Coordinates { get; } = new ObservableCollection<FX_ChannelProfilePage_CoordinatesRow_ViewModel>();
        //This list is used to diplay the elements in the middle of the list (all but the first and last one)
        public ObservableCollection<FX_ChannelProfilePage_CoordinatesRow_ViewModel> MiddleCoordinates { get; } = new ObservableCollection<FX_ChannelProfilePage_CoordinatesRow_ViewModel>();
        /// <summary>
        /// Every assignment, even of the same instance, reruns Init and so rebuilds the whole page
        /// state from the profile.
        /// </summary>
        public ChannelProfile ChannelProfile
        {
            get => _channelProfile;
            set
            {
                _channelProfile = value;
                OnPropertyChanged(nameof(ChannelProfile));
                Init();
            }
        }

        /// <summary>
        /// The first row needs one row and the last row needs two, so a single row is shown once
        /// rather than twice. MiddleCoordinates holds the rows from index 1 to Count-2.
        /// </summary>
        public FX_ChannelProfilePage_CoordinatesRow_ViewModel? FirstCoordinate => Coordinates.Count > 0 ? Coordinates[0] : null;
        public FX_ChannelProfilePage_CoordinatesRow_ViewModel? LastCoordinate => Coordinates.Count > 1 ? Coordinates[Coordinates.Count - 1] : null;

        public Visibility FirstRowVisibility => Coordinates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LastRowVisibility => Coordinates.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        private Visibility _topEllipsisVisibility = Visibility.Collapsed;
        /// <summary>
        /// Recomputes the middle list height only on an actual change, because each ellipsis row
        /// visible above or below the list takes 20 px from the scroll area.
        /// </summary>
        public Visibility TopEllipsisVisibility
        {
            get => _topEllipsisVisibility;
            set
            {
                if (_topEllipsisVisibility == value) return;
                _topEllipsisVisibility = value;
                OnPropertyChanged(nameof(TopEllipsisVisibility));
                UpdateMiddleCoordinatesMaxHeight();
            }
        }
        private Visibility _bottomEllipsisVisibility = Visibility.Collapsed;
        public Visibility BottomEllipsisVisibility
        {
            get => _bottomEllipsisVisibility;
            set
            {
                if (_bottomEllipsisVisibility == value) return;
                _bottomEllipsisVisibility = value;
                OnPropertyChanged(nameof(BottomEllipsisVisibility));
                UpdateMiddleCoordinatesMaxHeight();
            }
        }
        /// <summary>
        /// Starts at the full 320 px until an ellipsis visibility first changes.
        /// </summary>
        private double _middleCoordinatesMaxHeight = ScrollviewerMaxHeight;
        public double MiddleCoordinatesMaxHeight
        {
            get => _middleCoordinatesMaxHeight;
            set { _middleCoordinatesMaxHeight = value; OnPropertyChanged(nameof(MiddleCoordinatesMaxHeight)); }
        }

        // Fixed scrollable height (320px) minus header (20), last row (20), plus visible ellipses (20 each)
        private const double ScrollviewerMaxHeight = 320.0;

        /// <summary>
        /// Example: with both ellipses visible, 320 - 20 - 20 - 20 - 20 = 240 px are left for the
        /// middle rows; with neither, 280 px.
        /// </summary>
        private void UpdateMiddleCoordinatesMaxHeight()
        {
            double maxHeight = ScrollviewerMaxHeight;
            maxHeight -= 20; //header
            maxHeight -= 20; //last row
            if (_topEllipsisVisibility == Visibility.Visible) maxHeight -= 20;
            if (_bottomEllipsisVisibility == Visibility.Visible) maxHeight -= 20;
            MiddleCoordinatesMaxHeight = maxHeight;
        }

        /// <summary>
        /// One marker per drawn coordinate point, in canvas pixels. DrawCircle clears it, so
        /// circular shapes have no point markers.
        /// </summary>
        public ObservableCollection<CoordinatePointViewModel> CoordinatesPoints { get; } = new ObservableCollection<CoordinatePointViewModel>();

        /// <summary>
        /// Kept sorted by level, highest first, by FillDishcargeParams and SortKFactors.
        /// MiddleKFactors mirrors the rows between the first and the last.
        /// </summary>
        public ObservableCollection<FX_ChannelProfilePage_KFactorRow_ViewModel> KFactors { get; } = new ObservableCollection<FX_ChannelProfilePage_KFactorRow_ViewModel>();
        public ObservableCollection<FX_ChannelProfilePage_KFactorRow_ViewModel> MiddleKFactors { get; } = new ObservableCollection<FX_ChannelProfilePage_KFactorRow_ViewModel>();
        public ObservableCollection<KFactorPointViewModel> KFactorPoints { get; } = new ObservableCollection<KFactorPointViewModel>();
        public FX_ChannelProfilePage_KFactorRow_ViewModel? FirstKFactor => KFactors.Count > 0 ? KFactors[0] : null;
        public FX_ChannelProfilePage_KFactorRow_ViewModel? LastKFactor => KFactors.Count > 1 ? KFactors[KFactors.Count - 1] : null;

        public Visibility FirstKFactorRowVisibility => KFactors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LastKFactorRowVisibility => KFactors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The expand button shows only for 1 to 14 rows: it is hidden for an empty table and from
        /// 15 rows upward.
        /// </summary>
        public Visibility ExpandKFactorsButtonVisibility => KFactors.Count > 0 && KFactors.Count < 15 ? Visibility.Visible : Visibility.Collapsed;

        private Visibility _topKFactorEllipsisVisibility = Visibility.Collapsed;
        public Visibility TopKFactorEllipsisVisibility
        {
            get => _topKFactorEllipsisVisibility;
            set
            {
                if (_topKFactorEllipsisVisibility == value) return;
                _topKFactorEllipsisVisibility = value;
                OnPropertyChanged(nameof(TopKFactorEllipsisVisibility));
                UpdateMiddleKFactorsMaxHeight();
            }
        }

        private Visibility _bottomKFactorEllipsisVisibility = Visibility.Collapsed;
        public Visibility BottomKFactorEllipsisVisibility
        {
            get => _bottomKFactorEllipsisVisibility;
            set
            {
                if (_bottomKFactorEllipsisVisibility == value) return;
                _bottomKFactorEllipsisVisibility = value;
                OnPropertyChanged(nameof(BottomKFactorEllipsisVisibility));
                UpdateMiddleKFactorsMaxHeight();
            }
        }

        private double _middleKFactorsMaxHeight = ScrollviewerMaxHeight;
        public double MiddleKFactorsMaxHeight
        {
            get => _middleKFactorsMaxHeight;
            set { _middleKFactorsMaxHeight = value; OnPropertyChanged(nameof(MiddleKFactorsMaxHeight)); }
        }

        /// <summary>
        /// Same 20 px budget as the coordinate list. Example: with only the top ellipsis visible,
        /// 320 - 20 - 20 - 20 = 260 px.
        /// </summary>
        private void UpdateMiddleKFactorsMaxHeight()
        {
            double maxHeight = ScrollviewerMaxHeight;
            maxHeight -= 20; //header
            maxHeight -= 20; //last row
            if (_topKFactorEllipsisVisibility == Visibility.Visible) maxHeight -= 20;
            if (_bottomKFactorEllipsisVisibility == Visibility.Visible) maxHeight -= 20;
            MiddleKFactorsMaxHeight = maxHeight;
        }

        /// <summary>
        /// Every assignment, including Geometry.Empty during Init or FillPoints, shows Save and
        /// Discard. Init hides them again only when the profile was loaded from the device.
        /// </summary>
        public Geometry? CoordinatesGeometry
        {
            get => _coordinatesGeometry;
            set
            {
                _coordinatesGeometry = value;
                OnPropertyChanged(nameof(CoordinatesGeometry));

                //Show the Save and Discard buttons of the profile visualization when there are coordinates
                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;
            }
        }

        public Geometry? KFactorGeometry
        {
            get => _kFactorGeometry;
            set
            {
                _kFactorGeometry = value;
                OnPropertyChanged(nameof(KFactorGeometry));

                //Show the Save and Discard buttons of the profile visualization when there are coordinates
                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unlike the other geometries, assigning the sludge geometry does not mark the page as
        /// changed. Sludge edits show Save and Discard in their own handlers.
        /// </summary>
        public Geometry? SludgeGeometry
        {
            get => _sludgeGeometry;
            set
            {
                _sludgeGeometry = value;
                OnPropertyChanged(nameof(SludgeGeometry));
            }
        }

        public Visibility WarningVisibility
        {
            get => _warningVisibility;
            set
            {
                _warningVisibility = value;
                OnPropertyChanged(nameof(WarningVisibility));
            }
        }

        public Visibility ChannelProfileVisibility
        {
            get => _channelProfileVisibility;
            set
            {
                _channelProfileVisibility = value;
                OnPropertyChanged(nameof(ChannelProfileVisibility));
            }
        }

        private ChannelProfile _channelProfile;
        private Geometry? _coordinatesGeometry;
        private Geometry? _kFactorGeometry;
        private Geometry? _sludgeGeometry;
        private Visibility _warningVisibility;
        private Visibility _channelProfileVisibility;
        private Visibility _saveChangesVisibility = Visibility.Collapsed;
        private Visibility _setSludgeDepthButtonVisibility = Visibility.Hidden;
        private Visibility _visibilityHZ = Visibility.Hidden;
        /// <summary>
        /// The owning page. Its named canvases (canvas_profileLine, canvas_kFactor,
        /// viewbox_staffGauge, canvas_HZ) provide the pixel sizes and positions used by all the
        /// drawing code.
        /// </summary>
        private FX_ChannelProfilePage Page;
        /// <summary>
        /// When true, Init ends by hiding Save and Discard, so a profile just read from the device
        /// starts unmodified.
        /// </summary>
        public bool LoadedFromDevice = false;
        private object? _geometryWrappanel;
        private object? _geometryCanvas;
        private Thickness _channelGeometryBorderThickness;
        private Thickness _dischargeParamsBorderThickness;
        /// <summary>
        /// Set around bulk rebuilds (FillPoints, FillDishcargeParams and both sort methods), which
        /// then call the sync method once themselves.
        /// </summary>
        private bool _suppressCollectionEvents = false; // Adding this boolean as otherwise every new node will call NumberCoordinatesAndUpdateCP which is inefficient.
        private Visibility _discardChangesVisibility;
        private Visibility _sludgeDepthVisibility;
        /// <summary>
        /// False while Init is running. It blocks the k-factor warnings and the shape redraws in
        /// SetYOffsetCZ, SetSludgeDepth and the sludge checkbox handler until the page is fully
        /// built.
        /// </summary>
        private bool ProfileInit = false;
        public double LevelValue = 0;
        /// <summary>
        /// Sludge level above the bed in the device unit. Init and SetSludgeDepth set it, and every
        /// sludge geometry builder reads it as its fill level.
        /// </summary>
        public double SludgeValue = 0;

        /// <summary>
        /// The selected rows are kept here so that markers rebuilt after a redraw can restore their
        /// selected state by row identity.
        /// </summary>
        private FX_ChannelProfilePage_CoordinatesRow_ViewModel? _selectedCoordinateRow;
        private FX_ChannelProfilePage_KFactorRow_ViewModel? _selectedKFactorRow;

        /// <summary>
        /// Wires each command to a private method and hooks both collection handlers. ProfileInit
        /// starts false, so nothing warns until Init completes on a profile.
        /// </summary>
        public FX_ChannelProfilePage_ViewModel(FX_ChannelProfilePage page)
        {
            Page = page;
            ProfileInit = false;
            SetShapeCommand = new RelayCommand(_ => SetShape(), null);
            ChannelGeometryClickedCommand = new RelayCommand(_ => ChannelGeometryClicked(), null);
            DischargeParametersClickedCommand = new RelayCommand(_ => DischargeParametersClicked(), null);
            BackCommand = new RelayCommand(_ => Back(), null);
            DefineManuallyCommand = new RelayCommand(_ => DefineManually(), null);
            SaveConfigCommand = new RelayCommand(_ => SaveConfig(), null);
            SetXOffsetCommand = new RelayCommand(_ => SetXOffset(), null);
            SetYOffsetCZCommand = new RelayCommand(_ => SetYOffsetCZ(), null);
            SetYOffsetHZCommand = new RelayCommand(_ => SetYOffsetHZ(), null);
            AddPointCommand = new RelayCommand(_ => AddPoint(), null);
            ImportCsvCommand = new RelayCommand(_ => ImportCsv(), null);
            OffsetProfileCommand = new RelayCommand(_ => OffsetProfile(), null);
            AddKfactorCommand = new RelayCommand(_ => AddKfactor(), null);
            ExpandKfactorsCommand = new RelayCommand(_ => ExpandKfactors(), null);
            EstimateKfactorsCommand = new RelayCommand(_ => EstimateKfactors(null), null);
            EditRoughnessCommand = new RelayCommand(_ => EditRoughness(), null);
            SetSlugdeHeightCommand = new RelayCommand(_ => SetSludgeDepth(), null);

            // Any add or remove outside a bulk rebuild renumbers the rows and rewrites
            // ChannelProfile's x and y arrays from the current row texts.
            Coordinates.CollectionChanged += (s, e) =>
            {
                if (!_suppressCollectionEvents)
                    NumberCoordinatesAndUpdateCP();
            };
            // Any direct change to the k-factor table renumbers it and clears the outdated banner,
            // since the user is now editing the discharge parameters.
            KFactors.CollectionChanged += (s, e) =>
            {
                if (_suppressCollectionEvents) return;
                NumberKFactorsAndUpdateCP();
                ClearKFactorsWarning();
            };
        }

        /// <summary>
        /// Resets ProfileInit before assigning ChannelProfile, so the Init triggered by the setter
        /// runs with warnings and shape redraws disabled.
        /// </summary>
        public void InitializeChannelProfilePage(ChannelProfile channelProfile, bool loadedFromDevice = false)
        {
            LoadedFromDevice = loadedFromDevice;
            ProfileInit = false;
            ChannelProfile = channelProfile;   
        }
        /// <summary>
        /// Resets the banner, picks the unit and converts the stored offsets, sludge depth,
        /// k-factors and shape values into it. It fills the texts and rows, draws the geometry, and
        /// finally marks the profile as expressed in Unit with ProfileInit set.
        /// </summary>
        public void Init()
        {
            // Reset before the null check, so clearing the profile also clears a stale banner.
            _sensorPositionChanged = _channelGeometryChanged = false;
            OnPropertyChanged(nameof(KFactorsWarningText));
            OnPropertyChanged(nameof(KFactorsWarningVisibility));
            
            // prevents an exception when the page is loaded and no profile is defined yet
            if (ChannelProfile == null) return;
            System.Console.WriteLine("init");
            // Falls back to "mm" when no project unit is selected, so every header and conversion
            // below has a unit.
            Unit = string.IsNullOrEmpty(mw.SelectedUnit) ? "mm" : mw.SelectedUnit; // Use selected project unit.
            UnitText = "[" + Unit + "]";
            xLabel = "x " + "[" + Unit + "]";
            yLabel = "y " + "[" + Unit + "]";

            LevelHeaderText = "Level " + "[" + Unit + "]";
            IsChecked = ChannelProfile.hasSludge;
            // An empty stored unit is taken to be the current unit, so no conversion is applied to
            // it.
            if(ChannelProfile.unit == "")
                ChannelProfile.unit = Unit;
            // Bring the manning roughness coefficients into the device's unit system
            if (ChannelProfile.roughness != null && ChannelProfile.unit != null && ChannelProfile.unit != Unit)
                ChannelProfile.roughness = ChannelProfile.roughness.Scaled(mw.GetUnitRatio(ChannelProfile.unit, Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary));

            // Each stored value is multiplied by the ratio from the profile unit to Unit before
            // formatting. Example: with a ratio of 10, a stored x offset of 25 shows as 250.
            OffsetXText = GetValueText(ChannelProfile.xOffset, ChannelProfile.unit, Unit);
            OffsetYCZText = GetValueText(ChannelProfile.yOffset, ChannelProfile.unit, Unit);
            SludgeDepthText = GetValueText(ChannelProfile.sludgeDepth, ChannelProfile.unit, Unit);
            // Parsed back from the formatted text, so SludgeValue holds the converted value and
            // not the stored one.
            IsFloat(SludgeDepthText, out SludgeValue);
            // The HZ offset always restarts at 0 here, and because radarHeightUnit equals Unit no
            // unit conversion changes it.
            radarHeightUnit = Unit;
            double y_hz_value = 0;
            OffsetYHZText = GetValueText(y_hz_value, radarHeightUnit, Unit);

            // Commits the texts just filled: each parses its field, writes the value back into
            // ChannelProfile and redraws the sensor. Because ProfileInit is still false, none of
            // them warns or redraws the shape.
            SetXOffset();
            SetYOffsetCZ();
            SetYOffsetHZ();
            SetSludgeDepth();

            InitializeSensorGeometry();

            // Set again after the Set calls, since those go through setters that can flip the
            // weights while the text is being reformatted.
            OffsetXFontWeight = FontWeights.Bold;
            OffsetYCZFontWeight = FontWeights.Bold;
            SludgeDepthFontWeight = FontWeights.Bold;
            SetSludgeDepthButtonVisibility = Visibility.Collapsed;

            // Shape 0 uses the coordinate table. Any other number shows the parameter form,
            // loading "wrappanel_shape" and the canvas resource named after the shape number.
            int shape = ChannelProfile.shapeNumber;

            if (shape == 0)
            {
                ScrollviewerCoordinatesVisiblity = Visibility.Visible;
                ScrollvieweGeometryVisiblity = Visibility.Collapsed;
            }
            else
            {
                ScrollvieweGeometryVisiblity = Visibility.Visible;
                ScrollviewerCoordinatesVisiblity = Visibility.Collapsed;
                GeometryWrappanel = Page.FindResource("wrappanel_shape") as WrapPanel;
                GeometryCanvas = Page.FindResource("canvas_shape" + shape.ToString()) as Canvas;
            }

            // K-factors are filled before the profile is drawn, so the first coordinate or shape
            // redraw also lays them out on the current axes.
            FillDishcargeParams(ChannelProfile.levels, ChannelProfile.kFactors, ChannelProfile.unit, Unit);

            CoordinatesPoints.Clear();
            PointCollection dataPoints = new PointCollection();
            // Parameter array layouts per shape: 1 {h, d}; 2 {h, d1, d2}; 3 {rx, ry}; 4 {rx, h1,
            // ry}; 5 {rx, h1, d1, ry}; 6 and 8 {rx, h1, h2, d1, ry}; 7 and 9 {rx, h1, h2, d1, d2,
            // ry}. SetShape writes the same layouts. Each case shows only the fields its layout
            // uses.
            switch (shape)
            {
                case 0:
                    CoordinateXText = "x " + "[" + Unit + "]";
                    CoordinateYText = "y " + "[" + Unit + "]";
                    FillPoints(ChannelProfile.xCoordinates, ChannelProfile.yCoordinates, ChannelProfile.unit, Unit);
                    break;
                case 1:
                    rx_Visibility = Visibility.Collapsed;
                    ry_Visibility = Visibility.Collapsed;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Collapsed;
                    d1_Visibility = Visibility.Visible;
                    d2_Visibility = Visibility.Collapsed;
                    h1_Header = "h " + "[" + Unit + "]";
                    d1_Header = "d " + "[" + Unit + "]";
                    h1_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    d1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    // Shape 1 passes d as both widths. Example h=2, d=4 gives (0,2), (0,0), (4,0),
                    // (4,2).
                    RebuildShape12Geometry(
                               ChannelProfile.parameters[0],
                               ChannelProfile.parameters[1],
                               ChannelProfile.parameters[1]);
                    break;
                case 2:
                    rx_Visibility = Visibility.Collapsed;
                    ry_Visibility = Visibility.Collapsed;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Collapsed;
                    d1_Visibility = Visibility.Visible;
                    d2_Visibility = Visibility.Visible;
                    h1_Header = "h " + "[" + Unit + "]";
                    d1_Header = "d1 " + "[" + Unit + "]";
                    d2_Header = "d2 " + "[" + Unit + "]";
                    h1_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    d1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    d2_Text = GetValueText(ChannelProfile.parameters[2], ChannelProfile.unit, Unit);
                    RebuildShape12Geometry(
                       ChannelProfile.parameters[0],
                       ChannelProfile.parameters[1],
                       ChannelProfile.parameters[2]);
                    break;
                case 3:
                    rx_Visibility = Visibility.Visible;
                    ry_Visibility = Visibility.Visible;
                    h1_Visibility = Visibility.Collapsed;
                    h2_Visibility = Visibility.Collapsed;
                    d1_Visibility = Visibility.Collapsed;
                    d2_Visibility = Visibility.Collapsed;
                    rx_Header = "Rx " + "[" + Unit + "]";
                    ry_Header = "Ry " + "[" + Unit + "]";
                    rx_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    // GetRyText and GetRy use the last element when the array has the expected
                    // length for the shape, and element 0 otherwise.
                    ry_Text = GetRyText(2);
                    DrawCircle(
                       ChannelProfile.parameters[0],
                       GetRy(2));
                    break;
                case 4:
                    rx_Visibility = Visibility.Visible;
                    ry_Visibility = Visibility.Visible;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Collapsed;
                    d1_Visibility = Visibility.Collapsed;
                    d2_Visibility = Visibility.Collapsed;
                    rx_Header = "Rx " + "[" + Unit + "]";
                    ry_Header = "Ry " + "[" + Unit + "]";
                    h1_Header = "h " + "[" + Unit + "]";
                    rx_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    ry_Text = GetRyText(3);
                    h1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    // Shape 4 uses 2*rx for both widths, so the straight walls line up with the
                    // ellipse's full width. Example rx=1, h1=3, ry=1 gives (0,4), (0,1), (2,1),
                    // (2,4), with the shoulders at height ry.
                    dataPoints =
                        GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        GetRy(3),
                        2 * ChannelProfile.parameters[0],
                        2 * ChannelProfile.parameters[0]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        GetRy(3));
                    break;
                case 5:
                    rx_Visibility = Visibility.Visible;
                    ry_Visibility = Visibility.Visible;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Collapsed;
                    d1_Visibility = Visibility.Visible;
                    d2_Visibility = Visibility.Collapsed;
                    rx_Header = "Rx " + "[" + Unit + "]";
                    ry_Header = "Ry " + "[" + Unit + "]";
                    h1_Header = "h " + "[" + Unit + "]";
                    d1_Header = "d " + "[" + Unit + "]";
                    rx_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    ry_Text = GetRyText(4);
                    h1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    d1_Text = GetValueText(ChannelProfile.parameters[2], ChannelProfile.unit, Unit);
                    // Shape 5 makes the top width d1 and the shoulder width 2*rx, so only the
                    // lower opening is tied to the ellipse width.
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        GetRy(4),
                        ChannelProfile.parameters[2],
                        2 * ChannelProfile.parameters[0]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        GetRy(4));
                    break;
                case 6: 
                case 8:
                    rx_Visibility = Visibility.Visible;
                    ry_Visibility = Visibility.Visible;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Visible;
                    d1_Visibility = Visibility.Visible;
                    d2_Visibility = Visibility.Collapsed;
                    rx_Header = "Rx " + "[" + Unit + "]";
                    ry_Header = "Ry " + "[" + Unit + "]";
                    h1_Header = "h1 " + "[" + Unit + "]";
                    h2_Header = "h2 " + "[" + Unit + "]";
                    d1_Header = "d " + "[" + Unit + "]";
                    rx_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    ry_Text = GetRyText(5);
                    h1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    h2_Text = GetValueText(ChannelProfile.parameters[2], ChannelProfile.unit, Unit);
                    d1_Text = GetValueText(ChannelProfile.parameters[3], ChannelProfile.unit, Unit);
                    // Shapes 6 and 8 have straight walls of width d1, with the shoulders at h2 and
                    // the top at h1 + h2. The ry value is passed separately to the ellipse.
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        ChannelProfile.parameters[2],
                        ChannelProfile.parameters[3],
                        ChannelProfile.parameters[3]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        GetRy(5));
                    break;
                case 7:
                case 9:
                    rx_Visibility = Visibility.Visible;
                    ry_Visibility = Visibility.Visible;
                    h1_Visibility = Visibility.Visible;
                    h2_Visibility = Visibility.Visible;
                    d1_Visibility = Visibility.Visible;
                    d2_Visibility = Visibility.Visible;
                    rx_Header = "Rx " + "[" + Unit + "]";
                    ry_Header = "Ry " + "[" + Unit + "]";
                    h1_Header = "h1 " + "[" + Unit + "]";
                    h2_Header = "h2 " + "[" + Unit + "]";
                    d1_Header = "d1 " + "[" + Unit + "]";
                    d2_Header = "d2 " + "[" + Unit + "]";
                    rx_Text = GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
                    ry_Text = GetRyText(6);
                    h1_Text = GetValueText(ChannelProfile.parameters[1], ChannelProfile.unit, Unit);
                    h2_Text = GetValueText(ChannelProfile.parameters[2], ChannelProfile.unit, Unit);
                    d1_Text = GetValueText(ChannelProfile.parameters[3], ChannelProfile.unit, Unit);
                    d2_Text = GetValueText(ChannelProfile.parameters[4], ChannelProfile.unit, Unit);
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        ChannelProfile.parameters[2],
                        ChannelProfile.parameters[3],
                        ChannelProfile.parameters[4]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        GetRy(6));
                    break;
                default:
                    break;
            }

            // Re-parses the texts Init just filled, which rewrites the parameter array and
            // redraws. With ProfileInit still false, it raises no warning.
            if (shape != 0)
                SetShape();

            ChannelGeometryClicked();

            // Called again after the geometry is drawn, so the sensor is placed using the final
            // xMin and xMax rather than the values from before the shape existed.
            SetXOffset();

            if (LoadedFromDevice)
            {
                SaveChangesVisibility = Visibility.Collapsed;
                DiscardChangesVisibility = Visibility.Collapsed;
            }
            ProfileInit = true;
            // From here on, ChannelProfile's stored values are the converted ones, so later unit
            // checks such as the one in RebuildShape12Geometry find matching units.
            ChannelProfile.unit = Unit;
            RefreshRoughness();
        }

        /// <summary>
        /// Example: shape 4 expects 3 values, so {1, 3, 1.5} gives 1.5; a 2-element {1, 3} gives 1.
        /// </summary>
        public double GetRy(int expectedLen)
        {
            if (ChannelProfile.parameters.Length == expectedLen)
                return ChannelProfile.parameters[expectedLen - 1];
            return ChannelProfile.parameters[0];
        }

        private string GetRyText(int expectedLen)
        {
            if (ChannelProfile.parameters.Length == expectedLen)
                return GetValueText(ChannelProfile.parameters[expectedLen - 1], ChannelProfile.unit, Unit);

            return GetValueText(ChannelProfile.parameters[0], ChannelProfile.unit, Unit);
        }

        /// <summary>
        /// Redraws from the stored parameter array without re-parsing the text fields. SetYOffsetCZ
        /// uses it because a new offset can change yMaxGlobal and so the vertical scale of every
        /// shape. Here the last parameter is used directly as ry.
        /// </summary>
        private void RedrawCurrentShapeGeometry()
        {
            if (ChannelProfile == null) return;
            int shape = ChannelProfile.shapeNumber;
            PointCollection dataPoints = new PointCollection();
            switch (shape)
            {
                default:
                    break;
                case 0:
                    RebuildCoordinatesGeometry();
                    break;
                case 1:

                    RebuildShape12Geometry(
                               ChannelProfile.parameters[0],
                               ChannelProfile.parameters[1],
                               ChannelProfile.parameters[1]);
                    break;
                case 2:
                    RebuildShape12Geometry(
                       ChannelProfile.parameters[0],
                       ChannelProfile.parameters[1],
                       ChannelProfile.parameters[2]);
                    break;
                case 3:
                    DrawCircle(
                       ChannelProfile.parameters[0],
                       ChannelProfile.parameters[ChannelProfile.parameters.Length - 1]);
                    break;
                case 4:
                    dataPoints =
                        GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        GetRy(3),
                        2 * ChannelProfile.parameters[0],
                        2 * ChannelProfile.parameters[0]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[ChannelProfile.parameters.Length - 1]);
                    break;
                case 5:
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        GetRy(4),
                        ChannelProfile.parameters[2],
                        2 * ChannelProfile.parameters[0]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[ChannelProfile.parameters.Length - 1]);
                    break;
                case 6:
                case 8:
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        ChannelProfile.parameters[2],
                        ChannelProfile.parameters[3],
                        ChannelProfile.parameters[3]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[ChannelProfile.parameters.Length - 1]);
                    break;
                case 7:
                case 9:
                    dataPoints = GetPoints(
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[1],
                        ChannelProfile.parameters[2],
                        ChannelProfile.parameters[3],
                        ChannelProfile.parameters[4]);
                    RebuildCombinedGeometry(
                        dataPoints,
                        ChannelProfile.parameters[0],
                        ChannelProfile.parameters[ChannelProfile.parameters.Length - 1]);
                    break;
            }
        }

        public void ImportCoordinates(double[] x, double[] y)
        {
            // Bulk import rebuilds the profile without per-row warnings; the k-factors and roughness are cleared.
            // Values arrive in the device's unit, so FillPoints applies no further conversion here.
            KFactors.Clear();
            KFactorPoints.Clear();
            KFactorGeometry = Geometry.Empty;
            // The roughness goes with the removed k-factor table, so it is cleared as well once
            // the table is empty.
            NumberKFactorsAndUpdateCP();
            ClearRoughnessWithoutKFactors();
            FillPoints(x, y, Unit, Unit);
            Page.ResetCoordinatesScroll();
        }

        /// <summary>
        /// Clears the rows and returns for a null x. Otherwise it converts the values and adds rows
        /// in ascending x with events suppressed, then syncs once and redraws. Example: x = {5, 1,
        /// 3} gives the order {1, 2, 0}, so P1 has x=1, P2 x=3 and P3 x=5. Each y is read at the
        /// same index as its x.
        /// </summary>
        private void FillPoints(double[] x, double[] y, string profileUnit, string deviceUnit)
        {
            // The clear fires the unsuppressed handler, which replaces ChannelProfile's coordinate
            // arrays with empty ones. The x and y parameters still refer to the arrays passed in,
            // so reading them below is unaffected.
            Coordinates.Clear();
            CoordinatesPoints.Clear();
            CoordinatesGeometry = Geometry.Empty;

            if (x == null) 
                return; // otherwise breaks when points are not defined

            double unitRatio = mw.GetUnitRatio(profileUnit, deviceUnit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
            // Add the rows in x ascending order.
            var ascending = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ToArray();
            _suppressCollectionEvents = true;
            for (int i = 0; i < ascending.Length; i++)
            {
                int src = ascending[i];
                var vm = new FX_ChannelProfilePage_CoordinatesRow_ViewModel(this);
                vm.X = FormatAxisValue(x[src] * unitRatio);
                vm.Y = FormatAxisValue(y[src] * unitRatio);
                vm.Commit();
                Coordinates.Add(vm);
            }
            _suppressCollectionEvents = false;
            // reflect the collection into ChannelProfile (arrays + middle list)
            NumberCoordinatesAndUpdateCP();

            //Rebuild the geometry for displaying the channel profile
            RebuildCoordinatesGeometry();
        }
        /// <summary>
        /// Same flow as FillPoints, but with the highest level first. Example: levels {0.2, 0.8,
        /// 0.5} give K1 = 0.8, K2 = 0.5, K3 = 0.2. Only the levels are scaled by the unit ratio;
        /// k-factors are copied as their ToString text.
        /// </summary>
        private void FillDishcargeParams(double[] levels, double[] kfactors, string profileUnit, string deviceUnit)
        {
            // As in FillPoints, the clear's handler replaces ChannelProfile's level and k-factor
            // arrays, while the parameters keep the original arrays.
            KFactors.Clear();
            KFactorPoints.Clear();
            KFactorGeometry = Geometry.Empty;

            if (levels == null) 
                return; // otherwise breaks when parameters are not defined

            double unitRatio = mw.GetUnitRatio(profileUnit, deviceUnit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
            // Order by level, highest first.
            var descending = Enumerable.Range(0, levels.Length).OrderByDescending(i => levels[i]).ToArray();
            _suppressCollectionEvents = true;
            for (int i = 0; i < descending.Length; i++)
            {
                int src = descending[i];
                var vm = new FX_ChannelProfilePage_KFactorRow_ViewModel(this);
                vm.KFactor = kfactors[src].ToString();
                vm.Level = FormatAxisValue(levels[src] * unitRatio);
                vm.Commit();
                KFactors.Add(vm);
            }
            _suppressCollectionEvents = false;

            // reflect the collection into ChannelProfile (levels + kFactors arrays)
            NumberKFactorsAndUpdateCP();

            //Rebuild the geometry for displaying the k factors profile
            RebuildKFactorGeometry();
        }

        /// <summary>
        /// Copies the profile canvas size and top offset into the sensor view model and sets its
        /// fixed pixel sizes. Init and DefineManually call it so the sensor is drawn against the
        /// current canvas.
        /// </summary>
        private void InitializeSensorGeometry()
        {
            Sensor.ProfileCanvasWidth = Page.canvas_profileLine.Width;
            Sensor.ProfileCanvasHeight = Page.canvas_profileLine.Height;
            Sensor.ProfileCanvasTop = Canvas.GetTop(Page.canvas_profileLine);
            Sensor.SensorCanvasWidth = 40;
            Sensor.SensorCanvasHeight = 50;
            Sensor.SensorCanvasHeightEmbedded = 60;
            Sensor.SensorBottomHeight = 60;
            Sensor.SensorXOffsetWidth = 784;
            Sensor.ShapeNumber = ChannelProfile.shapeNumber;
            Sensor.SensorTop = 0;
        }
        /// <summary>
        /// Multiplies by the ratio from the profile unit to the device unit, then formats the
        /// result with Unit.
        /// </summary>
        private string GetValueText(double val, string profileUnit, string deviceUnit)
        {
            double unitRatio = mw.GetUnitRatio(profileUnit, deviceUnit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
            val *= unitRatio;
            return FormatAxisValue(val);
        }

        /// <summary>
        /// Parses the fields the current shape uses and validates them with
        /// FemGeometry.CheckParameters in "FX" mode. On success it replaces the parameter array and
        /// redraws; on failure it shows the check's error or "Invalid input format!" and keeps the
        /// old array. Callers in this class call it only for non-zero shapes; for shape 0 or an
        /// unknown shape success stays false and the message is shown.
        /// </summary>
        private void SetShape()
        {
            // Holds the old array reference. Success always assigns a new array, so the later
            // SequenceEqual compares the old values with the new ones.
            double[] lastValidParams = ChannelProfile.parameters;
            bool success = false; string? parameterError = ""; 
            double rx = 0, h1 = 0, ry = 0, h2 = 0, d1 = 0, d2 = 0;
            PointCollection dataPoints = new PointCollection();
            switch (ChannelProfile.shapeNumber)
            {
                case 1:
                    // The && chain short-circuits. An empty or unparsable field skips
                    // CheckParameters, leaving parameterError empty and so selecting the "Invalid
                    // input format!" message. The values are passed to the check in the same order
                    // they are stored.
                    success = h1_Text != "" && d1_Text != "" && IsFloat(h1_Text, out h1) && IsFloat(d1_Text, out d1) &&
                        (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { h1, d1 }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[2];
                        ChannelProfile.parameters[0] = h1;
                        ChannelProfile.parameters[1] = d1;
                        RebuildShape12Geometry(h1, d1, d1);
                    }
                    break; 
                case 2:
                    success = h1_Text != "" && d1_Text != "" && d2_Text != "" && IsFloat(h1_Text, out h1) && IsFloat(d1_Text, out d1) && IsFloat(d2_Text, out d2) &&
                        (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { h1, d1, d2}, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[3];
                        ChannelProfile.parameters[0] = h1;
                        ChannelProfile.parameters[1] = d1;
                        ChannelProfile.parameters[2] = d2;
                        RebuildShape12Geometry(h1, d1, d2);
                    }
                    break; 
                case 3:
                    success = rx_Text!="" && ry_Text!="" && IsFloat(rx_Text, out rx) && IsFloat(ry_Text, out ry) &&
                        (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { rx, ry }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[2];
                        ChannelProfile.parameters[0] = rx;
                        ChannelProfile.parameters[1] = ry;
                        DrawCircle(rx, ry);
                    }
                    break;
                case 4:
                    success = rx_Text!="" && ry_Text!="" && h1_Text!="" && IsFloat(rx_Text, out rx) && IsFloat(ry_Text, out ry) && IsFloat(h1_Text, out h1) &&
                        (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { rx, h1, ry }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[3];
                        ChannelProfile.parameters[0] = rx;
                        ChannelProfile.parameters[1] = h1;
                        ChannelProfile.parameters[2] = ry;
                        dataPoints = GetPoints(rx, h1, ry, 2 * rx, 2 * rx);
                        RebuildCombinedGeometry(dataPoints, rx, ry);
                    }
                    break;
                case 5:
                    success = rx_Text!="" && ry_Text!="" && h1_Text!="" && d1_Text!="" && IsFloat(rx_Text, out rx) && IsFloat(ry_Text, out ry) && IsFloat(h1_Text, out h1) && IsFloat(d1_Text, out d1)
                        && (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { rx, h1, d1, ry }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[4];
                        ChannelProfile.parameters[0] = rx;
                        ChannelProfile.parameters[1] = h1;
                        ChannelProfile.parameters[2] = d1;
                        ChannelProfile.parameters[3] = ry;
                        dataPoints = GetPoints(rx, h1, ry, d1, 2 * rx);
                        RebuildCombinedGeometry(dataPoints, rx, ry);
                    }
                    break;
                case 6:
                case 8:
                    success = rx_Text != "" && ry_Text != "" && h1_Text != "" && h2_Text != "" && d1_Text != "" &&
                        IsFloat(rx_Text, out rx) && IsFloat(ry_Text, out ry) && IsFloat(h1_Text, out h1) && IsFloat(h2_Text, out h2) && IsFloat(d1_Text, out d1)
                        && (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { rx, h1, h2, d1, ry }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[5];
                        ChannelProfile.parameters[0] = rx;
                        ChannelProfile.parameters[1] = h1;
                        ChannelProfile.parameters[2] = h2;
                        ChannelProfile.parameters[3] = d1;
                        ChannelProfile.parameters[4] = ry;
                        dataPoints = GetPoints(rx, h1, h2, d1, d1);
                        RebuildCombinedGeometry(dataPoints, rx, ry);
                    }
                    break;
                case 7:
                case 9:
                    success = rx_Text != "" && ry_Text != "" && h1_Text != "" && h2_Text != "" && d1_Text != "" && d2_Text != "" &&
                        IsFloat(rx_Text, out rx) && IsFloat(ry_Text, out ry) && IsFloat(h1_Text, out h1) && IsFloat(h2_Text, out h2) && IsFloat(d1_Text, out d1) && IsFloat(d2_Text, out d2)
                        && (parameterError = FemGeometry.CheckParameters(ChannelProfile.shapeNumber, new[] { rx, h1, h2, d1, d2, ry }, "FX")).Length == 0;
                    if (success) // use new channel profile
                    {
                        ChannelProfile.parameters = new double[6];
                        ChannelProfile.parameters[0] = rx;
                        ChannelProfile.parameters[1] = h1;
                        ChannelProfile.parameters[2] = h2;
                        ChannelProfile.parameters[3] = d1;
                        ChannelProfile.parameters[4] = d2;
                        ChannelProfile.parameters[5] = ry;
                        dataPoints = GetPoints(rx, h1, h2, d1, d2);
                        RebuildCombinedGeometry(dataPoints, rx, ry);
                    }
                    break;
                default:
                    break;
            }
            // On success all labels become bold together and the Set button collapses. The
            // k-factor chart is redrawn because the new shape may have changed yMin or yMaxGlobal.
            if (success)
            {
                rx_FontWeight = FontWeights.Bold;
                ry_FontWeight = FontWeights.Bold;
                h1_FontWeight = FontWeights.Bold;
                h2_FontWeight = FontWeights.Bold;
                d1_FontWeight = FontWeights.Bold;
                d2_FontWeight = FontWeights.Bold;
                SetButtonVisibility = Visibility.Collapsed;

                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;
                RebuildKFactorGeometry();
                // Re-setting identical values makes SequenceEqual true and does not warn; a null
                // previous array counts as a change.
                if (lastValidParams == null || !lastValidParams.SequenceEqual(ChannelProfile.parameters))
                    WarnKFactorsOutdated(sensorPosition: false, pointEdit: false);
            }
            else
            {
                // The failure path leaves the parameter array, geometry and pending state
                // untouched, so the user can correct the field and press Set again.
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", parameterError.Length > 0 ? parameterError : "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// Shows the coordinate table for shape 0 or the parameter form otherwise, hides the
        /// k-factor table and moves the selected border to the geometry tab.
        /// </summary>
        private void ChannelGeometryClicked()
        {
            if (ChannelProfile.shapeNumber == 0)
            {
                ScrollviewerCoordinatesVisiblity = Visibility.Visible;
                ScrollvieweGeometryVisiblity = Visibility.Collapsed;
            }
            else
            {
                ScrollvieweGeometryVisiblity = Visibility.Visible;
                ScrollviewerCoordinatesVisiblity = Visibility.Collapsed;
            }
            ScrollviewerKfactorsVisiblity = Visibility.Collapsed;
            ChannelGeometryBorderThickness = GeometrySelectedThickness;
            DischargeParamsBorderThickness = DichargeParamsNotSelectedThickness;
        }

        /// <summary>
        /// Shows only the k-factor table and moves the selected border to the discharge-parameter
        /// tab.
        /// </summary>
        private void DischargeParametersClicked()
        {
            ScrollviewerKfactorsVisiblity= Visibility.Visible;
            ScrollvieweGeometryVisiblity = Visibility.Collapsed;
            ScrollviewerCoordinatesVisiblity = Visibility.Collapsed;
            DischargeParamsBorderThickness = DichargeParamsSelectedThickness;
            ChannelGeometryBorderThickness = GeometryNotSelectedThickness;
        }

        /// <summary>
        /// Replaces the main frame's content with a new SelectPage; this method does not check for
        /// unsaved changes itself.
        /// </summary>
        private void Back()
        {
            mw.frame_main.Content = 
                new SelectPage();
        }
        /// <summary>
        /// Starts an empty coordinate-defined profile in the current unit. Assigning the property
        /// runs Init once; InitializeChannelProfilePage then assigns the same instance again, so
        /// Init runs a second time with LoadedFromDevice and ProfileInit both false.
        /// </summary>
        public void DefineManually()
        {
            double yo_cz_value = 0;

            //Create a new empty channel profile defined by coordinates
            ChannelProfile = new ChannelProfile();
            ChannelProfile.shapeNumber = 0;
            ChannelProfile.yOffset = yo_cz_value;
            ChannelProfile.unit = Unit; // fresh profile is expressed in the current device unit

            InitializeChannelProfilePage(ChannelProfile);

            // Reset geometry and sensor
            CoordinatesGeometry = Geometry.Empty;
            SludgeGeometry = Geometry.Empty;
            KFactorGeometry = Geometry.Empty;

            // With all extents at 0, UpdateYMaxGlobal gives yMaxGlobal = max(0, 0) = 0 and hides
            // the offset label, and ResetAxes blanks the tick texts.
            xMin = 0;
            xMax = 0;
            yMin = 0;
            yMax = 0;
            UpdateYMaxGlobal();
            ResetAxes();

            InitializeSensorGeometry();
        }
        /// <summary>
        /// Runs its checks in order and stops at the first failure: empty offset texts, pending
        /// offset Set buttons, unset coordinate rows or a pending shape Set button, and unset
        /// k-factor rows. It then asks whether to save without geometry and without k-factors, and
        /// saves only if both answers allow it.
        /// </summary>
        private void SaveConfig()
        {

            // The HZ text is checked here even though ChannelProfile does not store it.
            if (OffsetXText == "" || OffsetYCZText == "" || OffsetYHZText == "")
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Please enter radar x and y offset before saving the configuration!");
                mw.Effect = null;
                mw.Activate();
                return;
            }

            if (SetXOffsetVisibility == Visibility.Visible || SetYOffsetCZVisibility == Visibility.Visible || SetYOffsetHZVisibility == Visibility.Visible)
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "All parameters must be set before proceeding. Click any 'Set' button visible.");
                mw.Effect = null;
                mw.Activate();
                return;
            }

            // Coordinate profiles check each row's IsSet; shape profiles rely on the single shared
            // Set button.
            if (ChannelProfile.shapeNumber == 0)
            {
                foreach (var c in Coordinates)
                {
                    if (!c.IsSet)
                    {                       
                        mw.Effect = new BlurEffect();
                        MessageBoxWindow.Show("", "All parameters must be set before proceeding. Click any 'Set' button visible.");
                        mw.Effect = null;
                        mw.Activate();
                        return;
                    }
                }
            }
            else
            {
                // Do not allow to save profile config with non confirmed parameters
                if (SetButtonVisibility == Visibility.Visible)
                {
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "All parameters must be set before proceeding. Click any 'Set' button visible.");
                    mw.Effect = null;
                    mw.Activate();
                    return;
                }
            }

            foreach (var c in KFactors)
            {
                if (!c.IsSet)
                {
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "All parameters must be set before proceeding. Click any 'Set' button visible.");
                    mw.Effect = null;
                    mw.Activate();
                    return;
                }
            }


            MessageBoxWindow.MessageBoxResult result = MessageBoxWindow.MessageBoxResult.No;

            // The no-geometry prompt appears only for coordinate profiles with no rows; shape
            // profiles always have parameters, so result becomes Yes directly.
            if (ChannelProfile.shapeNumber == 0 && Coordinates.Count == 0)
            {
                mw.Effect = new BlurEffect();
                result = MessageBoxWindow.Show("Warning: Channel geometry not defined.", "Do you want to save the configuration without channel geometry?", MessageBoxWindow.MessageBoxButton.YesNo);
                mw.Effect = null;
                mw.Activate();
            }
            else
            {
                result = MessageBoxWindow.MessageBoxResult.Yes;
            }

                if (result == MessageBoxWindow.MessageBoxResult.Yes)
                {
                    // When k-factors exist, result stays Yes from the geometry step, so the save
                    // proceeds without this prompt.
                    if (KFactors.Count == 0)
                    {
                        mw.Effect = new BlurEffect();
                        result = MessageBoxWindow.Show("Warning: No discharge parameters defined.", "Do you want to save the configuration without discharge parameters?", MessageBoxWindow.MessageBoxButton.YesNo);
                        mw.Effect = null;
                        mw.Activate();
                    }
                    if (result == MessageBoxWindow.MessageBoxResult.Yes)
                    {
                        // The outdated banner is cleared only when SaveConfigFX reports success.
                        if (ConfigurationToOrFromXml.SaveConfigFX(Page, ChannelProfile))
                            ClearKFactorsWarning();
                    }
                        
                    else
                        DischargeParametersClicked();
                }
            
        }

        /// <summary>
        /// Parses the text, writes it back formatted, stores it and commits the field. It redraws
        /// the sensor and warns only when the stored value actually changed. Invalid text shows a
        /// message and stores nothing.
        /// </summary>
        private void SetXOffset()
        {
            double newXOffset;

            if (IsFloat(OffsetXText, out newXOffset))
            {
                // This assignment goes through the setter, which can flip the field back to
                // pending; the Bold and Hidden lines below must come after it.
                OffsetXText = FormatAxisValue(newXOffset);
                XOffsetLabelText = OffsetXText;
                // Only an actual value change warns.
                var offsetChanged = newXOffset != ChannelProfile.xOffset;
                ChannelProfile.xOffset = newXOffset;
                OffsetXFontWeight = FontWeights.Bold;
                SetXOffsetVisibility = Visibility.Hidden;

                // Re-parsed from the formatted text, so the sensor is drawn with the displayed
                // value rather than newXOffset itself.
                IsFloat(OffsetXText, out double x_offset);
                IsFloat(OffsetYCZText, out double y_offset_cz);

                // Standard shapes pass 4 points to DrawSensor; coordinate profiles pass their row
                // count.
                var numberOfPoints = 4;
                if (ChannelProfile.shapeNumber == 0)
                    numberOfPoints = Coordinates.Count;

                Sensor.DrawSensor(xMin, xMax, x_offset, yMin, yMax, y_offset_cz, numberOfPoints, LevelValue );

                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;

                if (offsetChanged) WarnKFactorsOutdated(sensorPosition: true);
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// Like SetXOffset, but also extends the plot range through UpdateYMaxGlobal. After Init it
        /// redraws the shape so the geometry is stretched to the new range, then repositions the
        /// staff gauge and the HZ marker.
        /// </summary>
        private void SetYOffsetCZ()
        {
            if (IsFloat(OffsetYCZText, out double newYOffset))
            {
                OffsetYCZText = FormatAxisValue(newYOffset);
                YOffsetValueText = OffsetYCZText;
                var offsetChanged = newYOffset != ChannelProfile.yOffset;
                ChannelProfile.yOffset = newYOffset;
                OffsetYCZFontWeight = FontWeights.Bold;
                SetYOffsetCZVisibility = Visibility.Hidden;
                // Example: yMax 2 and a new offset of 3 give yMaxGlobal 3, which compresses the
                // existing drawing to two thirds of the canvas height on redraw.
                UpdateYMaxGlobal();
                IsFloat(OffsetXText, out double x_offset);
                IsFloat(OffsetYCZText, out double y_offset_cz);

                var numberOfPoints = 4;
                if (ChannelProfile.shapeNumber == 0)
                    numberOfPoints = Coordinates.Count;

                Sensor.DrawSensor(xMin, xMax, x_offset, yMin, yMax, y_offset_cz, numberOfPoints, LevelValue );

                if (ProfileInit)
                {
                    RedrawCurrentShapeGeometry();   // rebuild geometry with the new yOffset
                }

                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;

                UpdateStaffGaugeAndHZ();
                if (offsetChanged) WarnKFactorsOutdated(sensorPosition: true);
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// The HZ value is only reformatted and committed; it moves the HZ marker but is not stored
        /// in ChannelProfile and raises no warning.
        /// </summary>
        private void SetYOffsetHZ()
        {
            if (IsFloat(OffsetYHZText, out double newYOffset))
            {
                OffsetYHZText = FormatAxisValue(newYOffset);
                OffsetYHZFontWeight = FontWeights.Bold;
                SetYOffsetHZVisibility = Visibility.Hidden;
                UpdateStaffGaugeAndHZ();
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// The new row is empty. The collection handler renumbers and rewrites the arrays, but
        /// nothing is drawn until the row is set and committed.
        /// </summary>
        private void AddPoint()
        {
            Coordinates.Add(new FX_ChannelProfilePage_CoordinatesRow_ViewModel(this));
        }

        /// <summary>
        /// A null row skips the removal but still redraws. Only a row with a committed value raises
        /// the geometry warning, as the point-edit kind, so it pops up once per banner.
        /// </summary>
        public void DeletePoint(FX_ChannelProfilePage_CoordinatesRow_ViewModel row)
        {
            if (row != null)
                Coordinates.Remove(row);

            RebuildCoordinatesGeometry();
            // Removing a committed point changes the channel geometry; removing a point added
            // but never submitted leaves the committed profile untouched, so do not warn.
            if (row != null && row.HasCommittedValue) WarnKFactorsOutdated(sensorPosition: false, pointEdit: true);
        }

        /// <summary>
        /// Parses both texts, remembers the previously committed numbers, writes the formatted
        /// texts, commits, re-sorts by x and redraws. It warns when the row is new or either
        /// committed number changed. Example: a row committed at (1, 2) re-entered as "1.0" and "2"
        /// gives the same numbers and raises no warning.
        /// </summary>
        public void SetPoint(FX_ChannelProfilePage_CoordinatesRow_ViewModel row)
        {
            if (row == null) return;
            if (IsFloat(row.X, out double x) && IsFloat(row.Y, out double y))
            {
                // The k-table warning refers to the committed profile, so the geometry warning is only
                // raised when the new values differ from what was previously committed - otherwise
                // re-expanding a row or applying an unchanged value would needlessly warn.
                var hadValue = row.HasCommittedValue;
                // NaN is never compared when hadValue is false, because the !hadValue test
                // short-circuits first.
                var oldX = hadValue ? row.CommittedXNumeric : double.NaN;
                var oldY = hadValue ? row.CommittedYNumeric : double.NaN;
                row.X = FormatAxisValue(x);
                row.Y = FormatAxisValue(y);
                row.Commit();
                SortCoordinates();
                RebuildCoordinatesGeometry();
                if (!hadValue || row.CommittedXNumeric != oldX || row.CommittedYNumeric != oldY)
                    WarnKFactorsOutdated(sensorPosition: false, pointEdit: true);
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// Draws only committed rows, in committed-x order, so half-typed rows do not move the
        /// drawing. The k-factor chart is redrawn too, because its vertical mapping uses yMin and
        /// yMaxGlobal from this redraw.
        /// </summary>
        private void RebuildCoordinatesGeometry()
        {
            var pointList = Coordinates.Where(x => x.HasCommittedValue).OrderBy(pt => pt.CommittedXNumeric).ToList();
            PointCollection dataPoints = new PointCollection();
            // Points are drawn from the committed values
            foreach (var pt in pointList)
                dataPoints.Add(new Point(pt.CommittedXNumeric, pt.CommittedYNumeric));

            // Passing the row list keeps each canvas shape coupled to the row it was drawn from, so hit-testing and
            // selection look the row up by identity instead of by an x-sorted index that no longer matches.
            DrawPointsAndLines(dataPoints, pointList);
            RebuildKFactorGeometry();
        }

        /// <summary>
        /// Clears the selected state on the row and on every marker, so a new selection never
        /// leaves a second highlight behind.
        /// </summary>
        private void ClearCoordinateSelection()
        {
            if (_selectedCoordinateRow != null)
                _selectedCoordinateRow.IsSelected = false;
            foreach (var point in CoordinatesPoints)
                point.IsSelected = false;
            _selectedCoordinateRow = null;
        }

        /// <summary>
        /// Markers without a row, such as those drawn for shapes 1 and 2, are ignored. Both tables'
        /// selections are cleared so only one row is selected across the page; then the geometry
        /// tab is shown and the row scrolled into view.
        /// </summary>
        public void SelectCoordinatePoint(CoordinatePointViewModel point)
        {
            if (point?.Row == null) return;
            ClearKFactorSelection();
            ClearCoordinateSelection();
            _selectedCoordinateRow = point.Row;
            _selectedCoordinateRow.IsSelected = true;
            point.IsSelected = true;
            ChannelGeometryClicked();
            Page.ScrollCoordinateRowIntoView(_selectedCoordinateRow);
        }

        /// <summary>
        /// Scales only the local h, d1 and d2 when the profile unit differs from Unit, then marks
        /// the profile as being in Unit. The points go to DrawPointsAndLines without rows, so their
        /// markers cannot select anything.
        /// </summary>
        private void RebuildShape12Geometry(double h, double d1, double d2)
        {
            if (ChannelProfile.unit != Unit)
            {
                var unitRatio = mw.GetUnitRatio(ChannelProfile.unit, Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
                h *= unitRatio; d1 *= unitRatio; d2 *= unitRatio;
                ChannelProfile.unit = Unit;
            }

            var dataPoints = GetShape12PointCollection(h, d1, d2);

            DrawPointsAndLines(dataPoints);
        }

        /// <summary>
        /// Returns top-left (0,h), bottom-left, bottom-right and top-right (d1,h), with the bottom
        /// of width d2 centred under the top of width d1. Example d1=6, d2=2, h=2: (0,2), (2,0),
        /// (4,0), (6,2).
        /// </summary>
        public PointCollection GetShape12PointCollection(double h, double d1, double d2)
        {
            PointCollection pointCollection = new PointCollection();
            Point shoulderLeftStartGlideLine = new Point();
            Point shoulderLeftEndGlideLine = new Point();
            Point shoulderRightStartGlideLine = new Point();
            Point shoulderRightEndGlideLine = new Point();
            double transformationDistanceX = 0;
            shoulderLeftStartGlideLine.X = 0;
            shoulderLeftStartGlideLine.Y = h;
            shoulderLeftEndGlideLine.X = d1 / 2  - d2 / 2;
            shoulderLeftEndGlideLine.Y = 0;
            shoulderRightStartGlideLine.X = d1 / 2  + d2 / 2;
            shoulderRightStartGlideLine.Y = 0;
            shoulderRightEndGlideLine.X = d1;
            shoulderRightEndGlideLine.Y = h;
            // Shift to the right when the bottom is at least as wide as the top, so no coordinate is negative
            if(d1 <= d2) 
            {
                transformationDistanceX = shoulderLeftStartGlideLine.X - shoulderLeftEndGlideLine.X;
                shoulderLeftStartGlideLine.X += transformationDistanceX;
                shoulderLeftEndGlideLine.X += transformationDistanceX;
                shoulderRightStartGlideLine.X += transformationDistanceX;
                shoulderRightEndGlideLine.X += transformationDistanceX;
            }
            pointCollection.Add(shoulderLeftStartGlideLine);
            pointCollection.Add(shoulderLeftEndGlideLine);
            pointCollection.Add(shoulderRightStartGlideLine);
            pointCollection.Add(shoulderRightEndGlideLine);

            return pointCollection;
        }

        /// <summary>
        /// An empty list clears the drawing, markers, sludge and tick labels. Otherwise it updates
        /// the axes, stretches the points between (minX, minY) and (maxX, yMaxGlobal), flips y for
        /// the canvas and draws an open polyline. It then adds markers, the sludge fill and the
        /// staff gauge.
        /// </summary>
        private void DrawPointsAndLines(PointCollection points, List<FX_ChannelProfilePage_CoordinatesRow_ViewModel>? rows = null)
        {
            if (points.Count == 0)
            {
                CoordinatesGeometry = Geometry.Empty;
                CoordinatesPoints.Clear();
                SludgeGeometry = Geometry.Empty;
                ResetAxes();
                return;
            }

            Point minPoint = FindMinPoint(points);
            Point maxPoint = FindMaxPoint(points);

            UpdateAxesValues(points);

            // Using yMaxGlobal as the top leaves room above the profile for the sensor. Example:
            // yMin 0, yMax 2, yMaxGlobal 4 and a canvas 200 px high put y = 2 at 100 px from the
            // bottom, so 100 px from the top.
            Point ypaxis = new Point(maxPoint.X, yMaxGlobal);
            PointCollection stretchedPoints = StretchToCanvas(points, minPoint, ypaxis);
            PointCollection CoordinatesPointCollection = ToCanvasCoordinateSystem(stretchedPoints);

            if (CoordinatesPointCollection == null || CoordinatesPointCollection.Count == 0)
            {
                CoordinatesGeometry = Geometry.Empty;
                CoordinatesPoints.Clear();
                SludgeGeometry = Geometry.Empty;
                return;
            }

            var channelFigure = new PathFigure
            {
                StartPoint = CoordinatesPointCollection[0],
                IsFilled = false,
                IsClosed = false
            };

            for (var idx = 1; idx < CoordinatesPointCollection.Count; idx++)
                channelFigure.Segments.Add(new LineSegment(CoordinatesPointCollection[idx], true));

            var streamline = new PathGeometry();
            streamline.Figures.Add(channelFigure);
            CoordinatesGeometry = streamline;

            // Point markers use the canvas-space points. Keep each one tied to its original editable point.
            CoordinatesPoints.Clear();
            for (int i = 0; i < CoordinatesPointCollection.Count; i++)
            {
                var cp = CoordinatesPointCollection[i];
                // The tooltip numbers follow the drawn, committed points in x order and show the
                // data values, not canvas pixels.
                var tooltip = $"P{i + 1} ({points[i].X}, {points[i].Y})";
                // Rows line up with points by index because both come from the same sorted
                // committed list; without rows, markers get no Row.
                var row = rows != null && i < rows.Count ? rows[i] : null;

                CoordinatesPoints.Add(new CoordinatePointViewModel
                {
                    CanvasX = cp.X - 5,
                    CanvasY = cp.Y - 5,
                    Tooltip = tooltip,
                    Row = row,
                    IsSelected = row != null && row == _selectedCoordinateRow
                });
            }

            // Sludge uses the original data coordinate system.
            RebuildSludgeGeometry(points, minPoint, maxPoint);
            // Update the staff gauge and the HZ marker
            UpdateStaffGaugeAndHZ();
        }
        /// <summary>
        /// Maps the centre (rx,ry), the origin and the far corner (2rx,2ry) to the canvas. The
        /// ellipse is centred on the mapped centre; RadiusX is its canvas x, since the origin maps
        /// to x = 0, and RadiusY is the origin's canvas y minus the centre's. Example: a canvas 400
        /// by 200, rx = ry = 1 and yMaxGlobal 4 put the centre at (200, 150), giving RadiusX 200
        /// and RadiusY 50.
        /// </summary>
        private void DrawCircle(double rx, double ry)
        {
            var pointCollection = new PointCollection();
            Point bottom = new Point(rx, ry);
            Point mid = new Point(0, 0);
            Point top = new Point(2 * rx, 2 * ry);
            pointCollection.Add(bottom);
            pointCollection.Add(mid);
            pointCollection.Add(top);

            UpdateAxesValues(pointCollection);

            Point ypaxis = new Point(top.X, yMaxGlobal);
            pointCollection = StretchToCanvas(pointCollection, mid, ypaxis);
            
            pointCollection = ToCanvasCoordinateSystem(pointCollection);
            // After the canvas conversion, index 1 is the mapped origin (0,0), which lies at the
            // canvas bottom, even though the variable is named top2.
            bottom = pointCollection[0];
            Point top2 = pointCollection[1];
            EllipseGeometry streamline = new EllipseGeometry
            {
                Center = bottom,
                RadiusX = bottom.X,
                RadiusY = top2.Y - bottom.Y
            };
            CoordinatesGeometry = streamline;

            // Circles get no point markers; the sludge fill is built from the canvas ellipse
            // itself.
            CoordinatesPoints.Clear();

            RebuildSludgeGeometryFromEllipse(streamline, rx, ry);
            UpdateStaffGaugeAndHZ();
        }

        /// <summary>
        /// Builds a four-point outline: the top edge of width d1 at height h1 + h2 and the
        /// shoulders of width d2 at height h2, with the narrower edge centred over the wider. When
        /// 2*rx is wider than both, the outline shifts so its centre sits at x = rx. Example rx=2,
        /// h1=3, h2=1, d1=d2=2: the shift is 1, giving (1,4), (1,1), (3,1), (3,4).
        /// </summary>
        private PointCollection GetPoints(double rx, double h1, double h2, double d1, double d2)
        {
            PointCollection pointCollection = new PointCollection();
            Point topLeft = new Point();
            Point shoulderLeft = new Point();
            Point shoulderRight = new Point();
            Point topRight = new Point();
            topLeft.Y = h1 + h2;
            topRight.Y = h1 + h2;
            shoulderLeft.Y = h2;
            shoulderRight.Y = h2;
            if (d1 > d2)
            {
                topLeft.X = 0;
                topRight.X = d1;
                shoulderLeft.X = d1 / 2 - d2 / 2;
                shoulderRight.X = d1 / 2 + d2 / 2;
            }
            else // if d2 >= d1
            {
                shoulderLeft.X = 0;
                shoulderRight.X = d2;
                topLeft.X = d2 / 2 - d1 / 2;
                topRight.X = d2 / 2 + d1 / 2;
            }

            double totalWidth = Math.Max(topRight.X, shoulderRight.X);
            if (2 * rx > totalWidth)
            {
                double dx = rx - totalWidth / 2;
                topLeft.X += dx;
                shoulderLeft.X += dx;
                topRight.X += dx;
                shoulderRight.X += dx;
            }

            pointCollection.Add(topLeft);
            pointCollection.Add(shoulderLeft);
            pointCollection.Add(shoulderRight);
            pointCollection.Add(topRight);

            return pointCollection;
        }

        /// <summary>
        /// Linear map that puts xMin at 0 and xMax at the canvas width.
        /// </summary>
        private double xToCanvas(double x, double xMin, double xMax)
        {
            return Page.canvas_profileLine.Width * (x - xMin) / (xMax - xMin);
        }

        /// <summary>
        /// Maps yMax to 0 (the top) and yMin to the canvas height, so the flip is built in, unlike
        /// StretchToCanvas.
        /// </summary>
        private double yToCanvas(double y, double yMin, double yMax)
        {
            return Page.canvas_profileLine.Height * (y - yMax) / (yMin - yMax);
        }
        // Returns the sensor's vertical offset above CZ.
        private double GetOffsetYCZValue()
        {
            return ChannelProfile.yOffset;
        }

        // Recompute yMaxGlobal to include the sensor vertical offset value.
        // When yOffset exceeds the highest wall point the plot range extends upward.
        private void UpdateYMaxGlobal()
        {
            yMaxGlobal = Math.Max(yMax, GetOffsetYCZValue());
            // Example: yMax 2 with an offset of 3 gives yMaxGlobal 3 and shows the value label; an
            // offset of 1.5 keeps yMaxGlobal at 2 and hides it.
            YOffsetValueVisibility = yMaxGlobal > yMax ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Draws straight walls over an elliptic bottom. The ellipse is centred at half the plot
        /// width and at height ry, so its lowest point touches y = 0. The path runs top-left, left
        /// shoulder, left intersection, arc, right intersection, right shoulder, top-right. If the
        /// shoulder height does not cut the ellipse, the geometry is left empty.
        /// </summary>
        private void RebuildCombinedGeometry(PointCollection dataPoints, double rx, double ry)
        {
            Point bottomMiddle = new Point(0, 0);
            Point topRight = FindMaxPoint(dataPoints, rx);
            // Passing rx makes UpdateAxesValues force the minimum to (0,0) and widen the maximum x
            // to at least 2*rx, so the whole ellipse is inside the plot.
            UpdateAxesValues(dataPoints, rx);

            Point ypaxis = new Point(topRight.X, yMaxGlobal);
            // topRight.X is already at least 2*rx, so the centre is at or beyond rx. Example: rx=1
            // and a width of 2 put the centre at x = 1.
            double centerX = (topRight.X - bottomMiddle.X) / 2;
            // FX is signed relative to CZ, so ellipse tangent stays at the CZ reference independent of offsets
            double centerY = ry;

            EllipseGeometry ellipseData = new EllipseGeometry(new Point(centerX, centerY), rx, ry);
            
            double y2 = dataPoints[1].Y;
            // Example: centre (1,1) with radii 1 and shoulders at y2 = 1 gives intersections (0,1)
            // and (2,1), exactly at the shoulder points.
            if (!TryGetEllipseHorizontalIntersections(ellipseData, y2, out var i1, out var i2))
            {
                CoordinatesGeometry = Geometry.Empty;
                return;
            }

            // Use the large arc when the shoulders lie above the ellipse center.
            bool isLargeArc = y2 > centerY;

            // The four points of the channel profile
            var leftTop = dataPoints[0];
            var leftShoulder = dataPoints[1];
            var rightShoulder = dataPoints[2];
            var rightTop = dataPoints[3];

            // Convert everything to canvas coordinates
            var p0 = ToCanvas(leftTop, bottomMiddle, ypaxis);
            var p1 = ToCanvas(leftShoulder, bottomMiddle, ypaxis);
            var p2 = ToCanvas(rightShoulder, bottomMiddle, ypaxis);
            var p3 = ToCanvas(rightTop, bottomMiddle, ypaxis);

            var i1CanvasPoint = ToCanvas(i1, bottomMiddle, ypaxis);
            var i2CanvasPoint = ToCanvas(i2, bottomMiddle, ypaxis);

            // convert elipse data points to canvas sizes
            double rxCanvasSize =
                xToCanvas(rx, bottomMiddle.X, ypaxis.X)
                - xToCanvas(0, bottomMiddle.X, ypaxis.X);
            double ryCanvasSize =
                yToCanvas(0, bottomMiddle.Y, ypaxis.Y)
                - yToCanvas(ry, bottomMiddle.Y, ypaxis.Y);

            // --- Build the figure ---
            var channelFigure = new PathFigure
            {
                StartPoint = p0,
                IsClosed = false,
                IsFilled = false
            };

            // straight sdie on the left
            channelFigure.Segments.Add(new LineSegment(p1, true));

            // arcs, ellipse
            channelFigure.Segments.Add(new LineSegment(i1CanvasPoint, true));
            // The ellipse's lowest point in canvas space. AddEllipseArc uses it only when the
            // chord touches the ellipse at a single point.
            var canvasArcCenter = ToCanvas(new Point(centerX, centerY-ry), bottomMiddle, ypaxis);
            AddEllipseArc(channelFigure, i1CanvasPoint, i2CanvasPoint, canvasArcCenter, new Size(rxCanvasSize, ryCanvasSize), isLargeArc);
            channelFigure.Segments.Add(new LineSegment(p2, true));
            // straight side on the right
            channelFigure.Segments.Add(new LineSegment(p3, true));

            CoordinatesGeometry = new PathGeometry { Figures = { channelFigure } };

            RebuildCombinedSludgeGeometry(ellipseData, rx, dataPoints);
            UpdateStaffGaugeAndHZ();
        }

        private Point ToCanvas(Point p, Point min, Point max)
        {
            return new Point(
                xToCanvas(p.X, min.X, max.X),
                yToCanvas(p.Y, min.Y, max.Y)
            );
        }

        /// <summary>
        /// Builds the wetted region below dataLevel for a wall-plus-ellipse shape and returns it in
        /// canvas space together with its area in data units. The level is capped at yMax. The
        /// chord is taken at the shoulder height when the level is above the shoulders, and at the
        /// level otherwise. Above the shoulders, the wall trapezoid clipped at the level is
        /// appended to the ellipse segment.
        /// </summary>
        private (Geometry geo, double area) BuildCombinedWaterGeoAndArea(double dataLevel, EllipseGeometry ellipseData, double rx, PointCollection dataPoints)
        {
            Point bottomMiddle = new Point(0, 0);
            Point topRight = FindMaxPoint(dataPoints, rx);
            Point ypaxis = new Point(topRight.X, yMaxGlobal);
            // Cap at full profile depth (yMax).
            double dataLevelCapped = Math.Min(dataLevel, yMax);
            double leftRightPointsY = dataPoints[2].Y;

            Point i1, i2;
            if (dataLevelCapped > leftRightPointsY)
            {
                if (!TryGetEllipseHorizontalIntersections(ellipseData, leftRightPointsY, out i1, out i2))
                    return (Geometry.Empty, 0);
            }
            else
            {
                if (!TryGetEllipseHorizontalIntersections(ellipseData, dataLevelCapped, out i1, out i2))
                    return (Geometry.Empty, 0);
            }

            // Use the large arc when the level lies above the ellipse center
            bool isLargeArc = dataLevelCapped > ellipseData.Center.Y;

            // --- Ellipse wet area = segment area below the water-level chord
            var ellipseFigure = new PathFigure
            {
                StartPoint = i1,
                IsClosed = true,
                IsFilled = true
            };

            var arcCenter = new Point(ellipseData.Center.X, ellipseData.Center.Y - ellipseData.RadiusY);
            AddEllipseArc(ellipseFigure, i1, i2, arcCenter, new Size(ellipseData.RadiusX, ellipseData.RadiusY), isLargeArc);

            var ellipseWaterGeometry = new PathGeometry { Figures = { ellipseFigure } };

            // Computed on the data-unit figure before any trapezoid segments are added, so this is
            // the ellipse segment alone.
            double ellipseArea = ellipseWaterGeometry.GetArea(0, ToleranceType.Absolute);

            // --- Trapezoid area below y2 up to min(level, yMax) -> add only if level goes above the ellipse
            double trapArea = 0;

            // Clipping the four outline points at the level keeps the top-left, left shoulder,
            // right shoulder, top-right order. Example: outline (0,4), (0,1), (2,1), (2,4) with
            // level 3 gives (0,3), (0,1), (2,1), (2,3), so indices 2, 3, 0, 1 walk the right wall
            // up and the left wall down.
            if (dataLevelCapped > leftRightPointsY)
            {
                var clipped = new List<Point>();

                for (int i = 0; i < dataPoints.Count; i++)
                {
                    var a = dataPoints[i];
                    var b = dataPoints[(i + 1) % dataPoints.Count];

                    bool aInside = a.Y <= dataLevel;
                    bool bInside = b.Y <= dataLevel;

                    if (aInside)
                        clipped.Add(a);

                    if (aInside != bInside) // edge crosses level
                    {
                        double t = (dataLevel - a.Y) / (b.Y - a.Y);
                        double xAt = a.X + t * (b.X - a.X);
                        clipped.Add(new Point(xAt, dataLevel));
                    }
                }

                var trapDataPoints = new PointCollection(clipped);

                // Trapezoid area from the clipped polygon points (exclude the ellipse arc part)
                ellipseFigure.Segments.Add(new LineSegment(trapDataPoints[2], true));
                ellipseFigure.Segments.Add(new LineSegment(trapDataPoints[3], true));
                ellipseFigure.Segments.Add(new LineSegment(trapDataPoints[0], true));
                ellipseFigure.Segments.Add(new LineSegment(trapDataPoints[1], true));

                // Trapezoid area = (top + bottom)/2 * height
                var topLength = trapDataPoints[3].X - trapDataPoints[0].X;
                var bottomLength = trapDataPoints[2].X - trapDataPoints[1].X;
                var height = trapDataPoints[0].Y - trapDataPoints[1].Y;

                // In the example, top 2, bottom 2 and height 2 give a trapezoid area of 4.
                trapArea = (topLength + bottomLength) / 2 * height;
            }

            // --- Convert the combined figure to canvas coordinates
            var finalFigure = new PathFigure { IsClosed = true, IsFilled = true };
            finalFigure.StartPoint = ToCanvas(ellipseFigure.StartPoint, bottomMiddle, ypaxis);

            foreach (var seg in ellipseFigure.Segments)
            {
                if (seg is LineSegment ls)
                {
                    finalFigure.Segments.Add(new LineSegment(ToCanvas(ls.Point, bottomMiddle, ypaxis), true));
                }
                else if (seg is ArcSegment arc)
                {
                    finalFigure.Segments.Add(new ArcSegment
                    {
                        Point = ToCanvas(arc.Point, bottomMiddle, ypaxis),

                        Size = new Size(
                            xToCanvas(arc.Size.Width, 0, ypaxis.X) - xToCanvas(0, 0, ypaxis.X),
                            yToCanvas(0, 0, ypaxis.Y) - yToCanvas(arc.Size.Height, 0, ypaxis.Y)),

                        SweepDirection = arc.SweepDirection,
                        IsLargeArc = arc.IsLargeArc
                    });
                }
            }

            var finalGeo = new PathGeometry { Figures = { finalFigure } };

            return (finalGeo, ellipseArea + trapArea);
        }

        /// <summary>
        /// The fill is built at SludgeValue whether or not sludge is enabled, but it is shown only
        /// when hasSludge is set.
        /// </summary>
        private void RebuildCombinedSludgeGeometry(EllipseGeometry ellipseData, double rx, PointCollection dataPoints)
        {
            Geometry sludgeGeometry = BuildCombinedWaterGeoAndArea(SludgeValue, ellipseData, rx, dataPoints).geo;
            if (ChannelProfile.hasSludge)
                SludgeGeometry = sludgeGeometry;
            else
                SludgeGeometry = Geometry.Empty;
        }

        /// <summary>
        /// Sizes the staff gauge to span yMin to yMax inside a canvas whose top is yMaxGlobal, and
        /// places the HZ marker at yOffset minus the HZ text value when that height lies within the
        /// profile. Example: canvas 200, yMin 0, yMax 2, yMaxGlobal 4 put the gauge at top 100 with
        /// height 100.
        /// </summary>
        private void UpdateStaffGaugeAndHZ()
        {
            double hyHorizontal;
            IsFloat(OffsetYHZText, out hyHorizontal);

            double yOffsetValue = ChannelProfile.yOffset;
            double hyRelativeToBase = yOffsetValue - hyHorizontal;
            double canvasH = Page.canvas_profileLine.Height;
            // the region above yMax stretches to yMaxGlobal, so the staff stays aligned with the plot
            double plotYMinStretched = canvasH * (1 - (yMax - yMin) / (yMaxGlobal - yMin));
            double plotYMaxStretched = canvasH;

            // Gauge always spans the full sensor depth to the bottom of the plot
            Page.viewbox_staffGauge.Height = Math.Max(0, plotYMaxStretched - plotYMinStretched);
            Canvas.SetTop(Page.viewbox_staffGauge, plotYMinStretched);

            bool hzInRange = hyRelativeToBase >= yMin && hyRelativeToBase <= yMax;
            VisibilityHZ = hzInRange ? Visibility.Visible : Visibility.Hidden;
            if (!hzInRange)
                return;

            // Example: an offset of 3 and an HZ value of 2 put the marker at height 1, which is
            // 1/4 of the way up a 0 to 4 range, so 150 px down a 200 px canvas, then centred by
            // half its own height.
            double hazValue = hyRelativeToBase;
            double normY = (hazValue - yMin) / (yMaxGlobal - yMin);
            double hyCanvasY = canvasH * (1 - normY);
            Canvas.SetTop(Page.canvas_HZ, hyCanvasY - Page.canvas_HZ.Height / 2);
        }


        /// <summary>
        /// Stores the extents, redraws the sensor, and writes 10 x labels over 9 intervals and 5 y
        /// labels over 4 intervals from yMin to yMax, not yMaxGlobal. Example: x from 0 to 9 gives
        /// labels 0 to 9; y from 0 to 2 gives 0, 0.5, 1, 1.5, 2.
        /// </summary>
        private void UpdateAxesValues(PointCollection points, double radius = 0)
        {
            Point minPoint = FindMinPoint(points);
            Point maxPoint = FindMaxPoint(points, radius);
            if (radius != 0)
                minPoint = new Point(0, 0); //for combined shape of pipe and ellipse the minY has to be the bottom of the pipe

            xMin = minPoint.X;
            yMin = minPoint.Y;
            xMax = maxPoint.X;
            yMax = maxPoint.Y;
            UpdateYMaxGlobal();  // Extend rectangle upward when yOffset > the wall top

            // Redraw sensor each time the profile geometry changes so Y_offset_CZ uses the latest axis
            Sensor.DrawSensor(xMin, xMax, ChannelProfile.xOffset, yMin, yMax, ChannelProfile.yOffset, points.Count, LevelValue);

            double intervalX = (maxPoint.X - minPoint.X) / 9;
            double intervalY = (maxPoint.Y - minPoint.Y) / 4;
            
            double[] xValues = new double[10];
            double[] yValues = new double[5];
            for (int i = 0; i < 10; i++)
                xValues[i] = i * intervalX + minPoint.X;
            for (int i = 0; i < 5; i++)
                yValues[i] = i * intervalY + minPoint.Y;

            x0 = FormatAxisValue(xValues[0]);
            x1 = FormatAxisValue(xValues[1]);
            x2 = FormatAxisValue(xValues[2]);
            x3 = FormatAxisValue(xValues[3]);
            x4 = FormatAxisValue(xValues[4]);
            x5 = FormatAxisValue(xValues[5]);
            x6 = FormatAxisValue(xValues[6]);
            x7 = FormatAxisValue(xValues[7]);
            x8 = FormatAxisValue(xValues[8]);
            x9 = FormatAxisValue(xValues[9]);
            
            y0 = FormatAxisValue(yValues[0]);
            y1 = FormatAxisValue(yValues[1]);
            y2 = FormatAxisValue(yValues[2]);
            y3 = FormatAxisValue(yValues[3]);
            y4 = FormatAxisValue(yValues[4]);
            
            UpdateYAxisPositions(yValues);
        }

        /// <summary>
        /// Positions the five y-axis lines and labels against the yMaxGlobal range, so they line up
        /// with the stretched drawing. Example: canvas top 20, height 200, yMin 0, yMaxGlobal 4 and
        /// a value of 2 give a line at 120 and its text at 110.
        /// </summary>
        private void UpdateYAxisPositions(double[] y)
        {
            double yOffset = Canvas.GetTop(Page.canvas_profileLine);  // position in horizontal or vertical stackpanel
            double canvasH = Page.canvas_profileLine.Height;
            double[] yTops = new double[5];

            for (int i = 0; i < 5; i++)
            {
                double normY = (y[i] - yMin) / (yMaxGlobal - yMin); // normalized to lifted axis range
                yTops[i] = canvasH * (1 - normY);
            }

            y0Top = yOffset + yTops[0] + ValueTextOffset;
            y1Top = yOffset + yTops[1] + ValueTextOffset;
            y2Top = yOffset + yTops[2] + ValueTextOffset;
            y3Top = yOffset + yTops[3] + ValueTextOffset;
            y4Top = yOffset + yTops[4] + ValueTextOffset;

            y0LineTop = yOffset + yTops[0];
            y1LineTop = yOffset + yTops[1];
            y2LineTop = yOffset + yTops[2];
            y3LineTop = yOffset + yTops[3];
            y4LineTop = yOffset + yTops[4];
        }

        /// <summary>
        /// Every displayed number goes through this, so formatting always follows the current
        /// device unit.
        /// </summary>
        private string FormatAxisValue(double val)
        {
            return FormatAxisValue(val, Unit);
        }

        /// <summary>
        /// Only the tick texts are cleared; the y line positions keep their last values.
        /// </summary>
        private void ResetAxes()
        {
            x0 = ""; x1 = ""; x2 = ""; x3 = ""; x4 = ""; x5 = ""; x6 = ""; x7 = ""; x8 = ""; x9 = "";
            y0 = ""; y1 = ""; y2 = ""; y3 = ""; y4 = "";
        }
        /// <summary>
        /// Cuts the closed profile polygon at a horizontal level, keeping the part at or below it,
        /// and returns the canvas fill with its shoelace area in data units. Fewer than two points,
        /// or fewer than three after clipping, give an empty result.
        /// </summary>
        private (Geometry, double area) BuildClippedPolygonGeoAndArea(double level, PointCollection dataPoints, Point minPoint, Point maxPoint)
        {
            // Cap at full profile depth (yMax).
            if (level > yMax) level = yMax;
            if (dataPoints == null || dataPoints.Count < 2)
                return (Geometry.Empty, 0);

            Point first = dataPoints[0];
            Point last = dataPoints[dataPoints.Count - 1];

            // close the loop with the "missing corner" if the first and last points differ in height
            PointCollection dataPointsClosed = dataPoints;
            // An outline whose ends differ in height gets a corner added at the lower end, raised
            // to the higher end's height. Example: (0,3), (1,0), (3,2) gains (3,3), closing the
            // shape without a slanted top edge.
            if (first.Y != last.Y)
            {
                dataPointsClosed = new PointCollection(dataPoints);
                if (first.Y > last.Y)
                    dataPointsClosed.Add(new Point(last.X, first.Y));
                else
                    dataPointsClosed.Add(new Point(first.X, last.Y));
            }

            double cut = level;

            // 1) Polygon clipped to Y <= cut
            List<Point> clipped = new List<Point>();

            // Walks each edge once: inside points are kept and each edge that crosses the cut adds
            // its crossing. Example at cut 1 on the closed outline above: (0.667,1), (1,0), (2,1),
            // a triangle of area about 0.667.
            for (int i = 0; i < dataPointsClosed.Count; i++)
            {
                Point cur = dataPointsClosed[i];
                Point nxt = dataPointsClosed[(i + 1) % dataPointsClosed.Count];

                bool curInside = cur.Y <= cut;
                bool nxtInside = nxt.Y <= cut;

                if (curInside)
                    clipped.Add(cur);

                // if edge crosses the cut plane, add intersection point
                if (curInside != nxtInside)
                {
                    double t = (cut - cur.Y) / (nxt.Y - cur.Y);
                    double xAt = cur.X + t * (nxt.X - cur.X);
                    clipped.Add(new Point(xAt, cut));
                }
            }

            if (clipped.Count < 3)
                return (Geometry.Empty, 0);

            // 2) Area via polygon shoelace (in same scale as X/Y you pass)
            double area = PolygonArea(clipped);

            PointCollection dataPointsCliped = new PointCollection(clipped);

            // Uses the same reference points as DrawPointsAndLines, so the fill lines up exactly
            // with the drawn outline.
            Point ypaxis = new Point(maxPoint.X, yMaxGlobal);
            dataPointsCliped = StretchToCanvas(dataPointsCliped, minPoint, ypaxis);
            PointCollection levelPointCollection = ToCanvasCoordinateSystem(dataPointsCliped);


            if (levelPointCollection == null || levelPointCollection.Count < 3)
                return (Geometry.Empty, 0);

            var levelFigure = new PathFigure
            {
                StartPoint = levelPointCollection[0],
                IsClosed = true,
                IsFilled = true
            };

            for (var i = 1; i < levelPointCollection.Count; i++)
            {
                levelFigure.Segments.Add(new LineSegment(levelPointCollection[i], true));
            }

            var levelGeo = new PathGeometry { Figures = { levelFigure } };

            return (levelGeo, area);
        }

        /// <summary>
        /// Adds the sludge depth to the bed height, so the depth is measured from the lowest
        /// profile point. Example: a bed at 0.5 with a depth of 0.3 cuts at 0.8.
        /// </summary>
        public void RebuildSludgeGeometry(PointCollection dataPoints, Point minPoint, Point maxPoint)
        {
            // Sludge level is relative to CZ: depth 0 is the CZ bed (plot bottom).
            var sludgeGeometry = BuildClippedPolygonGeoAndArea(minPoint.Y + SludgeValue, dataPoints, minPoint, maxPoint).Item1;

            if (ChannelProfile.hasSludge)
            {
                SludgeGeometry = sludgeGeometry;
            }
            else
                SludgeGeometry = Geometry.Empty;
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes the point order irrelevant. Example: the
        /// square (0,0), (2,0), (2,2), (0,2) sums to 8, giving an area of 4.
        /// </summary>
        private double PolygonArea(IList<Point> pts) // shoelace
        {
            if (pts == null || pts.Count < 3) return 0;
            double sum = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % n];
                sum += p1.X * p2.Y - p2.X * p1.Y;
            }
            return Math.Abs(sum) * 0.5;
        }

        /// <summary>
        /// For a level at or above 2*ry it returns a copy of the whole ellipse and πRxRy. Otherwise
        /// it turns the level into a canvas y over the 0 to yMaxGlobal range and cuts the canvas
        /// ellipse there. Example: height 200, yMaxGlobal 2 and level 1 give a canvas y of 100.
        /// </summary>
        private (Geometry geo, double area) BuildEllipseWaterGeoAndArea(EllipseGeometry ellipse, double dataLevel, double rx, double ry)
        {
            double centerY = 0; // bottom of ellipse
            double maxY = 2 * ry;

            if (dataLevel >= maxY)
            {
                return (new EllipseGeometry(ellipse.Center, ellipse.RadiusX, ellipse.RadiusY), Math.PI * rx * ry);
            }

            // dataLevel -> y in canvas, normalized over the axis range
            double normLevel = (dataLevel - centerY) / (yMaxGlobal - centerY);
            double yCanvas = Page.canvas_profileLine.Height * (1 - normLevel);

            if (!TryGetEllipseHorizontalIntersections(ellipse, yCanvas, out var i1, out var i2))
                return (Geometry.Empty, 0);

            // Choose arc direction for a clean wet segment
            bool isLargeArc = yCanvas < ellipse.Center.Y;


            // Wet segment = ellipse region below the water chord
            var figure = new PathFigure
            {
                StartPoint = i1,
                IsClosed = true,
                IsFilled = true
            };

            figure.Segments.Add(new ArcSegment
            {
                Point = i2,
                Size = new Size(ellipse.RadiusX, ellipse.RadiusY),
                SweepDirection = SweepDirection.Counterclockwise,
                IsLargeArc = isLargeArc
            });
            figure.Segments.Add(new LineSegment(i1, true));

            // Area via analytic segment formula
            double area = EllipseWaterArea(rx, ry, dataLevel, rx, ry);

            return (new PathGeometry(new[] { figure }), area);
        }

        /// <summary>
        /// As with the other sludge builders, the fill is always built but shown only when
        /// hasSludge is set.
        /// </summary>
        public void RebuildSludgeGeometryFromEllipse(EllipseGeometry ellipse, double rx, double ry)
        {
            Geometry sludgeGeometry = BuildEllipseWaterGeoAndArea(ellipse, SludgeValue, rx, ry).geo;
            if (ChannelProfile.hasSludge)
                SludgeGeometry = sludgeGeometry;
            else
                SludgeGeometry = Geometry.Empty;
        }

        private static void AddEllipseArc(PathFigure figure, Point from, Point to, Point bottom, Size size, bool isLargeArc)
        {
            // A chord at or beyond the ellipse's widest point intersects it tangentially: the two intersection
            // points collapse into a single point, so the small arc between them is degenerate and WPF renders it
            // as nothing. Detect that and draw the remaining large arc through the bottom of the ellipse instead.
            bool degenerate = (to - from).Length <= 1e-6 * Math.Max(size.Width, size.Height);
            if (!degenerate)
            {
                figure.Segments.Add(new ArcSegment()
                {
                    Point = to,
                    Size = size,
                    SweepDirection = SweepDirection.Counterclockwise,
                    IsLargeArc = isLargeArc
                });
                return;
            }

            // Splitting the arc at the lowest point gives two arcs with distinct end points, which
            // together trace the full ellipse from the touching point and back.
            figure.Segments.Add(new ArcSegment()
            {
                Point = bottom,
                Size = size,
                SweepDirection = SweepDirection.Counterclockwise,
                IsLargeArc = false
            });
            figure.Segments.Add(new ArcSegment()
            {
                Point = to,
                Size = size,
                SweepDirection = SweepDirection.Counterclockwise,
                IsLargeArc = false
            });
        }
        /// <summary>
        /// Solves the ellipse equation for x at a given y and returns the left point first.
        /// Example: centre (1,1), both radii 1 and y = 1.5 give 1 - 0.25 = 0.75 and a root of about
        /// 0.866, so x is about 0.134 and 1.866. A level clearly outside the ellipse returns false
        /// with default points.
        /// </summary>
        private bool TryGetEllipseHorizontalIntersections(EllipseGeometry ellipse, double yLevel, out Point i1, out Point i2)
        {
            i1 = default;
            i2 = default;

            var c = ellipse.Center;
            double a = ellipse.RadiusX;
            double b = ellipse.RadiusY;

            double dy = yLevel - c.Y;
            double inside = 1.0 - (dy * dy) / (b * b);
            if (inside < 0)
            {
                // Tangency yields inside ~ -1e-16 from float rounding, which would otherwise drop the
                // tangency point. Treat only a clearly negative value as failure.
                if (inside < -1e-9) return false;
                inside = 0;
            }
            else
            {
                inside = Math.Sqrt(inside);
            }
            double dx = inside * a;

            double xLeft = c.X - dx;
            double xRight = c.X + dx;

            i1 = new Point(xLeft, yLevel);
            i2 = new Point(xRight, yLevel);
            return true;
        }

        /// <summary>
        /// Area below a horizontal line at the given level: half the ellipse plus RxRy(t +
        /// sin(2t)/2), where t = asin(h/Ry). Example Rx = Ry = 1: a level at the centre gives π/2,
        /// a level at the top gives π, and at or below the bottom the result is 0.
        /// </summary>
        private double EllipseWaterArea(double Rx, double Ry, double level, double centerX, double centerY)
        {
            // Water surface line: h (measured from the ellipse center)
            double Sub_area = Math.PI * Rx * Ry;
            double h = level - centerY;

            // Clamp
            if (h <= -Ry) return 0;
            if (h >= Ry) return Sub_area;

            // Angle used for the integral: y = Ry*sin(t)
            double t = Math.Asin(h / Ry);

            // Area below y = h (segment area)
            double Base_area = 0.5 * Sub_area + Rx * Ry * (t + 0.5 * Math.Sin(2 * t));

            return Base_area;
        }

        /// <summary>
        /// Only y is flipped, y' = height - y. Point is a struct, so editing item changes only the
        /// copy added to the new collection.
        /// </summary>
        private PointCollection ToCanvasCoordinateSystem(PointCollection pointCollection)
        {
            PointCollection newPointCollection = new PointCollection();
            for (int i = 0; i < pointCollection.Count; i++){
                var item = pointCollection[i];
                item.Y = Page.canvas_profileLine.Height - item.Y;
                newPointCollection.Add(item);
            }
            return newPointCollection;
        }
        
        /// <summary>
        /// Takes the largest x and the largest y separately, so the result need not be one of the
        /// points. A radius widens x to at least 2*radius. Example: points reaching x = 1.5 with
        /// radius 1 give x = 2.
        /// </summary>
        private Point FindMaxPoint(PointCollection pointCollection, double radius = 0)
        {
            Point maxPoint = new Point();
            maxPoint.X = double.MinValue;
            maxPoint.Y = double.MinValue;
            foreach (var point in pointCollection){
                if (point.X >= maxPoint.X){ maxPoint.X = point.X;}
                if (point.Y >= maxPoint.Y){ maxPoint.Y = point.Y;}
            }
            // Keep RY circle within the plot area if it extends beyond the last X point
            if (2 * radius > maxPoint.X)
                maxPoint.X = 2 * radius;
            return maxPoint;
        }

        /// <summary>
        /// Takes the smallest x and y separately. An empty collection leaves both at
        /// double.MaxValue.
        /// </summary>
        private Point FindMinPoint(PointCollection pointCollection)
        {
            Point minPoint = new Point();
            minPoint.X = double.MaxValue;
            minPoint.Y = double.MaxValue;
            foreach (var point in pointCollection)
            {
                if (point.X <= minPoint.X) { minPoint.X = point.X; }
                if (point.Y <= minPoint.Y) { minPoint.Y = point.Y; }
            }
            return minPoint;
        }
        /// <summary>
        /// Maps min to 0 and max to the full size, but does not flip y; ToCanvasCoordinateSystem
        /// does that afterwards. Exact extremes are set directly so rounding cannot push them off
        /// the canvas edge. Example: width 400 with x from 0 to 8 maps 2 to 100.
        /// </summary>
        private PointCollection StretchToCanvas(PointCollection pointCollection, Point minPoint, Point maxPoint)
        {
            PointCollection newPointCollection = new PointCollection();
            double canvasWidth = Page.canvas_profileLine.Width;
            double canvasHeight = Page.canvas_profileLine.Height;
            for (int i = 0; i < pointCollection.Count; i++)
            {
                Point point = pointCollection[i];

                if (point.X == minPoint.X) point.X = 0;
                else if (point.X == maxPoint.X) point.X = canvasWidth;
                else point.X = canvasWidth * (point.X - minPoint.X) / (maxPoint.X - minPoint.X);

                if (point.Y == minPoint.Y) point.Y = 0;
                else if (point.Y == maxPoint.Y) point.Y = canvasHeight;
                else point.Y = canvasHeight * (point.Y - minPoint.Y) / (maxPoint.Y - minPoint.Y);

                newPointCollection.Add(point);
            }
            return newPointCollection;
        }

        /// <summary>
        /// Rewrites ChannelProfile's arrays from each row's current numeric text in collection
        /// order and relabels the rows P1, P2 and so on. It rebuilds the middle list and notifies
        /// the first/last bindings. Example: four rows put P2 and P3 in MiddleCoordinates.
        /// </summary>
        private void NumberCoordinatesAndUpdateCP()
        {
            ChannelProfile.xCoordinates = new double[Coordinates.Count];
            ChannelProfile.yCoordinates = new double[Coordinates.Count];
            for (int i = 0; i < Coordinates.Count; i++)
            {
                Coordinates[i].PointIndex = "P" + (i + 1).ToString();
                ChannelProfile.xCoordinates[i] = Coordinates[i].XNumeric;
                ChannelProfile.yCoordinates[i] = Coordinates[i].YNumeric;
            }
            MiddleCoordinates.Clear();
            for (int i = 1; i < Coordinates.Count - 1; i++)
                MiddleCoordinates.Add(Coordinates[i]);

            OnPropertyChanged(nameof(FirstCoordinate));
            OnPropertyChanged(nameof(LastCoordinate));
            OnPropertyChanged(nameof(FirstRowVisibility));
            OnPropertyChanged(nameof(LastRowVisibility));
        }

        /// <summary>
        /// LINQ OrderBy is stable, so rows with equal x keep their previous relative order. The
        /// clear and re-add are suppressed so the collection handler does not sync once per row.
        /// </summary>
        private void SortCoordinates()
        {
            var newOrder = Coordinates.OrderBy(r => r.XNumeric).ToList();

            _suppressCollectionEvents = true;

            Coordinates.Clear();
            foreach (var row in newOrder)
                Coordinates.Add(row);

            _suppressCollectionEvents = false;

            //Sync ChannelProfile and middle-list indices
            NumberCoordinatesAndUpdateCP();
        }

        /// <summary>
        /// ReadCsv may return no window, in which case nothing is shown and the main window is not
        /// blurred.
        /// </summary>
        private void ImportCsv()
        {
            WL_ProfileCsvImportExport read = new WL_ProfileCsvImportExport();
            var window = read.ReadCsv(1, Unit!, "", Page);
            if (window != null)
            {
                mw.Effect = new BlurEffect();
                window.Show();
            }
        }

        private void OffsetProfile()
        {
            mw.Effect = new BlurEffect();
            var offsetProfileWindow = new FX_ChannelProfile_OffsetProfileWindow(this);
            offsetProfileWindow.Show();
            offsetProfileWindow.Activate();
        }

        /// <summary>
        /// Shifts every coordinate row, every k-factor level and the CZ offset by the same amount,
        /// so the sensor keeps its place relative to the profile. With no value, the shift is minus
        /// the smallest numeric y, which brings that point to 0. Example: ys {0.5, 2, 3} become {0,
        /// 1.5, 2.5}. A given value is converted from its unit into Unit first.
        /// </summary>
        public void OffsetPoints(string unit, string value = "")
        {
            if (!Coordinates.Any()) return;

            double yOffset = 0;
            if (value == "")
            {
                yOffset = -Coordinates.Where(c => !double.IsNaN(c.YNumeric))
                              .OrderBy(c => c.YNumeric)
                              .FirstOrDefault().YNumeric; //find the negative of the highest point of the channel  - highest point is always the min Y because it is flipped
            }
            else
            {
                double unitRatio = 1;
                _ = IsFloat(value, out yOffset);
                if (unit != Unit)
                {
                    unitRatio = mw.GetUnitRatio(unit, Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);
                }
                yOffset *= unitRatio;
            }

            // Suppress the per-point warnings while the whole profile is shifted.
            _suppressKFactorsWarning = true;

            // Apply the vertical offset to every coordinate.
            // Iterate a snapshot since SetPoint re-sorts the live Coordinates collection.
            foreach (var c in Coordinates.ToList())
            {
                var offsetValue = c.YNumeric + yOffset;
                c.Y = FormatAxisValue(offsetValue);
                // Each row's Set button is hidden because SetPoint commits the shifted value
                // straight away.
                c.SetButtonVisibility = Visibility.Collapsed;
                SetPoint(c);
            }
            // Offset every K-factor level by the same amount.
            foreach (var c in KFactors.ToList())
            {
                var offsetValue = c.LevelNumeric + yOffset;
                c.Level = FormatAxisValue(offsetValue);
                c.SetButtonVisibility = Visibility.Collapsed;
                // Goes through SetKfactor, so each row is reformatted, committed and the table
                // re-sorted, as with a manual edit.
                SetKfactor(c);
            }
            // Adjust Y_offset_CZ (stored in device unit) by the same amount applied to the points.
            ChannelProfile.yOffset += yOffset;
            // ChannelProfile.yOffset already holds the shifted value, so SetYOffsetCZ sees no
            // change and raises no warning of its own.
            OffsetYCZText = ChannelProfile.yOffset.ToString();
            SetYOffsetCZ();
            // Warnings raised while suppression was on are dropped, not deferred.
            _suppressKFactorsWarning = false;
            SaveChangesVisibility = Visibility.Visible;
            DiscardChangesVisibility = Visibility.Visible;
        }

        private void AddKfactor()
        {
            KFactors.Add(new FX_ChannelProfilePage_KFactorRow_ViewModel(this));
        }

        /// <summary>
        /// A null row skips the removal but still redraws. Removing the last row also clears the
        /// roughness.
        /// </summary>
        public void DeleteKfactor(FX_ChannelProfilePage_KFactorRow_ViewModel row)
        {
            if (row != null)
                KFactors.Remove(row);
            RebuildKFactorGeometry();
            ClearRoughnessWithoutKFactors();
        }

        /// <summary>
        /// Setting Roughness to null goes through its setter, which marks the page as changed.
        /// </summary>
        private void ClearRoughnessWithoutKFactors()
        {
            if (KFactors.Count == 0 && Roughness != null)
                Roughness = null;
        }

        /// <summary>
        /// Both texts must parse. Only the level is reformatted; the k-factor text is kept as
        /// typed. Setting a row re-sorts the table and clears the outdated banner.
        /// </summary>
        public void SetKfactor(FX_ChannelProfilePage_KFactorRow_ViewModel row)
        {
            if (row == null) return;
            if (IsFloat(row.Level, out double ht) && IsFloat(row.KFactor, out double kfac))
            {
                row.Level = FormatAxisValue(ht);
                row.Commit();
                SortKFactors();
                RebuildKFactorGeometry();
                ClearKFactorsWarning();
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }
        /// <summary>
        /// Draws committed rows by ascending level, with x as the k-factor and y as the level, on
        /// the same vertical range as the profile plot. The line starts at the canvas bottom under
        /// the lowest point and ends at the top over the highest, so it spans the full height.
        /// </summary>
        private void RebuildKFactorGeometry()
        {
            PointCollection dataPoints = new PointCollection();
            var pointList = KFactors.Where(x => x.HasCommittedValue).OrderBy(pt => pt.CommittedLevelNumeric).ToList();

            foreach (var pt in pointList)
                dataPoints.Add(new Point(pt.CommittedKFactorNumeric, pt.CommittedLevelNumeric));
            if (dataPoints.Count == 0)
            {
                KFactorGeometry = Geometry.Empty;
                KFactorPoints.Clear();
                return;
            }

            PointCollection KFactorCanvasPointCollection = kFactorCanvasPointCollection(dataPoints);
            if (KFactorCanvasPointCollection == null || KFactorCanvasPointCollection.Count == 0)
            {
                KFactorGeometry = Geometry.Empty;
                KFactorPoints.Clear();
                return;
            }
            Point start = new Point(KFactorCanvasPointCollection[0].X, Page.canvas_kFactor.Height);
            Point end = new Point(KFactorCanvasPointCollection[KFactorCanvasPointCollection.Count - 1].X, 0);
            var kFactorFigure = new PathFigure
            {
                StartPoint = start,
                IsFilled = false,
                IsClosed = false
            };
            for (var idx = 0; idx < KFactorCanvasPointCollection.Count; idx++)
                kFactorFigure.Segments.Add(new LineSegment(KFactorCanvasPointCollection[idx], true));
            kFactorFigure.Segments.Add(new LineSegment(end, true));
            var KFactorStreamline = new PathGeometry();
            KFactorStreamline.Figures.Add(kFactorFigure);
            KFactorGeometry = KFactorStreamline;

            // Create the round canvas points for the displayed data and keep their proper meaning of data points.
            KFactorPoints.Clear();

            for (int i = 0; i < KFactorCanvasPointCollection.Count; i++)
            {
                var cp = KFactorCanvasPointCollection[i];
                // The canvas list is built point for point from pointList, so index i names the
                // same row in both.
                var row = pointList[i];
                var tooltip = row.kFactorIndex + " (" + row.CommittedLevelText + ", " + row.CommittedKFactorText + ")";

                KFactorPoints.Add(new KFactorPointViewModel
                {
                    // EllipseGeometry anchors at top-left, so shift by -5 to center on cp
                    CanvasX = cp.X - 5,
                    CanvasY = cp.Y - 5,
                    Tooltip = tooltip,
                    Row = row,
                    IsSelected = row == _selectedKFactorRow
                });
            }
        }

        private void ClearKFactorSelection()
        {
            if (_selectedKFactorRow != null)
                _selectedKFactorRow.IsSelected = false;
            foreach (var point in KFactorPoints)
                point.IsSelected = false;
            _selectedKFactorRow = null;
        }

        /// <summary>
        /// Mirrors SelectCoordinatePoint for the k-factor chart: both selections are cleared, the
        /// row is selected, and the table is shown and scrolled to it.
        /// </summary>
        public void SelectKFactorPoint(KFactorPointViewModel point)
        {
            if (point?.Row == null) return;
            ClearCoordinateSelection();
            ClearKFactorSelection();
            _selectedKFactorRow = point.Row;
            _selectedKFactorRow.IsSelected = true;
            point.IsSelected = true;
            DischargeParametersClicked();
            Page.ScrollKFactorRowIntoView(_selectedKFactorRow);
        }

        public void ResetKFactorsScroll()
        {
            Page.ResetKFactorsScroll();
        }

        /// <summary>
        /// x scales so that a k-factor of 1.5 reaches the canvas width; y uses the profile's yMin
        /// to yMaxGlobal range, flipped. Example: width 300 and k = 0.75 give 150; height 200,
        /// range 0 to 4 and a level of 1 give 200 - 50 = 150.
        /// </summary>
        private PointCollection kFactorCanvasPointCollection(PointCollection pointCollection)
        {
            PointCollection newPointCollection = new PointCollection();

            for (int i = 0; i < pointCollection.Count; i++)
            {
                Point point; point = new Point();
                point.X = pointCollection[i].X * Page.canvas_kFactor.Width / 1.5; // the canvas width spans k-factors up to 1.5
                // min and max given separately for data in the far left and right of canvas
                if (pointCollection[i].Y == yMaxGlobal) point.Y = 0;
                else if (pointCollection[i].Y == yMin) point.Y = Page.canvas_kFactor.Height;
                else
                {
                    point.Y = Page.canvas_kFactor.Height * (pointCollection[i].Y - yMin) / (yMaxGlobal - yMin);
                    point.Y = Page.canvas_kFactor.Height - point.Y;
                }
                newPointCollection.Add(point);
            }
            return newPointCollection;
        }

        /// <summary>
        /// Labels the rows K1, K2 and so on in table order (highest level first) and rewrites
        /// ChannelProfile's level and k-factor arrays from each row's current numbers.
        /// </summary>
        private void NumberKFactorsAndUpdateCP()
        {
            ChannelProfile.levels = new double[KFactors.Count];
            ChannelProfile.kFactors = new double[KFactors.Count];
            for (int i = 0; i < KFactors.Count; i++)
            {
                KFactors[i].kFactorIndex = "K" + (i + 1).ToString();
                ChannelProfile.levels[i] = KFactors[i].LevelNumeric;
                ChannelProfile.kFactors[i] = KFactors[i].KFactorNumeric;
            }
            MiddleKFactors.Clear();
            for (int i = 1; i < KFactors.Count - 1; i++)
                MiddleKFactors.Add(KFactors[i]);

            OnPropertyChanged(nameof(FirstKFactor));
            OnPropertyChanged(nameof(LastKFactor));
            OnPropertyChanged(nameof(FirstKFactorRowVisibility));
            OnPropertyChanged(nameof(LastKFactorRowVisibility));
            OnPropertyChanged(nameof(ExpandKFactorsButtonVisibility));
        }
        /// <summary>
        /// Sorts by the current numeric level text, highest first, under suppression, then syncs
        /// the profile once.
        /// </summary>
        private void SortKFactors()
        {
            var newOrder = KFactors.OrderByDescending(r => r.LevelNumeric).ToList();

            _suppressCollectionEvents = true;

            KFactors.Clear();
            foreach (var row in newOrder)
                KFactors.Add(row);

            _suppressCollectionEvents = false;

            //Sync ChannelProfile and middle-list indices
            NumberKFactorsAndUpdateCP();
        }

        private void ExpandKfactors()
        {
            mw.Effect = new BlurEffect();
            var kFactorWindow = new  FX_kFactorExtrapolationWindow(this.Page);
            kFactorWindow.Show();
        }

        // Opens the manning roughness editor. The radar offsets are passed along; an edited
        // roughness starts a new k-factor estimation.
        private void EditRoughness()
        {
            IsFloat(OffsetXText, out double radarX);
            IsFloat(OffsetYCZText, out double radarFx);
            var edited = FX_ManningRoughnessWindow.Edit(mw,
                FX_FemKFactorEstimationWindow.WithEndsAtHighestPoint(this.ChannelProfile),
                Unit!, radarX, radarFx, Roughness,
                "FX");
            // Estimation starts only when the editor returns a roughness that SameAs says differs
            // from the current one.
            if (edited != null && !edited.SameAs(Roughness))
            {
                EstimateKfactors(edited);
            }
        }

        /// <summary>
        /// Redraws the sensor and stops with a message if DrawSensor reports failure. A coordinate
        /// profile also needs three drawn points, and both offset texts must be filled. It then
        /// opens the estimation input window with the axis extents, a mesh width of 5, the radar
        /// offsets and the roughness.
        /// </summary>
        private void EstimateKfactors(ManningRoughness? roughness = null)
        {
            var numberOfPoints = 4;
            if (ChannelProfile.shapeNumber == 0)
            {
                numberOfPoints = ChannelProfile.xCoordinates.Length;
            }

            var result = Sensor.DrawSensor(xMin, xMax, ChannelProfile.xOffset, yMin, yMax, ChannelProfile.yOffset, numberOfPoints, LevelValue);

            if (!result)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "Warning: k-factors cannot be estimated before the radar position is defined!", MessageBoxWindow.MessageBoxButton.OK);
                    mw.Effect = null;
                    mw.Activate();
                });
                return;
            }
            bool matchCondition = false;
            // Only coordinate profiles are checked; standard shapes always pass this step.
            if (ChannelProfile.shapeNumber == 0)
            {
                // The three-points rule is evaluated on the drawn (committed) coordinates,
                // so a point still under edit does not count.
                matchCondition = CoordinatesPoints.Count < 3;
            }

            if (matchCondition)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    mw.Effect = new BlurEffect();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBoxWindow.Show("", ChannelProfile.shapeNumber == 0 ? MinPointsWarning : "Warning: k-factors cannot be estimated before the channel geometry is defined!", MessageBoxWindow.MessageBoxButton.OK);
                    });
                    mw.Effect = null;
                    mw.Activate();
                });
                return;
            }

            if (OffsetXText == "" || OffsetYCZText == "")
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    mw.Effect = new BlurEffect();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBoxWindow.Show("", "Warning: k-factors cannot be estimated before the radar position is defined!", MessageBoxWindow.MessageBoxButton.OK);
                    });
                    
                    mw.Effect = null;
                    mw.Activate();
                });
                return;
            }

            mw.Effect = new BlurEffect();
            double radarFZ = 0;
            double radarX = 0;
            IsFloat(OffsetYCZText, out radarFZ);
            IsFloat(OffsetXText, out radarX);
            double profileMeshCellWidth = 5;
            FX_kFactorEstimationInputParamsWindow kFactorEstimationInputParamsWindow = new FX_kFactorEstimationInputParamsWindow(Page,
                yMax, profileMeshCellWidth, yMin, radarFZ, radarX, roughness);
            kFactorEstimationInputParamsWindow.Show();
        }

        /// <summary>
        /// Parses and stores the depth, reformats the text and sets SludgeValue, then redraws:
        /// coordinate profiles directly, and shapes after Init through SetShape, which re-parses
        /// the parameter texts. The change warns only when the value differs and sludge is enabled.
        /// </summary>
        private void SetSludgeDepth()
        {
            if (IsFloat(SludgeDepthText, out double newSludgeDepth))
            {
                var changed = newSludgeDepth != ChannelProfile.sludgeDepth && ChannelProfile.hasSludge;
                SludgeDepthText = FormatAxisValue(newSludgeDepth);
                ChannelProfile.sludgeDepth = newSludgeDepth;
                // Sludge depth is stored relative to CZ (absolute sludge level = CZ + depth);
                // only the parsed value is needed - SludgeValue is the level above CZ.
                SludgeValue = newSludgeDepth;
                SludgeDepthFontWeight = FontWeights.Bold;
                SetSludgeDepthButtonVisibility = Visibility.Collapsed;
                // During Init ProfileInit is false, so shape profiles get their sludge drawn by
                // Init's own later SetShape call instead.
                if (ChannelProfile.shapeNumber == 0) {
                    RebuildCoordinatesGeometry();
                }
                else if (ProfileInit){
                    // Sludge positions are shape-dependent(circles/triangles have different surfaces) so recompute geometry for standard shapes.
                    SetShape();
                }
                SaveChangesVisibility = Visibility.Visible;
                DiscardChangesVisibility = Visibility.Visible;
                if (changed) WarnKFactorsOutdated(sensorPosition: false);
            }
            else
            {
                mw.Effect = new BlurEffect();
                MessageBoxWindow.Show("", "Invalid input format!");
                mw.Effect = null;
                mw.Activate();
                return;
            }
        }

        /// <summary>
        /// Shows or hides the depth field, stores the flag and refreshes the roughness summary,
        /// which includes sludge only when checked. It then redraws. Toggling counts as a geometry
        /// change only when the state really flips and a positive depth is stored.
        /// </summary>
        private void SludgeCheckBoxStateChagned()
        {
            System.Console.WriteLine("is checked = " + IsChecked.ToString());
            SludgeDepthVisibility = IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Unchecking hides the saved sludge depth from the geometry and the profile area until
            // re-checked maybe warranting re-estimation
            var changed = IsChecked != ChannelProfile.hasSludge && ChannelProfile.sludgeDepth > 0;
            ChannelProfile.hasSludge = IsChecked;
            RefreshRoughness();   // Sludge entry appears with / disappears without the checkbox

            if (ChannelProfile.shapeNumber == 0)
            {
                RebuildCoordinatesGeometry();
            }
            else if (ProfileInit)
            {
                // Sludge positions are shape-dependent(circles/triangles have different surfaces) so recompute geometry for standard shapes.
                SetShape();
            }
            SaveChangesVisibility = Visibility.Visible;
            DiscardChangesVisibility = Visibility.Visible;
            if (changed) WarnKFactorsOutdated(sensorPosition: false);
        }
        /// <summary>
        /// Returns true at once when Save is not showing. Otherwise it asks the user; Yes hides
        /// Save and returns true, and No returns false so the caller can stay on the page.
        /// </summary>
        public bool CheckIfSaved()
        {
            if (SaveChangesVisibility != Visibility.Visible)
                return true;

            mw.Effect = new BlurEffect();
            var result = MessageBoxWindow.Show("", "Changes not saved! Are sure you want to leave before saving the changes?", MessageBoxWindow.MessageBoxButton.YesNo);
            mw.Effect = null;
            mw.Activate();
            if (result == MessageBoxWindow.MessageBoxResult.Yes)
            {
                SaveChangesVisibility = Visibility.Collapsed;
                return true;
            }
            else
                return false;
        }
    }
}

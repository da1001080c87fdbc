using ChannelProfileConfig.Fem;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Input parameters for the k-factor estimation, either "Standard (empirical)" or "Advanced: Manning + FEM"
    /// (Manning + FEM simulation with a user-defined roughness model).
    /// </summary>
    public partial class FX_kFactorEstimationInputParamsWindow : Window
    {
        private FX_ChannelProfilePage? FX_ChannelProfilePage;
        private ChannelProfilePage? ChannelProfilePage;
        private MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
        private bool IsWL;
        private string Unit;
        /// <summary>"WL" or "FX", depending on the calling tab.</summary>
        private string Family;

        private ChannelProfile ChannelProfile;

        private double Level;
        private double SurfaceVelocity;
        private double yMin;
        private double YOffset;
        private double XOffset;
        private ManningRoughness femRoughness = null!;

        /// <summary>Last chosen estimation method (1 = Standard).</summary>
        private const int FemMethodIndex = 0;
        private const int LegacyMethodIndex = 1;
        private static int lastMethodIndex = FemMethodIndex;

        // Last FEM inputs so reopening this dialog keeps the user's choices.
        private static string lastFemSlope = "0.001", lastFemLevels = "20", lastFemMeshX = "64", lastFemMeshY = "48";
        private static bool lastFemRefinement = true;

        /// <summary>
        /// Creates a new instance of the FX_kFactorEstimationInputParamsWindow class.
        /// <para>
        /// This constructor is used when accessing to k-factor estimation procedure through the FX stage-discharge
        /// tab.
        /// </para>
        /// </summary>
        /// <param name="channelProfilePage">represents the FX channel profile tab.</param>
        /// <param name="level">level measured at low-flow event to be used in estimation procedure.</param>
        /// <param name="surfaceVelocity">
        /// surface water velocity measured at low-flow event to be used in estimation procedure.
        /// </param>
        /// <param name="yOffset">vertical offset to be applied to the channel profile.</param>
        /// <param name="xOffset">horizontal offset to be applied to the channel profile.</param>
        /// <param name="roughness">The roughness model to pre-fill (null = use the page's roughness).</param>
        public FX_kFactorEstimationInputParamsWindow(FX_ChannelProfilePage channelProfilePage, double level,
            double surfaceVelocity, double minY, double yOffset, double xOffset, ManningRoughness? roughness = null)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            Owner = mw;

            this.FX_ChannelProfilePage = channelProfilePage;
            Unit = channelProfilePage.VM.Unit;
            Family = "FX";
            Init(channelProfilePage.VM.ChannelProfile, level, surfaceVelocity, minY, yOffset, xOffset,
                roughness ?? channelProfilePage.VM.Roughness, preselectFEM: roughness != null);
        }

        /// <summary>
        /// Creates a new instance of the FX_kFactorEstimationInputParamsWindow class.
        /// <para>
        /// This constructor is used when accessing to k-factor estimation procedure through the channel profile
        /// tab and its stage-discharge tab.
        /// </para>
        /// </summary>
        /// <param name="channelProfilePage">represents the channel profile tab.</param>
        /// <param name="level">level measured at low-flow event to be used in estimation procedure.</param>
        /// <param name="yOffset">vertical offset to be applied to the channel profile.</param>
        /// <param name="xOffset">horizontal offset to be applied to the channel profile.</param>
        /// <param name="roughness">The roughness model to pre-fill (null = use the page's roughness).</param>
        public FX_kFactorEstimationInputParamsWindow(ChannelProfilePage channelProfilePage, double level, double minY,
            double yOffset, double xOffset, ManningRoughness? roughness = null)
        {
            InitializeComponent();
            MainWindowBlocker.Block(this);
            Owner = mw;

            this.ChannelProfilePage = channelProfilePage;
            IsWL = true;

            Unit = mw.SelectedUnit;
            Family = "WL";
            Init(channelProfilePage.ChannelProfile, level, 0.0, minY, yOffset, xOffset,
                roughness ?? channelProfilePage.Roughness, preselectFEM: roughness != null);
        }

        /// <summary>
        /// Shared setup for both constructors; expects the caller to have set Unit and Family
        /// first, because InitFemInputs and the roughness summary read them.
        /// </summary>
        private void Init(ChannelProfile channelProfile, double level, double surfaceVelocity, double minY,
            double yOffset, double xOffset, ManningRoughness profileRoughness, bool preselectFEM)
        {
            // Every later step (default levels, roughness editing, both estimation paths) works on
            // this adjusted profile rather than the one passed in.
            ChannelProfile = FX_FemKFactorEstimationWindow.WithEndsAtHighestPoint(channelProfile);
            Level = level;
            SurfaceVelocity = surfaceVelocity;
            this.yMin = minY;
            YOffset = yOffset;
            XOffset = xOffset;

            combobox_material.Items.Add("Concrete");
            combobox_material.Items.Add("Gravel");
            combobox_material.Items.Add("Grass");
            combobox_material.SelectedIndex = 0;

            textbox_xAxisStep.Text = "100";
            textbox_yAxisStep.Text = "100";
            textbox_kFactors.Text = "15";

            // Roughness model: reuse the current one, or start from the default.
            femRoughness = (profileRoughness ?? new ManningRoughness()).Clone();
            InitFemInputs();

            combobox_method.Items.Add("Advanced: Manning + FEM");
            combobox_method.Items.Add("Standard (empirical)");
            // A roughness passed by the caller forces the FEM method; otherwise the method last
            // used in this session is restored.
            combobox_method.SelectedIndex = preselectFEM ? FemMethodIndex : lastMethodIndex;
        }

        private void InitFemInputs()
        {
            textblock_femMinLevel.Text = "Minimum level [" + Unit + "]:";
            textblock_femMaxLevel.Text = "Maximum level [" + Unit + "]:";
            ShowFemRoughness();

            textbox_femSlope.Text = lastFemSlope;
            textbox_femLevels.Text = lastFemLevels;
            textbox_femMeshX.Text = lastFemMeshX;
            textbox_femMeshY.Text = lastFemMeshY;
            checkbox_femRefinement.IsChecked = lastFemRefinement;

            // Default water levels: just above the bottom (or sludge) up to just below the sensor.
            if (FX_FemKFactorEstimationWindow.TryCreateFemProfile(ChannelProfile, Unit, XOffset, YOffset,
                    out FemProfile femProfile, out _, Family))
            {
                // The outline's bounding box gives the profile's lowest and highest points, from
                // which the default level range is derived.
                FemRect outline = FemGeometry.Bounds(FemGeometry.Outline(femProfile, 1024));
                // The level floor is the sludge surface when the profile has sludge, otherwise the
                // channel bottom.
                double floor = outline.MinY + (femProfile.HasSludge ? femProfile.Sludge : 0.0);
                // Starts 8% of the way up from the floor. Example: floor 0, top 1000 gives a
                // minimum of 80.
                double minLevel = floor + 0.08 * (outline.MaxY - floor);
                // Capped by whichever is lower, the profile top or the sensor, less 2% of the
                // outline height. Example: top 1000, sensor 900, height 1000 gives 880.
                double maxLevel = System.Math.Min(outline.MaxY, femProfile.SensorY) - 0.02 * outline.Height;
                // The FEM profile uses internal units; dividing by this scale turns the levels
                // back into the displayed unit, and EstimateFem multiplies by it again.
                double scale = FX_FemKFactorEstimationWindow.UnitScale(Unit);
                textbox_femMinLevel.Text = mw.formatLevelStringForChannelProfile(minLevel / scale, Unit);
                textbox_femMaxLevel.Text = mw.formatLevelStringForChannelProfile(maxLevel / scale, Unit);
            }
        }

        private void ShowFemRoughness()
        {
            textblock_femRoughness.Text = femRoughness.ShortSummary();
            textblock_femRoughness.ToolTip = femRoughness.Summary(Unit, ChannelProfile.hasSludge);
        }

        private void button_defineRoughness_Clicked(object sender, RoutedEventArgs e)
        {
            ManningRoughness? edited = FX_ManningRoughnessWindow.Edit(this, ChannelProfile, Unit,
                XOffset, YOffset, femRoughness, Family);
            // A null result leaves the current roughness unchanged.
            if (edited != null)
            {
                femRoughness = edited;
                ShowFemRoughness();
            }
        }

        private void combobox_method_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Method index 0 is FEM, 1 is Standard, matching the order in which Init adds the
            // items.
            bool fem = combobox_method.SelectedIndex == FemMethodIndex;
            grid_legacyInputs.Visibility = fem ? Visibility.Collapsed : Visibility.Visible;
            grid_femInputs.Visibility = fem ? Visibility.Visible : Visibility.Collapsed;

            // Switching methods resizes the window; keep it centered over the main window.
            if (IsLoaded)
                Dispatcher.BeginInvoke(new Action(() => MainWindowBlocker.CenterOnOwner(this)), DispatcherPriority.Loaded);
        }

        private void button_estimate_Clicked(object sender, RoutedEventArgs e)
        {
            // Stored before validation, so the choice is kept even if the inputs are then
            // rejected.
            lastMethodIndex = combobox_method.SelectedIndex;
            if (combobox_method.SelectedIndex == FemMethodIndex)
            {
                EstimateFem();
                return;
            }

            if (int.TryParse(textbox_xAxisStep.Text, out int xAxisStep)
                && int.TryParse(textbox_yAxisStep.Text, out int yAxisStep)
                && int.TryParse(textbox_kFactors.Text, out int kFactors))
            {
                // Zero or negative values are reported with their own message before the range
                // check.
                if (xAxisStep <= 0 || yAxisStep <= 0 || kFactors <= 0)
                    ShowWarning("Number of points and k-factors must be a positive integer!");
                else if (xAxisStep > 1000 || yAxisStep > 1000 || xAxisStep < 100 || yAxisStep < 100)
                    ShowWarning("Number of points along x-axis and y-axis must be between 100 and 1000!");
                else if (kFactors > yAxisStep)
                    ShowWarning("Number of k-factor values should be less than or equal to the number of points along y-axis!");
                else
                {
                    // This dialog closes before the estimation window is built, which is why both
                    // constructors can hand over the stored page and profile.
                    Close();
                    int materialIndex = combobox_material.SelectedIndex;
                    // IsWL is set only by the channel-profile constructor, so ChannelProfilePage
                    // is non-null on this branch and FX_ChannelProfilePage on the other.
                    if (IsWL)
                    {
                        new kFactorEstimationWindow(ChannelProfilePage!,
                            ChannelProfile, Level, SurfaceVelocity, materialIndex, xAxisStep, yAxisStep,
                            kFactors, yMin, YOffset, XOffset);
                    }
                    else
                    {
                        new FX_kFactorEstimationWindow(FX_ChannelProfilePage!,
                            ChannelProfile, Level, SurfaceVelocity, materialIndex, xAxisStep, yAxisStep,
                            kFactors, yMin, YOffset, XOffset);
                    }
                }
            }
            else
            {
                ShowWarning("Number of points and k-factors must be a positive integer!");
            }
        }

        private void EstimateFem()
        {
            double scale = FX_FemKFactorEstimationWindow.UnitScale(Unit);
            // Level values are read in the displayed unit and multiplied by scale for the options;
            // slope, level count and mesh sizes are not scaled.
            if (!RegexFloatMatch.IsFloat(textbox_femSlope.Text, out double slope)
                || !RegexFloatMatch.IsFloat(textbox_femMinLevel.Text, out double minLevel)
                || !RegexFloatMatch.IsFloat(textbox_femMaxLevel.Text, out double maxLevel)
                || !int.TryParse(textbox_femLevels.Text, out int count)
                || !int.TryParse(textbox_femMeshX.Text, out int nx)
                || !int.TryParse(textbox_femMeshY.Text, out int ny))
            {
                ShowWarning("Invalid input format!");
                return;
            }

            // Rebuilt here instead of reused from InitFemInputs, so a profile that fails shows its
            // own error message.
            if (!FX_FemKFactorEstimationWindow.TryCreateFemProfile(ChannelProfile, Unit, XOffset, YOffset,
                    out FemProfile profile, out string error, Family))
            {
                ShowWarning(error);
                return;
            }

            ManningOptions opts = new ManningOptions
            {
                EnergySlope = slope,
                MinLevel = minLevel * scale,
                MaxLevel = maxLevel * scale,
                Count = count,
                Nx = nx,
                Ny = ny,
                CheckRefinement = checkbox_femRefinement.IsChecked == true,
            };
            // Copies the roughness model into the options, converted by the same unit scale as the
            // levels.
            femRoughness.ApplyTo(opts, scale);
            // Range and consistency checks are left to the estimator; when one fails, the dialog
            // stays open with the user's inputs intact.
            if (!ManningEstimator.Validate(profile, opts, out error))
            {
                ShowWarning(error);
                return;
            }

            // The FEM inputs are remembered only after validation passes, so rejected values are
            // not offered next time.
            lastFemSlope = textbox_femSlope.Text;
            lastFemLevels = textbox_femLevels.Text;
            lastFemMeshX = textbox_femMeshX.Text;
            lastFemMeshY = textbox_femMeshY.Text;
            lastFemRefinement = opts.CheckRefinement;

            Close();
            Window win = IsWL
                ? new FX_FemKFactorEstimationWindow(ChannelProfilePage!, profile, opts, Unit, femRoughness)
                : new FX_FemKFactorEstimationWindow(FX_ChannelProfilePage!, profile, opts, Unit, femRoughness);
            win.Show();
        }

        /// <summary>
        /// Blurs the dialog while the message box is up, then removes that blur and leaves the main
        /// window blurred, since the main window stays blocked while this dialog is open.
        /// </summary>
        private void ShowWarning(string message)
        {
            Effect = new BlurEffect();
            Dispatcher.Invoke(new Action(() => MessageBoxWindow.Show(this, "", message, MessageBoxWindow.MessageBoxButton.OK)));
            mw.Effect = new BlurEffect();
            Effect = null;
        }

        /// <summary>
        /// Removing the main-window blur here matches the blur that ShowWarning leaves behind.
        /// </summary>
        private void button_close_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Activate();
            mw.Effect = null;
        }
    }
}

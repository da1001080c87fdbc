using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml. The main window holds the shared state (device
    /// family, wizard flag, unit) and the frame that shows the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Shows extra diagnostics in the FEM window; off in production.</summary>
        public static readonly bool ZalririxDebug = false;

        public static readonly Dictionary<string, int> LXUnitsDictionary = new Dictionary<string, int>
        {
            { "µm", 0 }, { "mm", 1 }, { "cm", 2 }, { "m", 3 }, { "in", 4 }, { "ft", 5 }
        };

        // Micrometres per unit, keyed by the codes above.
        public static readonly Dictionary<int, double> LXUnitsRatioDictionary = new Dictionary<int, double>
        {
            { 0, 1 }, { 1, 1000 }, { 2, 10000 }, { 3, 1000000 }, { 4, 25400 }, { 5, 304800 }
        };

        public bool IsWL = false;
        public bool WizardGeometryDefined = false;
        public string SelectedUnit { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            frame_main.Content = new SelectDevicePage();
        }

        /// <summary>
        /// The factor that turns a value in unit "from" into unit "to": ("m", "mm") gives 1000.
        /// An unknown or missing unit gives 1.
        /// </summary>
        public double GetUnitRatio(string from, string to, Dictionary<string, int> units, Dictionary<int, double> ratios)
        {
            if (from == null || to == null || !units.TryGetValue(from, out int fromCode) || !units.TryGetValue(to, out int toCode))
                return 1;
            return ratios[fromCode] / ratios[toCode];
        }

        /// <summary>The level as a bare number, formatted for the selected unit.</summary>
        public string formatLevelStringForChannelProfile(double level)
        {
            return formatLevelStringForChannelProfile(level, SelectedUnit);
        }

        public string formatLevelStringForChannelProfile(double level, string unit)
        {
            return FX_ChannelProfilePage_ViewModel.FormatAxisValue(level, unit);
        }

        // Leaving an FX page with unsaved changes asks first; "No" keeps the window open.
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (frame_main.Content is FX_ChannelProfilePage page && !page.VM.CheckIfSaved())
                e.Cancel = true;
        }
    }
}

/*
 * Shows the first, second and last points of an imported coordinate set and lets the user pick the
 * unit those values are in. On import it rescales the values, shifts x to start at zero and passes
 * both arrays to the profile page's view model. The constructor stores the arrays, the file unit
 * and the page, fills the preview text blocks, then selects the default unit entry. Both buttons
 * close the window, reactivate the main window and clear its effect.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Interaction logic for FX_ProfileCsvImportPreviewWindow.xaml
    /// </summary>
    public partial class FX_ProfileCsvImportPreviewWindow : Window
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        public bool buttonImportClicked = false;
        public bool buttonClicked = false;
        /// <summary>
        /// Parallel x and y arrays. They are changed in place on import, so the arrays the caller
        /// passed in change too.
        /// </summary>
        private double[] First;
        private double[] Second;
        /// <summary>
        /// Unit the values arrive in. ComboboxUnit holds the unit currently picked and is compared
        /// with it on import.
        /// </summary>
        private string Unit;
        private string ComboboxUnit;

        private FX_ChannelProfilePage FX_ChannelProfilePage;

        public FX_ProfileCsvImportPreviewWindow()
        {
            InitializeComponent();

            // Obtain MainWindow instance and block it for user input
            MainWindowBlocker.Block(this);
        }

        public FX_ProfileCsvImportPreviewWindow(double[] first, double[] second, string unit, FX_ChannelProfilePage profilePage)
        {
            InitializeComponent();

            // Obtain MainWindow instance and block it for user input
            MainWindowBlocker.Block(this);

            Owner = Application.Current.MainWindow;
            this.First = first;
            this.Second = second;
            this.Unit = unit;
            this.FX_ChannelProfilePage = profilePage;

            // Selecting index 0 gives ComboboxUnit an initial value, read straight from the item.
            combobox_unit.SelectedIndex = 0;
            ComboBoxItem cbi = (ComboBoxItem)combobox_unit.SelectedItem;
            ComboboxUnit = cbi.Content.ToString();

            // preview
            if (First.Length != 0)
            {
                // first
                textblock_xFirst.Text = First[0].ToString("F6");
                // Second is read at the indices checked against First's length, so it must be at
                // least as long as First. ParseAndSimplifyCsv creates both arrays with equal
                // length.
                textblock_yFirst.Text = Second[0].ToString("F6");

                // second
                if (First.Length > 1)
                {
                    // With a single point, the second row keeps its XAML text, and first and last
                    // both show index 0.
                    textblock_xSecond.Text = First[1].ToString("F6");
                    textblock_ySecond.Text = Second[1].ToString("F6");
                }

                // last
                textblock_xLast.Text = First[First.Length - 1].ToString("F6");
                textblock_yLast.Text = Second[Second.Length - 1].ToString("F6");
            }

            // The third entry is the default unit and is selected last; the SelectionChanged
            // handler then updates ComboboxUnit and the headers.
            combobox_unit.SelectedIndex = 2;
        }

        private void button_import_Clicked(object sender, RoutedEventArgs e)
        {
            if (this.Unit != this.ComboboxUnit)
            {
                // GetUnitRatio gets the combobox unit first and the file unit second. The same
                // factor multiplies x and y in place.
                double ratio = mw.GetUnitRatio(this.ComboboxUnit, this.Unit, MainWindow.LXUnitsDictionary, MainWindow.LXUnitsRatioDictionary);

                for (int i = 0; i < this.First.Length; i++)
                {
                    this.First[i] = ratio * this.First[i];
                    this.Second[i] = ratio * this.Second[i];
                }
            }

            // Check negative values in x, if minimum is negative then offset such that minimum is zero
            if (this.First.Length != 0)
            {
                // For x values {-2, 0, 5}, the minimum -2 gives {0, 2, 7}, and y is unchanged.
                // Empty arrays skip this block because Min throws on an empty sequence.
                double minimum = this.First.Min();
                if (minimum < 0)
                {
                    for (int i = 0; i < this.First.Length; i++)
                    {
                        this.First[i] = this.First[i] - minimum;
                    }
                }
            }

            this.FX_ChannelProfilePage.VM.ImportCoordinates(First, Second);

            // Close Window
            Close();
            mw.Activate();
            mw.Effect = null;
        }

        private void button_cancel_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
            mw.Activate();
            mw.Effect = null;
        }


        // COMBOBOX EVENTS
        private void combobox_unit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem unitItem = (ComboBoxItem)((ComboBox)sender).SelectedItem;
            // With no selected item the previous unit and headers stay as they are.
            if (unitItem == null) { return; }

            ComboboxUnit = unitItem.Content.ToString();
            textblock_x.Text = "x [" + ComboboxUnit + "]";
            textblock_y.Text = "y [" + ComboboxUnit + "]";
        }
    }
}
